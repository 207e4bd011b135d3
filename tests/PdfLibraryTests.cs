using System;
using System.IO;
using System.Linq;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Xunit;

namespace Selmevex.Pdf.Tests
{
    /// <summary>
    /// The native PDF library under the PDF format: 3D PDF writing, embedded PRC, document properties, XFA packets.
    /// </summary>
    public class PdfLibraryTests
    {
        private const string Template = "<template xmlns=\"http://www.xfa.org/schema/xfa-template/3.3/\"><subform name=\"form1\"></subform></template>";
        private const string Datasets = "<xfa:datasets xmlns:xfa=\"http://www.xfa.org/schema/xfa-data/1.0/\"><xfa:data><form1>Gearbox</form1></xfa:data></xfa:datasets>";

        [Fact]
        public void PropertiesAreAddedAndUpdated()
        {
            var file = WritePdf(document => { });
            var format = new PdfFileFormat();

            Assert.True(format.AddOrUpdateProperty(file, new PdfProperty("Part Number", "H-1")));
            format.AddOrUpdateProperty(file, new PdfProperty("Designer", "Ann"));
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
                acroForm.Elements["/XFA"] = packetArray
                    ? new PdfArray(document, new PdfString("preamble"), Stream(document, "<xdp:xdp xmlns:xdp=\"http://ns.adobe.com/xdp/\">"),
                        new PdfString("template"), Stream(document, Template), new PdfString("datasets"), Stream(document, Datasets),
                        new PdfString("postamble"), Stream(document, "</xdp:xdp>"))
                    : Stream(document, "<xdp:xdp xmlns:xdp=\"http://ns.adobe.com/xdp/\">" + Template + Datasets + "</xdp:xdp>");
                document.Internals.AddObject(acroForm);
                document.Internals.Catalog.Elements["/AcroForm"] = acroForm.Reference;
            });
            var format = new PdfFileFormat();

            Assert.Equal("Gearbox", format.GetXfaDatasets(file).DocumentElement.InnerText);
            Assert.Equal(Template, Encoding.UTF8.GetString(format.GetBytesFromXfaTemplate(file)));

            var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
            Assert.Throws<FileNotFoundException>(() => format.GetXfaDatasets(missing));
            Assert.Throws<FileNotFoundException>(() => format.GetBytesFromXfaTemplate(missing));
        }

        private static PdfReference Stream(PdfDocument document, string text)
        {
            var stream = new PdfDictionary(document);
            stream.CreateStream(Encoding.UTF8.GetBytes(text));
            document.Internals.AddObject(stream);
            return stream.Reference;
        }

        private static string WritePdf(Action<PdfDocument> build)
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
            using (var document = new PdfDocument())
            {
                document.AddPage();
                build(document);
                document.Save(file);
            }
            return file;
        }
    }
}
