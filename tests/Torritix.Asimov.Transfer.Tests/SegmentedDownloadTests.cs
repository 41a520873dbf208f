using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Asimov.Update;
using Xunit;

namespace Torritix.Asimov.Transfer.Tests
{
    /// <summary>
    /// HttpWebRequestFileTransferManager.DownLoad: HTTP in range segments, FTP and file:// in one piece.
    /// </summary>
    public class SegmentedDownloadTests : IDisposable
    {
        /// <summary>
        /// One byte over 3 MiB, so the download needs one more piece after the first 3 MiB, as the
        /// sizes expected in the segment test show.
        /// </summary>
        private const int ThreeMiBPlusOne = 3 * 1024 * 1024 + 1;

        private readonly TestHttpServer _server = new TestHttpServer();

        private readonly string _remoteFolder = TestSupport.NewFolder();

        private readonly string _folder = TestSupport.NewFolder();

        private readonly HttpWebRequestFileTransferManager _manager = new HttpWebRequestFileTransferManager();

        public SegmentedDownloadTests()
        {
            this._server.Files["/file.bin"] = TestSupport.RandomBytes(ThreeMiBPlusOne);
            File.WriteAllBytes(Path.Combine(this._remoteFolder, "file.bin"), this._server.Files["/file.bin"]);
        }

        public void Dispose()
        {
            this._server.Dispose();
        }

        [Fact]
        public void Http_InRangeSegments_WritesTheFileAndReportsRisingSizes()
        {
            var sizes = new List<long>();
            string local = Path.Combine(this._folder, "file.bin");

            // interruptFunction receives the progress after each piece, so collecting
            // BytesTransferred records every report.
            var status = this._manager.DownLoad("test", new Uri(this._server.Address, "file.bin"), local, interruptFunction: p => sizes.Add(p.BytesTransferred));

            Assert.Equal(WebExceptionStatus.Success, status);
            Assert.Equal(this._server.Files["/file.bin"], File.ReadAllBytes(local));
            // Two reports are expected: 3145728 bytes after the first part, and 3145729 once the
            // last byte is written.
            Assert.Equal(new long[] { ThreeMiBPlusOne - 1, ThreeMiBPlusOne }, sizes);
        }

        [Fact]
        public void FtpAndFile_ComeInOnePiece()
        {
            using (var ftp = new TestFtpServer(this._remoteFolder))
            {
                // The FTP address and the folder as a file URI with a trailing slash both let new
                // Uri(remote, "file.bin") point at the same file.
                foreach (var remote in new[] { ftp.Address, new Uri(this._remoteFolder + "/") })
                {
                    // Naming the local file by scheme gives ftp.bin and file.bin, one for each
                    // source.
                    string local = Path.Combine(this._folder, remote.Scheme + ".bin");

                    Assert.Equal(WebExceptionStatus.Success, this._manager.DownLoad("test", new Uri(remote, "file.bin"), local));
                    Assert.Equal(this._server.Files["/file.bin"], File.ReadAllBytes(local));
                }
            }
        }

        [Fact]
        public void MissingFile_ReturnsAStatus()
        {
            using (var ftp = new TestFtpServer(this._remoteFolder))
            {
                string local = Path.Combine(this._folder, "missing.bin");

                // A missing file gives ProtocolError for both HTTP and FTP, and it comes back as a
                // returned status, not as an exception.
                Assert.Equal(WebExceptionStatus.ProtocolError, this._manager.DownLoad("test", new Uri(this._server.Address, "missing.bin"), local));
                Assert.Equal(WebExceptionStatus.ProtocolError, this._manager.DownLoad("test", new Uri(ftp.Address, "missing.bin"), local));
                // A share has no protocol reply, so only a status other than Success is required.
                Assert.NotEqual(WebExceptionStatus.Success, this._manager.DownLoad("test", new Uri(Path.Combine(this._remoteFolder, "missing.bin")), local));
            }
        }

