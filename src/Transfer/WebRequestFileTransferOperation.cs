using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.Asimov.Transfer
{
    /// <summary>
    /// An object of this type downloads files over a chunk download protocol implemented using WebRequests.
    /// Currently FTP/SMB protocols are supported.
    /// </summary>
    internal abstract class WebRequestFileTransferOperation : IFileTransferOperation
    {
        #region ProtectedResources

        private const string LOG_MESSAGE_FORMAT = "{0} {1}";
        /// <summary>
        /// 128 KiB per read; each read that returns data raises ProgressChanged once.
        /// </summary>
        private const int STREAM_READ_BUFFER_SIZE = 128 * 1024;
        /// <summary>
        /// Seconds: 3 * 60 = 180, three minutes between retries by default.
        /// </summary>
        private const uint DEFAULT_MIN_RETRY_DELAY = 3 * 60;
        /// <summary>
        /// Total attempts, not retries: six attempts with up to five waits, about 15 minutes at the
        /// default delay.
        /// </summary>
        private const int DEFAULT_RETRY_COUNTS = 6;
        #endregion

        #region Fields
        /// <summary>
        /// Delay in seconds before next retry
        /// </summary>
        private uint _minimumRetryDelay = DEFAULT_MIN_RETRY_DELAY;

        /// <summary>
        /// Lock object for transfer status
        /// </summary>
        private object _statusLock = new object();

        /// <summary>
        /// Lock object for download operation lock
        /// </summary>
        private object _opLock = new object();

        /// <summary>
        /// NetworkCredential to access the remote resource. Used if the BITS transfer uses the local credentials to access the remote location, and would provide credentias otherwise. 
        /// </summary>
        private NetworkCredential _serverCredential;

        /// <summary>
        /// Proxy object to use to access the remote resource
        /// </summary>
        private WebProxy _proxy;

        /// <summary>
        /// Represents any exception happended during the transfer process
        /// </summary>
        private Exception _exception;

        /// <summary>
        /// Current transfer status
        /// </summary>
        private TransferOperationStatus _transferStatus;

        /// <summary>
        /// Protocol that we are using to transfer the file
        /// </summary>
        protected ProtocolMapper.ProtocolType _protocolType;

        /// <summary>
        /// Web request object being used to execute this transfer operation.
        /// </summary>
        protected WebRequest _request;

        /// <summary>
        /// Cancellation token source to cancel the waiting for retry
        /// </summary>
        private CancellationTokenSource _retryCancelToken = new CancellationTokenSource();

        /// <summary>
        /// Define webexceptions on which we want to retry the download operation.
        /// </summary>
        private List<WebExceptionStatus> _webExceptionRetryFilter = new List<WebExceptionStatus>
        {
            WebExceptionStatus.NameResolutionFailure,
            WebExceptionStatus.ConnectFailure,
            WebExceptionStatus.ReceiveFailure,
            WebExceptionStatus.SendFailure,
            WebExceptionStatus.ConnectionClosed,
            WebExceptionStatus.ProxyNameResolutionFailure,
            WebExceptionStatus.MessageLengthLimitExceeded,
            WebExceptionStatus.Timeout
        };

        /// <summary>
        /// Define SocketExceptions during which we shouldn't handle the error retyring, and handle error instantly
        /// </summary>
        private List<System.Net.Sockets.SocketError> _socketErrorNoRetryFilter = new List<System.Net.Sockets.SocketError>
        {
            System.Net.Sockets.SocketError.ConnectionRefused, //remote port refuses connection
            System.Net.Sockets.SocketError.NoRecovery, //recovery error with unspecific reason
        };

        /// <summary>
        /// Lives next to LocalPathName, so the final File.Move stays within one directory.
        /// </summary>
        private string _localTempPath;

        #endregion

        #region Protected Methods

        /// <summary>
        /// Open response stream. Must be implemented by all the derived classes. When response is not ready, return null stream.
        /// </summary>
        /// <returns>Stream interface to access the response stream</returns>
        protected abstract Task<Stream> OpenResponseStreamAsync();

        /// <summary>
        /// Returns true if the exception tells we can retry.
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        protected bool IsRetry(Exception ex)
        {
            bool retry = false;

            // IOException is retried only when it wraps a SocketException outside the no-retry
            // list; other IOExceptions, and any other exception type, are not.
            if (ex is IOException)
            {
                var innerEx = ex.InnerException as System.Net.Sockets.SocketException;
                if (innerEx != null) //retry SocketException except we decide no recovery on the specific situation.
                {
                    retry = !_socketErrorNoRetryFilter.Contains(innerEx.SocketErrorCode);
                }
            }
            else if (ex is WebException)
            {
                var webEx = ex as WebException;
                // RequestCanceled is absent from the filter, so an aborted request is never
                // retried.
                if (_webExceptionRetryFilter.Contains(webEx.Status))
                {
                    retry = true;
                }
            }

            return retry;
        }

        /// <summary>
        /// Report file transfer opertation error
        /// </summary>
        /// <param name="message"></param>
        /// <param name="tag"></param>
        /// <param name="ex"></param>
        protected void ReportTransferStatusFailed(string message, string tag, Exception ex)
        {
            // Both message and tag must be non-empty, otherwise ArgumentNullException is thrown
            // before any state changes.
            if (string.IsNullOrEmpty(message) || string.IsNullOrEmpty(tag))
            {
                throw new ArgumentNullException();
            }

            if (ex != null)
            {
                WebException wex = ex as WebException;
                // An FTP or HTTP response is turned into a TransferException carrying its status
                // code and description; without a response the original exception is kept, and a
                // null ex sets Exception to null.
                if (wex?.Response != null)
                {
                    if (wex.Response is FtpWebResponse)
                    {
                        FtpWebResponse ftpWebResponse = wex.Response as FtpWebResponse;
                        _exception = new TransferException(ftpWebResponse.StatusDescription , Convert.ToInt32(ftpWebResponse.StatusCode));
                    }
                    else if (wex.Response is HttpWebResponse)
                    {
                        HttpWebResponse httpWebResponse = wex.Response as HttpWebResponse;
                        _exception = new TransferException(httpWebResponse.StatusDescription , Convert.ToInt32(httpWebResponse.StatusCode));
                    }
                    else
                    {
                        _exception = ex;
                    }
                }
                else
                {
                    _exception = ex;
                }
            }
            else
            {
                _exception = ex;
            }

            // Set last so ProgressChanged handlers already see the new Exception.
            TransferStatus = TransferOperationStatus.Failed;
        }

        /// <summary>
        /// Creating web request with server credentials and proxy.
        /// </summary>
        /// <returns></returns>
        protected virtual WebRequest CreateRequest()
        {
            try
            {
                var request = WebRequest.Create(RemoteUri);

                // Left unset when null so the request keeps its default credentials and proxy.
                if (_serverCredential != null)
                {
                    request.Credentials = _serverCredential;
                }

                if (_proxy != null)
                {
                    request.Proxy = Proxy;
                }

                return request;
            }
            catch (Exception ex)
            {
                // Returns null with the error recorded in Exception; TransferStatus is not changed
                // here.
                _exception = ex;
                return null;
            }
        }
        #endregion

        #region Private Methods

        private async Task DownloadAsync()
        {
            int retryCount = 0;
            // Post-increment: the body runs with retryCount 1 to 6, so the check in the catch
            // fails the sixth attempt instead of waiting again.
            while (retryCount++ < DEFAULT_RETRY_COUNTS)
            {
                try
                {
                    // Captured before OpenResponseStreamAsync, because the subclass updates
                    // TotalBytesToTransfer there.
                    var prevTotalSize = TotalBytesToTransfer;
                    var responseStream = await OpenResponseStreamAsync().ConfigureAwait(false);
                    if (responseStream == null)
                    {
                        throw new Exception("Cannot open response stream.");
                    }

                    TransferStatus = TransferOperationStatus.Transferring;

                    FileMode fileMode;
                    // if the file is SMB, this is may be the retry request for the download operation when file has changed on the remote location during the transfer.
                    // In that case, remote file may have been changed, and we should delete the older version to restart the download operation.
                    if (this is SMBFileTransferOperation || prevTotalSize != TotalBytesToTransfer)
                    {
                        // Restart from an empty file when the source is SMB or its size changed
                        // since the last attempt. When the subclass sets the size, a first attempt
                        // compares 0 with, say, 1000 and starts here.
                        fileMode = FileMode.Create;
                        BytesTransferred = 0;
                    }
                    else
                    {
                        // Append keeps the bytes written by the earlier attempt, and
                        // BytesTransferred continues from that count.
                        fileMode = FileMode.Append;
                    }

                    int retrivedBytes = 0;

                    using (var output = File.Open(_localTempPath, fileMode))
                    {
                        var buffer = new byte[STREAM_READ_BUFFER_SIZE];
                        retrivedBytes = responseStream.Read(buffer, 0, STREAM_READ_BUFFER_SIZE);

                        while (retrivedBytes > 0)
                        {
                            // Counted before the write; an exception in Read or Write goes to the
                            // catch below and may be retried.
                            BytesTransferred += retrivedBytes;
                            output.Write(buffer, 0, retrivedBytes);
                            TransferStatus = TransferOperationStatus.Transferring;
                            retrivedBytes = responseStream.Read(buffer, 0, STREAM_READ_BUFFER_SIZE);
                        }

                        responseStream.Close();
                        buffer = null;
                    }

                    // The read loop only exits with retrivedBytes 0, so this is a size check; a
                    // byte count that differs from TotalBytesToTransfer fails with WEB-FTO-02 and
                    // is not retried.
                    if (retrivedBytes == 0 && BytesTransferred == TotalBytesToTransfer)
                    {
                        if (File.Exists(this.LocalPathName))
                        {
                            // File.Move throws when the destination exists, so an older file is
                            // removed first.
                            File.Delete(this.LocalPathName);
                        }

                        File.Move(this._localTempPath, this.LocalPathName);
                        this.TransferStatus = TransferOperationStatus.Completed;
                        break;
                    }
                    else
                    {
                        ReportTransferStatusFailed("Network disconnected, or transferred file size doesn't match the total file size.", "WEB-FTO-02", null);
                        break;
                    }
                }
                catch (Exception ex)
                {
                    var wex = ex as WebException;
                    // Cancel aborts the request, which shows up here as RequestCanceled.
                    if (wex != null && wex.Status == WebExceptionStatus.RequestCanceled)
                    {
                        TransferStatus = TransferOperationStatus.Canceled;
                        break;
                    }
                    else if (IsRetry(ex))
                    {
                        if (retryCount >= DEFAULT_RETRY_COUNTS)
                        {
                            ReportTransferStatusFailed("Failed to download the file even after the retry.", "WEB-FTO-06", ex);
                            break;
                        }
                        else
                        {
                            TransferStatus = TransferOperationStatus.Waiting;
                            // Returns true only when Cancel signals the token during the wait. A
                            // MinimumRetryDelay of 0 retries at once.
                            if (_retryCancelToken.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(MinimumRetryDelay)))
                            {
                                TransferStatus = TransferOperationStatus.Canceled;
                                break;
                            }
                            else
                            {
                                // A WebRequest serves a single response, so each retry builds a
                                // new one.
                                _request = CreateRequest();
                            }
                        }
                    }
                    else
                    {
                        ReportTransferStatusFailed("Failed to download file.", "WEB-FTO-03", ex);
                        break;
                    }
                }
            }

            // Runs on every exit from the loop; after success the temp file has already been moved
            // and nothing is deleted.
            if (File.Exists(this._localTempPath))
            {
                File.Delete(this._localTempPath);
            }
        }

        #endregion

        #region IFileTransferOperation Members
        /// <summary>
        /// Progress change event. To the user of this class, this is an abstraction of the file download progress.
        /// </summary>
        public event EventHandler<TransferOperationStatus> ProgressChanged;

        /// <summary>
        /// Uri from where we downloading the BaseFolder.
        /// </summary>
        public Uri RemoteUri { get; protected set; }

        /// <summary>
        /// Local file name
        /// </summary>
        public string LocalPathName { get; protected set; }

        /// <summary>
        /// Unique Id for the operation
        /// </summary>
        public Guid Guid { get; protected set; }

        /// <summary>
        /// Total number of bytes to be transferredBytes.
        /// </summary>
        public long TotalBytesToTransfer { get; protected set; }

        /// <summary>
        /// Number of bytes that are already transferrd.
        /// </summary>
        public long BytesTransferred { get; protected set; }

        /// <summary>
        /// Credential information for connecting with the remote site.
        /// </summary>
        public NetworkCredential ServerCredential
        {
            get
            {
                return _serverCredential;
            }
            set
            {
                _serverCredential = value;
            }
        }

        /// <summary>
        /// Proxy information for connecting with the remote site.
        /// </summary>
        public WebProxy Proxy
        {
            get
            {
                return _proxy;
            }
            set
            {
                _proxy = value;
            }
        }

        /// <summary>
        /// Current transfer status
        /// </summary>
        public TransferOperationStatus TransferStatus
        {
            get
            {
                return _transferStatus;
            }
            protected set
            {
                lock (_statusLock)
                {
                    var oldStatus = _transferStatus;
                    _transferStatus = value;
                    // Transferring is re-raised even when unchanged, so each buffer write reports
                    // progress.
                    if (oldStatus != _transferStatus || _transferStatus == TransferOperationStatus.Transferring) // The second conditioin is for indicating progress.
                    {
                        // BeginInvoke runs handlers asynchronously on the thread pool, so they may
                        // read BytesTransferred after it has moved on; the status argument is the
                        // value at raise time.
                        ProgressChanged?.BeginInvoke(this, _transferStatus, null, null);
                    }
                }
            }
        }
        /// <summary>
        /// Represents any exception happended during the transfer process
        /// </summary>
        public Exception Exception
        {
            get
            {
                return _exception;
            }
        }

        /// <summary>
        /// Minimum delay in seconds before retry, default is 3 minutes per requirement
        /// </summary>
        public uint MinimumRetryDelay
        {
            get
            {
                return this._minimumRetryDelay;
            }
            set
            {
                // Seconds; read at each retry wait, so a change affects the next wait.
                this._minimumRetryDelay = value;
            }
        }

        /// <summary>
        /// No progress timeout for this operation in seconds
        /// </summary>
        public uint NoProgressTimeout { get; set; }

        #endregion

        #region "Constructors"
        public WebRequestFileTransferOperation(Uri remoteUri, string localPathName, string appID)
        {
            this.RemoteUri = remoteUri;
            this.LocalPathName = localPathName;
            this.Guid = Guid.NewGuid();

            _protocolType = ProtocolMapper.GetProtocolType(remoteUri);

            FileInfo fileInfo = new FileInfo(this.LocalPathName);

            //since the file might contain illegal char to the FikeSystem. We use the Base64 form of the file name as the tempfile name. 
            string fileName = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(fileInfo.Name + appID)).Replace('/', '_');

            // The temp name is Base64 of the UTF-8 bytes of file name plus appID, with '/'
            // replaced since it separates paths. For "a.bin" plus "x" the name is "YS5iaW54".
            // Different appIDs get different temp files for the same target.
            this._localTempPath = System.IO.Path.Combine(fileInfo.DirectoryName, fileName);

            // _transferStatus already defaults to Waiting, so this raises no ProgressChanged.
            this.TransferStatus = TransferOperationStatus.Waiting;
        }

        #endregion

        #region "IFileTransferOperation Members"

        public virtual void Cancel()
        {
            if (_request != null)
            {
                try
                {
                    // Abort makes a pending response or read throw RequestCanceled; cancelling the
                    // token ends a retry wait early.
                    _request.Abort();
                    _retryCancelToken.Cancel();
                }
                catch (Exception ex)
                {
                    ReportTransferStatusFailed("Failed to cancel the operation", "WEB-FTO-05", ex);
                }
            }
            else
            {
                // Before Start there is no request, so the status is set directly.
                TransferStatus = TransferOperationStatus.Canceled;
            }
        }

        public virtual void Start()
        {
            lock (_opLock)
            {
                // The lock and null check make repeated Start calls do nothing once a request
                // exists.
                if (_request == null)
                {
                    try
                    {
                        if (File.Exists(_localTempPath))
                        {
                            // Leftover temp data is removed so the first attempt cannot append to
                            // it.
                            File.Delete(_localTempPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        ReportTransferStatusFailed("Failed to start download operation" ," WEB-FTO-04", ex);
                        return;
                    }

                    _request = CreateRequest();
                    // Starts the download in the background and returns at once; results arrive
                    // through TransferStatus, Exception and ProgressChanged.
                    Task.Run(() =>
                    {
                        return DownloadAsync();
                    });
                }
            }
        }

        #endregion
    }
}
