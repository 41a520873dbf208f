using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Torritix.Asimov.Transfer
{
    internal class SMBFileTransferOperation : WebRequestFileTransferOperation
    {
        #region "Constructors"
        public SMBFileTransferOperation(Uri remoteUri, string localPathName, string appID) : base(remoteUri, localPathName, appID)
        {
            if (remoteUri.Scheme != Uri.UriSchemeFile)
            {
                throw new ArgumentException("Invalid uri parameter! SMB-FTO-01");
            }
        }
        #endregion

        #region "WebRequestFileTransferOperation Overrides"
        protected override async Task<Stream> OpenResponseStreamAsync()
        {
            // Only a FileWebRequest is accepted. Any other request, including a null one, marks
            // the operation Failed and returns null, which the base loop turns into a non-retried
            // failure.
            if (this._request is FileWebRequest)
            {
                this._request.Method = "GET";
            }
            else
            {
                this.TransferStatus = TransferOperationStatus.Failed;
                return null;
            }

            WebResponse response = await this._request.GetResponseAsync().ConfigureAwait(false);

            if (response == null)
            {
                this.TransferStatus = TransferOperationStatus.Failed;
                return null;
            }
            else
            {
                // The base loop compares BytesTransferred with this total to decide whether the
                // copy completed; for this class each attempt restarts from zero.
                base.TotalBytesToTransfer = response.ContentLength;
            }
            // get the response stream.

            return response.GetResponseStream();
        }
        #endregion
    }
}
