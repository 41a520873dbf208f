using System;
using System.IO;
using System.Net;
using System.Threading;
using Torritix.Asimov.Logger;
using Torritix.Asimov.Update;

namespace Torritix.Asimov.Transfer
{
    /// <summary>
    /// This class implements segmented download operation.
    /// </summary>
    public class HttpWebRequestFileTransferOperation : IDisposable
    {
        #region Internal/Private Member Variables

        /// <summary>
        /// To avoid dead lock, the Output file stream object is created in the constructor.
        /// So we need variable for stop operation instance as well.
        /// </summary>
        private readonly FileStream _fileStream;

        /// <summary>
        /// Remote Url
        /// </summary>
        private readonly string _url;

        /// <summary>
        /// Create the HttpWebResponse instance
        /// </summary>
        private readonly WebResponse _res;

        /// <summary>
        /// Boolean to indicate whether we should stop the writing operation to file.
        /// </summary>
        private bool _stop;

        /// <summary>
        /// Read byte buffer
        /// </summary>
        private const int ReadBufferBytes = 100*1024;

        /// <summary>
        /// limit the IP connection to 5
        /// </summary>
        private const int ConnectionLimit = 5;

        /// <summary>
        /// Compared with segment.Retry using '&gt;', so a segment gets its first attempt plus two
        /// retries: Retry 0, 1 and 2 proceed, and the call made with Retry 3 logs and returns,
        /// leaving State at the last failure status.
        /// </summary>
        private const int RetryCount = 2;
        /// <summary>
        /// Each timeout is 5*60*1000 = 300000 ms, five minutes. They apply only to the
        /// constructor's probe requests; the Download* requests don't set Timeout.
        /// </summary>
        private const int FileWebRequestTimeOut = 5*60*1000;

        private const int HttpWebRequestTimeOut = 5 * 60 * 1000;

        private const int FtpWebRequestTimeOut = 5 * 60 * 1000;

        private readonly long FtpContentLength;
        #endregion

        #region Internal/Private Member Variable Accessors

        /// <summary>
        /// Read and written under the static StopLock, so all instances share one lock while each
        /// keeps its own _stop flag; WriteToFile reads it after every chunk.
        /// </summary>
        internal bool Stop
        {
            get
            {
                lock (StopLock)
                {
                    return _stop;
                }
            }
            set
            {
                lock (StopLock)
                {
                    _stop = value;
                }
            }
        }

