/*
 * Tests the rules of a manager obtained from the factory. It checks which arguments
 * CreateOperationAsync refuses and that it creates a missing local folder. It checks that it
 * returns null for a second operation on the same remote and local pair until the first has ended.
 * It checks that operations of every scheme are listed and are ended by Cancel or by disposing the
 * manager. Each test asks for its own application id, and so gets a manager of its own.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Torritix.Asimov.Transfer.Tests
{
    /// <summary>
    /// The manager's own rules: what it refuses, discards, lists and cancels.
    /// </summary>
    public class FileTransferManagerTests
    {
        /// <summary>
        /// xUnit creates one instance per test, so each test gets fresh folders; the constructor
        /// then puts a 100-byte file in the remote one.
        /// </summary>
        private readonly string _remoteFolder = TestSupport.NewFolder();

        private readonly string _folder = TestSupport.NewFolder();

        public FileTransferManagerTests()
        {
            File.WriteAllBytes(Path.Combine(this._remoteFolder, "file.bin"), TestSupport.RandomBytes(100));
        }

        [Fact]
        public async Task CreateOperationAsync_RefusesWhatCannotBeTransferredAndCreatesAMissingFolder()
        {
            var manager = FileTransferManagerFactory.GetTransferManager("rules-tests");
            // A Uri built from a local path gets the file scheme, so this remote is copied as from
            // a share.
            var remote = new Uri(Path.Combine(this._remoteFolder, "file.bin"));

            await Assert.ThrowsAnyAsync<ArgumentException>(() => manager.CreateOperationAsync(null, Path.Combine(this._folder, "a.bin"), null));
            await Assert.ThrowsAnyAsync<ArgumentException>(() => manager.CreateOperationAsync(remote, string.Empty, null));
            // An unknown scheme is refused with a NotImplementedException whose message is exactly
            // "Invalid schema", not with an ArgumentException.
            Assert.Equal("Invalid schema", (await Assert.ThrowsAsync<NotImplementedException>(() => manager.CreateOperationAsync(new Uri("gopher://host/file.bin"), Path.Combine(this._folder, "b.bin"), null))).Message);

            // Neither folder level exists yet; the operation must still be created, and the folder
            // must exist before any transfer starts.
            string local = Path.Combine(this._folder, "new", "folder", "file.bin");
            Assert.NotNull(await manager.CreateOperationAsync(remote, local, null));
            Assert.True(Directory.Exists(Path.GetDirectoryName(local)));
        }

        [Fact]
        public async Task CreateOperationAsync_DiscardsASecondOperationWhileTheFirstIsActive()
        {
            var manager = FileTransferManagerFactory.GetTransferManager("duplicate-tests");
            var remote = new Uri(Path.Combine(this._remoteFolder, "file.bin"));
            string local = Path.Combine(this._folder, "file.bin");

            var first = await manager.CreateOperationAsync(remote, local, null);
            // With the same remote and local while the first operation is only created, the
            // manager returns null instead of a second operation.
            Assert.Null(await manager.CreateOperationAsync(remote, local, null));

            first.Start();
            Assert.Equal(TransferOperationStatus.Completed, TestSupport.WaitForEnd(first));
            // Once the first operation has completed, the same pair is accepted again.
            Assert.NotNull(await manager.CreateOperationAsync(remote, local, null));
        }

        [Fact]
        public async Task Operations_AreListedAndCanceledOneByOneOrAllByDisposingTheManager()
        {
            var manager = FileTransferManagerFactory.GetTransferManager("list-cancel-tests");
            // The pause slows the server so the 4 MiB HTTP download is still running when the
            // manager is disposed.
            using (var server = new TestHttpServer { PauseMilliseconds = 50 })
            {
                server.Files["/slow.bin"] = TestSupport.RandomBytes(4 * 1024 * 1024);
                var http = await manager.CreateOperationAsync(new Uri(server.Address, "slow.bin"), Path.Combine(this._folder, "http.bin"), null);
                // No server listens on this port, so the FTP operation cannot finish before it is
                // canceled.
                var ftp = await manager.CreateOperationAsync(new Uri("ftp://127.0.0.1:" + TestSupport.FreePort() + "/file.bin"), Path.Combine(this._folder, "ftp.bin"), null);
                // The share operation is never started, yet it is listed and canceled like the
                // others.
                var share = await manager.CreateOperationAsync(new Uri(Path.Combine(this._remoteFolder, "file.bin")), Path.Combine(this._folder, "share.bin"), null);
                http.Start();
                ftp.Start();
                TestSupport.WaitUntil(() => http.BytesTransferred > 0);

                // Both sides are sorted because the test does not depend on the order of the list.
                Assert.Equal(new[] { http.Guid, ftp.Guid, share.Guid }.OrderBy(g => g), (await manager.GetOperationListAsync()).Select(o => o.Guid).OrderBy(g => g));

                ftp.Cancel();
                Assert.Equal(TransferOperationStatus.Canceled, TestSupport.WaitForEnd(ftp));

                // Disposing the manager must end every remaining operation as Canceled, whether it
                // was started or not.
                manager.Dispose();
                Assert.Equal(TransferOperationStatus.Canceled, TestSupport.WaitForEnd(http));
                Assert.Equal(TransferOperationStatus.Canceled, TestSupport.WaitForEnd(share));
            }
        }
    }
}
