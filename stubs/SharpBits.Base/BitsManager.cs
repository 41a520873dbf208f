// Stand-in for the SharpBits.Base wrapper of Windows' Background Intelligent Transfer Service (BITS),
// which no registry serves and this machine lacks: only the members that the library calls.
using System;
using System.Collections.Generic;
using System.Threading;

namespace SharpBits.Base
{
    /// <summary>
    /// Creates and lists the jobs of the one queue of this process, and raises their events on the thread pool.
    /// </summary>
    public class BitsManager
    {
        /// <summary>
        /// The queue: like BITS's own, it outlives any one manager.
        /// </summary>
        private static readonly Dictionary<Guid, BitsJob> Jobs = new Dictionary<Guid, BitsJob>();

        public event EventHandler<NotificationEventArgs> OnJobAdded;

        public event EventHandler<NotificationEventArgs> OnJobModified;

        public event EventHandler<NotificationEventArgs> OnJobRemoved;

        public event EventHandler<NotificationEventArgs> OnJobTransferred;

        public event EventHandler<ErrorNotificationEventArgs> OnJobError;

#pragma warning disable 0067 // There is no COM interface here to fail.
        public event EventHandler<BitsInterfaceNotificationEventArgs> OnInterfaceError;
#pragma warning restore 0067

        /// <summary>
        /// Creates a job, suspended, in the queue.
        /// </summary>
        public BitsJob CreateJob(string displayName, JobType jobType)
        {
            var job = new BitsJob(this, displayName);
            lock (Jobs)
            {
                Jobs.Add(job.JobId, job);
            }

            this.Raise(this.OnJobAdded, new NotificationEventArgs { Job = job });
            return job;
        }

        /// <summary>
        /// Lists the jobs of the queue.
        /// </summary>
        public Dictionary<Guid, BitsJob> EnumJobs()
        {
            lock (Jobs)
            {
                return new Dictionary<Guid, BitsJob>(Jobs);
            }
        }

        internal void JobModified(BitsJob job)
        {
            this.Raise(this.OnJobModified, new NotificationEventArgs { Job = job });
        }

        internal void JobTransferred(BitsJob job)
        {
            this.Raise(this.OnJobTransferred, new NotificationEventArgs { Job = job });
        }

        internal void JobError(BitsJob job, BitsError error)
        {
            this.Raise(this.OnJobError, new ErrorNotificationEventArgs { Job = job, Error = error });
        }

        internal void JobRemoved(BitsJob job)
        {
            lock (Jobs)
            {
                Jobs.Remove(job.JobId);
            }

            this.Raise(this.OnJobRemoved, new NotificationEventArgs { Job = job });
        }

        /// <summary>
        /// BITS calls back on a thread of its own, never inside the call that changed the job,
        /// and a callback that fails goes no further.
        /// </summary>
        private void Raise<T>(EventHandler<T> handler, T args)
        {
            if (handler != null)
            {
                ThreadPool.QueueUserWorkItem(state =>
                {
                    try
                    {
                        handler(this, args);
                    }
                    catch (Exception)
                    {
                    }
                });
            }
        }
    }
}
