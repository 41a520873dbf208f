namespace Torritix.Asimov.Transfer
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// This class represent a File Transfer Manager Factory which is responsible for generating a FileTransferManager Object based on the parameters passed.
    /// </summary>
    public class FileTransferManagerFactory
    {
        #region Constructors and Destructors

        public FileTransferManagerFactory()
        {
        }

        #endregion Constructors and Destructors

        #region Variables

        // Static dictionary pool of FTMs
        // Key = AppID
        // Value= IBITS File Transfer Manager
        private static readonly Dictionary<string, IFileTransferManager> _managers = new Dictionary<string, IFileTransferManager>();

        /// <summary>
        /// Guards the dictionary, which every caller shares.
        /// </summary>
        private static object _lock = new object();

        #endregion Variables

        #region Internal Methods

        /// <summary>
        /// Default internal function to be called in general for providing a instance to the pool of FTMS.
        /// Create dynamically the IFileTransferManager object instance. If the instance already exist then return the same object
        /// </summary>
        /// <param name="appID"> Unique App Id for which the FTM is to be returned</param>
        /// <returns></returns>
        public static IFileTransferManager GetTransferManager(string appID)
        {
            try
            {
                if (string.IsNullOrEmpty(appID))
                {
                    // Empty strings also raise ArgumentNullException here.
                    throw new System.ArgumentNullException("Null or emtpy appId");
                }

                lock (_lock)
                {
                    // Entries are never removed, so one appID always gets the same instance.
                    if (_managers.ContainsKey(appID))
                    {
                        return _managers[appID];
                    }

                    // Built inside the lock because the constructor cancels existing BITS jobs of
                    // this appID. A second manager for the same appID would cancel the first one's
                    // jobs.
                    _managers.Add(appID, new FileTransferManager(appID));

                    return _managers[appID];
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion Internal Methods
    }
}
