/*
 * Decides which server of a redundant pair is active and tracks whether redundancy holds.
 * Initialize reads the registry settings and takes the starting role from whether this server's
 * FSS is the active one. It then starts UDP heartbeats to the peer, a listener for the peer's
 * heartbeats, and finally a monitor thread. At each interval the monitor checks the local FSM
 * through the shared file system and the peer through its latest heartbeat. After enough bad
 * intervals it reports a loss, and later a regain, to FailoverActionControl. FssMonitor and
 * PeerFsmMonitor can each move the shared file system's FSS, the first to the peer and the second
 * to this server.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Interop.svrmon;
using Microsoft.Win32;

namespace IxmeZo.Mseries.MetadataSrv
{
    public static class FOMConstants
    {
        public const int CVFS_FAILOVER_CHECK_RETRIES = 6;
        public const int PORTAL_MANSERVER_DEGRADED_MODE = 0x0301;

        private const int MSG2_NORMAL = 0x10000000;
        private const int MSG2_WARNING = 0x20000000;

        /// <summary>
        /// The severity bit is OR-ed into the code; for example,
        /// PortalSetMsg2Warning(PORTAL_MANSERVER_DEGRADED_MODE) gives 0x20000301.
        /// </summary>
        public static int PortalSetMsg2Warning(int code) { return MSG2_WARNING | code; }
        public static int PortalSetMsg2Normal(int code) { return MSG2_NORMAL | code; }
    }

    /// <summary>
    /// Whether this server's FSS is the shared file system's active one.
    /// </summary>
    public class FssMonitor
    {
        private SharedFileSystem _fs;
        private string _local;
        private string _peer;

        public FssMonitor(SharedFileSystem fs, string local, string peer)
        {
            _fs = fs;
            _local = local;
            _peer = peer;
        }

        /// <summary>
        /// Compared as exact strings, so the name the shared file system reports must match the
        /// configured local name character for character.
        /// </summary>
        public bool IsActiveFssSvr() { return _fs.ActiveFss == _local; }

        /// <summary>
        /// Fails the shared file system over to the peer.
        /// </summary>
        public void RelinquishRedundancy()
        {
            LogAccess.LogMsg("FSS relinquished to '{0}'", _peer);
            _fs.FailOver(_peer);
        }
    }

    /// <summary>
    /// Tracks the peer's heartbeats: when the last came and whether the peer's FSM runs.
    /// </summary>
    public class PeerFsmMonitor
    {
        private SharedFileSystem _fs;
        private string _local;
        private UdpClient _socket;
        private DateTime _lastHeartBeat = DateTime.MinValue;
        private bool _peerFsmRunning;
        private int _timeoutMs;

        public PeerFsmMonitor(SharedFileSystem fs, string local, int port, int timeoutMs)
        {
            _fs = fs;
            _local = local;
            _timeoutMs = timeoutMs;
            // Bound to the local address on the heartbeat port, the same port this server's
            // generator sends to on the peer.
            _socket = new UdpClient(new IPEndPoint(IPAddress.Parse(local), port));
            Thread thread = new Thread(Listen);
            thread.IsBackground = true;
            thread.Start();
        }

        public bool IsPeerOk
        {
            // False until the first heartbeat arrives, because the last time starts at MinValue.
            // After that, both the FSM flag and a heartbeat within the timeout are needed.
            get { return _peerFsmRunning && (DateTime.Now - _lastHeartBeat).TotalMilliseconds <= _timeoutMs; }
        }

        /// <summary>
        /// Has the peer's FSS give up the shared file system to this server.
        /// </summary>
        public void RelinquishRedundancy()
        {
            LogAccess.LogMsg("FSS taken over from the peer by '{0}'", _local);
            _fs.FailOver(_local);
        }

        public void Close()
        {
            // Closing makes the blocked Receive throw, which ends the listener thread.
            _socket.Close();
        }

        private void Listen()
        {
            try
            {
                IPEndPoint from = null;
                while (true)
                {
                    string[] status = Encoding.ASCII.GetString(_socket.Receive(ref from)).Split('|');
                    // The second field is the sender's FSM flag. A datagram with fewer fields
                    // counts as the FSM not running, but it still refreshes the heartbeat time.
                    _peerFsmRunning = status.Length > 1 && status[1] == "1";
                    _lastHeartBeat = DateTime.Now;
                }
            }
            catch (Exception)
            {
                // the socket was closed
            }
        }
    }

    /// <summary>
    /// Sends this server's status ('address|fsm running|active') to the peer over UDP at each interval.
    /// </summary>
    public class HeartBeatGenerator
    {
        private ManualResetEvent _stop = new ManualResetEvent(false);

        public HeartBeatGenerator(FailoverMonitor monitor, string peer, int port, int intervalMs)
        {
            // Sends one status at once and then one per interval. WaitOne returns true when the
            // stop event is set, which ends the loop and disposes the socket.
            Thread thread = new Thread(() =>
            {
                using (UdpClient socket = new UdpClient())
                {
                    do
                    {
                        // For example, a running FSM on a passive server sends 'LocalName|1|0'
                        // with the configured name in the first field.
                        string status = string.Format("{0}|{1}|{2}", monitor.LocalName, monitor.IsLocalFsmRunning() ? 1 : 0, monitor.IsActiveServer() ? 1 : 0);
                        byte[] data = Encoding.ASCII.GetBytes(status);
                        socket.Send(data, data.Length, peer, port);
                    } while (!_stop.WaitOne(intervalMs));
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public void StopDualModeHeartBeats()
        {
            _stop.Set();
        }
    }

    /// <summary>
    /// Watches this server and its peer of a redundant pair, and decides which one is active.
    /// Settings: SOFTWARE\IxmeZo Group\Failover (PeerAddress, HeartbeatPort, HeartbeatInterval in ms,
    /// MissedHeartbeats, PowerDownDelay), this server's address from MetadataSrv\BindTo.
    /// </summary>
    public class FailoverMonitor : IDisposable
    {
        public string peerFSMName;

        private ManualResetEvent _exitEvent = new ManualResetEvent(false);
        private SharedFileSystem _fs;
        private FssMonitor _fssMon;
        private PeerFsmMonitor _peerMon;
        private HeartBeatGenerator _heartBeat;
        private FailoverActionControl _actionControl;
        private bool _active;
        private bool _activeInfoSet;
        private int _reattempts;
        private int _missedHeartBeats;
        private int _intervalMs;

        public string LocalName { get; private set; }

        public void Initialize()
        {
            // The numeric settings are read with direct int casts, so they must be stored as DWORD
            // values.
            RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\IxmeZo Group\\Failover");
            RegistryKey srvKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\IxmeZo Group\\MetadataSrv");
            RegistryKey cvfsKey = Registry.LocalMachine.OpenSubKey("Software\\ADIC\\CentraVision File System\\1");
            LocalName = (string)srvKey.GetValue("BindTo");
            peerFSMName = (string)key.GetValue("PeerAddress");
            int port = (int)key.GetValue("HeartbeatPort");
            _intervalMs = (int)key.GetValue("HeartbeatInterval");
            _missedHeartBeats = (int)key.GetValue("MissedHeartbeats");

            _fs = new SharedFileSystem((string)cvfsKey.GetValue("CvfsRoot"));
            _fssMon = new FssMonitor(_fs, LocalName, peerFSMName);
            // The peer counts as gone after interval times missed heartbeats; for example, 1000 ms
            // and 3 give 3000 ms.
            _peerMon = new PeerFsmMonitor(_fs, LocalName, port, _intervalMs * _missedHeartBeats);
            _heartBeat = new HeartBeatGenerator(this, peerFSMName, port, _intervalMs);
            _actionControl = new FailoverActionControl(this, (int)key.GetValue("PowerDownDelay"));

            // The starting role comes from which server holds the FSS, and _activeInfoSet then
            // tells callers that the role is known.
            SetActiveServer(_fssMon.IsActiveFssSvr());
            _activeInfoSet = true;
            LogAccess.LogMsg("FailoverMonitor: '{0}' starts {1}, peer '{2}'", LocalName, _active ? "active" : "passive", peerFSMName);

            // The monitor thread starts last, once everything it calls has been created.
            Thread thread = new Thread(Monitor);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Each interval: redundancy is lost once this server or its peer has not been fine for
        /// MissedHeartbeats intervals, and regained when both are fine again.
        /// </summary>
        private void Monitor()
        {
            bool redundant = true;
            // WaitOne times out once per interval and returns true when the exit event is set,
            // which ends the loop.
            while (!_exitEvent.WaitOne(_intervalMs))
            {
                try
                {
                    bool localOk = IsLocalFsmRunning();
                    bool peerOk = IsPeerFsmOnline();
                    if (localOk && peerOk)
                    {
                        if (!redundant)
                        {
                            LogAccess.LogMsg("FailoverMonitor: redundancy regained");
                            redundant = true;
                            _actionControl.HandleRedundancyGain();
                        }
                        // A good interval clears the count, so only consecutive bad intervals lead
                        // to a loss.
                        _reattempts = 0;
                    }
                    else if (redundant && ++_reattempts >= _missedHeartBeats)
                    {
                        // The count grows only while redundant, so a loss is reported once and the
                        // next report is a regain. For example, with 3 missed heartbeats the loss
                        // comes on the third bad interval in a row; for a silent peer those
                        // intervals begin only after its 3-interval timeout, about 6 intervals
                        // after its last heartbeat.
                        LogAccess.LogMsg("FailoverMonitor: redundancy lost, local ok {0}, peer ok {1}", localOk, peerOk);
                        redundant = false;
                        _actionControl.HandleRedundancyLoss(localOk, peerOk);
                    }
                }
                catch (Exception e)
                {
                    // Errors are logged and the loop goes on, with redundant and the count kept as
                    // they were.
                    LogAccess.WarningMsg("FailoverMonitor: {0}", e.Message);
                }
            }
        }

        public void Dispose()
        {
            // Ends the monitor loop and, by closing the socket, the listener thread; heartbeats
            // are stopped separately through the generator's StopDualModeHeartBeats.
            _exitEvent.Set();
            if (_peerMon != null)
                _peerMon.Close();
        }

        public ManualResetEvent GetExitEvent() { return _exitEvent; }
        public FssMonitor GetFssMon() { return _fssMon; }
        public PeerFsmMonitor GetPeerFsmMon() { return _peerMon; }
        public HeartBeatGenerator GetHeartBeatGenerator() { return _heartBeat; }
        /// <summary>
        /// Creates a new COM object on each call.
        /// </summary>
        public ISvrSysMsg2 GetPortalAPI() { return new SvrSysMsg2Class(); }

        public void SetActiveServer(bool active)
        {
            // Only a change of role is logged.
            if (active != _active)
                LogAccess.LogMsg("FailoverMonitor: '{0}' is now {1}", LocalName, active ? "active" : "passive");
            _active = active;
        }

        public bool IsActiveServer() { return _active; }
        public bool GetActiveServerInfoIsSet() { return _activeInfoSet; }
        public bool IsPeerFsmOnline() { return _peerMon.IsPeerOk; }
        /// <summary>
        /// Asks the shared file system whether the FSM of this server's configured name is running.
        /// </summary>
        public bool IsLocalFsmRunning() { return _fs.IsFsmRunning(LocalName); }

        /// <summary>
        /// A new loss gets the whole count of missed heartbeats again.
        /// </summary>
        public void AdjustReattempts() { _reattempts = 0; }
    }
}
