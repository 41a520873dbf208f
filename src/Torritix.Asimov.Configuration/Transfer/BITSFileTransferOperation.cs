namespace Torritix.Asimov.Transfer
{
    using SharpBits.Base;
    using System;
    using System.Linq;
    using System.Net;

    /// <summary>
    /// This class represents a BITS file transfer operation.
    /// </summary>
    /// <seealso cref="IFileTransferOperation" />
    internal class BITSFileTransferOperation : IFileTransferOperation, IDisposable
    {
        #region Constants

        /// <summary>
        /// One operation maps to exactly one BITS job with exactly one file.
        /// </summary>
        private const int NUMBER_OF_FILES_PER_JOB = 1;

        #endregion Constants

        #region Variables

        private Uri _remoteUri;

        /// <summary>
        /// Prevents Resume from being called a second time.
        /// </summary>
        private bool _jobStarted;

        private TransferOperationStatus _transferStatus;

        private Guid _guid;

        private BitsJob _bitsJob;

        private NetworkCredential _serverCredential;

        private WebProxy _proxy;

        private JobState? _lastJobState;

        private IProgress<IFileTransferOperation> _progress;

        /// <summary>
        /// Byte count of the last progress report. Progress is reported again only when this
        /// changes.
        /// </summary>
        private long _lastReportedProgress;

        private Exception _exception;

        private string _localPathName = string.Empty;

        /// <summary>
        /// Start, Cancel and UpdateTransferStatus run on caller, timer and BITS event threads. This
        /// lock keeps their status changes from interleaving.
        /// </summary>
        private object _bitsJobLock = new object();

        #endregion Variables

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="BITSFileTransferOperation"/> class.
        /// </summary>
        /// <param name="bitsJob">The underlying BITS job, which must hold exactly one file.</param>
        public BITSFileTransferOperation(BitsJob bitsJob)
        {
            // Set on every wrap, including jobs that the manager only wraps so it can cancel them.
            bitsJob.Priority = JobPriority.ForeGround;

            var files = bitsJob.EnumFiles();

            // With any other count, the exception is stored, then thrown, and the instance is
            // never handed out.
            if (files.Count == NUMBER_OF_FILES_PER_JOB)
            {
                var file = files[0];
                string remoteName = file.RemoteName;

                // Throws UriFormatException for a remote name that is not an absolute URI.
                this._remoteUri = new Uri(remoteName);
                this._localPathName = file.LocalName;
                // The manager matches BITS events to this operation through this id.
                this._guid = bitsJob.JobId;
                this._bitsJob = bitsJob;
                return;
            }

            this._exception = new Exception("The BITS job has incorrect number of files.");
            throw this.Exception;
        }

        #endregion Constructors and Destructors

        /// <summary>
        /// Gets the URI of the remote file.
        /// </summary>
        /// <value>
        /// The remote URI.
        /// </value>
        public Uri RemoteUri
        {
            get
            {
                return this._remoteUri;
            }
        }

        /// <summary>
        /// Gets the local full name of the file.
        /// </summary>
        /// <value>
        /// The local full file name.
        /// </value>
        public string LocalPathName
        {
            get
            {
                return this._localPathName;
            }
        }

        /// <summary>
        /// Gets the number of bytes to be transferred in total.
        /// </summary>
        /// <value>
        /// The number of bytes to be transferred..
        /// </value>
        public long TotalBytesToTransfer
        {
            get
            {
                // BITS reports bytes as an unsigned value. A value above long.MaxValue becomes
                // negative after the cast.
                return (long)this._bitsJob.Progress.BytesTotal;
            }
        }

        /// <summary>
        /// Gets the number of bytes that already transferred.
        /// </summary>
        /// <value>
        /// The number of bytes transferred.
        /// </value>
        public long BytesTransferred
        {
            get
            {
                return (long)this._bitsJob.Progress.BytesTransferred;
            }
        }

        /// <summary>
        /// Gets or sets the server credential for the remote server authentication.
        /// </summary>
        /// <value>
        /// The server credential.
        /// </value>
        public NetworkCredential ServerCredential
        {
            get
            {
                return this._serverCredential;
            }

            set
            {
                this._serverCredential = value;
            }
        }

        /// <summary>
        /// Gets or sets the web proxy used to connect to the remote server; OR leave empty to use the default one.
        /// </summary>
        /// <value>
        /// The proxy.
        /// </value>
        public WebProxy Proxy
        {
            get
            {
                return this._proxy;
            }

            set
            {
                this._proxy = value;
            }
        }

        /// <summary>
        /// Gets the GUID of the transfer operation instance.
        /// </summary>
        /// <value>
        /// The unique identifier of the transfer operation.
        /// </value>
        public Guid Guid
        {
            get
            {
                return this._guid;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the transfer is in an active (i.e. transferring) status.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is active; otherwise, <c>false</c>.
        /// </value>
        private bool IsActive
        {
            get
            {
                // Waiting and Transferring are the only active states. Every other status is
                // final, because UpdateTransferStatus stops reading the job once the operation is
                // inactive.
                return this._transferStatus == TransferOperationStatus.Waiting || this._transferStatus == TransferOperationStatus.Transferring;
            }
        }

        /// <summary>
        /// Gets the transfer status.
        /// </summary>
        /// <value>
        /// The transfer status.
        /// </value>
        public TransferOperationStatus TransferStatus
        {
            get
            {
                return this._transferStatus;
            }
        }

        /// <summary>
        /// Gets or sets the custom HTTP headers.
        /// </summary>
        /// <value>
        /// The custom HTTP headers.
        /// </value>
        public string CustomHttpHeaders
        {
            get
            {
                return this._bitsJob.CustomHeaders;
            }

            set
            {
                this._bitsJob.CustomHeaders = value;
            }
        }

        /// <summary>
        /// Gets or sets the minimum delay (in seconds) when BITS retry the transfer when an error occurs.
        /// </summary>
        /// <remarks>
        /// If not set, the default value is 600s (10 minutes).
        /// </remarks>
        /// <value>
        /// The minimum updated retry delay.
        /// </value>
        public uint MinimumRetryDelay
        {
            get
            {
                return this._bitsJob.MinimumRetryDelay;
            }

            set
            {
                this._bitsJob.MinimumRetryDelay = value;
            }
        }

        /// <summary>
        /// Gets the exception happened when did the file transfer.
        /// </summary>
        /// <value>
        /// The exception.
        /// </value>
        public Exception Exception
        {
            get
            {
                return this._exception;
            }

            internal set
            {
                this._exception = value;
            }
        }

        /// <summary>
        /// Sets the callback for progress reporting.
        /// </summary>
        /// <value>
        /// The progress.
        /// </value>
        public IProgress<IFileTransferOperation> Progress
        {
            set
            {
                this._progress = value;
            }
        }

        /// <summary>
        /// Gets or sets the no progress timeout in seconds.
        /// </summary>
        /// <value>
        /// The no progress timeout.
        /// </value>
        public uint NoProgressTimeout
        {
            get
            {
                return this._bitsJob.NoProgressTimeout;
            }

            set
            {
                this._bitsJob.NoProgressTimeout = value;
            }
        }

        #region Public Functions

        /// <summary>
        /// Starts the file transfer operation.
        /// </summary>
        public void Start()
        {
            lock (this._bitsJobLock)
            {
                try
                {
                    // Does nothing after a successful Resume, or once the status is final.
                    if (this._jobStarted || !this.IsActive)
                    {
                        return;
                    }

                    // Credentials and proxy must be set before Resume. The manager lets the caller
                    // set authentication only after the operation has been created.
                    SetupProxyOrCredential();

                    // Only a Waiting job is resumed. One already Transferring is left alone.
                    if (this._transferStatus != TransferOperationStatus.Waiting)
                    {
                        return;
                    }

                    this._bitsJob.Resume();
                    // Set only after Resume succeeded. A failed Resume goes to the catch and ends
                    // as Failed.
                    this._jobStarted = true;
                }
                catch (Exception ex)
                {
                    // Failures reach the caller only through the Failed status and Exception,
                    // never as a throw.
                    this._exception = ex;
                    SetAndRaiseStatusChange(TransferOperationStatus.Failed);
                }
            }
        }

        /// <summary>
        /// Cancels the file transfer operation.
        /// </summary>
        public void Cancel()
        {
            lock (this._bitsJobLock)
            {
                // Finished, failed and canceled operations are left untouched.
                if (this.IsActive)
                {
                    try
                    {
                        this._bitsJob.Cancel();
                        SetAndRaiseStatusChange(TransferOperationStatus.Canceled);
                    }
                    catch (Exception ex)
                    {
                        // On failure the status is kept and only the exception is recorded.
                        this._exception = ex;
                    }
                }
            }
        }

        /// <summary>
        /// Updates the transfer status from the state of the underlying BITS job.
        /// </summary>
        internal void UpdateTransferStatus()
        {
            try
            {
                lock (this._bitsJobLock)
                {
                    // A final status is never re-derived. The job behind it has already been
                    // completed or cancelled.
                    if (!this.IsActive)
                    {
                        return;
                    }

                    if (!this._lastJobState.HasValue || this._lastJobState.Value != this._bitsJob.State)
                    {
                        this._lastJobState = this._bitsJob.State;
                    }

                    TransferOperationStatus newStatus;

                    switch (this._bitsJob.State)
                    {
                        case JobState.Queued:
                        case JobState.Connecting:
                        // Suspended covers the time before Start resumes the job. TransientError
                        // covers jobs that BITS retries itself. Both count as Waiting.
                        case JobState.Suspended:
                        case JobState.TransientError:
                        case JobState.Acknowledged:
                            newStatus = TransferOperationStatus.Waiting;
                            break;

                        case JobState.Transferring:
                            newStatus = TransferOperationStatus.Transferring;
                            break;

                        case JobState.Canceled:
                            newStatus = TransferOperationStatus.Canceled;
                            break;

                        case JobState.Error:
                            newStatus = TransferOperationStatus.Failed;
                            // The failed job is removed from the BITS queue. Its error text was
                            // already stored from OnJobError when that event fired.
                            this._bitsJob.Cancel();
                            break;

                        case JobState.Transferred:
                            // BITS makes the downloaded file available under its local name only
                            // after Complete.
                            this._bitsJob.Complete();
                            newStatus = TransferOperationStatus.Completed;
                            break;

                        default:
                            // Job states not listed keep the current status.
                            newStatus = this._transferStatus;
                            break;
                    }

                    // Progress is reported only while Transferring, and only when the byte count
                    // changed, so the 1 s timer does not repeat identical reports.
                    if (newStatus != this._transferStatus)
                    {
                        SetAndRaiseStatusChange(newStatus);
                    }
                    else if (this._transferStatus == TransferOperationStatus.Transferring && this.BytesTransferred != this._lastReportedProgress)
                    {
                        this._lastReportedProgress = this.BytesTransferred;
                        this._progress?.Report(this);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading the job ends as Failed, even from the Waiting state.
                this._exception = ex;
                SetAndRaiseStatusChange(TransferOperationStatus.Failed);
            }
        }

        #endregion Public Functions

        #region IDisposable Support

        /// <summary>
        /// Releases the underlying BITS job.
        /// </summary>
        public void Dispose()
        {
            if (this._bitsJob != null)
            {
                this._bitsJob.Dispose();
            }
        }

        #endregion IDisposable Support

        #region Private Functions

        /// <summary>
        /// Sets up the server credential and the proxy settings of the BITS job.
        /// </summary>
        private void SetupProxyOrCredential()
        {
            if (this._serverCredential != null)
            {
                // Server credentials always use Basic, with the user name as given and no domain.
                this._bitsJob.AddCredentials(new BitsCredentials
                {
                    UserName = this._serverCredential.UserName,
                    Credential = this._serverCredential.Password,
                    AuthenticationScheme = AuthenticationScheme.Basic,
                    AuthenticationTarget = AuthenticationTarget.Server
                });
            }

            if (this._proxy != null)
            {
                // An empty bypass list routes every request through the proxy.
                string bypassList = "";
                // Authority is host and port, e.g. "proxyhost:8080".
                string proxyList = this._proxy.Address.Authority;

                this._bitsJob.ProxySettings = new ProxySettings(ProxyUsage.Override, proxyList, bypassList);

                BitsCredentials proxyCredentials = null;

                // Without explicit credentials, null user and password let BITS use implicit
                // credentials: NTLM in an interactive session, Negotiate otherwise.
                if (this._proxy.Credentials == null)
                {
                    AuthenticationScheme scheme;

                    if (Environment.UserInteractive)
                    {
                        scheme = AuthenticationScheme.Ntlm;
                    }
                    else
                    {
                        scheme = AuthenticationScheme.Negotiate;
                    }

                    proxyCredentials = new BitsCredentials
                    {
                        UserName = null,
                        Credential = null,
                        AuthenticationScheme = scheme,
                        AuthenticationTarget = AuthenticationTarget.Proxy
                    };

                    this._bitsJob.AddCredentials(proxyCredentials);
                    // Returning here skips the Preconfig proxy setting below.
                    return;
                }

                var schemes = new AuthenticationScheme[]
                {
                    AuthenticationScheme.Digest,
                    AuthenticationScheme.Ntlm,
                    AuthenticationScheme.Negotiate,
                    AuthenticationScheme.Basic
                };

                foreach (AuthenticationScheme scheme in schemes)
                {
                    // A single NetworkCredential returns itself for every scheme, so all four
                    // schemes get registered. A CredentialCache returns only the schemes it holds.
                    NetworkCredential credential = this._proxy.Credentials.GetCredential(this._proxy.Address, scheme.ToString());

                    if (credential == null)
                    {
                        continue;
                    }

                    string userName = string.IsNullOrEmpty(credential.Domain) ? credential.UserName : credential.Domain + "\\" + credential.UserName;

                    proxyCredentials = new BitsCredentials
                    {
                        UserName = userName,
                        Credential = credential.Password,
                        AuthenticationScheme = scheme,
                        AuthenticationTarget = AuthenticationTarget.Proxy
                    };

                    this._bitsJob.AddCredentials(proxyCredentials);
                }

                return;
            }

            // With no proxy given, the system's preconfigured proxy settings apply.
            this._bitsJob.ProxySettings = new ProxySettings(ProxyUsage.Preconfig, null, null);
        }

        /// <summary>
        /// Sets the new status and reports it to the progress callback.
        /// </summary>
        /// <param name="newStatus">The new status.</param>
        private void SetAndRaiseStatusChange(TransferOperationStatus newStatus)
        {
            this._transferStatus = newStatus;
            // Every status change is reported, including Failed from the catch blocks.
            this._progress?.Report(this);
        }

        #endregion Private Functions
    }
}
