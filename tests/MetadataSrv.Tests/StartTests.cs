using System;
using System.IO;
using IxmeZo.MetadataAdmin;
using MetadataProxy;
using IxmeZo.Mseries.MetadataSrv;
using Xunit;

namespace MetadataSrv.Tests
{
    [Collection("service")]
    public class StartTests
    {
        private readonly ServiceFixture _service;

        public StartTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public void StartedServiceAnswersStatusOverRemoting()
        {
            IMetadataSrvAdmin admin = _service.Client<IMetadataSrvAdmin>();
            Assert.True(admin.IsPrimary);
            Assert.True(admin.IsOnline);
            Assert.Equal(new[] { "V:" }, (string[])_service.Client<IMetadataSrv>().GetVolumes());
            Assert.True(Directory.Exists("/tmp/mseries/vol/media/Recycle Bin"));
        }

        [Fact]
        public void UnregisteredClientIsRefused()
        {
            MetadataException e = Assert.Throws<MetadataException>(() => _service.Client<IMetadataSrv>().AssetExists("nobody", @"V:\media\default\x"));
            Assert.Equal(DBException.NotRegistered, e.ErrorCode);
            Assert.Equal("Client 'nobody' is not registered", e.Message);
        }
    }
}
