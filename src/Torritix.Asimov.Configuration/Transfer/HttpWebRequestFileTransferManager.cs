namespace Torritix.Asimov.Transfer
{
    using global::Torritix.Asimov.Logger;
	using global::Torritix.Asimov.Protection;
	using global::Torritix.Asimov.Update;
	using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Security;
    using System.Threading;
	using System.Threading.Tasks;

	/// <summary>
	/// It Handles downloading as a binary stream from http Web Request.
	/// </summary>
	public class HttpWebRequestFileTransferManager: IHttpWebRequestFileTransferManager
    { 
        private static readonly ILog Logger = LogManager.GetLogger(typeof(HttpWebRequestFileTransferManager));

        private List<HttpWebResponseSegment> _segments; 

        /// <summary>
        /// Lock object guarding the stop flag
        /// </summary>
        private static readonly object StopLock = new object();
        /// <summary>
        /// Static, so CancelDownload and RetryDownload act on the most recently started download of
        /// any instance.
        /// </summary>
        private static HttpWebRequestFileTransferOperation _downLoader;
        private long _startPosition;
        private long _endPosition;
        /// <summary>
        /// Shared by all instances. A cancel stops whichever download checks it next.
        /// </summary>
        private static bool _stop;

        /// <summary>
        /// Property is to be used for signaling the binary downloader when to stop. Stop variable is locked since the binary downloader
        /// can read the variable in different segments
        /// </summary>
        private static bool StopDownload
        {
            get { lock (StopLock) return _stop; }
            set { lock (StopLock) _stop = value; }
        }
		
        /// <summary>
        /// cancel the current downloading
        /// </summary>
        public static void CancelDownload()
        {
			// The segment loop checks this flag before each segment, so a segment already running
			// is not stopped by the flag itself.
			StopDownload = true;
            if (_downLoader != null)
            {
				_downLoader.Stop = true;
            }
        }
		
		/// <summary>
        /// go on the the next downloading
        /// </summary>
        public static void RetryDownload()
        {
            // DownLoad also clears the flag at its start.
            StopDownload = false;
            if (_downLoader != null)
            {
                _downLoader.Stop = false;
            }
        }

        /// <summary>
        /// It Handles downloading as a binary stream from http Web Request. Downloads with .sdp extension and extracts to the location
        /// </summary>
        /// <param name="appName">Application Name that is using this Downloader - ex. BA, LU ...</param>
        /// <param name="remote">Download file name with the full path or url if http or ftp. ex. http://downloads.example/sdp/pc999/1.0/payload.sdp</param>
        /// <param name="local">Local Directory to download. This MUST be a directory (not a file). The directory will be created if it does not exist</param>
        /// <param name="proxyInfo"> Proxy Information</param>
        /// <param name="cancellationToken"> cancellationToken to cancel the download in case of timeout</param>
        /// <param name="useLongTimeOut"> indicates it is using the timeout value passed otherwise </param>
        /// <param name="interruptFunction"> To return the interrupt information</param>
        /// <returns> WebExceptionStatus which indcates download status</returns>
        public WebExceptionStatus DownLoad(string appName, Uri remote, string local, ProxyInfo proxyInfo = null, CancellationToken? cancellationToken = null, bool useLongTimeOut = false, Action<IFileTransferOperation> interruptFunction = null)
        {
			WebProxy proxy = null;
			// A proxy is used only when an address is given. Stored proxy credentials are
			// unprotected before use.
			if (proxyInfo?.Address != null)
			{
				proxy = new WebProxy(proxyInfo.Address);
				ProxyCredential p = proxyInfo.Credential;
				if (p != null)
				{
					SecureString unprotectedsecureString = ProtectionUtil.Unprotect(p.EncryptedCredential);
					proxy.Credentials = new NetworkCredential(p.UserName, unprotectedsecureString, p.Domain);
				}
			}
            CheckBeforeDownload(remote, local);
            // Reset so an earlier cancel does not abort this download.
            StopDownload = false;
            
            long totalDownloaded = 0;
            long fileSize = 0;
            var webExceptionStatus = WebExceptionStatus.Success;
            HttpWebRequestFileTransferOperation downLoader = null;

            try
            {
                // Published to the static field so CancelDownload can reach it.
                _downLoader = downLoader = new HttpWebRequestFileTransferOperation(remote.ToString(), local, proxy);

                Logger.Info($"Starting Download of : {remote}");

                var isLocalFileSystem = remote.IsFile;
                var isFtp = string.Equals(remote.Scheme, Uri.UriSchemeFtp);

                if (isFtp)
                {
                    fileSize = downLoader.FtpFileSize;
                }
                else
                {
                    fileSize = downLoader.FileSize;
                }

                DetermineNumberOfSegments(fileSize, downLoader);

                foreach (var segment in _segments)
                {
                    long bytesDownloadedForSegment = 0;

                    // The token is checked only between segments.
                    if (cancellationToken?.IsCancellationRequested == true)
                    {
                        StopDownload = true;
                    }

                    if (StopDownload)
                    {
                        Logger.Info("User Aborted Download.....");

                        CancelDownload();

                        // Returning here still runs the finally block, which disposes the
                        // downloader.
                        return WebExceptionStatus.RequestCanceled;
                    }

                    if (isLocalFileSystem)
                    {
                        downLoader.DownloadLocalFileStream(segment, proxy);
                    }
                    else if (isFtp)
                    {
                        downLoader.DownloadFtpFileStream(segment, proxy);
                    }
                    else
                    {
                        downLoader.DownloadStream(segment, proxy);
                    }

                    // The first failed segment ends the download with its status. Later segments
                    // are not attempted.
                    if (segment.State != WebExceptionStatus.Success)
                    {
                        return segment.State;
                    }

                    // End positions are inclusive: 0..3145727 is 3,145,728 bytes.
                    bytesDownloadedForSegment = segment.EndPosition - segment.StartPosition + 1;
                    totalDownloaded = totalDownloaded + bytesDownloadedForSegment;

                    interruptFunction?.Invoke(new HttpWebRequestTransferProgress(remote, local, fileSize, totalDownloaded));
                }

                if (StopDownload)
                {
                    return WebExceptionStatus.RequestCanceled;
                }
            }
            catch (WebException webex)
            {
                webExceptionStatus = WebExceptionHandling(webex);
                // Timeouts and name-resolution failures are thrown as RemoteDownloadException.
                // Other web errors come back as a status.
                if (webex.Status == WebExceptionStatus.Timeout || webex.Status == WebExceptionStatus.NameResolutionFailure)
                {
                    throw new RemoteDownloadException($"Communication with the remote host {remote.Host}:{remote.Port} failed, maybe there is no network", webex);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while downloading file. ", ex);

                // Any error that is not a WebException comes back as UnknownError.
                webExceptionStatus = WebExceptionStatus.UnknownError;
            }
            finally
            {
                downLoader?.Dispose();
            }

            return webExceptionStatus;
        }

        /// <summary>
        /// Handleing WebException.
        /// </summary>
        /// <param name="wex"> Occured Web Exception</param>
        public WebExceptionStatus WebExceptionHandling(WebException wex)
        {
            var response = wex.Response as HttpWebResponse;

            // Response can be null in some situations ... ex. 407, 503
            if (response == null)
            {
                Logger?.Error("Error occurred while connecting : " + wex.Message);
            }
            else
            {
                Logger.Error("Error occurred while downloading file.");

                // This is the message returned
                Logger.Error("Web exception message : " + wex.Message);

                // This is the status code. These are returned by Microsoft associated with a particular error
                Logger.Error($"Web exception status : {wex.Status}");

                // Log the error code and extra status codes that can be retrieved
                Logger.Error($"Http web response status code: {response.StatusCode}");
            }

            return wex.Status;
        }

		// Hook up the HttpWebRequestFileTransferManager to the new Transfer design.  It's a stub that doesn't actually work.
		public Task<IFileTransferOperation> CreateOperationAsync(Uri remoteUri, string localPathName, IProgress<IFileTransferOperation> progress)
		{
			throw new NotImplementedException();
		}

		public Task<IReadOnlyList<ITransferOperation>> GetOperationListAsync()
		{
			throw new NotImplementedException();
		}

		public void Dispose()
		{
			throw new NotImplementedException();
		}

        /// <summary>
        /// Based on the file size determine the segment size 
        /// </summary>
        /// <param name="totalFileSize">Remote File Size </param>
        /// <returns> Segment Size </returns>
        private int DetermineSingleSegmentSize(long totalFileSize)
        {
            // Under 15 MiB the segment is 3 MiB, from 15 MiB up it is 5 MiB, and from 50 MiB up it
            // is 10 MiB. E.g. a 20 MiB file uses 5 MiB segments.
            var segmentSize = _3MB;
            if (totalFileSize >= _50MB)
            {
                segmentSize = _10MB;
            }
            else if (totalFileSize >= _15MB)
            {
                segmentSize = _5MB;
            }

            Logger.Debug("Single Segment Size " + Convert.ToString(segmentSize) + " bytes...");

            return segmentSize;
        }

        private void DetermineNumberOfSegments(long fileSize, HttpWebRequestFileTransferOperation downLoader)
        {
            Logger.Info($"Determining the number of segment. Content length is : {fileSize} bytes");

            long segmentSizeToDownload = DetermineSingleSegmentSize(fileSize);
            // E.g. 20,000,000 bytes with 5,242,880-byte segments: 3 full segments and a remainder
            // of 4,271,360. The last segment spans 15,728,640..19,999,999.
            var numberOfSegment = fileSize / segmentSizeToDownload;
            var remainder = fileSize % segmentSizeToDownload;

            _startPosition = 0;
            _endPosition = segmentSizeToDownload - 1;
            _segments = new List<HttpWebResponseSegment>();

            // Without range support, one segment covers the whole file. A size of 0 gives the
            // range 0..-1.
            if (!downLoader.IsChunkDownloadSupported)
            {
                Logger.Debug("Chunk download not supported");
                numberOfSegment = 1;
                remainder = 0;
                _endPosition = fileSize - 1;
            }

            // With range support and a size of 0, no segments are created and the download returns
            // Success without fetching anything.
            for (long i = 0; i < numberOfSegment; i++)
            {
                var segment = new HttpWebResponseSegment { StartPosition = _startPosition, EndPosition = _endPosition };
                _segments.Add(segment);
                // The next segment starts right after the previous inclusive end.
                _startPosition = _endPosition + 1;
                _endPosition += segmentSizeToDownload;
            }

            if (remainder > 0)
            {
                // The trailing segment holds only the remainder bytes.
                var lastSegment = new HttpWebResponseSegment { StartPosition = _startPosition, EndPosition = _startPosition + remainder - 1 };
                _segments.Add(lastSegment);
            }

            Logger.Debug("Number of segment : " + Convert.ToString(_segments.Count));
        }

        private void CheckBeforeDownload(Uri remoteUri, string localPathName)
        {
            if (remoteUri == null)
            {
                throw new ArgumentException("The remote URI cannot be null");
            }

            if (string.IsNullOrEmpty(localPathName))
            {
                throw new ArgumentException("The local path cannot be empty");
            }

            var localPath = Path.GetDirectoryName(localPathName);

            if (!Directory.Exists(localPath))
            {
                if (localPath != null)
                {
                    Directory.CreateDirectory(localPath);
                }
            }
        }

        #region Constants

        /// <summary>
        /// Sizes in bytes, in MiB: 50 × 1,048,576 = 52,428,800.
        /// </summary>
        private const int _50MB = 52428800;
        private const int _15MB = 15728640;
        private const int _10MB = 10485760;
        private const int _5MB = 5242880;
        private const int _3MB = 3145728;

        #endregion
    }
}
