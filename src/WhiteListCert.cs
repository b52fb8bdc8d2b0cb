using System.Collections.Generic;

namespace JaldeMex.SesuBrick.DAD
{
    /// <summary>
    /// Class to check for specific certificates we trust.
    /// </summary>
    public static class WhiteListCert
    {
        /// <summary>
        /// Trusted addresses and their descriptions
        /// </summary>
        internal static readonly Dictionary<string, string> CertificateMap = new Dictionary<string, string>()
        {
            { StringTable.GetString43(), StringTable.GetString44() },
            { StringTable.GetString45(), StringTable.GetString46() }
        };

        /// <summary>
        /// Trusted notification servers
        /// </summary>
        internal static readonly List<string> CertificateList = new List<string>()
        {
            StringTable.GetString47(),
            StringTable.GetString48(),
            StringTable.GetString49(),
            StringTable.GetString50(),
            StringTable.GetString51()
        };

        /// <summary>
        /// Trusted certificate information
        /// </summary>
        internal static readonly string CertificateThumbprint = StringTable.GetString52();

        /// <summary>
        /// Further trusted certificate information
        /// </summary>
        internal static readonly Dictionary<string, string> SecondaryCertificateMap = new Dictionary<string, string>()
        {
            { StringTable.GetString53(), StringTable.GetString54() },
            { StringTable.GetString55(), StringTable.GetString56() }
        };

        /// <summary>
        /// Further trusted servers
        /// </summary>
        internal static readonly List<string> SecondaryCertificateList = new List<string>()
        {
            StringTable.GetString48()
        };

        /// <summary>
        /// Sub-string for certificate validation
        /// </summary>
        internal static readonly string CertificateSubject = StringTable.GetString57();

        /// <summary>
        /// Limit used by certificate checks
        /// </summary>
        internal static readonly int CertificateCheckLimit = 10;
    }
}
