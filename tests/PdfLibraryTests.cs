/*
 * Tests the native PDF library behind the PDF format. A shared helper exports a two-part, two-view
 * model to PRC and then to a 3D PDF. The tests open the result with PdfSharp to check the 3D
 * annotation, its embedded PRC stream, the view dictionaries and the generated JavaScript, then
 * dump the PRC back out and read it as a model. Other tests write small PDFs with PdfSharp to
 * check custom document properties, and the reading of XFA template and datasets packets in both
 * XFA layouts.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Jint;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using Selmevex.Core.Component.Cad.Implementation.Documents;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Utility;
using Xunit;

namespace Selmevex.Pdf.Tests
{
    /// <summary>
    /// The native PDF library under the PDF format: 3D PDF writing, embedded PRC, document properties, XFA packets.
    /// </summary>
    public class PdfLibraryTests
    {
        /// <summary>
        /// The template packet; its bytes are compared exactly with what GetBytesFromXfaTemplate
        /// returns.
        /// </summary>
        private const string Template = "<template xmlns=\"http://www.xfa.org/schema/xfa-template/3.3/\"><subform name=\"form1\"></subform></template>";
        /// <summary>
        /// The datasets packet, whose data element's text is Gearbox.
        /// </summary>
        private const string Datasets = "<xfa:datasets xmlns:xfa=\"http://www.xfa.org/schema/xfa-data/1.0/\"><xfa:data><form1>Gearbox</form1></xfa:data></xfa:datasets>";

        /// <summary>
        /// Front is orthographic and colours Shaft red; Top is perspective, giving the /O and /P
        /// projections checked in the export test.
        /// </summary>
        private const string Model = @"<model name=""Gearbox"">
  <assembly name=""Gearbox"">
    <part name=""Housing"" color=""#808080"" faces=""6""/>
    <part name=""Shaft"" faces=""3""/>
  </assembly>
  <gdt name=""Flatness 0.1"" part=""Housing"" faces=""1,2""/>
  <view name=""Front"" default=""true"" position=""0,0,1"" target=""0,0,0"" up=""0,1,0"" projection=""orthographic"">
    <color part=""Shaft"" value=""#FF0000""/>
  </view>
  <view name=""Top"" position=""0,1,0"" target=""0,0,0"" up=""0,0,-1"" projection=""perspective""/>
</model>";

        [Fact]
        public void ExportWritesPrcAndScriptInA3dAnnotation()
        {
            // The public write entry point ends in its licence message, so the rest of the test
            // goes through PdfInProcess directly.
            Assert.Equal("Required license to write Pdf files could not be obtained.",
                new PdfFileFormat().WriteDocument(Temp(".pdf", ""), CadDocument.Load(Temp(".xml", Model)), 1, new ProgressTracker()).ErrorMessage);

            var pdf = Export3dPdf(out var prc);

            using (var written = PdfReader.Open(pdf, PdfDocumentOpenMode.Import))
            {
                var annotation = (PdfDictionary)((PdfReference)written.Pages[0].Elements.GetArray("/Annots").Elements[0]).Value;
                Assert.Equal("/3D", annotation.Elements.GetName("/Subtype"));
                // /TB false matches ToolbarVisible = false in the export preferences.
                Assert.False(annotation.Elements.GetDictionary("/3DA").Elements.GetBoolean("/TB"));
                var data = annotation.Elements.GetDictionary("/3DD");
                Assert.Equal("/PRC", data.Elements.GetName("/Subtype"));
                Assert.Equal(File.ReadAllBytes(prc), data.Stream.UnfilteredValue);
                var views = data.Elements.GetArray("/VA").Elements.Select(v => (PdfDictionary)v).ToList();
                Assert.Equal(new[] { "Front", "Top" }, views.Select(v => v.Elements.GetString("/XN")));
                Assert.Equal(new[] { "/O", "/P" }, views.Select(v => v.Elements.GetDictionary("/P").Elements.GetName("/Subtype")));
                Assert.Equal(new double[] { 1, 0, 0, 0, -1, 0, 0, 0, -1, 0, 0, 1000 }, Numbers(views[0].Elements.GetArray("/C2W")));
                // The background 51, 102, 255 becomes 51/255 = 0.2, 102/255 = 0.4 and 255/255 = 1
                // in /BG.
                Assert.Equal(new[] { 0.2, 0.4, 1.0 }, Numbers(views[0].Elements.GetDictionary("/BG").Elements.GetArray("/C")));

                var script = Encoding.ASCII.GetString(data.Elements.GetDictionary("/JS").Stream.UnfilteredValue);
                Assert.Contains("background.setColor(new Color(0.2, 0.4, 1));", script);
                Assert.Contains("new AkPmiUnleashColor([new AkPmi(", script);
                Assert.Contains("new AkViewColors({", script);
                // The user script file's text is appended at the end of the generated script.
                Assert.EndsWith("var userScript = 'appended';", script.TrimEnd());
                // Jint parses the whole script and throws on a syntax error, so the generated and
                // appended parts must together form valid JavaScript.
                Engine.PrepareScript(script);
            }
        }

        [Fact]
        public void ImportDumpsTheEmbeddedPrc()
        {
            var pdf = Export3dPdf(out var prc);
            var dumped = Temp(".prc", "");
            // Dumping writes the embedded PRC to the given path; its bytes must equal those of the
            // PRC written before.
            Assert.True(CPdfLibrary.DumpEmbedded3dFiles(pdf, dumped, "").Success);
            Assert.Equal(File.ReadAllBytes(prc), File.ReadAllBytes(dumped));
            var imported = new CadDocument();
            Assert.True(new PrcReader().Read(dumped, imported).Success);
            // Reading the dumped file gives both parts back, sorted by name for the comparison.
            Assert.Equal(new[] { "Housing", "Shaft" }, imported.GetProduct().ComponentsNotDeleted.OfType<ICadPart>().Select(p => p.Name).OrderBy(n => n));

            // A plain one-page PDF has no 3D data to dump, so dumping fails.
            Assert.False(CPdfLibrary.DumpEmbedded3dFiles(WritePdf(d => { }), dumped, "").Success);
        }

        [Fact]
        public void PropertiesAreAddedAndUpdated()
        {
            var file = WritePdf(document => { });
            var format = new PdfFileFormat();

            Assert.True(format.AddOrUpdateProperty(file, new PdfProperty("Part Number", "H-1")));
            format.AddOrUpdateProperty(file, new PdfProperty("Designer", "Ann"));
            // Adding a name that is already present replaces its value: H-1 becomes H-2, and no
            // second Part Number is listed.
            format.AddOrUpdateProperty(file, new PdfProperty("Part Number", "H-2"));

            Assert.Equal(new[] { "Designer=Ann", "Part Number=H-2" },
                format.GetProperties(file).Select(p => p.Name + "=" + p.Value).OrderBy(p => p));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void XfaPacketsAreRead(bool packetArray)
        {
            var file = WritePdf(document =>
            {
                var acroForm = new PdfDictionary(document);
                acroForm.Elements["/Fields"] = new PdfArray(document);
                // The XFA entry is either an array of alternating packet names and streams, or one
                // stream holding the whole XDP; both forms must read the same.
                acroForm.Elements["/XFA"] = packetArray
                    ? new PdfArray(document, new PdfString("preamble"), Stream(document, "<xdp:xdp xmlns:xdp=\"http://ns.adobe.com/xdp/\">"),
                        new PdfString("template"), Stream(document, Template), new PdfString("datasets"), Stream(document, Datasets),
                        new PdfString("postamble"), Stream(document, "</xdp:xdp>"))
                    : Stream(document, "<xdp:xdp xmlns:xdp=\"http://ns.adobe.com/xdp/\">" + Template + Datasets + "</xdp:xdp>");
                document.Internals.AddObject(acroForm);
                // Here the AcroForm is an indirect object referenced from the catalog.
                document.Internals.Catalog.Elements["/AcroForm"] = acroForm.Reference;
            });
            var format = new PdfFileFormat();

            Assert.Equal("Gearbox", format.GetXfaDatasets(file).DocumentElement.InnerText);
            Assert.Equal(Template, Encoding.UTF8.GetString(format.GetBytesFromXfaTemplate(file)));

            var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
            // A missing file is reported as FileNotFoundException by both readers.
            Assert.Throws<FileNotFoundException>(() => format.GetXfaDatasets(missing));
            Assert.Throws<FileNotFoundException>(() => format.GetBytesFromXfaTemplate(missing));
        }

        /// <summary>
        /// Exports the model as PRC, then as 3D PDF with that PRC, a user script, a background colour and no toolbar.
        /// </summary>
        private static string Export3dPdf(out string prc)
        {
            var document = CadDocument.Load(Temp(".xml", Model));
            prc = Temp(".prc", "");
            Assert.True(new PrcWriter().Write(prc, document).Success);
            // Colour 51, 102, 255 and a hidden toolbar are what the /BG and /TB checks expect.
            var preferences = new PdfExportPreferences { SceneBackgroundColor = Color.FromArgb(51, 102, 255), ToolbarVisible = false };
            var pdf = Temp(".pdf", "");
            // Arguments: the model, the PRC to embed, the output PDF, a script file whose text
            // ends the generated script, and the preferences.
            Assert.True(PdfInProcess.WritePdfFile(document, prc, pdf, Temp(".js", "var userScript = 'appended';"), preferences, new ProgressTracker()).Success);
            return pdf;
        }

        private static double[] Numbers(PdfArray array)
        {
            // Each element is read as a real, so integers in the array compare as doubles.
            return Enumerable.Range(0, array.Elements.Count).Select(array.Elements.GetReal).ToArray();
        }

        private static string Temp(string extension, string content)
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
            File.WriteAllText(file, content);
            return file;
        }

        private static PdfReference Stream(PdfDocument document, string text)
        {
            var stream = new PdfDictionary(document);
            // The stream holds the text as UTF-8, which is what Template is checked against after
            // decoding.
            stream.CreateStream(Encoding.UTF8.GetBytes(text));
            // Registered as an indirect object so that its Reference can go into the XFA entry.
            document.Internals.AddObject(stream);
            return stream.Reference;
        }

        private static string WritePdf(Action<PdfDocument> build)
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
            using (var document = new PdfDocument())
            {
                document.AddPage();
                // The callback runs on a one-page document before it is saved.
                build(document);
                document.Save(file);
            }
            return file;
        }
    }

    /// <summary>
    /// Exposes the PRC export that the PDF export embeds.
    /// </summary>
    internal class PrcWriter : PrcFileFormat
    {
        /// <summary>
        /// Calls the protected write step of the PRC format directly.
        /// </summary>
        public IOutputArgs Write(string file, ICadDocument document) => OnWriteDocument(file, document, ExportPreferences, 1, new ProgressTracker(), out _);
    }

    /// <summary>
    /// Exposes the CAD kernel's reading of the PRC that the PDF import dumps.
    /// </summary>
    internal class PrcReader : PdfFileFormat
    {
        /// <summary>
        /// Reads the file as PRC through the protected ReadHoopsFile of the PDF format.
        /// </summary>
        public IOutputArgs Read(string file, ICadDocument document) => ReadHoopsFile(file, EInteropFormats.ePrcFormat, document, 1);
    }
}
