// Stand-in for the SharpBits.Base wrapper of Windows' Background Intelligent Transfer Service (BITS),
// which no registry serves and this machine lacks: only the members that the library calls.
using System;

namespace SharpBits.Base
{
    /// <summary>
    /// A user name and password for the server or the proxy of a job.
    /// </summary>
    public class BitsCredentials
    {
        public string UserName { get; set; }

        public string Credential { get; set; }

        public AuthenticationScheme AuthenticationScheme { get; set; }

        public AuthenticationTarget AuthenticationTarget { get; set; }
    }

    /// <summary>
    /// How a job reaches the server.
    /// </summary>
    public class ProxySettings
    {
        public ProxySettings(ProxyUsage proxyUsage, string proxyList, string bypassList)
        {
            this.ProxyUsage = proxyUsage;
            this.ProxyList = proxyList;
            this.BypassList = bypassList;
        }

        public ProxyUsage ProxyUsage { get; private set; }

        /// <summary>
        /// The proxy as host:port.
        /// </summary>
        public string ProxyList { get; private set; }

        /// <summary>
        /// Hosts reached without the proxy, separated by semicolons.
        /// </summary>
        public string BypassList { get; private set; }
    }

    /// <summary>
    /// Bytes of a job: BytesTotal is ulong.MaxValue until the server tells the size.
    /// </summary>
    public class JobProgress
    {
        public ulong BytesTotal { get; internal set; }

        public ulong BytesTransferred { get; internal set; }
    }

    /// <summary>
    /// A file of a job.
    /// </summary>
    public class BitsFile
    {
        public string RemoteName { get; internal set; }

        public string LocalName { get; internal set; }
    }

    /// <summary>
    /// Why a job ended in error: the HTTP status code, or 0 where there was no response.
    /// </summary>
    public class BitsError
    {
        public int ErrorCode { get; internal set; }

        public string Description { get; internal set; }
    }

    public class NotificationEventArgs : EventArgs
    {
        public BitsJob Job { get; internal set; }
    }

    public class ErrorNotificationEventArgs : NotificationEventArgs
    {
        public BitsError Error { get; internal set; }
    }

    public class BitsInterfaceNotificationEventArgs : NotificationEventArgs
    {
    }
}
