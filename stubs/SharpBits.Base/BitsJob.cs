// Stand-in for the SharpBits.Base wrapper of Windows' Background Intelligent Transfer Service (BITS),
// which no registry serves and this machine lacks: only the members that the library calls.
// It downloads the job's file itself with HttpWebRequest, into a temporary file beside the local name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace SharpBits.Base
{
    /// <summary>
    /// A download job of the queue.
    /// </summary>
    public class BitsJob : IDisposable
    {
        private const int ReadBufferBytes = 64 * 1024;

        private readonly BitsManager _manager;

        private readonly object _stateLock = new object();

        private readonly List<BitsFile> _files = new List<BitsFile>();

        private readonly List<BitsCredentials> _credentials = new List<BitsCredentials>();

        private HttpWebRequest _request;

        internal BitsJob(BitsManager manager, string displayName)
        {
            this._manager = manager;
            this.JobId = Guid.NewGuid();
            this.DisplayName = displayName;
            this.State = JobState.Suspended;
            this.Progress = new JobProgress { BytesTotal = ulong.MaxValue };
        }

        public Guid JobId { get; private set; }

        public string DisplayName { get; private set; }

        public JobState State { get; private set; }

        public JobPriority Priority { get; set; }

        /// <summary>
        /// "Name: value" lines sent with the request.
        /// </summary>
        public string CustomHeaders { get; set; }

        /// <summary>
        /// This stub stores MinimumRetryDelay, NoProgressTimeout and Priority but never reads them.
        /// BITS uses them to order jobs, to wait between retries and to give up on a job that makes
        /// no progress.
        /// </summary>
        public uint MinimumRetryDelay { get; set; }

        public uint NoProgressTimeout { get; set; }

        public ProxySettings ProxySettings { get; set; }

        public JobProgress Progress { get; private set; }

        private string TempName
        {
            get { return Path.Combine(Path.GetDirectoryName(this._files[0].LocalName), "BIT" + this.JobId.ToString("N") + ".tmp"); }
        }

        public void AddFile(string remoteName, string localName)
        {
            this._files.Add(new BitsFile { RemoteName = remoteName, LocalName = localName });
        }

        public List<BitsFile> EnumFiles()
        {
            return new List<BitsFile>(this._files);
        }

        /// <summary>
        /// Sets the credentials of a target and scheme, replacing those set before.
        /// </summary>
        public void AddCredentials(BitsCredentials credentials)
        {
            this._credentials.RemoveAll(c => c.AuthenticationTarget == credentials.AuthenticationTarget && c.AuthenticationScheme == credentials.AuthenticationScheme);
            this._credentials.Add(credentials);
        }

        /// <summary>
        /// Starts the transfer of a suspended job.
        /// </summary>
        public void Resume()
        {
            lock (this._stateLock)
            {
                // Only a suspended job starts here, unlike BITS, which also restarts a job in the
                // error state when Resume is called.
                if (this.State != JobState.Suspended)
                {
                    return;
                }

                this.State = JobState.Queued;
            }

            this._manager.JobModified(this);
            Task.Run(() => this.Transfer());
        }

        /// <summary>
        /// Moves the transferred file onto its local name and takes the job off the queue.
        /// </summary>
        public void Complete()
        {
            lock (this._stateLock)
            {
                if (File.Exists(this._files[0].LocalName))
                {
                    File.Delete(this._files[0].LocalName);
                }

                File.Move(this.TempName, this._files[0].LocalName);
                this.State = JobState.Acknowledged;
            }

            this._manager.JobRemoved(this);
        }

        /// <summary>
        /// Stops the transfer, deletes what it wrote and takes the job off the queue.
        /// </summary>
        public void Cancel()
        {
            HttpWebRequest request;
            lock (this._stateLock)
            {
                this.State = JobState.Canceled;
                request = this._request;
                if (this._files.Count > 0 && File.Exists(this.TempName))
                {
                    File.Delete(this.TempName);
                }
            }

            request?.Abort();
            this._manager.JobRemoved(this);
        }

        /// <summary>
        /// Releases this wrapper only: the job goes on in the queue.
        /// </summary>
        public void Dispose()
        {
        }

        private void Transfer()
        {
            try
            {
                // Only the first file added is transferred, whereas BITS transfers every file of a
                // job.
                var request = (HttpWebRequest)WebRequest.Create(this._files[0].RemoteName);
                this.SetupRequest(request);
                lock (this._stateLock)
                {
                    if (this.State == JobState.Canceled)
                    {
                        return;
                    }

                    this._request = request;
                    this.State = JobState.Connecting;
                }

                this._manager.JobModified(this);
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var input = response.GetResponseStream())
                {
                    FileStream output;
                    lock (this._stateLock)
                    {
                        if (this.State == JobState.Canceled)
                        {
                            return;
                        }

                        output = File.Create(this.TempName);
                        this.Progress.BytesTotal = response.ContentLength < 0 ? ulong.MaxValue : (ulong)response.ContentLength;
                        this.State = JobState.Transferring;
                    }

                    using (output)
                    {
                        var buffer = new byte[ReadBufferBytes];
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, read);
                            this.Progress.BytesTransferred += (ulong)read;
                            this._manager.JobModified(this);
                        }
                    }
                }

                lock (this._stateLock)
                {
                    if (this.State == JobState.Canceled)
                    {
                        return;
                    }

                    this.Progress.BytesTotal = this.Progress.BytesTransferred;
                    this.State = JobState.Transferred;
                }

                this._manager.JobTransferred(this);
            }
            catch (Exception ex)
            {
                var response = (ex as WebException)?.Response as HttpWebResponse;
                var error = new BitsError
                {
                    ErrorCode = response == null ? 0 : (int)response.StatusCode,
                    Description = response == null ? ex.Message : response.StatusDescription
                };
                lock (this._stateLock)
                {
                    if (this.State == JobState.Canceled)
                    {
                        return;
                    }

                    // Any failure puts the job in Error at once, unlike BITS, which puts transient
                    // failures in TransientError and retries them itself.
                    this.State = JobState.Error;
                }

                this._manager.JobError(this, error);
            }
        }

        /// <summary>
        /// Puts the custom headers, the credentials and the proxy settings on the request.
        /// </summary>
        private void SetupRequest(HttpWebRequest request)
        {
            foreach (string line in (this.CustomHeaders ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = line.IndexOf(':');
                string name = line.Substring(0, colon).Trim();
                string value = line.Substring(colon + 1).Trim();
                if (string.Equals(name, "User-Agent", StringComparison.OrdinalIgnoreCase))
                {
                    request.UserAgent = value;
                }
                else
                {
                    request.Headers.Add(name, value);
                }
            }

            request.Credentials = this.MakeCredentials(request.RequestUri, AuthenticationTarget.Server);
            if (this.ProxySettings?.ProxyUsage == ProxyUsage.NoProxy)
            {
                request.Proxy = null;
            }
            else if (this.ProxySettings?.ProxyUsage == ProxyUsage.Override)
            {
                var proxy = new WebProxy(this.ProxySettings.ProxyList, false, (this.ProxySettings.BypassList ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                // Mono's HttpWebRequest looks up the proxy's credentials under the request's own address.
                proxy.Credentials = this.MakeCredentials(request.RequestUri, AuthenticationTarget.Proxy);
                request.Proxy = proxy;
            }
        }

        /// <summary>
        /// The credentials of a target by scheme; a user name of null stands for the logged-on user.
        /// </summary>
        private CredentialCache MakeCredentials(Uri uri, AuthenticationTarget target)
        {
            var cache = new CredentialCache();
            foreach (var credentials in this._credentials.FindAll(c => c.AuthenticationTarget == target))
            {
                cache.Add(uri, credentials.AuthenticationScheme.ToString(), credentials.UserName == null ? CredentialCache.DefaultNetworkCredentials : new NetworkCredential(credentials.UserName, credentials.Credential));
            }

            return cache;
        }
    }
}
