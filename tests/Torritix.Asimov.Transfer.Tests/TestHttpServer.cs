/*
 * Serves files from memory over loopback HTTP for the transfer tests. Each accepted connection
 * runs on its own task, reading request after request until the client closes. Each request is
 * checked for Basic credentials when User is set, looked up in Files by path, and answered whole
 * or by range. Release and Held let a test freeze a ranged answer mid-body, and Dispose stops the
 * listener, which ends the accept loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.Asimov.Transfer.Tests
{
    /// <summary>
    /// A small HTTP/1.1 server on a free loopback port: it serves the files put into <see cref="Files"/> by path,
    /// honours Range, and asks for Basic authentication, as a server or as a proxy, when a user is set.
    /// </summary>
    internal sealed class TestHttpServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which Address reads back from LocalEndpoint
        /// once the listener has started.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        public TestHttpServer()
        {
            this._listener.Start();
            // The listener is started before the loop, so Address is valid as soon as the
            // constructor returns.
            Task.Run(() => this.AcceptLoop());
        }

        public ConcurrentDictionary<string, byte[]> Files { get; } = new ConcurrentDictionary<string, byte[]>();

        public string User { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// Whether the credentials are asked for as a proxy (407) rather than as a server (401).
        /// </summary>
        public bool AsProxy { get; set; }

        /// <summary>
        /// Pause between two 64 KB pieces of a body, to keep a transfer running.
        /// </summary>
        public int PauseMilliseconds { get; set; }

        /// <summary>
        /// When set, an answer to a Range request sends its first 64 KB piece, sets <see cref="Held"/> and waits for this.
        /// </summary>
        public ManualResetEventSlim Release { get; set; }

        public ManualResetEventSlim Held { get; } = new ManualResetEventSlim();

        public Uri Address
        {
            get { return new Uri("http://127.0.0.1:" + ((IPEndPoint)this._listener.LocalEndpoint).Port + "/"); }
        }

        public void Dispose()
        {
            this._listener.Stop();
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = this._listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    // Stopping the listener in Dispose makes AcceptTcpClient throw, and this
                    // return is how the loop ends.
                    return;
                }

                Task.Run(() => this.Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            // Disables Nagle's algorithm, so each small head and body piece goes out at once
            // instead of being held back.
            client.NoDelay = true;
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    // ReadLine gives null when the client closes. The target is the second word of
                    // the request line, so "GET /a.bin HTTP/1.1" gives "/a.bin".
                    for (string request = reader.ReadLine(); request != null; request = reader.ReadLine())
                    {
                        this.Answer(stream, reader, request.Split(' ')[1]);
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        /// <summary>
        /// Answers a request, keeping the connection open as HTTP/1.1 does.
        /// </summary>
        private void Answer(Stream stream, StreamReader reader, string target)
        {
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Headers are read up to the blank line, and a repeated name keeps its last value.
            // Request bodies are never read.
            for (string line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
            {
                headers[line.Substring(0, line.IndexOf(':'))] = line.Substring(line.IndexOf(':') + 1).Trim();
            }

            string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(this.User + ":" + this.Password));
            string given;
            headers.TryGetValue(this.AsProxy ? "Proxy-Authorization" : "Authorization", out given);
            byte[] body;
            // With User null no credentials are checked, and expected is left unused.
            if (this.User != null && given != expected)
            {
                Respond(stream, this.AsProxy ? "407 Proxy Authentication Required" : "401 Unauthorized",
                    (this.AsProxy ? "Proxy-Authenticate" : "WWW-Authenticate") + ": Basic realm=\"test\"\r\n");
            }
            else if (!this.Files.TryGetValue(new Uri(new Uri("http://host/"), target).AbsolutePath, out body))
            {
                Respond(stream, "404 Not Found", string.Empty);
            }
            else if (headers.ContainsKey("Range"))
            {
                // For a 150-byte body, "bytes=100-199" gives from 100 and to 149, so the answer is
                // 206 with "bytes 100-149/150" and 50 bytes.
                string[] range = headers["Range"].Substring("bytes=".Length).Split('-');
                long from = long.Parse(range[0]);
                long to = Math.Min(long.Parse(range[1]), body.Length - 1);
                if (from >= body.Length)
                {
                    Respond(stream, "416 Range Not Satisfiable", "Content-Range: bytes */" + body.Length + "\r\n");
                }
                else
                {
                    this.Send(stream, "206 Partial Content", "Content-Range: bytes " + from + "-" + to + "/" + body.Length + "\r\n", body, from, to - from + 1);
                }
            }
            else
            {
                this.Send(stream, "200 OK", string.Empty, body, 0, body.Length);
            }
        }

        private static void Respond(Stream stream, string status, string headers)
        {
            // Every error answer declares an empty body, so the connection stays usable for the
            // next request.
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\n" + headers + "Content-Length: 0\r\n\r\n");
            stream.Write(head, 0, head.Length);
        }

        private void Send(Stream stream, string status, string headers, byte[] body, long offset, long count)
        {
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\n" + headers + "Accept-Ranges: bytes\r\nContent-Length: " + count + "\r\n\r\n");
            stream.Write(head, 0, head.Length);
            // A count of 150000 goes out as 65536, 65536 and 18928 bytes, and the pause follows
            // every piece, the last one included.
            for (long sent = 0; sent < count; sent += 64 * 1024)
            {
                stream.Write(body, (int)(offset + sent), (int)Math.Min(64 * 1024, count - sent));
                Thread.Sleep(this.PauseMilliseconds);
                // Only 206 answers are held. Held is set here and never reset, and once Release is
                // set each later wait returns at once.
                if (this.Release != null && status.StartsWith("206"))
                {
                    this.Held.Set();
                    this.Release.Wait();
                }
            }
        }
    }
}
