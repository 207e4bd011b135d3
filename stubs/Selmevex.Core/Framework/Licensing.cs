// Stand-in for the Selmevex Core host's licence manager (host program, not part of this repository).
// This machine holds no licence: no bit is enabled and no advanced format is licensed.

namespace Selmevex.Core.Framework.Licensing
{
    /// <summary>
    /// Answers licence questions of the format plug-ins.
    /// </summary>
    public static class CoreLicenseManager
    {
        /// <summary>
        /// True when every asked licence bit is enabled; without a licence only "no bit" (0) is.
        /// </summary>
        public static bool AreBitsEnabled(int bits)
        {
            return bits == 0;
        }

        /// <summary>
        /// True when any advanced format is licensed; never without a licence.
        /// </summary>
        public static bool AreAnyAdvancedFormatsEnabled()
        {
            return false;
        }
    }
}
