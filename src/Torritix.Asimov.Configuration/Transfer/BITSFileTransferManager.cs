namespace Torritix.Asimov.Transfer
{
    using FrameworkCore;
    using SharpBits.Base;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading.Tasks;
    using System.Timers;

    /// <summary>
    /// This class implements the BITS functionality.
    /// </summary>
    /// <seealso cref="IFileTransferManager" />
    internal class BITSFileTransferManager : IFileTransferManager
    {
        #region Constants

        // The interval to check the update of BITS jobs
        private const int JOB_UPDATE_INTERVAL = 1000;      // in ms

        /// <summary>
        /// Joins the fixed prefix and the hash in job names. The cleanup of unreadable jobs also
        /// relies on it, recognizing this component's jobs by the prefix plus this separator.
        /// </summary>
        private const char JOB_NAME_SEPERATOR = '.';

        #endregion Constants

        #region Variables

        // This timer is used to do periodic update of BITS jobs
        private Timer _updateJobTimer;

        // The current application ID
        private string _appID;

        // List of IFileTransferOperations
        private List<IFileTransferOperation> _fileTransferOperations;

        // BitsManager to manager BITS operations
        private BitsManager _BITS;

        #endregion Variables

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="BITSFileTransferManager"/> class.
        /// </summary>
        /// <param name="appID">The application identifier.</param>
        public BITSFileTransferManager(string appID)
        {
            // The same appID is sent as User-Agent and mixed into every job-name hash, so each
            // appID only ever recognizes its own jobs.
            this._appID = appID;

            this._fileTransferOperations = new List<IFileTransferOperation>();

            // Each handler below ignores jobs that no tracked operation maps to, such as jobs of
            // other appIDs.
            this._BITS = new BitsManager();

            // BITS event handling
            this._BITS.OnInterfaceError += BITS_OnInterfaceError;
            this._BITS.OnJobAdded += BITS_OnJobAdded;
            this._BITS.OnJobModified += BITS_OnJobModified;
            this._BITS.OnJobRemoved += BITS_OnJobRemoved;
            this._BITS.OnJobTransferred += BITS_OnJobTransferred;
            this._BITS.OnJobError += BITS_OnJobError;
        }

        #endregion Constructors and Destructors

        #region IFileTransferManager implementation

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        /// <returns>True if success</returns>
        public bool Initialize()
        {
            // Leftover jobs are cancelled before the timer starts, so polling never sees them.
            ReloadAndCancelExistingBITSJobs();

            // Polling every 1000 ms refreshes all tracked operations in addition to the BITS
            // events. System.Timers.Timer raises Elapsed on thread-pool threads.
            this._updateJobTimer = new Timer();
            this._updateJobTimer.Elapsed += UpdateJobTimerCallback;
            this._updateJobTimer.Interval = JOB_UPDATE_INTERVAL;
            this._updateJobTimer.Enabled = true;

            return true;
        }

        /// <summary>
        /// Creates the operation.
        /// </summary>
        /// <param name="remoteUri">The remote URI.</param>
        /// <param name="localPathName">Name of the local full path.</param>
        /// <returns></returns>
        public Task<IFileTransferOperation> CreateOperationAsync(Uri remoteUri, string localPathName, IProgress<IFileTransferOperation> progress)
        {
            // Job creation runs on a background thread; any exception faults the returned task
            // rather than being thrown to the caller.
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    var fileTransferOperation = CreateBITSTransferOperation(remoteUri, localPathName);

                    // Null means BITS returned no job. Null is then handed back as the task
                    // result, and nothing is tracked.
                    if (fileTransferOperation != null)
                    {
                        fileTransferOperation.Progress = progress;

                        // BITS job cannot be started here as we need to set the authentication first, which happens after this function call returns.

                        lock (this._fileTransferOperations)
                        {
                            // Newest first only affects list order. Lookups match by Guid, which
                            // is unique per job.
                            this._fileTransferOperations.Insert(0, fileTransferOperation);
                        }
                    }

                    return (IFileTransferOperation)fileTransferOperation;
                }
                catch (Exception)
                {
                    throw;
                }
            });
        }

        /// <summary>
        /// Gets the list of operations.
        /// </summary>
        /// <returns></returns>
        public Task<IReadOnlyList<ITransferOperation>> GetOperationListAsync()
        {
            lock (this._fileTransferOperations)
            {
                // Returns a copy taken under the lock, so callers can enumerate while events and
                // the timer run.
                return Task.FromResult((IReadOnlyList<ITransferOperation>)this._fileTransferOperations.ToList().AsReadOnly());
            }
        }

        #endregion IFileTransferManager implementation

        #region BITS Job Event Handling

        /// <summary>
        /// Bits the on interface error.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="BitsInterfaceNotificationEventArgs"/> instance containing the event data.</param>
        private void BITS_OnInterfaceError(object sender, BitsInterfaceNotificationEventArgs e)
        {
            // Events for jobs that are not tracked are dropped.
            var op = SelectTransferOperationByJob(e.Job);

            if (op != null)
            {
                op.UpdateTransferStatus();
            }
        }

        /// <summary>
        /// Bitses the on job added.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="NotificationEventArgs"/> instance containing the event data.</param>
        private void BITS_OnJobAdded(object sender, NotificationEventArgs e)
        {
            var op = SelectTransferOperationByJob(e.Job);

            if (op != null)
            {
                op.UpdateTransferStatus();
            }
        }

        /// <summary>
        /// Bitses the on job modified.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="NotificationEventArgs"/> instance containing the event data.</param>
        private void BITS_OnJobModified(object sender, NotificationEventArgs e)
        {
            var op = SelectTransferOperationByJob(e.Job);

            if (op != null)
            {
                op.UpdateTransferStatus();
            }
        }

        /// <summary>
        /// Bitses the on job removed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="NotificationEventArgs"/> instance containing the event data.</param>
        private void BITS_OnJobRemoved(object sender, NotificationEventArgs e)
        {
            var op = SelectTransferOperationByJob(e.Job);

            if (op != null)
            {
                op.UpdateTransferStatus();
            }
        }

        /// <summary>
        /// Bitses the on job transferred.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="NotificationEventArgs"/> instance containing the event data.</param>
        private void BITS_OnJobTransferred(object sender, NotificationEventArgs e)
        {
            var op = SelectTransferOperationByJob(e.Job);

            if(op != null)
            {
                op.UpdateTransferStatus();
            }
        }

        /// <summary>
        /// Bitses the on job error.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="NotificationEventArgs"/> instance containing the event data.</param>
        private void BITS_OnJobError(object sender, ErrorNotificationEventArgs e)
        {
            var op = SelectTransferOperationByJob(e.Job);

            if (op != null)
            {
                // The exception is stored before the status update, so the progress callback
                // already sees it when the status turns to Failed.
                op.Exception = new TransferException(e.Error.Description, e.Error.ErrorCode);

                op.UpdateTransferStatus();
            }
        }

        /// <summary>
        /// Gets the matched <see cref="IFileTransferOperation"/> that is mapped to same underlying BitsJob.
        /// </summary>
        /// <param name="job">The job.</param>
        /// <returns></returns>
        private BITSFileTransferOperation SelectTransferOperationByJob(BitsJob job)
        {
            IFileTransferOperation op;

            lock (this._fileTransferOperations)
            {
                // Guid is the BITS JobId, which the operation copies from its job.
                op = this._fileTransferOperations.FirstOrDefault(o => o.Guid == job.JobId);
            }

            if (op != null)
            {
                // Null for tracked operations that are not BITS-based.
                return op as BITSFileTransferOperation;
            }
            else
            {
                return null;
            }
        }

        #endregion BITS Job Event Handling

        #region Private Functions

        /// <summary>
        /// Creates the BITS transfer operation.
        /// </summary>
        /// <param name="remoteUri">The remote URI.</param>
        /// <param name="localPathName">Name of the local full path.</param>
        /// <returns>If success, a BITSFileTransferOperation object is returned; Otherwise, return null.</returns>
        private BITSFileTransferOperation CreateBITSTransferOperation(Uri remoteUri, string localPathName)
        {
            // The name depends only on appID and URL, so a later run with the same appID can
            // recognize the job and cancel it.
            string jobName = MakeBITSJobName(remoteUri.ToString());
            var bitsJob = this._BITS.CreateJob(jobName, JobType.Download);
            BITSFileTransferOperation op;

            if (bitsJob != null)
            {
                try
                {
                    // Each custom header line ends with a newline. Setting CustomHttpHeaders later
                    // replaces this header.
                    bitsJob.CustomHeaders = "User-Agent: " + this._appID + System.Environment.NewLine;

                    // The job must hold exactly one file, or the operation constructor throws.
                    bitsJob.AddFile(remoteUri.ToString(), localPathName);

                    op = new BITSFileTransferOperation(bitsJob);
                }
                catch (Exception)
                {
                    // A half-configured job is cancelled so it does not stay in the BITS queue.
                    // The error still reaches the caller.
                    bitsJob.Cancel();
                    throw;
                }
            }
            else
            {
                return null;
            }            

            return op;
        }

        /// <summary>
        /// Reloads the existing BITS jobs and cancel them.
        /// </summary>
        private void ReloadAndCancelExistingBITSJobs()
        {
            // Lists every job visible to BITS, including jobs of other applications.
            var dictJobs = this._BITS.EnumJobs();

            int numProcessedJob = 0;

            // We cannot reuse the jobs, as there is no option to set the "Authentication" for them before resuming the job.
            // This will result in "No response from the server" error.
            foreach (KeyValuePair<Guid, BitsJob> kvp in dictJobs)
            {
                try
                {
                    // The constructor throws for jobs without exactly one file or with an
                    // unparsable remote name; such jobs end up in the catch. Disposing releases
                    // only the wrapper.
                    using (BITSFileTransferOperation op = new BITSFileTransferOperation(kvp.Value))
                    {
                        // Only process the job is generated by us, it could be created with different appId
                        string jobName = MakeBITSJobName(op.RemoteUri.ToString());

                        // Matches only when the job was created with this appID and this URL.
                        if (kvp.Value.DisplayName.Equals(jobName))
                        {
                            op.Cancel();
                            numProcessedJob++;
                        }
                    }
                }
                catch (Exception)
                {
                    // A job that cannot be read is cancelled only when its name says it is one of ours.
                    if (kvp.Value.DisplayName.StartsWith(Literals.ASIMOV_LITERAL + JOB_NAME_SEPERATOR))
                    {
                        kvp.Value.Cancel();
                    }
                }
            }
        }

        /// <summary>
        /// Makes the BITS job name.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <returns></returns>
        private string MakeBITSJobName(string url)
        {
            // SHA-1 only builds a stable name here and yields 20 bytes.
            using (SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider())
            {
                byte[] urlHash = sha1.ComputeHash(Encoding.UTF8.GetBytes(this._appID + url));

                return string.Format("{0}{1}{2}", Literals.ASIMOV_LITERAL, JOB_NAME_SEPERATOR, ConvertEx.HexStringEncode(urlHash));
            }
        }

        /// <summary>
        /// Updates the jobs.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="ElapsedEventArgs"/> instance containing the event data.</param>
        private void UpdateJobTimerCallback(object sender, ElapsedEventArgs e)
        {
            // The returned task is already complete, so .Result does not block. Iterating the
            // snapshot keeps the list lock free during status updates.
            foreach (var item in this.GetOperationListAsync().Result)
            {
                var bitsTransferOperation = item as BITSFileTransferOperation;

                if (bitsTransferOperation != null)
                {
                    bitsTransferOperation.UpdateTransferStatus();
                }
            }
        }

        #endregion Private Functions

        #region IDisposable Support

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        public void Dispose()
        {
            // Stops further polling before the operations are cancelled.
            this._updateJobTimer?.Dispose();

            foreach (var operation in this.GetOperationListAsync().Result)
            {
                // Cancel does nothing for operations that are no longer Waiting or Transferring.
                operation.Cancel();
            }
        }

        #endregion IDisposable Support
    }
}
