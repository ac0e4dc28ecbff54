using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.ServiceProcess;
using MetadataProxy;
using Interop.svrmon;

namespace IxmeZo.Mseries.MetadataSrv
{
    class FailoverActionControl
    {
        FailoverMonitor failoverMonitor = null;
        int powerDownDelay = 0;
        bool failingOver = false;
        Thread cvfsFailoverThread = null;
        Thread powerDownThread = null;
        ManualResetEvent haltEvent = null;
        ManualResetEvent cvfsFailoverEvent = null;

        internal const int SE_PRIVILEGE_ENABLED = 0x00000002;
        internal const int TOKEN_QUERY = 0x00000008;
        internal const int TOKEN_ADJUST_PRIVILEGES = 0x00000020;
        internal const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";
        internal const int EWX_LOGOFF = 0x00000000;
        internal const int EWX_SHUTDOWN = 0x00000001;
        internal const int EWX_REBOOT = 0x00000002;
        internal const int EWX_FORCE = 0x00000004;
        internal const int EWX_POWEROFF = 0x00000008;
        internal const int EWX_FORCEIFHUNG = 0x00000010;

        /// <summary>
        /// Pack = 1 keeps this layout equal to a TOKEN_PRIVILEGES block holding exactly one LUID
        /// and its attributes. That is why Count is always 1.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct TokPriv1Luid
        {
            public int Count;
            public long Luid;
            public int Attr;
        }

        [DllImport("kernel32.dll", ExactSpelling = true)]
        internal static extern IntPtr GetCurrentProcess();
        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool OpenProcessToken(IntPtr h, int acc, ref IntPtr
        phtok);
        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool LookupPrivilegeValue(string host, string name,
        ref long pluid);
        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool AdjustTokenPrivileges(IntPtr htok, bool disall,
        ref TokPriv1Luid newst, int len, IntPtr prev, IntPtr relen);
        [DllImport("AdvAPI32.DLL")]
        internal static extern bool InitiateSystemShutdown(string
        lpMachineName,string lpMessage,int dwTimeout,bool bForceAppsClosed,bool
        bRebootAfterShutdown);

        public FailoverActionControl(FailoverMonitor failoverMon, int delay)
        {
            failoverMonitor = failoverMon;
            powerDownDelay = delay;
            powerDownThread = null;
            failingOver = false;
            cvfsFailoverEvent = new ManualResetEvent(false);
            haltEvent = failoverMonitor.GetExitEvent();

            // This is a background thread, so it never keeps the process alive on exit. It ends
            // when the monitor's exit event is set.
            cvfsFailoverThread = new Thread(CheckCVFSFailover);
            cvfsFailoverThread.IsBackground = true;
            cvfsFailoverThread.Start();
        }

