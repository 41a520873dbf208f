/*
 * Checks that the factory pools one transfer manager per application id, refuses a null or empty
 * id, and leaves BITS jobs it did not create untouched.
 */
using System;
using SharpBits.Base;
using Xunit;

namespace Torritix.Asimov.Transfer.Tests
{
    public class FileTransferManagerFactoryTests
    {
        [Fact]
        public void GetTransferManager_PoolsOneManagerPerAppAndRefusesAnEmptyAppId()
        {
            var manager = FileTransferManagerFactory.GetTransferManager("factory-app");

            Assert.Same(manager, FileTransferManagerFactory.GetTransferManager("factory-app"));
            Assert.NotSame(manager, FileTransferManagerFactory.GetTransferManager("factory-other-app"));
            Assert.Throws<ArgumentNullException>(() => FileTransferManagerFactory.GetTransferManager(string.Empty));
            Assert.Throws<ArgumentNullException>(() => FileTransferManagerFactory.GetTransferManager(null));
        }

        [Fact]
        public void GetTransferManager_LeavesTheBitsJobsOfOtherApplicationsAlone()
        {
            // A job made directly through BitsManager starts suspended and belongs to no manager
            // that the factory hands out.
            var job = new BitsManager().CreateJob("Other application", JobType.Download);

            FileTransferManagerFactory.GetTransferManager("factory-jobs-app");

            // Still being Suspended shows that creating the manager neither resumed nor ended
            // another application's job.
            Assert.Equal(JobState.Suspended, job.State);
            job.Cancel();
        }
    }
}
