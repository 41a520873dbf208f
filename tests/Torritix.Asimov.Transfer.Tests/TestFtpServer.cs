using System;
using System.Diagnostics;
using System.IO;

namespace Torritix.Asimov.Transfer.Tests
{
    /// <summary>
    /// Runs the FTP stand-in of stubs/ (Debian's pyftpdlib) on a loopback port, serving one folder.
    /// </summary>
    internal sealed class TestFtpServer : IDisposable
    {
        private readonly Process _process;

        /// <param name="folder">The folder served.</param>
        /// <param name="port">The port, or 0 for a free one.</param>
        public TestFtpServer(string folder, int port = 0)
        {
            // Runs ftpserver.py from the test output folder with the port and folder as arguments.
            var startInfo = new ProcessStartInfo("/usr/bin/python3")
            {
                Arguments = "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ftpserver.py") + "\" " + port + " \"" + folder + "\"",
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            this._process = Process.Start(startInfo);
            // Blocks until the script prints its port as the first stdout line, so Address is set
            // only once the server is listening.
            this.Address = new Uri("ftp://127.0.0.1:" + this._process.StandardOutput.ReadLine() + "/");
        }

        public Uri Address { get; private set; }

        public void Dispose()
        {
            // WaitForExit makes sure the process has ended before Dispose returns.
            this._process.Kill();
            this._process.WaitForExit();
        }
    }
}
