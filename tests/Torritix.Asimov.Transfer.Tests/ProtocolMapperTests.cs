/*
 * Checks that GetProtocolType maps http, https, ftp and file URIs to their protocol types, and any
 * other scheme to UNKNOWN.
 */
using System;
using Xunit;

namespace Torritix.Asimov.Transfer.Tests
{
    public class ProtocolMapperTests
    {
        [Fact]
        public void GetProtocolType_MapsEachSchemeAndAnyOtherToUnknown()
        {
            Assert.Equal(ProtocolMapper.ProtocolType.HTTP, ProtocolMapper.GetProtocolType(new Uri("http://host/file")));
            Assert.Equal(ProtocolMapper.ProtocolType.HTTPS, ProtocolMapper.GetProtocolType(new Uri("https://host/file")));
            // A file URI with a server name, which is a share path, maps to SMB.
            Assert.Equal(ProtocolMapper.ProtocolType.SMB, ProtocolMapper.GetProtocolType(new Uri("file://server/share/file")));
            Assert.Equal(ProtocolMapper.ProtocolType.FTP, ProtocolMapper.GetProtocolType(new Uri("ftp://host/file")));
            Assert.Equal(ProtocolMapper.ProtocolType.UNKNOWN, ProtocolMapper.GetProtocolType(new Uri("gopher://host/file")));
        }
    }
}
