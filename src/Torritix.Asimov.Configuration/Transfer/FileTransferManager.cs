namespace Torritix.Asimov.Transfer
{
    using FrameworkCore;
    using Logger;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;

    using static Torritix.Asimov.Transfer.ProtocolMapper;

    /// <summary>
    /// This class implements the file transfer management.
    /// </summary>
    /// <seealso cref="IFileTransferManager" />
    internal class FileTransferManager : IFileTransferManager
    {
        #region Variables

        // Manager for HTTP and HTTPS transfers
        private BITSFileTransferManager _bitsManager;

        // Manager for SMB and FTP transfers
        private WebRequestFileTransferManager _webRequestManager;

        #endregion Variables

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="FileTransferManager"/> class.
        /// </summary>
        /// <param name="appID">How you would like your application to be identified. This string 
        /// is mainly used for future network statistics and debugging purpose.</param>
        /// <exception cref="System.ArgumentException">Invalid argument.</exception>
        public FileTransferManager(string appID)
        {
            // appID names BITS jobs and FTP connection groups, so it must not be empty.
            if (string.IsNullOrEmpty(appID))
            {
                throw new ArgumentException("Invalid argument.");
            }

            this._bitsManager = new BITSFileTransferManager(appID);

            // Cancels leftover BITS jobs of this appID and starts the 1 s polling. This happens
            // once per manager.
            this._bitsManager.Initialize();

            this._webRequestManager = new WebRequestFileTransferManager(appID);
        }

        #endregion Constructors and Destructors

        #region Private Functions

        /// <summary>
        /// Checks the validation of file transfer parameters.
        /// </summary>
        /// <param name="remoteUri">The remote URI.</param>
        /// <param name="localPathName">Name of the local path.</param>
        /// <exception cref="System.ArgumentException">
        /// </exception>
        private void CheckBeforeOperationCreation(Uri remoteUri, string localPathName)
        {
            if (remoteUri == null)
            {
                throw new ArgumentException("The remote URI cannot be null");
            }

            if (string.IsNullOrEmpty(localPathName))
            {
                throw new ArgumentException("The local path cannot be empty");
            }

            // Null for a root path, in which case no directory is created.
            string localPath = Path.GetDirectoryName(localPathName);

            if (!Directory.Exists(localPath))
            {
                if (localPath != null)
                {
                    // The directory is created even when the operation is then rejected as a
                    // duplicate.
                    Directory.CreateDirectory(localPath);
                }
            }
        }

        /// <summary>
        /// Checks for duplicate transfer operation.
        /// If there is already a transfer in progress for the file with the same local path, 
        /// the new transfer will be discarded.
        /// </summary>
        /// <param name="localPathName">Name of the local path.</param>
        /// <returns> True for duplicate operation found </returns>
        private bool CheckDuplicateOperation(string localPathName)
        {
            var duplicated = GetOperationListAsync().Result.Where(op =>
            {
                var fileOp = op as IFileTransferOperation;

                // Case-insensitive comparison. Both sides are full paths, because callers pass the
                // GetFullPath result.
                return fileOp != null && fileOp.LocalPathName.ToLower() == localPathName.ToLower();

            });

            if (duplicated.Count() > 0)
            {
                foreach (var item in duplicated)
                {
                    // Only Waiting or Transferring operations block a new one. Finished ones with
                    // the same path do not.
                    if (item.TransferStatus == TransferOperationStatus.Transferring || item.TransferStatus == TransferOperationStatus.Waiting)
                    {
                        // An active transfer operation already exists, you can't do the newly created one.
                        return true;
                    }
                }
            }

            // No active transfer operation found.
            return false;
        }

        #endregion Private Functions

        #region IFileTransferManager Implementation

        /// <summary>
        /// Creates the operation to transfer the file specified from remote server to local disk.
        /// </summary>
        /// <param name="objRemoteUri">The remote URI.</param>
        /// <param name="strLocalPathName">Name of the local path.</param>
        /// <returns>
        /// The task creating the transfer operation for the protocol of the remote URI.
        /// </returns>
        public Task<IFileTransferOperation> CreateOperationAsync(Uri objRemoteUri, string strLocalPathName, IProgress<IFileTransferOperation> objProgress)
        {
            // Normalizing first makes relative and absolute forms of one file compare equal in the
            // duplicate check.
            string strFullPathLocal = Path.GetFullPath(strLocalPathName);
            CheckBeforeOperationCreation(objRemoteUri, strFullPathLocal);
            if (CheckDuplicateOperation(strFullPathLocal))
            {
                // A duplicate yields a completed task with a null result, not an exception.
                return Task.FromResult<IFileTransferOperation>(null);
            }

            // HTTP and HTTPS go through BITS; SMB and FTP go through web requests.
            switch (ProtocolMapper.GetProtocolType(objRemoteUri))
            {
                case ProtocolMapper.ProtocolType.HTTP:
                case ProtocolMapper.ProtocolType.HTTPS:
                    return this._bitsManager.CreateOperationAsync(objRemoteUri, strFullPathLocal, objProgress);

                case ProtocolMapper.ProtocolType.SMB:
                case ProtocolMapper.ProtocolType.FTP:
                    return this._webRequestManager.CreateOperationAsync(objRemoteUri, strFullPathLocal, objProgress);

                case ProtocolMapper.ProtocolType.UNKNOWN:
                default:
                    throw new NotImplementedException("Invalid schema");
            }
        }

        /// <summary>
        /// Get the list of file transfer operations
        /// </summary>
        /// <returns></returns>
        public async Task<IReadOnlyList<ITransferOperation>> GetOperationListAsync()
        {
            var fileTransferOperationList = new List<ITransferOperation>();
            var bitsTransferOperations = await this._bitsManager.GetOperationListAsync();

            fileTransferOperationList.AddRange(bitsTransferOperations);

            var webTransferOperations = await this._webRequestManager.GetOperationListAsync();

            fileTransferOperationList.AddRange(webTransferOperations);

            // BITS operations come first, followed by the web request operations.
            return fileTransferOperationList;
        }

        #endregion IFileTransferManager Implementation

        #region IDisposable Support

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        public void Dispose()
        {
            // Dispose never throws. Errors from either manager are swallowed.
            try
            {
                this._bitsManager.Dispose();

                this._webRequestManager.Dispose();
            }
            catch (Exception)
            {
            }
        }
        #endregion IDisposable Support
    }
}