        [Fact]
        public void Cancellation_StopsBeforeTheNextSegmentAndRetryDownloadLetsTheNextRun()
        {
            var remote = new Uri(this._server.Address, "file.bin");
            string local = Path.Combine(this._folder, "file.bin");
            var cancelled = new CancellationTokenSource();
            // The token is canceled before the call, so DownLoad must return RequestCanceled.
            cancelled.Cancel();

            Assert.Equal(WebExceptionStatus.RequestCanceled, this._manager.DownLoad("test", remote, local, cancellationToken: cancelled.Token));
            // Calling CancelDownload from the progress callback also ends the download with
            // RequestCanceled.
            Assert.Equal(WebExceptionStatus.RequestCanceled, this._manager.DownLoad("test", remote, local, interruptFunction: p => HttpWebRequestFileTransferManager.CancelDownload()));

            // The test expects the same download to succeed only after RetryDownload, once the
            // earlier CancelDownload has been followed by it.
            HttpWebRequestFileTransferManager.RetryDownload();
            Assert.Equal(WebExceptionStatus.Success, this._manager.DownLoad("test", remote, local));
        }

        [Fact]
        public void Cancellation_WhileTheOnlySegmentIsWritten_ReturnsRequestCanceled()
        {
            this._server.Files["/one.bin"] = TestSupport.RandomBytes(1024 * 1024);
            // The server holds its response until Release is set, and Held signals that a request
            // is being held.
            this._server.Release = new ManualResetEventSlim();
            // DownLoad runs on another task because it blocks until the held response is released.
            var download = Task.Run(() => this._manager.DownLoad("test", new Uri(this._server.Address, "one.bin"), Path.Combine(this._folder, "one.bin")));
            Assert.True(this._server.Held.Wait(30000));

            // The cancel arrives while the 1 MiB file, a single segment, is still being received.
            HttpWebRequestFileTransferManager.CancelDownload();
            this._server.Release.Set();

            try
            {
                Assert.Equal(WebExceptionStatus.RequestCanceled, download.Result);
            }
            finally
            {
                // This runs in finally so the cancel does not carry into later tests, even when
                // the assertion fails.
                HttpWebRequestFileTransferManager.RetryDownload();
            }
        }

        [Fact]
        public void TwoDownloadsAtOnce_EachWritesItsOwnFile()
        {
            // The HTTP download is held mid-response while a second manager copies a share file,
            // so both run at once.
            this._server.Release = new ManualResetEventSlim();
            string local = Path.Combine(this._folder, "http.bin");
            var download = Task.Run(() => this._manager.DownLoad("test", new Uri(this._server.Address, "file.bin"), local));
            Assert.True(this._server.Held.Wait(30000));

            // A separate instance copies from the share into share.bin while the HTTP download is
            // held, and it must succeed.
            Assert.Equal(WebExceptionStatus.Success, new HttpWebRequestFileTransferManager().DownLoad("test", new Uri(this._remoteFolder + "/file.bin"), Path.Combine(this._folder, "share.bin")));
            this._server.Release.Set();

            Assert.Equal(WebExceptionStatus.Success, download.Result);
            // The held download must still write its own bytes intact after the other copy has
            // run.
            Assert.Equal(this._server.Files["/file.bin"], File.ReadAllBytes(local));
        }

        [Fact]
        public void Proxy_WithAProtectedPassword_CarriesTheRequests()
        {
            this._server.AsProxy = true;
            this._server.User = "proxy-user";
            this._server.Password = "pr0xy";
            // The password is protected with DPAPI for the current user and Base64-encoded, the
            // form that EncryptedCredential holds.
            var proxyInfo = new ProxyInfo
            {
                Address = this._server.Address,
                Credential = new ProxyCredential
                {
                    UserName = "proxy-user",
                    EncryptedCredential = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes("pr0xy"), null, DataProtectionScope.CurrentUser))
                }
            };
            string local = Path.Combine(this._folder, "proxied.bin");

            // proxyInfo is the fourth argument; the .invalid host is reachable only through the
            // proxy, which demands Basic authentication with the original password.
            Assert.Equal(WebExceptionStatus.Success, this._manager.DownLoad("test", new Uri("http://downloads.invalid/file.bin"), local, proxyInfo));
            Assert.Equal(this._server.Files["/file.bin"], File.ReadAllBytes(local));
        }
    }
}