        // Monitor the SNFS primary/backup status after CVFS call the FSM
        // notification handler. Determine how long it takes for the SNFS
        // primary/backup state to settle. Then determine primary/backup
        // status by observing the SNFS primary/backup state.
        private void CheckCVFSFailover()
        {
            bool exitThread = false;
            ManualResetEvent[] handles = new ManualResetEvent[2];
            handles[0] = haltEvent;
            handles[1] = cvfsFailoverEvent;
            int retries = 0;

            while (!exitThread)
            {
                // WaitAny returns the lowest signalled index, so a halt wins even when a failover
                // signal is pending at the same time.
                if (WaitHandle.WaitAny(handles) == 0)
                {
                    exitThread = true;
                    continue;
                }
                // The event is manual-reset, so it must be cleared here or the outer loop would
                // re-enter at once. A Set that arrives during polling starts one more pass
                // afterwards.
                cvfsFailoverEvent.Reset();
                retries = 0;
                bool peerStopped = false;

                // This is the baseline; any later reading that differs from it counts as the state
                // having settled.
                bool oldState = failoverMonitor.GetFssMon().IsActiveFssSvr();

                while (true)
                {
                    // Check current state
                    bool newState = failoverMonitor.GetFssMon().IsActiveFssSvr();

                    // If SNFS failed over, or there has been a change in state since the
                    // last check, declare SNFS primary/backup state to be stable and
                    // conclude dual mode server failed over.  Exit the monitor loop.
                    if (newState || oldState != newState)
                    {
                        LogAccess.LogMsg("SNFS failed over after {0} retries, setting primary server status.", retries.ToString());
                        failoverMonitor.SetActiveServer(true);
                        break;
                    }
                    // Recalculate state
                    else if (retries++ >= FOMConstants.CVFS_FAILOVER_CHECK_RETRIES)
                    {
                        try
                        {
                            // Stopping the peer's CVFS services is meant to push the shared file
                            // system onto this server. The loop then polls for a full new round
                            // before giving up.
                            using ServiceController cvfsServiceController = new ServiceController("CvfsPM", failoverMonitor.peerFSMName);
                            using ServiceController
                            cvfsRPCServiceController = new ServiceController("CvfsRPCPM", failoverMonitor.peerFSMName);
                            if (!peerStopped && cvfsServiceController != null && cvfsRPCServiceController != null)
                            {
                                if (cvfsServiceController.Status == ServiceControllerStatus.Running)
                                {
                                    cvfsServiceController.Stop();
                                }
                                if (cvfsRPCServiceController.Status == ServiceControllerStatus.Running)
                                {
                                    cvfsRPCServiceController.Stop();
                                }
                                // Resetting the count gives the shared file system a whole new
                                // retry window after the peer services were stopped.
                                retries = 0;
                                peerStopped = true;
                                continue;
                            }
                        }
                        catch (Exception)
                        {
                        }
                        // This is reached when the service controllers throw, for example when the
                        // peer machine cannot be reached, or when the new round after stopping the
                        // peer's services ends unsettled. The server then takes the active role
                        // without waiting for the shared file system.
                        failoverMonitor.SetActiveServer(true);
                        break;
                    }
                    // Sleep 5 seconds, or exit if signalled to do so.
                    if (handles[0].WaitOne(5000, false))
                    {
                        break;
                    }
                }
            }
            LogAccess.Trace("Exit SNFS failover check thread");
        }

        private void GainActiveRole(bool failover)
        {
            // The flag is read by the power-down thread. It is cleared there after one portal
            // report, so each takeover reports degraded mode only once.
            if (failover)
                failingOver = true;

            failoverMonitor.GetPeerFsmMon().RelinquishRedundancy();
            InitiatePeerPowerDown();
            failoverMonitor.SetActiveServer(true);
        }

        private void ShutdownLocalFsm()
        {
            IntPtr myToken = IntPtr.Zero;
            OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES |
            TOKEN_QUERY, ref myToken);
            TokPriv1Luid tokp;
            tokp.Count = 1;
            tokp.Luid = 0;
            tokp.Attr = SE_PRIVILEGE_ENABLED;
            LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, ref tokp.Luid);
            // The shutdown privilege must be enabled on this process token before
            // InitiateSystemShutdown is called.
            AdjustTokenPrivileges(myToken, false, ref tokp, 0, IntPtr.Zero, IntPtr.Zero);

