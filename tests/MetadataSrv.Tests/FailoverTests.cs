/*
 * Runs failover monitor checks in-process. Start writes an fss.state file naming the active
 * server, plus a registry key with the peer, port and heartbeat settings, then initializes a
 * FailoverMonitor. One test plays the peer by sending UDP status messages and then going silent.
 * Another checks how portal message codes are built.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using IxmeZo.Mseries.MetadataSrv;
using Microsoft.Win32;
using Xunit;

namespace MetadataSrv.Tests
{
    /// <summary>
    /// A failover monitor for this server (127.0.0.1) with a peer at 127.0.0.9 that only this test plays.
    /// </summary>
    [Collection("service")]
    public class FailoverTests
    {
        private const string Peer = "127.0.0.9";

        public FailoverTests(ServiceFixture service)
        {
        }

        /// <summary>
        /// Each caller passes its own port, so monitors in different tests never share one.
        /// </summary>
        private static FailoverMonitor Start(string activeFss, int port)
        {
            File.WriteAllText("/tmp/mseries/cvfs/config/fss.state", string.Format("ActiveFss={0}\nFsm.127.0.0.1=running\nFsm.{1}=running\n", activeFss, Peer));
            RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\IxmeZo Group\\Failover");
            key.SetValue("PeerAddress", Peer);
            key.SetValue("HeartbeatPort", port);
            key.SetValue("HeartbeatInterval", 200);
            key.SetValue("MissedHeartbeats", 3);
            key.SetValue("PowerDownDelay", 0);
            FailoverMonitor monitor = new FailoverMonitor();
            monitor.Initialize();
            return monitor;
        }

        [Fact]
        public void RoleAtStartFollowsTheActiveFss()
        {
            FailoverMonitor active = Start("127.0.0.1", 50021);
            Assert.True(active.GetActiveServerInfoIsSet());
            Assert.True(active.IsActiveServer());
            active.Dispose();

            FailoverMonitor passive = Start(Peer, 50022);
            Assert.False(passive.IsActiveServer());
            passive.Dispose();
        }

        [Fact]
        public void PeerThatStopsItsHeartbeatsIsTakenOver()
        {
            FailoverMonitor monitor = Start(Peer, 50023);
            using (UdpClient peer = new UdpClient())
            {
                // Six messages sent 150 ms apart keep the peer's heartbeat alive for about 0.9 s.
                byte[] status = Encoding.ASCII.GetBytes(Peer + "|1|1");
                for (int i = 0; i < 6; i++)
                {
                    peer.Send(status, status.Length, "127.0.0.1", 50023);
                    Thread.Sleep(150);
                }
            }
            // While heartbeats arrive, the peer counts as online and this server stays passive.
            Assert.True(monitor.IsPeerFsmOnline());
            Assert.False(monitor.IsActiveServer());

            // After the sends stop, this waits up to 50 times 100 ms for missed heartbeats to
            // trigger takeover. Takeover logs the lost redundancy and rewrites ActiveFss to name
            // this server.
            for (int i = 0; i < 50 && !monitor.IsActiveServer(); i++)
                Thread.Sleep(100);
            Assert.True(monitor.IsActiveServer());
            Assert.Contains("redundancy lost, local ok True, peer ok False", File.ReadAllText("/tmp/mseries/single/MetadataSrv.log"));
            Assert.Contains("ActiveFss=127.0.0.1", File.ReadAllText("/tmp/mseries/cvfs/config/fss.state"));
            monitor.Dispose();
        }

        [Fact]
        public void PortalMessagesCarryTheCodeAndDiffer()
        {
            int warning = FOMConstants.PortalSetMsg2Warning(FOMConstants.PORTAL_MANSERVER_DEGRADED_MODE);
            int normal = FOMConstants.PortalSetMsg2Normal(FOMConstants.PORTAL_MANSERVER_DEGRADED_MODE);
            Assert.NotEqual(warning, normal);
            // Both variants keep the code in the low 16 bits, so they differ only above those
            // bits.
            Assert.Equal(FOMConstants.PORTAL_MANSERVER_DEGRADED_MODE, warning & 0xFFFF);
            Assert.Equal(FOMConstants.PORTAL_MANSERVER_DEGRADED_MODE, normal & 0xFFFF);
        }
    }
}
