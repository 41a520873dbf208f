/*
 * Declares a single blocking download call that reports its outcome as a WebExceptionStatus.
 */
using System;
using System.Net;
using System.Threading;
using Torritix.Asimov.Update;

namespace Torritix.Asimov.Transfer
{
    public interface IHttpWebRequestFileTransferManager
    {
        /// <summary>
        /// Only appName, remote and local are required; proxy, cancellation, long timeout and
        /// interrupt callback are optional.
        /// </summary>
        WebExceptionStatus DownLoad(string appName, Uri remote, string local, ProxyInfo proxyInfo = null,
            CancellationToken? cancellationToken = null, bool useLongTimeOut=false, Action<IFileTransferOperation> interruptFunction = null);
    }
}
