/*
 * Exercises the form helpers on a PDF built with PdfSharp. MakeForm writes an AcroForm page whose
 * fields include a nested group. The tests read it back through the field extractor, the text and
 * field-count helpers, and a MergeDocument that flattens, removes or retains single fields before
 * drawing a new file. Each test writes its own form to a random temporary path.
 */
using System.IO;
using System.Linq;
using ceTe.DynamicPDF.Forms;
using ceTe.DynamicPDF.Merger;
using ceTe.DynamicPDF.Replacement;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Xunit;
using PdfDocument = ceTe.DynamicPDF.Merger.PdfDocument;

namespace Selmevex.Pdf.Tests
{
    /// <summary>
    /// Form field values as CSV, text and field count, and the merge round trip that template filling uses.
    /// </summary>
    public class DynamicPdfTests
    {
        [Fact]
        public void ExtractToCsvListsEscapedValuesSortedByName()
        {
            var csv = new PdfFormFieldExtractor().ExtractToCsv(MakeForm());

            // Rows are sorted by full name and end in CRLF. A value holding a comma, a quote or a
            // line break is quoted, with inner quotes doubled. Notes, stored as line1 CR line2,
            // comes out as line1 CRLF line2, and the check box's /Yes name comes out as Yes.
            Assert.Equal("Name,Value\r\nCheck,Yes\r\nEmpty,\r\nNotes,\"line1\r\nline2\"\r\nParts.A,1\r\nParts.B,2\r\n" +
                "Quote,\"say \"\"hi\"\"\"\r\nTitle,\"Gear, box\"\r\n", csv);
        }

        [Fact]
        public void GetTextAndCountLeafFieldsOfNestedForms()
        {
            var path = MakeForm();

            Assert.Contains("Static heading", DynamicPdfHelpers.GetText(path));
            // Seven leaf fields: Title, Notes, Quote, Parts.A, Parts.B, Check and Empty; the Parts
            // group itself has no widget and is not counted.
            Assert.Equal(7, DynamicPdfHelpers.GetNumberOfFields(path));

            var document = new PdfDocument(File.ReadAllBytes(path));
            var partB = DynamicPdfHelpers.GetFormFields(document, field => field.FullName == "Parts.B").Single();
            var page = new MergeDocument(document).Pages[0];
            Assert.Equal(1, partB.GetOriginalPageNumber());
            Assert.Equal(50f, partB.GetX(page));
            // B is the fifth widget, so its top is 750 - 5 × 50 = 500. On the 842-point-high page,
            // GetY gives 842 - 500 = 342, measured down from the top.
            Assert.Equal(842f - 500f, partB.GetY(page));
        }

        [Fact]
        public void MergeFlattensRemovesAndRetainsFields()
        {
            var path = MakeForm();
            var output = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".pdf");
            var merge = new MergeDocument(new PdfDocument(File.ReadAllBytes(path)), new MergeOptions(true));
            Set(merge, "Title", "Flat value", FormFieldOutput.Flatten);
            Set(merge, "Parts.A", "Gone value", FormFieldOutput.Remove);
            Set(merge, "Parts.B", "Kept value", FormFieldOutput.Retain);

            merge.Draw(output);

            var values = new PdfFormFieldExtractor().Extract(output);
            // Title was flattened and Parts.A removed, so five of the seven fields remain.
            Assert.Equal(new[] { "Check", "Empty", "Notes", "Parts.B", "Quote" }, values.Keys.OrderBy(k => k));
            Assert.Equal("Kept value", values["Parts.B"]);

            var text = DynamicPdfHelpers.GetText(output);
            Assert.Contains("Flat value", text);
            Assert.DoesNotContain("Gone value", text);
            // A retained field keeps its value in the form only, not in the page text.
            Assert.DoesNotContain("Kept value", text);

