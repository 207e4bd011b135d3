/*
 * Calls the public read and write entry points of the PDF and PRC formats with no licence present.
 * Each must return a failed result carrying its own licence message, even though the documents are
 * empty and the files do not exist.
 */
using Selmevex.Core.Component.Cad.Implementation.Documents;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Framework.Utility;
using Xunit;

namespace Selmevex.Pdf.Tests
{
    /// <summary>
    /// Reading and writing end in their licence messages: this machine has no licence.
    /// </summary>
    public class LicenceTests
    {
        [Fact]
        public void ReadingAPdfIsRefused()
        {
            var result = new PdfFileFormat().ReadDocument("model.pdf", new CadDocument(), 1, new ProgressTracker());

            Assert.False(result.Success);
            Assert.Equal("Required license to read PDF files could not be obtained.", result.ErrorMessage);
        }

        [Fact]
        public void WritingPrcIsRefused()
        {
            var result = new PrcFileFormat().WriteDocument("model.prc", new CadDocument(), 1, new ProgressTracker());

            Assert.False(result.Success);
            Assert.Equal("Required license to write Adobe PRC files could not be obtained.", result.ErrorMessage);
        }
    }
}
