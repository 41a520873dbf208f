using System;
using System.Diagnostics;

namespace Torritix.Asimov.Logger
{
    /// <summary>
    /// Hands out the loggers, which write through <see cref="Trace"/>.
    /// </summary>
    public static class LogManager
    {
        /// <summary>
        /// Gets the logger of a type.
        /// </summary>
        /// <param name="type">The type whose name goes on each line.</param>
        public static ILog GetLogger(Type type)
        {
            return new TraceLog(type.FullName);
        }

        /// <summary>
        /// Writes each line with its level and the type's name.
        /// </summary>
        private class TraceLog : ILog
        {
            private readonly string _name;

            public TraceLog(string name)
            {
                this._name = name;
            }

            public void Debug(string message)
            {
                this.Write("DEBUG", message);
            }

            public void Info(string message)
            {
                this.Write("INFO", message);
            }

            public void Error(string message)
            {
                this.Write("ERROR", message);
            }

            public void Error(string message, Exception exception)
            {
                this.Write("ERROR", message + exception);
            }

            private void Write(string level, string message)
            {
                Trace.WriteLine(string.Format("{0} {1}: {2}", level, this._name, message));
            }
        }
    }
}
