/*
 * Runs HTTP downloads through a factory manager against a local test server. The tests check the
 * copied bytes, the progress reports, and the status code of a missing file. They also cover Basic
 * authentication to the server and to a proxy, falling back to the default proxy, and
 * cancellation. Each test fills the server's Files map by request path, and Dispose stops the
 * server afterwards. All tests use the pooled "http-tests" manager, but each writes into a fresh
 * folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace Torritix.Asimov.Transfer.Tests
{
    /// <summary>
    /// HTTP downloads through the factory, which runs them as BITS jobs (the SharpBits.Base stand-in).
    /// </summary>
    public class HttpTransferTests : IDisposable
    {
        private readonly TestHttpServer _server = new TestHttpServer();

        private readonly IFileTransferManager _manager = FileTransferManagerFactory.GetTransferManager("http-tests");

        private readonly string _folder = TestSupport.NewFolder();

        public void Dispose()
        {
            this._server.Dispose();
        }

        [Fact]
        public async Task Download_CompletesWithTheSameBytesAndReportsProgress()
        {
            this._server.Files["/small.txt"] = TestSupport.RandomBytes(5);
            // The large file has an uneven size of 6 MiB plus 7 bytes, so the last bytes must also
            // arrive for the comparison to pass.
            this._server.Files["/large.bin"] = TestSupport.RandomBytes(6 * 1024 * 1024 + 7);

            foreach (string name in new[] { "small.txt", "large.bin" })
            {
                var progress = new CountingProgress();
                var operation = await this._manager.CreateOperationAsync(new Uri(this._server.Address, name), Path.Combine(this._folder, name), progress);
                operation.Start();

                Assert.Equal(TransferOperationStatus.Completed, TestSupport.WaitForEnd(operation));
                // Files are keyed by request path with a leading slash, hence "/" + name.
                Assert.Equal(this._server.Files["/" + name], File.ReadAllBytes(Path.Combine(this._folder, name)));
                Assert.Equal(operation.TotalBytesToTransfer, operation.BytesTransferred);
                TestSupport.WaitUntil(() => progress.Reports > 0);
            }

            // Only the two downloaded files may be left in the folder, with no partial or
            // temporary files beside them.
            Assert.Equal(new[] { "large.bin", "small.txt" }, Directory.GetFiles(this._folder).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public async Task MissingFile_FailsWithTheHttpStatusCode()
        {
            var operation = await this._manager.CreateOperationAsync(new Uri(this._server.Address, "missing.bin"), Path.Combine(this._folder, "missing.bin"), null);
            operation.Start();

            Assert.Equal(TransferOperationStatus.Failed, TestSupport.WaitForEnd(operation));
            // The exception is awaited separately from the Failed status, so it may be set a
            // little later.
            TestSupport.WaitUntil(() => operation.Exception != null);
            // 404 is the HTTP status of the missing file, passed on as the exception's ErrorCode.
            Assert.Equal(404, Assert.IsType<TransferException>(operation.Exception).ErrorCode);
        }

        [Fact]
        public async Task ServerCredential_ReachesAServerThatAsksForBasicAuthentication()
        {
            // With User and Password set, the server demands Basic authentication before it serves
            // a file.
            this._server.User = "reader";
            this._server.Password = "s3cret";
            this._server.Files["/private.bin"] = TestSupport.RandomBytes(1000);
            var operation = await this._manager.CreateOperationAsync(new Uri(this._server.Address, "private.bin"), Path.Combine(this._folder, "private.bin"), null);
            // ServerCredential is set after creation and before Start, which is when the test
            // expects it to take effect.
            operation.ServerCredential = new NetworkCredential("reader", "s3cret");
            operation.Start();

            Assert.Equal(TransferOperationStatus.Completed, TestSupport.WaitForEnd(operation));
            Assert.Equal(this._server.Files["/private.bin"], File.ReadAllBytes(Path.Combine(this._folder, "private.bin")));
        }

        [Fact]
        public async Task ProxyCredentials_ReachAProxyThatAsksForBasicAuthentication()
        {
            // AsProxy makes the server answer as a proxy, so the host in the request URI is
            // reached only through it.
            this._server.AsProxy = true;
            this._server.User = "proxy-user";
            this._server.Password = "pr0xy";
            this._server.Files["/proxied.bin"] = TestSupport.RandomBytes(1000);
            var credential = new NetworkCredential("proxy-user", "pr0xy");

            // The credential itself, and a cache that holds it for Basic under the proxy's address.
            foreach (ICredentials credentials in new ICredentials[] { credential, new CredentialCache { { this._server.Address, "Basic", credential } } })
            {
                // The .invalid domain never resolves, so the download can complete only by going
                // through the proxy.
                var operation = await this._manager.CreateOperationAsync(new Uri("http://downloads.invalid/proxied.bin"), Path.Combine(this._folder, "proxied.bin"), null);
                // In both forms the credential must let the operation authenticate to the proxy;
                // Proxy is set before Start.
                operation.Proxy = new WebProxy(this._server.Address) { Credentials = credentials };
                operation.Start();

                Assert.Equal(TransferOperationStatus.Completed, TestSupport.WaitForEnd(operation));
                Assert.Equal(this._server.Files["/proxied.bin"], File.ReadAllBytes(Path.Combine(this._folder, "proxied.bin")));
            }
        }

        [Fact]
        public async Task NoProxySet_GoesThroughTheDefaultProxy()
        {
            this._server.Files["/default.bin"] = TestSupport.RandomBytes(1000);
            // The default proxy is process-wide, so it is saved here and restored in finally,
            // which keeps other tests from being routed through this server.
            var defaultProxy = WebRequest.DefaultWebProxy;
            // The operation gets no Proxy of its own, so it can reach the .invalid host only if
            // the manager falls back to this default.
            WebRequest.DefaultWebProxy = new WebProxy(this._server.Address);
            try
            {
                var operation = await this._manager.CreateOperationAsync(new Uri("http://downloads.invalid/default.bin"), Path.Combine(this._folder, "default.bin"), null);
                operation.Start();

                Assert.Equal(TransferOperationStatus.Completed, TestSupport.WaitForEnd(operation));
            }
            finally
            {
                WebRequest.DefaultWebProxy = defaultProxy;
            }
        }

        [Fact]
        public async Task Cancel_OfARunningDownload_EndsCanceledAndLeavesNoFile()
        {
            // The pause slows the server so the 4 MiB download is still running when Cancel is
            // called.
            this._server.PauseMilliseconds = 50;
            this._server.Files["/slow.bin"] = TestSupport.RandomBytes(4 * 1024 * 1024);
            var operation = await this._manager.CreateOperationAsync(new Uri(this._server.Address, "slow.bin"), Path.Combine(this._folder, "slow.bin"), null);
            operation.Start();
            // Waiting for the first bytes makes the cancel hit a transfer in progress rather than
            // one still queued.
            TestSupport.WaitUntil(() => operation.BytesTransferred > 0);

            operation.Cancel();

            // The status is read at once, not through WaitForEnd, so Cancel must have taken effect
            // by the time it returns.
            Assert.Equal(TransferOperationStatus.Canceled, operation.TransferStatus);
            // Neither the target nor any partial file may remain after cancellation.
            Assert.Empty(Directory.GetFiles(this._folder));
        }
    }
}
