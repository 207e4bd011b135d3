/*
 * Runs StaticPdf.ProcessStaticFields end to end. Each test builds an A4 template of AcroForm
 * fields with WriteTemplate and a small model from generated XML with LoadModel, fills the
 * template through Fill, and reads the output back with PdfPig to check its words, images, fonts
 * and links. The cases cover plain fields, page numbering with embedded cover pages, tables that
 * overflow onto extra pages, INCLUDE conditions, ITEMS rows with STYLE and Link,
 * undefined-attribute warnings, and error messages with a caret. Failure cases also compare counts
 * of tmp*.tmp files before and after, so no temporary file is left behind.
 */
using System;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Selmevex.Core.Component.Cad.Implementation.Documents;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Framework.Utility;
using Xunit;

// Tests count the temporary files in the shared temporary folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selmevex.Pdf.Tests
{
    /// <summary>
    /// <see cref="StaticPdf.ProcessStaticFields"/> fills a template's {{{...}}} fields and tables with the model's data.
    /// </summary>
    public class StaticPdfTests
    {
        /// <summary>
        /// One header row of two text cells and one braced data row. "\r" separates rows and "|"
        /// separates cells, so each part of the model yields one row.
        /// </summary>
        private const string PartsTable = "Name|Part Number\r{{{Part.Name}}}|{{{Part[\"Part Number\"]}}}";

        [Fact]
        public void FillsSimpleFieldsAndATableWithOneRowPerPart()
        {
            // The two-page cover is listed before the reserved 3D and template content entry in
            // the embedded files. This affects the page numbering checked below.
            var cover = new PdfSharp.Pdf.PdfDocument();
            cover.AddPage();
            cover.AddPage();
            var coverFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".PDF");
            cover.Save(coverFile);
            var output = Fill(LoadModel(2), out var warning, new[] { coverFile, ReservedWords.Pdf3DAndTemplateContentFile },
                Text("Title", 50, 20, "{{{Model.Name}}}"),
                Text("Pages", 100, 20, "{{{PageNumber}}} / {{{PageCount}}}"),
                Text("Parts", 150, 200, PartsTable.Replace("\r", "\r\r")),
                Text("Views", 400, 200, "View|Image\r{{{View.Name}}}|{{{Image(120, 60)}}}"));

            Assert.Null(warning);
            // Single asserts that the filled file has one page. TakeWhile stops at the Views
            // table's header, so its words do not mix into the parts check.
            var words = PageWords(output).Single().TakeWhile(w => w != "View").ToArray();
            Assert.Contains("Gearbox", words);
            // "3 / 3" means the template page is numbered after the two cover pages, even though
            // the filled file itself holds only that one page.
            Assert.Contains("3 / 3", string.Join(" ", words));
            // SkipWhile drops the title and page-number words. Each "Part i" name splits into two
            // words, followed by its "P-i" number.
            Assert.Equal(new[] { "Name", "Part", "Number", "Part", "1", "P-1", "Part", "2", "P-2" }, words.SkipWhile(w => w != "Name"));
            // No form fields remain in the output once the text fields have been filled.
            Assert.Empty(new PdfFormFieldExtractor().Extract(output));

            using (var pdf = UglyToad.PdfPig.PdfDocument.Open(output))
            {
                // There is one image because the model has one view. Its sample size comes
                // straight from the arguments of Image(120, 60).
                var image = pdf.GetPage(1).GetImages().Single();
                Assert.Equal(new[] { 120, 60 }, new[] { image.WidthInSamples, image.HeightInSamples });
                Assert.Contains("Front", pdf.GetPage(1).GetWords().Select(w => w.Text));
            }
        }

        [Fact]
        public void RowsThatDoNotFitGoOntoInsertedCopiesOfThePageUnderRepeatedHeaders()
        {
            // Thirty parts cannot fit in a field 150 points high, so the rows must spill onto more
            // than one page.
            var pages = PageWords(Fill(LoadModel(30), out _, Text("Parts", 100, 150, PartsTable)));

            Assert.True(pages.Length > 1);
            // Every page starts with "Name", which shows that the header row is repeated at the
            // top of each added page.
            Assert.All(pages, words => Assert.Equal("Name", words.First()));
            // The part numbers P-1 to P-30 appear in order across the pages, each exactly once, so
            // no row is lost or duplicated at a page break.
            Assert.Equal(Enumerable.Range(1, 30).Select(i => "P-" + i), pages.SelectMany(words => words.Where(w => w.StartsWith("P-"))));
        }

        [Theory]
        [InlineData("Gearbox", true)]
        [InlineData("Other", false)]
        public void IncludeKeepsOrRemovesTablesAndButtons(string modelName, bool included)
        {
            // LoadModel always names the model "Gearbox", so the "Gearbox" case includes the
            // content and the "Other" case removes it.
            var include = "INCLUDE=\"{{{Model.Name == '" + modelName + "'}}}\"";
            // The INCLUDE text is in the push button's field name and on the first line of the
            // text field's value.
            var output = Fill(LoadModel(1), out _,
                Field("Logo " + include, "/Btn", 50, 20, ""),
                Text("Parts", 100, 100, include + "\r" + PartsTable));

            // When included, the button keeps only the name "Logo", so the INCLUDE part has been
            // stripped. The filled Parts text field is never listed.
            Assert.Equal(included ? new[] { "Logo" } : new string[0], new PdfFormFieldExtractor().Extract(output).Keys);
            Assert.Equal(included, PageWords(output).Single().Contains("Name"));
        }

        [Fact]
        public void CustomItemsGiveRowsWithStyledCellsAndLinks()
        {
            // ITEMS gives a JavaScript array literal, and each element becomes one row, exposed as
            // Item. "Docs" therefore appears twice: once in the bold italic first cell and once as
            // the text of the link in the second cell.
            var output = Fill(LoadModel(1), out _, Text("Links", 100, 200,
                "Site|Link\r{{{Item.name}}} STYLE=\"font-weight: bold; font-style: italic\"|{{{Link(Item.name, Item.url)}}} " +
                "ITEMS=\"{{{[{name: 'Docs', url: 'https://example.com/docs'}, {name: 'Home', url: 'https://example.com/'}]}}}\""));

            using (var pdf = UglyToad.PdfPig.PdfDocument.Open(output))
            {
                var page = pdf.GetPage(1);
                // Ordering by left edge puts the first-column "Docs" at index 0 and the link text
                // at index 1.
                var docs = page.GetWords().Where(w => w.Text == "Docs").OrderBy(w => w.BoundingBox.Left).ToArray();

                Assert.Equal(2, docs.Length);
                Assert.Contains("BoldItalic", docs[0].Letters[0].FontName);
                Assert.DoesNotContain("Bold", docs[1].Letters[0].FontName);
                // There is one hyperlink per item, in row order.
                Assert.Equal(new[] { "https://example.com/docs", "https://example.com/" }, page.GetHyperlinks().Select(l => l.Uri));
                var link = page.GetHyperlinks()[0].Bounds;
                // The first link's rectangle must contain the centre of the linked "Docs" word, so
                // the link sits over its own text.
                Assert.InRange(docs[1].BoundingBox.Centroid.X, link.Left, link.Right);
                Assert.InRange(docs[1].BoundingBox.Centroid.Y, link.Bottom, link.Top);
            }
        }

        [Fact]
        public void UnknownAttributesGiveTheUndefinedValuesWarning()
        {
            // None of the parts from LoadModel has a "Colour" attribute. The fill still succeeds,
            // but it returns a warning and the cell shows "undefined".
            var output = Fill(LoadModel(1), out var warning, Text("Parts", 100, 100, "Name|Colour\r{{{Part.Name}}}|{{{Part.Colour}}}"));

            Assert.StartsWith("One or more undefined values were exported to PDF static table cells.", warning);
            Assert.Contains("No Part in the model has an attribute named 'Colour'.", warning);
            Assert.Contains("undefined", PageWords(output).Single());
        }

        [Theory]
        [InlineData("{{{Model.Name +* 1}}}", "Unexpected token '*':\n{{{Model.Name +* 1}}}\n               ^")]
        [InlineData("Name|Number\r{{{Part.Name +* 1}}}|{{{Part.Name}}}", "Unexpected token '*':\n{{{Part.Name +* 1}}}\n              ^")]
        [InlineData("{{{Part.Name}}}|{{{Part.Name}}}\rTotal|Sum STYLE=\"{{{'color: red'}}}\"", "Dynamic styles are not allowed in column headers.")]
        public void FieldErrorsNameTheFieldAndMarkTheSource(string value, string message)
        {
            var temporaryFiles = TemporaryFileCount();

            // Every message is expected to begin by naming the field, "Broken", on its own line.
            var exception = Assert.Throws<Exception>(() => Fill(LoadModel(1), out _, Text("Broken", 100, 100, value)));

            Assert.Equal("Error in PDF template field named 'Broken'.\n" + message, exception.Message);
            // The failed fill must leave the count of temporary files unchanged.
            Assert.Equal(temporaryFiles, TemporaryFileCount());
        }

        [Fact]
        public void ExportThatFailsAfterFillingTheTemplateLeavesNoTemporaryFile()
        {
            var format = new PdfFileFormat();
            var preferences = (PdfExportPreferences)format.ExportPreferences;
            preferences.CreateAttributeXmlFile = true;
            // CreateAttributeXmlFile makes the export also write an attribute XML file next to the
            // PDF, and the error is expected to name out.xml.
            preferences.TemplateSettings = new PdfTemplateSettings { TemplateFile = WriteTemplate(new[] { Text("Title", 50, 20, "{{{Model.Name}}}") }) };
            var temporaryFiles = TemporaryFileCount();

            // The target lies inside a randomly named folder that this test never creates.
            var result = format.WriteDocument(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "out.pdf"), LoadModel(1), 1, new ProgressTracker(), out _);

            Assert.False(result.Success);
            Assert.Contains("out.xml", result.ErrorMessage);
            Assert.Equal(temporaryFiles, TemporaryFileCount());
        }

        /// <summary>
        /// Uses the default EmbeddedFileNames of a new PdfTemplateSettings.
        /// </summary>
        private static string Fill(CadDocument model, out string warning, params (string Name, string Type, double Top, double Height, string Value)[] fields)
        {
            return Fill(model, out warning, new PdfTemplateSettings().EmbeddedFileNames, fields);
        }

        private static string Fill(CadDocument model, out string warning, string[] embeddedFiles, params (string Name, string Type, double Top, double Height, string Value)[] fields)
        {
            var preferences = new PdfExportPreferences { TemplateSettings = new PdfTemplateSettings { EmbeddedFileNames = embeddedFiles } };

            // Every test writes to the same filled.pdf, which works only because the tests run one
            // at a time.
            return StaticPdf.ProcessStaticFields(model, WriteTemplate(fields), out warning, preferences, Path.Combine(Path.GetTempPath(), "filled.pdf"));
        }

        private static (string, string, double, double, string) Text(string name, double top, double height, string value)
        {
            return Field(name, "/Tx", top, height, value);
        }

        /// <summary>
        /// Returns a tuple without element names, which fits positionally into the named params
        /// array of Fill and WriteTemplate.
        /// </summary>
        private static (string, string, double, double, string) Field(string name, string type, double top, double height, string value)
        {
            return (name, type, top, height, value);
        }

        /// <summary>
        /// Writes an A4 template with AcroForm fields of the given type ("/Tx" text, "/Btn" push button), name and
        /// default value, each 400 points wide with its top and height in points from the top of the page.
        /// </summary>
        private static string WriteTemplate((string Name, string Type, double Top, double Height, string Value)[] fields)
        {
            var document = new PdfSharp.Pdf.PdfDocument();
            var page = document.AddPage();
            var widgets = new PdfArray(document);

            foreach (var field in fields)
            {
                var widget = new PdfDictionary(document);
                document.Internals.AddObject(widget);
                widget.Elements["/T"] = new PdfString(field.Name);
                widget.Elements["/FT"] = new PdfName(field.Type);
                // 1 << 16 is the push-button bit of the field flags (bit 17 in the PDF standard's
                // numbering). Text fields get 0.
                widget.Elements["/Ff"] = new PdfInteger(field.Type == "/Btn" ? 1 << 16 : 0);
                widget.Elements["/Subtype"] = new PdfName("/Widget");
                // PDF y coordinates grow upward from the page bottom, and the A4 page is 842
                // points high. For example, Top 50 and Height 20 give a rectangle from y 772 to y
                // 792.
                widget.Elements["/Rect"] = new PdfRectangle(new XPoint(50, 842 - field.Top - field.Height), new XPoint(450, 842 - field.Top));
                // The default appearance is Helvetica at 10 points in black.
                widget.Elements["/DA"] = new PdfString("/Helv 10 Tf 0 g");
                // The template text, braces included, is stored as the field's default value,
                // written as a Unicode string.
                widget.Elements["/DV"] = new PdfString(field.Value, PdfStringEncoding.Unicode);
                // Each dictionary is both the field and its widget annotation, so one reference
                // serves the page's /Annots and the form's /Fields.
                widgets.Elements.Add(widget.Reference);
            }

            page.Elements["/Annots"] = widgets;
            var acroForm = new PdfDictionary(document);
            acroForm.Elements["/Fields"] = new PdfArray(document, widgets.Elements.ToArray());
            document.Internals.Catalog.Elements["/AcroForm"] = acroForm;

            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".pdf");
            document.Save(path);
            return path;
        }

        /// <summary>
        /// Loads a model "Gearbox" with a view "Front" whose parts "Part i" have the "Part Number" "P-i".
        /// </summary>
        private static CadDocument LoadModel(int partCount)
        {
            // Part i gets the "Part Number" attribute "P-i", for example "Part 2" gets "P-2".
            var parts = Enumerable.Range(1, partCount).Select(i => $"<part name=\"Part {i}\"><attribute name=\"Part Number\" value=\"P-{i}\"/></part>");
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xml");

            // The view's camera is given as position, target and up vectors.
            File.WriteAllText(path, "<model name=\"Gearbox\"><assembly name=\"Gearbox\">" + string.Concat(parts) +
                "</assembly><view name=\"Front\" position=\"0,0,1\" target=\"0,0,0\" up=\"0,1,0\"/></model>");
            return CadDocument.Load(path);
        }

        private static int TemporaryFileCount()
        {
            // Counts only names of the tmp*.tmp form made by Path.GetTempFileName. Files named
            // here from GetRandomFileName end in .pdf or .xml, so they are not counted.
            return Directory.GetFiles(Path.GetTempPath(), "tmp*.tmp").Length;
        }

        private static string[][] PageWords(string pdfFile)
        {
            using (var pdf = UglyToad.PdfPig.PdfDocument.Open(pdfFile))
            {
                // Returns one array of word texts per page, in page order.
                return pdf.GetPages().Select(page => page.GetWords().Select(word => word.Text).ToArray()).ToArray();
            }
        }
    }
}
