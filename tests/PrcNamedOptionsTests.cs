/*
 * Checks that PrcFileFormat.SetNamedOptions, given options as a ListDictionary keyed by dotted
 * names, accepts the millimetre length unit and passes the two boolean flags on to the PRC export
 * options. It also checks that other units are refused, with one message for a recognised
 * non-millimetre unit and another for an unrecognised one.
 */
using System.Collections.Specialized;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Xunit;

namespace Selmevex.Pdf.Tests
{
    /// <summary>
    /// PRC named options.
    /// </summary>
    public class PrcNamedOptionsTests
    {
        private const string LengthUnitKey = "Selmevex.Core.CadAdapter.Export.Prc.LengthUnit";

        [Fact]
        public void MillimeterIsAcceptedAndFlagsReachTheExportOptions()
        {
            var format = new PrcFileFormat();

            var result = format.SetNamedOptions(new ListDictionary
            {
                { LengthUnitKey, "Millimeter" },
                { "Selmevex.Core.CadAdapter.Export.Prc.CompressMesh", true },
                { "Selmevex.Core.CadAdapter.Export.Prc.SoftwareStippling", true }
            });

            Assert.True(result.Success);
            Assert.True(format.GetPrcExportOptions().CompressMesh);
            Assert.True(format.GetPrcExportOptions().SoftwareStippling);
        }

        /// <summary>
        /// "Inch" is a known unit that is still refused, while "Furlong" is not recognised at all,
        /// so each gets its own message.
        /// </summary>
        [Theory]
        [InlineData("Inch", "Selmevex.Core.CadAdapter.Export.Prc.LengthUnit must be Millimeter")]
        [InlineData("Furlong", "Selmevex.Core.CadAdapter.Export.Prc.LengthUnit has bad setting: ")]
        public void OtherLengthUnitsAreRefused(string unit, string message)
        {
            var result = new PrcFileFormat().SetNamedOptions(new ListDictionary { { LengthUnitKey, unit } });

            Assert.False(result.Success);
            // StartsWith is used because the unrecognised-unit message continues after its colon
            // with text this test does not pin down.
            Assert.StartsWith(message, result.ErrorMessage);
        }
    }
}