            LogAccess.Trace("System shutdown commencing...");
            // A null machine name targets the local machine. A timeout of 0 shuts down at once,
            // open applications are forced closed, and the machine powers off without rebooting.
            InitiateSystemShutdown(null, null, 0, true, false);
        }

        private void PowerDownPeerFsm()
        {
            int delay = 10000;
            // Only a passive server waits, which gives the active server the first chance to act
            // after a heartbeat cable fault.
            if(failoverMonitor.IsActiveServer() == false)
            {
                // If passive, fines tune delay before shutting down to emphasize primary server's dominance 
                LogAccess.Trace("Waiting 10 secs before checking for heartbeat cable failure...");
                Thread.Sleep(delay);
            }

            // Tell Portal we are failing over
            if (failingOver)
            {
                ReportFailover();
                failingOver = false;
            }
        }

        // Run the peer power-down sequence on a background thread
        private void InitiatePeerPowerDown()
        {
            powerDownThread = new Thread(PowerDownPeerFsm);
            powerDownThread.IsBackground = true;
            powerDownThread.Start();
        }

        // Tell Portal about the failover
        private void ReportFailover()
        {
            ISvrSysMsg2 iSRV2 = failoverMonitor.GetPortalAPI();
            if (iSRV2 != null)
            {
                iSRV2.SendSysMsg2(FOMConstants.PortalSetMsg2Warning(FOMConstants.PORTAL_MANSERVER_DEGRADED_MODE), String.Empty);
            }
        }


        // Relinquish dual server status
        public void RelinquishRedundancy(bool backupFailure)
        {
            // Monitoring is disposed before heartbeats stop and before this server is marked
            // passive. The local shutdown comes last.
            failoverMonitor.Dispose();
            failoverMonitor.GetHeartBeatGenerator().StopDualModeHeartBeats();

            // If backup failure, don't send request to SNFS (secondary actually)
            if (!backupFailure)
            {
                failoverMonitor.GetFssMon().RelinquishRedundancy();
            }

            failoverMonitor.SetActiveServer(false);
            ShutdownLocalFsm();
        }

        // Redundancy has been restored
        public void HandleRedundancyGain()
        {
            // Set portal msg
            ISvrSysMsg2 iSRV2 = failoverMonitor.GetPortalAPI();
            if (iSRV2 != null)
            {
                iSRV2.SendSysMsg2(FOMConstants.PortalSetMsg2Normal(FOMConstants.PORTAL_MANSERVER_DEGRADED_MODE), String.Empty);
            }
            // Reattempts are adjusted only after the portal has been told the normal mode.
            failoverMonitor.AdjustReattempts();
        }

        // Process a redundancy loss to determine what action to take
        public void HandleRedundancyLoss(bool localOk, bool peerOk)
        {
            LogAccess.Trace("Initiating sequence to gain/relinquish control");
            // An active server hands over only when it alone has failed. It takes over again
            // whenever the peer is not OK. A passive server takes over only when it is OK and the
            // peer is not, and it steps down when it is not OK itself.
            if (failoverMonitor.IsActiveServer())
            {
                // Relinquish control and become 'inactive'
                if (!localOk && peerOk)
                {
                    RelinquishRedundancy(false);
                }
                // Gain control and attempt to power down peer
                else if (!peerOk)
                {
                    GainActiveRole(true);
                }
            }
            else
            {
                // Gain control
                if (localOk && !peerOk)
                {
                    // Check if SNFS is running at standby Fsm
                    using Ping pingPeer = new Ping();
                    PingReply reply = pingPeer.Send(failoverMonitor.peerFSMName);
                    // A successful ping only shows the peer host is reachable. The remoting query
                    // below decides whether the peer is still online.
                    if(reply.Status == IPStatus.Success) // Ping successful, but not guarantee peer is online      
                    {
                        try
                        {
                            Type requestedType = typeof(IMetadataSrvAdmin);
                            string url  = string.Format("tcp://{0}:50000/IMetadataSrvAdmin", failoverMonitor.peerFSMName);

                            MetadataProxy.IMetadataSrvAdmin metadataSrvAdmin = Activator.GetObject(requestedType, url) as IMetadataSrvAdmin;

                            // Even though the local side is OK, an online peer keeps the active
                            // role and this server shuts itself down.
                            if (metadataSrvAdmin.IsOnline)
                            {
                                // Subset not failed but Needs to relinquish control to MSNFS
                                RelinquishRedundancy(true);
                                return;                                
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any remoting failure is treated as the peer being offline, and
                            // takeover continues.
                            LogAccess.LogMsg("Backup FSM tries to check if Primary FSM is online through Remoting Excetion. Ex:{0}", ex.Message);                            
                        }
                    }

                    // This wakes the failover check thread before this server claims the active
                    // role. That thread may also stop the peer's CVFS services later.
                    cvfsFailoverEvent.Set();
                    GainActiveRole(true);
                }
                // Unplug local cable
                else if (!localOk)
                {
                    RelinquishRedundancy(true);
                }
            }
        }
    }
}
