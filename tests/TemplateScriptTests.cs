using System.IO;
using System.Linq;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Component.Cad.Prc;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Writer;
using Xunit;

namespace Selmevex.Pdf.Tests
{
    /// <summary>
    /// J1, J2: the template's data script with the product JSON, colours from the template script, the 3D JavaScript.
    /// </summary>
    public class TemplateScriptTests
    {
        // Just enough of Acrobat's 3D JavaScript runtime: a Housing with three face meshes, a Shaft with one.
        private const string Acrobat3dRuntime = @"
            function Color(r, g, b) { this.set(r, g, b); }
            Color.prototype.set = function (r, g, b) { this.r = r; this.g = g; this.b = b; };
            function RenderEventHandler() {}
            function MouseEventHandler() {}
            var handlers = [];
            var runtime = { addEventHandler: function (h) { handlers.push(h); } };
            function node(name, parent)
            {
                return { name: name, parent: parent, opacity: 1, material: { diffuseColor: new Color(0.5019608, 0.5019608, 0.5019608), emissiveColor: new Color(0, 0, 0) } };
            }
            var housing = node('Housing#HOUSING'), shaft = node('Shaft#SHAFT');
            var meshes = [node('f', housing), node('f', housing), node('f', housing), node('s', shaft)];
            meshes[3].material.diffuseColor.set(0.7, 0.7, 0.7);
            var scene = { meshes: { count: 4, getByIndex: function (i) { return meshes[i]; } } };";

        [Theory]
        [InlineData(true, @"new AkPmiUnleashColor\(\[new AkPmi\(\d+,'Flatness 0\.1',\[\{""index"":0,""occIds"":\[\d+\]\},\{""index"":1,")]
        [InlineData(false, @"new AkPmiUnleashed\(\[new AkPmi\(\d+,'Flatness 0\.1',\[\{""mc"":\[0\.50\d+,0\.50\d+,0\.50\d+\],""oc""")]
        public void PrepareJavaScriptFileWritesTheGdtAndViewColourScriptsThatRun(bool optimizeForReader11, string pmiPattern)
        {
            var document = SampleModel.Load();
            var prcFile = Path.GetTempFileName();
            new CPrcExport().CreatePrcFile(document, prcFile, new PrcExportOptions(), true, new ProgressTracker(), null);
            var preferences = new PdfExportPreferences { OptimizeForReader11 = optimizeForReader11 };

            var jsFile = PdfInProcess.PrepareJavaScriptFile(document, null, prcFile, false, preferences, (PrcShelveData)document.UnshelveTemporaryData());
            var script = File.ReadAllText(jsFile);
            File.Delete(jsFile);
            File.Delete(prcFile);

            Assert.Matches(pmiPattern, script);
            var occurrences = document.Occurrences.OfType<ICadPartOccurrence>().ToDictionary(o => o.Name, o => o.Id);
            var viewId = document.Views.Single().Id;
            Assert.Contains($"var viewColors = new AkViewColors({{\"{viewId}\": [{{\"id\":{occurrences["Shaft"]},\"c\":[1,0,0]}}]}});", script);
            var engine = new Jint.Engine();
            engine.Execute(Acrobat3dRuntime.Replace("HOUSING", occurrences["Housing"].ToString()).Replace("SHAFT", occurrences["Shaft"].ToString()));
            engine.Execute(script);
            engine.Execute($"runtime.viewColors.apply({viewId}); handlers[0].onEvent({{ hit: {{ node: {{ name: 'Flatness 0.1' }} }} }});");
            Assert.Equal(@"[{""r"":0,""g"":1,""b"":0},{""r"":0,""g"":1,""b"":0},{""r"":1,""g"":0,""b"":0}]",
                engine.Evaluate("JSON.stringify([meshes[0].material.diffuseColor, meshes[1].material.diffuseColor, meshes[3].material.diffuseColor])").ToString());
        }

        [Fact]
        public void JsonFormatterRefusesNaNNamingWhereItWas()
        {
            var formatter = new PdfJsonFormatter(new MemoryStream(), false, false, PublishedDataOutputVersion.Version2023_1);
            formatter.Start();
            formatter.StartObject("product");
            formatter.StartList("Bodies");
            formatter.StartObject("Body", 5);
            formatter.AddObjectProperty("Area", 2.5, "2.5");

            var exception = Assert.Throws<NaNInJsonException>(() => formatter.AddObjectProperty("Volume", float.NaN, "NaN"));
            Assert.Contains("product.[1].Body", exception.Message);
            Assert.Throws<NaNInJsonException>(() => formatter.AddObjectProperty("Volume", double.NaN, "NaN"));
        }
    }
}
