/*
 * Checks the first-page thumbnail of a PDF: a two-page file is written with PdfSharp and rendered
 * through DocToImage with the library's font and CMap folders. The bitmap's size and pixels are
 * then tested against the page's rotation. The count of temporary files matching *Repaired* is
 * taken before rendering and compared after each render, so a copy left behind by a good or a
 * damaged file fails the test.
 */
using System;
using System.Drawing;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Selmevex.Core.Component.Cad.Implementation.Documents;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Framework.Utility;
using Xunit;

namespace Selmevex.Pdf.Tests
{
    /// <summary>
    /// 2D PDF import: behind the licence check, the first-page thumbnail and the page count.
    /// </summary>
    public class DocToImageTests
    {
        [Fact]
        public void FirstPageIsRenderedTurnedWithThePageCount()
        {
            // The 2D import ends in its licence message even for a file that does not exist.
            Assert.Equal("Required license to read PDF files could not be obtained.",
                new Pdf2dFileFormat().ReadDocument("a.pdf", new CadDocument(), 1, new ProgressTracker()).ErrorMessage);

            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
            // Fonts must be resolvable before the XFont below is created.
            ceTe.DynamicPDF.Replacement.DejaVuFontResolver.EnsureInstalled();
            using (var document = new PdfDocument())
            {
                // A portrait page, red in its upper half, shown turned by 90 degrees clockwise.
                var page = document.AddPage();
                page.Width = XUnit.FromPoint(200);
                page.Height = XUnit.FromPoint(400);
                using (var graphics = XGraphics.FromPdfPage(page))
                {
                    graphics.DrawRectangle(XBrushes.Red, 0, 0, 200, 200);
                    graphics.DrawString("Page one", new XFont("Arial", 20), XBrushes.Black, 20, 300);
                }
                page.Rotate = 90;
                document.AddPage();
                document.Save(path);
            }
            var fonts = new DynamicThirdPartyPathUpdater();
            fonts.Update();
            // Both folders go into one string, joined by a semicolon.
            var fontList = fonts.GetCompletePdfLibraryFontPath() + ";" + fonts.GetCompletePdfLibraryFontCMapPath();
            var repairFiles = Directory.GetFiles(Path.GetTempPath(), "*Repaired*").Length;

            using (var bitmap = new DocToImage().GetFirstPageImage(fontList, path, out var pageCount))
            {
                Assert.Equal(2, pageCount);
                // The 200 by 400 point page is turned, so it renders at 2.56 pixels per point as
                // 1024 by 512. Its red band, page y 0 to 200, lands in columns 512 to 1024, so
                // column 768 is red. Column 100 maps back to a page y of about 361, below both the
                // band and the text, so it stays white.
                Assert.Equal(new Size(1024, 512), bitmap.Size);
                Assert.Equal(Color.Red.ToArgb(), bitmap.GetPixel(768, 256).ToArgb());
                Assert.Equal(Color.White.ToArgb(), bitmap.GetPixel(100, 100).ToArgb());
            }
            Assert.Equal(repairFiles, Directory.GetFiles(Path.GetTempPath(), "*Repaired*").Length);

            // A damaged file fails, and its repaired copy goes too.
            File.WriteAllText(path, "not a PDF");
            Assert.ThrowsAny<Exception>(() => new DocToImage().GetFirstPageImage(fontList, path, out _));
            Assert.Equal(repairFiles, Directory.GetFiles(Path.GetTempPath(), "*Repaired*").Length);
            File.Delete(path);
        }

        [Fact]
        public void MissingFontFolderIsAnError()
        {
            // The font folders are checked first: the PDF named here does not exist, yet the
            // message is about fonts.
            var error = Assert.Throws<Exception>(() => new DocToImage().GetFirstPageImage(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), "a.pdf", out _));

            Assert.Equal("Font directories do not exist for pdf page image extraction.", error.Message);
        }
    }
}