        /// <summary>
        /// Find out whether remote location supports chunk download.
        /// </summary>
        internal bool IsChunkDownloadSupported
        {
            get
            {
                if (_res?.Headers["Accept-Ranges"] != "bytes")
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Size of the remote file
        /// </summary>
        internal long FileSize
        {
            get { return _res.ContentLength; }
        }

        internal long FtpFileSize
        {
            get { return this.FtpContentLength; }
        }
        #endregion

        #region Private Member Variables

        /// <summary>
        /// Object to lock for thread synchronization
        /// </summary>
        private static readonly object StopLock = new object();

        private static readonly ILog Logger = LogManager.GetLogger(typeof(HttpWebRequestFileTransferOperation));

        #endregion

        // Public Methods
        #region "Constructors"
        internal HttpWebRequestFileTransferOperation(string remoteUrl, string outputFile, WebProxy proxy)
        {
            _url = remoteUrl;
            if (remoteUrl.StartsWith("file://"))
            {
                var objFileWebRequest = (FileWebRequest)WebRequest.Create(_url);
                objFileWebRequest.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                objFileWebRequest.Timeout = FileWebRequestTimeOut;
                if (proxy != null)
                {
                    objFileWebRequest.Proxy = proxy;
                }
                // The file response stays open in _res until Dispose, so FileSize and
                // IsChunkDownloadSupported can read it later.
                _res = objFileWebRequest.GetResponse();
            }
            else if (remoteUrl.StartsWith("ftp://"))
            {
                var objFTPWebRequest = (FtpWebRequest)WebRequest.Create(_url);
                objFTPWebRequest.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                objFTPWebRequest.Timeout = FtpWebRequestTimeOut;
                // SIZE asks the FTP server for the file length without transferring the file; the
                // response is closed as soon as ContentLength is read, which leaves _res null on
                // this path.
                objFTPWebRequest.Method = "SIZE";
                if (proxy != null)
                {
                    objFTPWebRequest.Proxy = proxy;
                }
                var objResponse = (FtpWebResponse)objFTPWebRequest.GetResponse();
                FtpContentLength = objResponse.ContentLength;
                objResponse.Close();
            }
            else
            {
                var objHttpWebRequest = (HttpWebRequest) WebRequest.Create(remoteUrl);                
                objHttpWebRequest.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);
                objHttpWebRequest.Timeout = HttpWebRequestTimeOut;
                if (proxy != null)
                {
                    objHttpWebRequest.Proxy = proxy;
                }
                // The probe response is kept only for its headers and ContentLength; its body is
                // not read here, and the data is fetched later by DownloadStream in ranges.
                _res = objHttpWebRequest.GetResponse();
            }

            // FileMode.Create truncates any existing file. If it fails, the probe response is
            // closed before rethrowing, because a constructor that throws returns no object whose
            // Dispose could close it.
            try
            {
                _fileStream = new FileStream(outputFile, FileMode.Create);
            }
            catch (Exception)
            {
                _res?.Close();
                throw;
            }
        }
        #endregion

        #region "Public Methods"

        /// <summary>
        /// Method to download the stream.
        /// </summary>
        /// <param name="segment">Segment object</param>
        /// <param name="webProxy">Webproxy instance</param>
        internal void DownloadStream(HttpWebResponseSegment segment, WebProxy webProxy)
        {
            try
            {
                if (segment.Retry > RetryCount)
                {
                    Logger.Error($"DownLoad Retry Count exceeded, hence returning");
                    return;
                }
                var objHttpWebRequest = (HttpWebRequest)WebRequest.Create(_url);
                objHttpWebRequest.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(
                    System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);
                // The limit is set on the ServicePoint, which is shared by requests to the same
                // host, so concurrent segment downloads there use at most five connections.
                objHttpWebRequest.ServicePoint.ConnectionLimit = ConnectionLimit;
                // AddRange sends an inclusive byte range: StartPosition 0 and EndPosition 1023
                // request 1024 bytes, which WriteToFile then writes at offset 0 of the output
                // file.
                objHttpWebRequest.AddRange(segment.StartPosition, segment.EndPosition);
                if (webProxy != null)
                {
                    objHttpWebRequest.Proxy = webProxy;
                }
                using (var objHttpWebResponse = (HttpWebResponse)objHttpWebRequest.GetResponse())
                {
                    using (var objStream = objHttpWebResponse.GetResponseStream())
                    {
                        // The stream is passed through the segment and disposed when this using
                        // block ends, so it is only valid during WriteToFile.
                        segment.SegmentStream = objStream;
                        this.WriteToFile(segment);
                        segment.State = WebExceptionStatus.Success;
                    }
                }
            }
            catch (WebException objWebExp)
            {
                Logger.Error("DownLoad not successful. Status: " + objWebExp.Status + " Message: " + objWebExp.Message);
                // State takes the failure status first; a later successful retry overwrites it
                // with Success, while statuses outside the three transient ones, such as
                // ProtocolError, end the download here with no retry.
                segment.State = objWebExp.Status;

                //only retry for transient errors
                if (objWebExp.Status == WebExceptionStatus.ConnectFailure || objWebExp.Status == WebExceptionStatus.Timeout || objWebExp.Status ==WebExceptionStatus.NameResolutionFailure)
                {
                    segment.Retry++; 
                    Logger.Error($"DownLoad not successful. Status :{objWebExp.Status}. Retrying: {segment.Retry}");
                    DownloadStream(segment, webProxy);
                }
            }
            catch (Exception exp)
            {
                //Don't retry for other unexpected errors
                segment.State = WebExceptionStatus.UnknownError;
                Logger.Error("DownLoad not successful. ", exp);
            }
        }

        internal void DownloadLocalFileStream(HttpWebResponseSegment segment, WebProxy webProxy)
        {
            try
            {
                if (segment.Retry > RetryCount)
                {
                    Logger.Error($"DownLoad Retry Count exceeded, hence returning");
                    return;
                }
                var objFileWebRequest = (FileWebRequest)WebRequest.Create(_url);
                objFileWebRequest.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                if (webProxy != null)
                {
                    objFileWebRequest.Proxy = webProxy;
                }
                using (var objFileWebResponse = (FileWebResponse)objFileWebRequest.GetResponse())
                {
                    using (var objStream = objFileWebResponse.GetResponseStream())
                    {
                        segment.SegmentStream = objStream;
                        this.WriteToFile(segment);
                        segment.State = WebExceptionStatus.Success;
                    }
                }
            }
            catch (WebException objWebExp)
            {
                Logger.Error("DownLoad not successful. Status: " + objWebExp.Status + " Message: " + objWebExp.Message);
                segment.State = objWebExp.Status;

                //only retry for transient errors
                if (objWebExp.Status == WebExceptionStatus.ConnectFailure || objWebExp.Status == WebExceptionStatus.Timeout || objWebExp.Status == WebExceptionStatus.NameResolutionFailure)
                {
                    segment.Retry++;
                    Logger.Error($"DownLoad not successful. Status :{objWebExp.Status}. Retrying: {segment.Retry}");
                    DownloadLocalFileStream(segment, webProxy);
                }
            }
            catch (Exception exp)
            {
                //Don't retry for other unexpected errors
                segment.State = WebExceptionStatus.UnknownError;
                Logger.Error("DownLoad not successful. ", exp);
            }
        }

        internal void DownloadFtpFileStream(HttpWebResponseSegment segment, WebProxy webProxy)
        {
            try
            {
                if (segment.Retry > RetryCount)
                {
                    Logger.Error($"DownLoad Retry Count exceeded, hence returning");
                    return;
                }
                var objFTPWebRequest = (FtpWebRequest)WebRequest.Create(_url);
                objFTPWebRequest.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                objFTPWebRequest.Method = "RETR";
                if (webProxy != null)
                {
                    objFTPWebRequest.Proxy = webProxy;
                }
                using (var objFtpWebResponse = (FtpWebResponse)objFTPWebRequest.GetResponse())
                {
                    using (var objStream = objFtpWebResponse.GetResponseStream())
                    {
                        segment.SegmentStream = objStream;
                        this.WriteToFile(segment);
                        segment.State = WebExceptionStatus.Success;
                    }
                }
            }
            catch (WebException objWebExp)
            {
                Logger.Error("DownLoad not successful. Status: " + objWebExp.Status + " Message: " + objWebExp.Message);
                segment.State = objWebExp.Status;

                //only retry for transient errors
                if (objWebExp.Status == WebExceptionStatus.ConnectFailure || objWebExp.Status == WebExceptionStatus.Timeout || objWebExp.Status == WebExceptionStatus.NameResolutionFailure)
                {
                    segment.Retry++;
                    Logger.Error($"DownLoad not successful. Status :{objWebExp.Status}. Retrying: {segment.Retry}");
                    DownloadFtpFileStream(segment, webProxy);
                }
            }
            catch (Exception exp)
            {
                //Don't retry for other unexpected errors
                segment.State = WebExceptionStatus.UnknownError;
                Logger.Error("DownLoad not successful. ", exp);
            }
        }

        /// <summary>
        /// Both closes are null-conditional because _res is null on the FTP path.
        /// </summary>
        public void Dispose()
        {
            this._res?.Close();
            this._fileStream?.Close();
        }
        #endregion

        // Private Helper Methods
        #region "Helper Methods"

        private void WriteToFile(HttpWebResponseSegment segment)
        {
            // A new 100*1024 = 102400-byte buffer per call; Read may return fewer bytes, and only
            // bytesCopied of them are written.
            var buff = new byte[ReadBufferBytes];
            var bytesCopied = 0;
            // Seeking to StartPosition puts each segment at its own offset in the shared output
            // stream, so segments written at different offsets build up the complete file.
            _fileStream.Position = segment.StartPosition;
            while ((bytesCopied = segment.SegmentStream.Read(buff, 0, buff.Length)) > 0)
            {
                // Stop is checked after a chunk is read but before it is written, so stopping
                // drops that chunk and the rest of the segment.
                if (this.Stop)
                {
                    Logger.Error("Canceling Download");
                    return;
                }

                _fileStream.Write(buff, 0, bytesCopied);
            }
        }
        #endregion

    }
}
