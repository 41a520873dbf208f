using System;

namespace Torritix.Asimov.Update
{
    /// <summary>
    /// Thrown when the remote host of a download cannot be reached.
    /// </summary>
    public class RemoteDownloadException : Exception
    {
        public RemoteDownloadException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
