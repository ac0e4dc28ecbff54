/*
 * Checks the server at start-up. The in-process single server answers status over Remoting and has
 * created its Recycle Bin folder. A pair-b server in its own mono process still reaches ready when
 * its heartbeat port is taken. An unregistered client id is refused with a fixed error code and
 * message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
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
            // The single configuration serves only volume V:.
            Assert.Equal(new[] { "V:" }, (string[])_service.Client<IMetadataSrv>().GetVolumes());
            Assert.True(Directory.Exists("/tmp/mseries/vol/media/Recycle Bin"));
        }

        [Fact]
        public void PairServerStartsWhenItsFailoverMonitorCannot()
        {
            // pair-b's heartbeat port is taken, so its failover monitor fails; the start goes on after its wait
            using (Socket heartbeat = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                heartbeat.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
                heartbeat.Bind(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 50001));
                // Runs as a separate process because this one already hosts the fixture's
                // MetadataServer.
                ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MetadataSrv.exe") + " pair-b");
                start.UseShellExecute = false;
                start.RedirectStandardOutput = true;
                using (Process server = Process.Start(start))
                {
                    // Reads stdout on a task so that the wait below can time out if the line never
                    // comes.
                    Task<bool> ready = Task.Run(() =>
                    {
                        string line;
                        while ((line = server.StandardOutput.ReadLine()) != null)
                            if (line.Contains("MetadataSrv ready"))
                                return true;
                        return false;
                    });
                    bool started = ready.Wait(60000) && ready.Result;
                    // The process is killed before the assert so that it does not outlive a
                    // failing test.
                    server.Kill();
                    Assert.True(started, "pair-b logs that it is ready");
                }
            }
        }

        [Fact]
        public void UnregisteredClientIsRefused()
        {
            MetadataException e = Assert.Throws<MetadataException>(() => _service.Client<IMetadataSrv>().AssetExists("nobody", @"V:\media\default\x"));
            Assert.Equal(DBException.NotRegistered, e.ErrorCode);
            // The message quotes the client id exactly as given.
            Assert.Equal("Client 'nobody' is not registered", e.Message);
        }
    }
}
