/*
 * Checks the JavaScript that PdfInProcess writes into PDFs built from a template. Template writes
 * a one-page PDF whose document JavaScript name tree, or XFA template packet, holds two scripts.
 * The second script has the ANARKCOREDATA_BEGIN and ANARKCOREDATA_END markers with JSON
 * parameters. The tests export the sample model through such a template, read the scripts back
 * with Scripts, and run them in Jint to check the product JSON and view image. Other tests read
 * colour parameters into preferences, refuse incomplete image parameters, run the GD&T and
 * view-colour script against a small imitation of Acrobat's 3D runtime, and check that the JSON
 * formatter refuses NaN.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Component.Cad.Prc;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Writer;
using Xunit;

namespace Selmevex.Pdf.Tests
{
    /// <summary>
    /// The template's data script with the product JSON, colours from the template script, the 3D JavaScript.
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

        /// <summary>
        /// Asks for 40 × 30 view images on a white background. The refusal test below gives only
        /// some of these three keys.
        /// </summary>
        private const string ImageParameters = "\"data-ac-image-width\": 40, \"data-ac-image-height\": 30, \"data-ac-image-background\": \"#FFFFFF\"";

        /// <summary>
        /// The template gets a copy of these datasets with "Gearbox" removed, so a "Gearbox" found
        /// in the output must come from the datasets argument.
        /// </summary>
        private const string Datasets = "<xfa:datasets xmlns:xfa=\"http://www.xfa.org/schema/xfa-data/1.0/\"><xfa:data><form1>Gearbox</form1></xfa:data></xfa:datasets>";

        [Theory]
        [InlineData(false, "", "selmevexCoreData.product")]
        [InlineData(true, "\"data-ac-format-version\": 2, ", "product")]
        public void TemplateDataScriptGetsTheAllowedProductJsonWithViewImages(bool xfa, string version, string product)
        {
            var template = Template(xfa, "{" + version + "\"data-ac-json-prettyprint\": true, " + ImageParameters +
                ", \"data-ac-json-export-images\": true, \"data-ac-allowed-attributes\": [\"Part Number\"]}");
            var target = Path.GetTempFileName();

            // The datasets are passed only in the XFA case.
            var result = PdfInProcess.WritePdfWithTemplate(SampleModel.Load(), "", template, target, null, xfa ? Datasets : null,
                new PdfExportPreferences { TemplateSettings = new PdfTemplateSettings { TemplateFile = template } }, new ProgressTracker());

            Assert.True(result.Success, result.ErrorMessage);
            var scripts = Scripts(xfa, target);
            // The first script is left untouched.
            Assert.Equal("var first = 1;", scripts[0]);
            // The marker lines and the text around them are kept, while the placeholder between
            // them is replaced by the data.
            Assert.StartsWith("var before = 1;\n// ANARKCOREDATA_BEGIN {", scripts[1]);
            Assert.EndsWith("\n// ANARKCOREDATA_END\nvar after = 2;", scripts[1]);
            Assert.DoesNotContain("placeholder", scripts[1]);
            // With pretty-printing on, properties are written one per line with CRLF line ends.
            Assert.Contains("\"name\": \"Housing\",\r\n", scripts[1]);
            var engine = new Jint.Engine().Execute(scripts[1]);
            // Only the allowed "Part Number" attribute survives. Of the three components, only the
            // second lists it.
            Assert.Equal(@"[[],[""Part Number""],[]]", engine.Evaluate($"JSON.stringify({product}.Components.map(c => c.Attributes.map(a => a.name)))").ToString());
            // imageData is a base64 image of the requested 40 × 30 size, whose corner pixel shows
            // the white background.
            using (var image = new Bitmap(new MemoryStream(Convert.FromBase64String(engine.Evaluate(product + ".Views[0].imageData").ToString()))))
            {
                Assert.Equal(new Size(40, 30), image.Size);
                Assert.Equal(Color.White.ToArgb(), image.GetPixel(0, 0).ToArgb());
            }
            if (xfa)
            {
                Assert.Equal("Gearbox", new PdfFileFormat().GetXfaDatasets(target).DocumentElement.InnerText);
            }
        }

        [Theory]
        [InlineData("{\"data-ac-pmi-color\": \"#102030\", \"data-ac-3dview-color\": \"#405060\"}", true)]
        [InlineData(null, false)]
        public void TemplateScriptOverridesGdtAndBackgroundColours(string parameters, bool overridden)
        {
            // With null parameters, the template has no marker, so the preferences keep their
            // defaults and EnablePmiColor stays false.
            var defaults = new PdfExportPreferences();
            var preferences = new PdfExportPreferences { TemplateSettings = new PdfTemplateSettings { TemplateFile = Template(false, parameters) } };

            // The preferences are passed by ref, so the method can replace the instance.
            PdfInProcess.OverridePreferencesFromPdfTemplateScript(ref preferences);

            // The hex colour "#102030" gives red 16, green 32 and blue 48, and "#405060" gives 64,
            // 80 and 96.
            Assert.Equal(overridden ? Color.FromArgb(16, 32, 48) : defaults.PmiColor, preferences.PmiColor);
            Assert.Equal(overridden, preferences.EnablePmiColor);
            Assert.Equal(overridden ? Color.FromArgb(64, 80, 96) : defaults.SceneBackgroundColor, preferences.SceneBackgroundColor);
        }

        [Theory]
        [InlineData("{\"data-ac-image-width\": 40}")]
        [InlineData("{\"data-ac-image-width\": 40, \"data-ac-image-height\": 30}")]
        public void TemplateWithSomeImageParametersIsRefused(string parameters)
        {
            var template = Template(false, parameters);

            var result = PdfInProcess.WritePdfWithTemplate(SampleModel.Load(), "", template, Path.GetTempFileName(), null, null,
                new PdfExportPreferences { TemplateSettings = new PdfTemplateSettings { TemplateFile = template } }, new ProgressTracker());

            Assert.False(result.Success);
            Assert.StartsWith("Error building javascript for PDF:  Missing image parameter.", result.ErrorMessage);
        }

        [Theory]
        [InlineData(true, @"new AkPmiUnleashColor\(\[new AkPmi\(\d+,'Flatness 0\.1',\[\{""index"":0,""occIds"":\[\d+\]\},\{""index"":1,")]
        [InlineData(false, @"new AkPmiUnleashed\(\[new AkPmi\(\d+,'Flatness 0\.1',\[\{""mc"":\[0\.50\d+,0\.50\d+,0\.50\d+\],""oc""")]
        public void PrepareJavaScriptFileWritesTheGdtAndViewColourScriptsThatRun(bool optimizeForReader11, string pmiPattern)
        {
            var document = SampleModel.Load();
            var prcFile = Path.GetTempFileName();
            // The PRC file is written first, and the temporary data shelved on the document is
            // then read and passed to PrepareJavaScriptFile.
            new CPrcExport().CreatePrcFile(document, prcFile, new PrcExportOptions(), true, new ProgressTracker(), null);
            var preferences = new PdfExportPreferences { OptimizeForReader11 = optimizeForReader11 };

            var jsFile = PdfInProcess.PrepareJavaScriptFile(document, null, prcFile, false, preferences, (PrcShelveData)document.UnshelveTemporaryData());
            var script = File.ReadAllText(jsFile);
            File.Delete(jsFile);
            File.Delete(prcFile);

            Assert.Matches(pmiPattern, script);
            // Maps each part occurrence's name to its id.
            var occurrences = document.Occurrences.OfType<ICadPartOccurrence>().ToDictionary(o => o.Name, o => o.Id);
            var viewId = document.Views.Single().Id;
            // The one view colours the Shaft occurrence red.
            Assert.Contains($"var viewColors = new AkViewColors({{\"{viewId}\": [{{\"id\":{occurrences["Shaft"]},\"c\":[1,0,0]}}]}});", script);
            var engine = new Jint.Engine();
            // The placeholders in the node names become occurrence ids, so the meshes' parents
            // carry the names the script looks up.
            engine.Execute(Acrobat3dRuntime.Replace("HOUSING", occurrences["Housing"].ToString()).Replace("SHAFT", occurrences["Shaft"].ToString()));
            engine.Execute(script);
            // After applying the view's colours, this simulates a hit on the "Flatness 0.1" GD&T
            // node through the first registered handler.
            engine.Execute($"runtime.viewColors.apply({viewId}); handlers[0].onEvent({{ hit: {{ node: {{ name: 'Flatness 0.1' }} }} }});");
            // The first two Housing meshes turn green and the Shaft mesh keeps the red from the
            // view colours. meshes[2] is not checked.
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
            // A finite value is accepted, which sets up the nesting path that the error is
            // expected to report.
            formatter.AddObjectProperty("Area", 2.5, "2.5");

            // NaN is refused as a float and as a double, and the message names the path
            // "product.[1].Body".
            var exception = Assert.Throws<NaNInJsonException>(() => formatter.AddObjectProperty("Volume", float.NaN, "NaN"));
            Assert.Contains("product.[1].Body", exception.Message);
            Assert.Throws<NaNInJsonException>(() => formatter.AddObjectProperty("Volume", double.NaN, "NaN"));
        }

        /// <summary>
        /// Writes a template whose second document script (or XFA template script) holds the data script with the
        /// given parameters (none: a script without the token).
        /// </summary>
        private static string Template(bool xfa, string parameters)
        {
            // With null parameters, the second script has no marker block, only the text around
            // it.
            var scripts = new[] { "var first = 1;", "var before = 1;\n" + (parameters == null ? "" : "// ANARKCOREDATA_BEGIN " + parameters +
                "\nvar placeholder = 1;\n// ANARKCOREDATA_END\n") + "var after = 2;" };
            var file = Path.GetTempFileName();
            using (var document = new PdfDocument())
            {
                document.AddPage();
                var names = new PdfArray(document);
                var xfaPackets = new PdfArray(document);
                // The four XFA packets are preamble, template, datasets and postamble. The
                // template's variables hold the same two scripts, and the datasets have the name
                // removed.
                var xfaText = new[] { "<xdp:xdp xmlns:xdp=\"http://ns.adobe.com/xdp/\">", "<template xmlns=\"http://www.xfa.org/schema/xfa-template/3.3/\"><subform name=\"form1\"><variables>" +
                    string.Concat(scripts.Select(script => "<script contentType=\"application/x-javascript\">" + script + "</script>")) + "</variables></subform></template>", Datasets.Replace("Gearbox", ""), "</xdp:xdp>" };
                // The name tree array alternates each script's name with its JavaScript action.
                for (var i = 0; i < scripts.Length; i++)
                {
                    var action = new PdfDictionary(document);
                    action.Elements.SetName("/S", "/JavaScript");
                    action.Elements.SetString("/JS", scripts[i]);
                    names.Elements.Add(new PdfString("script" + i));
                    names.Elements.Add(action);
                }
                for (var i = 0; i < xfaText.Length; i++)
                {
                    var stream = new PdfDictionary(document);
                    stream.CreateStream(Encoding.UTF8.GetBytes(xfaText[i]));
                    document.Internals.AddObject(stream);
                    xfaPackets.Elements.Add(new PdfString(new[] { "preamble", "template", "datasets", "postamble" }[i]));
                    xfaPackets.Elements.Add(stream.Reference);
                }
                var tree = new PdfDictionary(document);
                tree.Elements["/JavaScript"] = new PdfDictionary(document);
                ((PdfDictionary)tree.Elements["/JavaScript"]).Elements["/Names"] = xfa ? new PdfArray(document) : names;
                document.Internals.Catalog.Elements["/Names"] = tree;
                var acroForm = new PdfDictionary(document);
                acroForm.Elements["/Fields"] = new PdfArray(document);
                if (xfa)
                {
                    // /XFA alternates packet names with references to their streams.
                    acroForm.Elements["/XFA"] = xfaPackets;
                }
                document.Internals.Catalog.Elements["/AcroForm"] = acroForm;
                document.Save(file);
            }
            return file;
        }

        /// <summary>
        /// Reads the document scripts (or XFA template scripts) of a PDF.
        /// </summary>
        private static string[] Scripts(bool xfa, string file)
        {
            if (xfa)
            {
                var template = new XmlDocument();
                // In the XFA case, the scripts are read from the template packet's XML.
                template.LoadXml(Encoding.UTF8.GetString(new PdfFileFormat().GetBytesFromXfaTemplate(file)));
                return template.GetElementsByTagName("script").Cast<XmlElement>().Select(script => script.InnerText).ToArray();
            }
            using (var document = PdfReader.Open(file, PdfDocumentOpenMode.Import))
            {
                var names = document.Internals.Catalog.Elements.GetDictionary("/Names").Elements.GetDictionary("/JavaScript").Elements.GetArray("/Names");
                // Entries 1 and 3 are the two actions that follow their names. /JS may be a string
                // or a reference to a stream, whose decoded bytes are read as ASCII.
                return new[] { 1, 3 }.Select(i => ((PdfDictionary)names.Elements[i]).Elements["/JS"])
                    .Select(js => js is PdfReference reference ? Encoding.ASCII.GetString(((PdfDictionary)reference.Value).Stream.UnfilteredValue) : ((PdfString)js).Value).ToArray();
            }
        }
    }
}
