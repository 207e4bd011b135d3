using System.IO;
using Selmevex.Core.Component.Cad.Implementation.Formats;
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
