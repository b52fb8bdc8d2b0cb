using System.Collections.Generic;

namespace JaldeMex.SesuBrick.DAD
{
    /// <summary>
    /// Class to check for specific certificates we trust.
    /// </summary>
    public static class WhiteListCert
    {
        /// <summary>
        /// Thumbprints of the trusted root certificates and their public keys; a signing chain ends at one of them.
        /// </summary>
        internal static readonly Dictionary<string, string> RootCertificatePins = new Dictionary<string, string>()
        {
            { StringTable.GetString43(), StringTable.GetString44() },
            { StringTable.GetString45(), StringTable.GetString46() }
        };

        /// <summary>
        /// Node elements left out of the payload that the metadata signature covers.
        /// </summary>
        internal static readonly List<string> MetadataExcludedElements = new List<string>()
        {
            StringTable.GetString47(),
            StringTable.GetString48(),
            StringTable.GetString49(),
            StringTable.GetString50(),
            StringTable.GetString51()
        };

        /// <summary>
        /// Key of the metadata signature among a node's signatures.
        /// </summary>
        internal static readonly string MetadataSignatureKey = StringTable.GetString52();

        /// <summary>
        /// Thumbprints and public keys of the certificates trusted to sign revocation lists.
        /// </summary>
        internal static readonly Dictionary<string, string> RevocationListSignerPins = new Dictionary<string, string>()
        {
            { StringTable.GetString53(), StringTable.GetString54() },
            { StringTable.GetString55(), StringTable.GetString56() }
        };

        /// <summary>
        /// Revocation list elements left out of the payload that its signature covers.
        /// </summary>
        internal static readonly List<string> RevocationListExcludedElements = new List<string>()
        {
            StringTable.GetString48()
        };

        /// <summary>
        /// Key of the issuer's signature among a revocation list's signatures.
        /// </summary>
        internal static readonly string RevocationListSignatureKey = StringTable.GetString57();

        /// <summary>
        /// Most certificates walked up a signing chain before it is refused.
        /// </summary>
        internal static readonly int MaxCertificateChainLength = 10;
    }
}
