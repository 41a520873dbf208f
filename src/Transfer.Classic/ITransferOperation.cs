using System;

namespace Torritix.Asimov.Transfer
{
    /// <summary>
    /// Defines file transfer status
    /// </summary>
    public enum TransferOperationStatus
    {
        Waiting = 0,
        Transferring = 1,
        Completed = 2,
        Canceled = 3,
        Failed = 4
    }

    /// <summary>
    /// Base interface for transfer operation.
    /// </summary>
    public interface ITransferOperation
    {
        /// <summary>
        /// Unique ID for the current operation instance.
        /// </summary>
        Guid Guid { get; }

        /// <summary>
        /// Method to start transfer operation
        /// </summary>
        void Start();

        /// <summary>
        /// Method to cancel transfer operation.
        /// </summary>
        void Cancel();

        /// <summary>
        /// Current State of the operation. 
        /// </summary>
        TransferOperationStatus TransferStatus { get; }
        /// <summary>
        /// Represents any exception happended during the transfer process
        /// </summary>
        Exception Exception { get; }

        /// <summary>
        /// Minimum delay in seconds before retry
        /// </summary>
        uint MinimumRetryDelay { get; set; }

        /// <summary>
        /// No progress timeout for this operation in seconds
        /// </summary>
        uint NoProgressTimeout { get; set; }
    }
}
