using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Torritix.Asimov.Transfer
{
    internal class WebRequestFileTransferManager : IFileTransferManager
    {
        private List<IFileTransferOperation> _webReqOperations;

        private string _appID;

        #region "Custom Methods"
        private object _operationsLock = new object();

        private void addOperation(IFileTransferOperation op)
        {
            lock(this._operationsLock)
            {
                this._webReqOperations.Add(op);
            }
        }

        #endregion

        #region "Constructors"
        public WebRequestFileTransferManager(string appID)
        {
            this._webReqOperations = new List<IFileTransferOperation>();
            this._appID = appID;
        }
        #endregion

        #region "IFileTransferManager Interface members"
        public Task<IFileTransferOperation> CreateOperationAsync(Uri remoteUri, string localPathName, IProgress<IFileTransferOperation> progress)
        {
            return Task<IFileTransferOperation>.Factory.StartNew(() =>
            {
                var inferredProtocol = ProtocolMapper.GetProtocolType(remoteUri);
                try
                {
                    WebRequestFileTransferOperation webOp;
                    // http, https and unknown schemes reach neither branch and get a
                    // NotImplementedException, which faults the returned task.
                    if (inferredProtocol == ProtocolMapper.ProtocolType.FTP)
                    {
                        webOp = new FTPFileTransferOperation(remoteUri, localPathName, this._appID);
                    }
                    else if (inferredProtocol == ProtocolMapper.ProtocolType.SMB)
                    {
                        webOp = new SMBFileTransferOperation(remoteUri, localPathName, this._appID);
                    }
                    else
                    {
                        throw new NotImplementedException("Invalid protocol: " + remoteUri.Scheme + ", WEB-FTM-01");
                    }

                    // Raised on every status change and on each Transferring update, so the
                    // caller's callback also serves as a byte-count report read from webOp; a null
                    // progress makes the handler do nothing.
                    webOp.ProgressChanged += (object sender, TransferOperationStatus status) =>
                    {
                        progress?.Report(webOp);
                    };

                    addOperation(webOp);
                    return webOp;
                }
                catch (Exception ex)
                {
                    throw;
                }
            });
        }

        public Task<IReadOnlyList<ITransferOperation>> GetOperationListAsync()
        {
            lock (this._operationsLock)
            {
                // Copying under the lock gives callers a stable snapshot; operations added later
                // don't appear in a list already returned.
                return Task.FromResult<IReadOnlyList<ITransferOperation>>(new List<IFileTransferOperation>(this._webReqOperations).AsReadOnly());
            }
        }
        #endregion

        #region "IDisposable Members"
        public void Dispose()
        {
            // Result doesn't wait here, because GetOperationListAsync returns an already completed
            // task.
            foreach (var op in this.GetOperationListAsync().Result)
            {
                op.Cancel();
            }
        }
        #endregion
    }
}
