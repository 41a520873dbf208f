using System.IO;
using System.Net;
using Torritix.Asimov.Logger;
using Torritix.Asimov.Update;

namespace Torritix.Asimov.Transfer
{

    /// <summary>
    /// Represents the HttpWebResponse segment to be downloaded from the remote location.
    /// </summary>
    public class HttpWebResponseSegment
    {
        public HttpWebResponseSegment()
        {
        }

        /// <summary>
        /// Start Position for download segment
        /// </summary>
        public long StartPosition { get; set; }
        /// <summary>
        /// End Position for download segment
        /// </summary>
        public long EndPosition { get; set; }

        /// <summary>
        /// Steam object to write write the temp segment file.
        /// </summary>
        public Stream SegmentStream { get; set; }

        /// <summary>
        /// State object for the download segment - Object of type <see cref="System.Net.WebExceptionStatus"/>
        /// </summary>
        public WebExceptionStatus State { get; set; }

        /// <summary>
        /// Object to track Retry Count for download request operation.
        /// </summary>
        public int Retry
        {
            get; set;
        }
    }
}
