using System;
using System.Threading;
using Interop.svrmon;

namespace IxmeZo.Mseries.MetadataSrv
{
    public static class FOMConstants
    {
        public const int CVFS_FAILOVER_CHECK_RETRIES = 6;
        public const int PORTAL_MANSERVER_DEGRADED_MODE = 0x0301;

        public static int PortalSetMsg2Warning(int code) { throw new NotImplementedException(); }
        public static int PortalSetMsg2Normal(int code) { throw new NotImplementedException(); }
    }

    public class FssMonitor
    {
        public bool IsActiveFssSvr() { throw new NotImplementedException(); }
        public void RelinquishRedundancy() { throw new NotImplementedException(); }
    }

    public class PeerFsmMonitor
    {
        public void RelinquishRedundancy() { throw new NotImplementedException(); }
    }

    public class HeartBeatGenerator
    {
        public void StopDualModeHeartBeats() { throw new NotImplementedException(); }
    }

    /// <summary>
    /// Watches this server and its peer of a redundant pair, and decides which one is active.
    /// </summary>
    public class FailoverMonitor : IDisposable
    {
        public string peerFSMName;

        public void Initialize() { throw new NotImplementedException(); }
        public void Dispose() { throw new NotImplementedException(); }
        public ManualResetEvent GetExitEvent() { throw new NotImplementedException(); }
        public FssMonitor GetFssMon() { throw new NotImplementedException(); }
        public PeerFsmMonitor GetPeerFsmMon() { throw new NotImplementedException(); }
        public HeartBeatGenerator GetHeartBeatGenerator() { throw new NotImplementedException(); }
        public ISvrSysMsg2 GetPortalAPI() { throw new NotImplementedException(); }
        public void SetActiveServer(bool active) { throw new NotImplementedException(); }
        public bool IsActiveServer() { throw new NotImplementedException(); }
        public bool GetActiveServerInfoIsSet() { throw new NotImplementedException(); }
        public bool IsPeerFsmOnline() { throw new NotImplementedException(); }
        public bool IsLocalFsmRunning() { throw new NotImplementedException(); }
        public void AdjustReattempts() { throw new NotImplementedException(); }
    }
}
