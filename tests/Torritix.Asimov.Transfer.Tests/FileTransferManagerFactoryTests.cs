using System;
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
    }
}