            using (var pig = UglyToad.PdfPig.PdfDocument.Open(output))
            {
                var word = pig.GetPage(1).GetWords().First(w => w.Text == "Flat");
                Assert.InRange(word.BoundingBox.Left, 50, 250);
                // Title's widget spans 50 to 250 across and 680 to 700 up, so the flattened text
                // sits where the field was.
                Assert.InRange(word.BoundingBox.Bottom, 680, 700);
            }

            using (var written = PdfReader.Open(output, PdfDocumentOpenMode.Import))
            {
                // Seven widgets, less the flattened one and the removed one, leave five
                // annotations.
                Assert.Equal(5, written.Pages[0].Elements.GetArray("/Annots").Elements.Count);
            }
        }

        private static void Set(MergeDocument merge, string name, string value, FormFieldOutput output)
        {
            merge.Form.Fields[name].Value = value;
            merge.Form.Fields[name].Output = output;
        }

        /// <summary>
        /// Writes an A4 page with a heading and AcroForm fields: text fields (one nested group), a check box and
        /// a field without a value; field i's widget is 20 points high with its top at 700 - 50 i.
        /// </summary>
        private static string MakeForm()
        {
            DejaVuFontResolver.EnsureInstalled();
            var document = new PdfSharp.Pdf.PdfDocument();
            var page = document.AddPage();
            var annotations = new PdfArray(document);
            var fields = new PdfArray(document);
            var top = 750;

            using (var graphics = XGraphics.FromPdfPage(page))
            {
                graphics.DrawString("Static heading", new XFont("Helvetica", 12), XBrushes.Black, 50, 50);
            }

            // Adds a field as an indirect object and lists its reference in kids. A field with a
            // type also serves as its own widget: it gets the next rectangle and joins the page's
            // /Annots. A group passes no type and takes no space.
            PdfDictionary Add(PdfArray kids, PdfDictionary parent, string name, string type, PdfItem value)
            {
                var field = new PdfDictionary(document);
                // The field must be an indirect object before its Reference is taken below.
                document.Internals.AddObject(field);
                field.Elements["/T"] = new PdfString(name);
                kids.Elements.Add(field.Reference);

                if (parent != null)
                {
                    field.Elements["/Parent"] = parent.Reference;
                }

                if (type != null)
                {
                    // top starts at 750, so the first widget's top is 700 and each later one is 50
                    // points lower.
                    top -= 50;
                    field.Elements["/FT"] = new PdfName(type);
                    field.Elements["/Subtype"] = new PdfName("/Widget");
                    field.Elements["/Rect"] = new PdfRectangle(new XPoint(50, top - 20), new XPoint(250, top));
                    field.Elements["/DA"] = new PdfString("/Helv 10 Tf 0 g");
                    annotations.Elements.Add(field.Reference);
                }

                if (value != null)
                {
                    field.Elements["/V"] = value;
                }

                return field;
            }

            Add(fields, null, "Title", "/Tx", new PdfString("Gear, box", PdfStringEncoding.Unicode));
            Add(fields, null, "Notes", "/Tx", new PdfString("line1\rline2", PdfStringEncoding.Unicode));
            Add(fields, null, "Quote", "/Tx", new PdfString("say \"hi\""));
            // Parts gets its /Kids array after it is added, so A and B become Parts.A and Parts.B
            // through their /Parent links.
            var group = Add(fields, null, "Parts", null, null);
            var kids = new PdfArray(document);
            group.Elements["/Kids"] = kids;
            Add(kids, group, "A", "/Tx", new PdfString("1"));
            Add(kids, group, "B", "/Tx", new PdfString("2"));
            Add(fields, null, "Check", "/Btn", new PdfName("/Yes"));
            // Empty has no /V, which the CSV shows as an empty value.
            Add(fields, null, "Empty", "/Tx", null);

            page.Elements["/Annots"] = annotations;
            var acroForm = new PdfDictionary(document);
            acroForm.Elements["/Fields"] = fields;
            document.Internals.Catalog.Elements["/AcroForm"] = acroForm;

            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".pdf");
            document.Save(path);
            return path;
        }
    }
}
