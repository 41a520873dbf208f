using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Torritix.Asimov.Transfer.Tests
{
    /// <summary>
    /// Counts the reports of an operation.
    /// </summary>
    internal sealed class CountingProgress : IProgress<IFileTransferOperation>
    {
        private int _reports;

        public int Reports
        {
            get { return this._reports; }
        }

        public void Report(IFileTransferOperation value)
        {
            // Reports may arrive on other threads, so the count is raised atomically.
            Interlocked.Increment(ref this._reports);
        }
    }

    internal static class TestSupport
    {
        private static readonly Random Random = new Random();

        /// <summary>
        /// A new empty folder under the temporary folder.
        /// </summary>
        public static string NewFolder()
        {
            // The "N" format gives 32 hex digits without dashes, so each call gets its own folder.
            string folder = Path.Combine(Path.GetTempPath(), "asimov-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            // System.Random is not thread-safe, and tests may call this in parallel, so every use
            // of the shared instance is serialized.
            lock (Random)
            {
                Random.NextBytes(bytes);
            }

            return bytes;
        }

        /// <summary>
        /// A loopback port that nothing listens on.
        /// </summary>
        public static int FreePort()
        {
            // Port 0 lets the system choose an unused port. Stopping the listener frees it, so the
            // caller gets a port with no listener.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Waits, 30 s at the most, for an operation to leave Waiting and Transferring, and returns its status.
        /// </summary>
        public static TransferOperationStatus WaitForEnd(ITransferOperation operation)
        {
            WaitUntil(() => operation.TransferStatus != TransferOperationStatus.Waiting && operation.TransferStatus != TransferOperationStatus.Transferring);
            return operation.TransferStatus;
        }

        public static void WaitUntil(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!condition())
            {
                // A condition already true returns without checking the deadline. Otherwise it
                // polls every 50 ms and fails after 30 s.
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Thread.Sleep(50);
            }
        }
    }
}
