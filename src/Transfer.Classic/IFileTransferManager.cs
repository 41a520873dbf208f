using System;
using System.Threading.Tasks;

namespace Torritix.Asimov.Transfer
{
    /// <summary>
    /// Interface for the file transfer manager. Derived from the abstract ITransferManager interface.
    /// </summary>
    public interface IFileTransferManager : ITransferManager, IDisposable
    {
        /// <summary>
        /// Creates a new instance of the file transfer operation.
        /// </summary>
        /// <param name="remoteUri">Remote Uri of the file that we are downloading</param>
        /// <param name="localPathName">Local path of the file that we want to save in</param>
        /// <param name="progress">Callback to be called when transfer progess is made</param>
        /// <returns>Object of type <see cref="Transfer.IFileTransferOperation"/>, representing the new instance of file transfer operaton object.</returns>
        Task<IFileTransferOperation> CreateOperationAsync(Uri remoteUri, string localPathName, IProgress<IFileTransferOperation> progress);
    }
}
