using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Torritix.Asimov.Transfer.Tests
{
    /// <summary>
    /// FTP downloads and copies from a share (file://) through the factory.
    /// </summary>
    public class FtpAndShareTransferTests : IDisposable
    {
        private readonly string _remoteFolder = TestSupport.NewFolder();

        private readonly string _folder = TestSupport.NewFolder();

        private readonly TestFtpServer _server;

        private readonly IFileTransferManager _manager = FileTransferManagerFactory.GetTransferManager("ftp-share-tests");

        public FtpAndShareTransferTests()
        {
            File.WriteAllBytes(Path.Combine(this._remoteFolder, "small.txt"), TestSupport.RandomBytes(9));
            File.WriteAllBytes(Path.Combine(this._remoteFolder, "large.bin"), TestSupport.RandomBytes(3 * 1024 * 1024 + 5));
            this._server = new TestFtpServer(this._remoteFolder);
        }

        public void Dispose()
        {
            this._server.Dispose();
        }

        [Theory]
        [InlineData("ftp")]
        [InlineData("file")]
        public async Task Download_CompletesWithTheSameBytesAndReportsProgress(string scheme)
        {
            // The trailing slash makes new Uri(remote, name) add the name inside the folder
            // instead of replacing its last segment.
            var remote = scheme == "ftp" ? this._server.Address : new Uri(this._remoteFolder + "/");
            foreach (string name in new[] { "small.txt", "large.bin" })
            {
                var progress = new CountingProgress();
                // The scheme prefix keeps the ftp and file runs from writing to the same local
                // file.
                string local = Path.Combine(this._folder, scheme + name);
                var operation = await this._manager.CreateOperationAsync(new Uri(remote, name), local, progress);
                operation.Start();

                Assert.Equal(TransferOperationStatus.Completed, TestSupport.WaitForEnd(operation));
                Assert.Equal(File.ReadAllBytes(Path.Combine(this._remoteFolder, name)), File.ReadAllBytes(local));
                // Once Completed, the bytes transferred must equal the total, for example 3145733
                // for large.bin (3 MiB plus 5).
                Assert.Equal(operation.TotalBytesToTransfer, operation.BytesTransferred);
                // The test waits for a report instead of asserting at once, so reports may still
                // arrive after the status has ended.
                TestSupport.WaitUntil(() => progress.Reports > 0);
            }
        }

        [Fact]
        public async Task MissingFile_FailsWithItsException()
        {
            var ftp = await this._manager.CreateOperationAsync(new Uri(this._server.Address, "missing.bin"), Path.Combine(this._folder, "ftp-missing.bin"), null);
            var share = await this._manager.CreateOperationAsync(new Uri(Path.Combine(this._remoteFolder, "missing.bin")), Path.Combine(this._folder, "share-missing.bin"), null);
            ftp.Start();
            share.Start();

            Assert.Equal(TransferOperationStatus.Failed, TestSupport.WaitForEnd(ftp));
            // 550 is the FTP reply for an unavailable file, and the exception carries that code as
            // its ErrorCode.
            Assert.Equal(550, Assert.IsType<TransferException>(ftp.Exception).ErrorCode);
            Assert.Equal(TransferOperationStatus.Failed, TestSupport.WaitForEnd(share));
            // A share copy has no reply code, so only the presence of an exception is checked.
            Assert.NotNull(share.Exception);
        }

        [Fact]
        public async Task Ftp_ServerNotYetListening_IsRetriedAfterTheMinimumRetryDelay()
        {
            int port = TestSupport.FreePort();
            // No server listens on this port yet, so the first connection attempt fails.
            var operation = await this._manager.CreateOperationAsync(new Uri("ftp://127.0.0.1:" + port + "/small.txt"), Path.Combine(this._folder, "retried.txt"), null);
            // A small retry delay lets the retry come soon after the server starts below.
            operation.MinimumRetryDelay = 1;
            operation.Start();
            Thread.Sleep(300);
            // After 300 ms the failure must count as transient: the operation waits to retry
            // instead of ending Failed.
            Assert.Equal(TransferOperationStatus.Waiting, operation.TransferStatus);

            // The server starts on the same port, and the pending retry must then complete the
            // download.
            using (new TestFtpServer(this._remoteFolder, port))
            {
                Assert.Equal(TransferOperationStatus.Completed, TestSupport.WaitForEnd(operation));
            }

            Assert.Equal(File.ReadAllBytes(Path.Combine(this._remoteFolder, "small.txt")), File.ReadAllBytes(Path.Combine(this._folder, "retried.txt")));
        }
    }
}
