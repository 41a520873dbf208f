namespace Torritix.Asimov.Transfer
{
    using System;
    using System.Net;
    using System.Threading.Tasks;

    /// <summary>
    /// Implements a FTP file transfer operation.
    /// </summary>
    /// <seealso cref="WebRequestFileTransferOperation" />
    internal class FTPFileTransferOperation : WebRequestFileTransferOperation
    {
        #region Constants

        /// <summary>
        /// 30 000 ms read/write timeout for the RETR data stream.
        /// </summary>
        private const int DEFAULT_READWRITE_TIMEOUT = 30 * 1000;  // in ms

        /// <summary>
        /// Formats as prefix, ".", then appID. Requests with the same appID share one connection
        /// pool.
        /// </summary>
        private const string CONNECTION_GROUP_FORMAT = "{0}.{1}";

        #endregion Constants

        #region Variables

        private FtpWebRequest reqFileSize;

        private string _connectionGroup;

        #endregion Variables

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="FTPFileTransferOperation"/> class.
        /// </summary>
        /// <param name="remoteUri">The remote URI.</param>
        /// <param name="localPathName">Name of the local path.</param>
        /// <param name="appID">The application identifier.</param>
        /// <exception cref="ArgumentException">Invalid uri parameter! FTP-FTO-01</exception>
        public FTPFileTransferOperation(Uri remoteUri, string localPathName, string appID)
			: base(remoteUri, localPathName, appID)
        {
            // Only ftp URIs are accepted. Other schemes throw before any request is made.
            if (remoteUri.Scheme != Uri.UriSchemeFtp)
            {
                throw new ArgumentException("Invalid uri parameter! FTP-FTO-01");
            }

            // specify the connection group of the transfer request to do the connection pooling
            this._connectionGroup = string.Format(CONNECTION_GROUP_FORMAT, Literals.ASIMOV_LITERAL, appID);
        }

        #endregion Constructors and Destructors

        #region Overrides

        /// <summary>
        /// Cancels the file transfer operation.
        /// </summary>
        public override void Cancel()
        {
            base.Cancel();

            // The SIZE request is separate from the main request, so it is aborted here as well.
            if (this.reqFileSize != null)
            {
                this.reqFileSize.Abort();
            }
        }

        /// <summary>
        /// Creates the web request.
        /// </summary>
        /// <returns></returns>
        protected override WebRequest CreateRequest()
        {
            var webRequest = base.CreateRequest();

            var ftpRequest = webRequest as FtpWebRequest;

            if (ftpRequest != null)
            {
                ftpRequest.ConnectionGroupName = this._connectionGroup;

                // Keep-alive lets the SIZE and RETR requests reuse pooled connections within the
                // group.
                ftpRequest.KeepAlive = true;

                return webRequest;
            }

            // Null when the base created a non-FTP request. Callers treat null as failure.
            return null;
        }

        /// <summary>
        /// Opens the response stream.
        /// <para />
        /// Note: For FTP file transfer, if the web proxy is specified we do not know the correct total bytes 
        /// to transfer, as we cannot send the separate "SIZE" command through proxy.
        /// </summary>
        /// <returns></returns>
        protected override async Task<System.IO.Stream> OpenResponseStreamAsync()
        {
            if (this.Proxy == null)
            {
                // If proxy is null, it means we can send separate command via the TCP connection, otherwise not.
                this.TotalBytesToTransfer = await getFileSizeAsync().ConfigureAwait(continueOnCapturedContext: false);

                // A negative size means no request could be created or the server reported no
                // length. The download is not started.
                if (this.TotalBytesToTransfer < 0)
                {
                    // File not found or any error happens while getting the file size.
                    this.TransferStatus = TransferOperationStatus.Failed;
                    return null;
                }
            }

            var ftpRequest = this._request as FtpWebRequest;

            if (ftpRequest != null)
            {
                // Download (RETR) command
                this._request.Method = "RETR";
                ftpRequest.ReadWriteTimeout = DEFAULT_READWRITE_TIMEOUT;  // set the read/write time out to 30 s
                // Resumes from the bytes already transferred; 0 on the first attempt.
                ftpRequest.ContentOffset = this.BytesTransferred;
            }
            else
            {
                this.TransferStatus = TransferOperationStatus.Failed;
                return null;
            }

            // Status change to transferring will be taken care outside of this function.
            var response = await ftpRequest.GetResponseAsync().ConfigureAwait(continueOnCapturedContext: false) as FtpWebResponse;

            if (response == null)
            {
                this.TransferStatus = TransferOperationStatus.Failed;
                return null;
            }

            if (this.Proxy != null)
            {
                // Through a proxy, the total comes from the response and can be -1 when the length
                // is unknown.
                this.TotalBytesToTransfer = response.ContentLength;
            }

            // Return the response stream for download.
            return response.GetResponseStream();
        }

        #endregion Overrides

        #region Private Functions

        /// <summary>
        /// Gets the size of the file.
        /// </summary>
        /// <returns></returns>
        private async Task<long> getFileSizeAsync()
        {
            // Needs its own request, since an FtpWebRequest sends only one command. Kept in a
            // field so Cancel can abort it.
            this.reqFileSize = this.CreateRequest() as FtpWebRequest;

            if (this.reqFileSize == null)
            {
                return -1;
            }
            else
            {
                this.reqFileSize.Method = "SIZE";

                var response = await this.reqFileSize.GetResponseAsync().ConfigureAwait(continueOnCapturedContext: false);

                long size = response.ContentLength;

                // Closing returns the connection to the group before RETR runs.
                response.Close();

                return size;
            }
        }

        #endregion Private Functions
    }
}
