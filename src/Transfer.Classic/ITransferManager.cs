using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Torritix.Asimov.Transfer
{
    /// <summary>
    /// Interface for transfer manager. Transfer Manager manages instances of transfer operations.
    /// </summary>
    public interface ITransferManager : IDisposable
    {
        /// <summary>
        /// Gets the list of transfer operations. Because the collection can change at any time by client, it's read-only.
        /// </summary>
        Task<IReadOnlyList<ITransferOperation>> GetOperationListAsync();
    }
}
