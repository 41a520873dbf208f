using System;

namespace Torritix.Asimov.Logger
{
    /// <summary>
    /// Writes the log lines of one type.
    /// </summary>
    public interface ILog
    {
        /// <summary>
        /// Writes a debug line.
        /// </summary>
        void Debug(string message);

        /// <summary>
        /// Writes an information line.
        /// </summary>
        void Info(string message);

        /// <summary>
        /// Writes an error line.
        /// </summary>
        void Error(string message);

        /// <summary>
        /// Writes an error line with the exception that caused it.
        /// </summary>
        void Error(string message, Exception exception);
    }
}
