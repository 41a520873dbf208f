using System;
using System.Net;

namespace Torritix.Asimov.Transfer
{
    /// <summary>
    /// Abstraction for the file transfer operation object.
    /// </summary>
    public interface IFileTransferOperation : ITransferOperation
    {
        /// <summary>
        /// Remote Uri of the file that we are downloading
        /// </summary>
        Uri RemoteUri { get; }

        /// <summary>
        /// Local path where the file will be stored
        /// </summary>
        string LocalPathName { get; }

        /// <summary>
        /// Total size of the file to be downloaded
        /// </summary>
        long TotalBytesToTransfer { get; }

        /// <summary>
        /// Bytes that are already downloaded.
        /// </summary>
        long BytesTransferred { get; }

        /// <summary>
        /// Credential to access the remote location.
        /// </summary>
        NetworkCredential ServerCredential { get; set; }

        /// <summary>
        /// Proxy object for accessing the remote location
        /// </summary>
        WebProxy Proxy { get; set; }
    }
}
