// Stand-in for the portal's system messages (COM Interop.svrmon), which this machine lacks:
// it records each message as a log line.
using IxmeZo.Mseries.MetadataSrv;

namespace Interop.svrmon
{
    public interface ISvrSysMsg2
    {
        void SendSysMsg2(int msg, string text);
    }

    public class SvrSysMsg2Class : ISvrSysMsg2
    {
        public void SendSysMsg2(int msg, string text)
        {
            LogAccess.LogMsg("Portal message 0x{0:X8} '{1}'", msg, text);
        }
    }
}
