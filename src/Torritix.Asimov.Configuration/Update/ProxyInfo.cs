using System;

namespace Torritix.Asimov.Update
{
    /// <summary>
    /// The proxy that a download goes through.
    /// </summary>
    public class ProxyInfo
    {
        /// <summary>
        /// Address of the proxy
        /// </summary>
        public Uri Address { get; set; }

        /// <summary>
        /// Credential for the proxy, or null when it needs none
        /// </summary>
        public ProxyCredential Credential { get; set; }
    }
}
