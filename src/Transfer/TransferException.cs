using System;

namespace Torritix.Asimov.Transfer
{
    /// <summary>
    /// This class is created as a container for specific error code and description for file transfer.
    /// For some protocol like FTP, WebRequest will fail the async task without information for specific error, so TransferException wraps specific error code and description for device scan and download module.
    /// </summary>
    public class TransferException : Exception
    {
        /// <summary>
        /// Store description property
        /// </summary>
        public string Description { get; private set; }

        /// <summary>
        /// Store error code
        /// </summary>
        public int ErrorCode { get; private set; }

        /// <summary>
        /// Constructor with error code and description. 
        /// </summary>
        /// <param name="message">Description for the error</param>
        /// <param name="errorCode">Error code to denote the specific error. </param>
        public TransferException(string message, int errorCode) : base(message)
        {
            // ReportTransferStatusFailed stores the numeric FtpStatusCode or HttpStatusCode here,
            // such as 550 or 404.
            this.ErrorCode = errorCode;
            // Same text as Message, exposed as its own property.
            this.Description = message;
        }
    }
}
