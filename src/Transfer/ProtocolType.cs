using System;
using System.Linq;

namespace Torritix.Asimov.Transfer
{
    /// <summary>
    /// Provides methods to map transfer related class to protocol types.
    /// </summary>
    public static class ProtocolMapper
    {
        #region "Public Types"
        /// <summary>
        /// List of supported protocol types
        /// </summary>
        public enum ProtocolType
        {
            UNKNOWN = 0,
            HTTP = 1,
            HTTPS = 2,
            SMB = 3,
            FTP = 4
        };
        #endregion

        #region "Public Methods"
        /// <summary>
        /// Identifies protocol type from the URI.
        /// </summary>
        /// <param name="remoteUri"></param>
        /// <returns></returns>
        public static ProtocolType GetProtocolType(Uri remoteUri)
        {
            if (remoteUri.Scheme == Uri.UriSchemeHttp)
            {
                return ProtocolType.HTTP;
            }
            if (remoteUri.Scheme == Uri.UriSchemeHttps)
            {
                return ProtocolType.HTTPS;
            }
            if (remoteUri.Scheme == Uri.UriSchemeFile)
            {
                return ProtocolType.SMB;
            }
            if (remoteUri.Scheme == Uri.UriSchemeFtp)
            {
                return ProtocolType.FTP;
            }

            return ProtocolType.UNKNOWN;
        }
        #endregion
    }
}
