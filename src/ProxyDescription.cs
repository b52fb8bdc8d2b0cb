using System.Net;

namespace JaldeMex.SesuBrick.DAD
{
    /// <summary>
    /// Describes proxy
    /// </summary>
    public class ProxyDescription
    {
        /// <summary>
        /// Proxy Address
        /// </summary>
        public string ProxyAddress { get; set; }
        /// <summary>
        /// Proxy Credential
        /// </summary>
        public NetworkCredential ProxyCredential { get; set; }
    }
}
