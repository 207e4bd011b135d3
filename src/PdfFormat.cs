/*
 * Base for PDF file formats that decides whether reading and writing are licensed, asking the
 * license manager about the format's read or write bit.
 */
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Configure;
using Selmevex.Core.Framework.Factory;
using Licensing = Selmevex.Core.Framework.Licensing;
using CadFileFormat = Selmevex.Core.Component.Cad.Implementation.Formats.CadFileFormat;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    [NoAutoLoad]
    public abstract class PdfFormat : CadFileFormat
    {
        
        public override bool ReadLicensed
        {
            get
            {
                // Only for bit 55480 does an enabled advanced-format license also count. With that
                // bit disabled but an advanced format enabled, the result is true; every other bit
                // needs its own enablement.
                if (ReadBit == 55480)
                    return Licensing.CoreLicenseManager.AreBitsEnabled(ReadBit) ||
                                Licensing.CoreLicenseManager.AreAnyAdvancedFormatsEnabled();
                return Licensing.CoreLicenseManager.AreBitsEnabled(ReadBit);
            }
        }
        public override bool WriteLicensed
        {
            get
            {
                // The same rule as ReadLicensed, applied to WriteBit.
                if (WriteBit == 55480)
                    return Licensing.CoreLicenseManager.AreBitsEnabled(WriteBit)  ||
                        Licensing.CoreLicenseManager.AreAnyAdvancedFormatsEnabled();
                return Licensing.CoreLicenseManager.AreBitsEnabled(WriteBit);
            }
        }
    }
}
