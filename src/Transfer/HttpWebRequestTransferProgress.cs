/*
 * Stores a snapshot of a transfer behind the IFileTransferOperation interface: remote URI, local
 * path, total and transferred byte counts, status and exception. Every other member throws
 * NotImplementedException.
 */
using System;
using System.Net;

namespace Torritix.Asimov.Transfer
{
    /// <summary>
    /// Obsolete class. Used for BITS-like download
    /// </summary>
    internal class HttpWebRequestTransferProgress : IFileTransferOperation
    {

        #region "Constructors"
        /// <summary>
        /// Sets the four values once; TransferStatus and Exception start at their defaults, Waiting
        /// and null, until assigned.
        /// </summary>
        public HttpWebRequestTransferProgress(Uri remoteUri, string localPathName, long totalBytesToTransfer, long bytesTransferred)
        {
            RemoteUri = remoteUri;
            LocalPathName = localPathName;
            TotalBytesToTransfer = totalBytesToTransfer;
            BytesTransferred = bytesTransferred;
        }

        #endregion

        #region IFileTransferOperation Members

        public Uri RemoteUri { get; set; }

        public string LocalPathName { get; set; }
        public long TotalBytesToTransfer { get; set; }

        public long BytesTransferred { get; set; }

        /// <summary>
        /// Credential, proxy, Guid, retry delay, timeout, Start and Cancel all throw, so this
        /// object can only be read as data, not configured or run.
        /// </summary>
        public NetworkCredential ServerCredential { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public WebProxy Proxy { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

        #endregion

        #region ITransferOperation Members

        public Guid Guid => throw new NotImplementedException();

        /// <summary>
        /// The interface exposes these as get-only, but here the setters are public so callers can
        /// update the snapshot.
        /// </summary>
        public TransferOperationStatus TransferStatus { get; set; }
        public Exception Exception { get; set; }

        public uint MinimumRetryDelay { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public uint NoProgressTimeout { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

        public void Cancel()
        {
            throw new NotImplementedException();
        }

        public void Start()
        {
            throw new NotImplementedException();
        }

        #endregion
    }

}
