// Stand-in for Windows sign-in (LogonUser), which this machine lacks:
// it returns the service's own identity and checks nothing.
using System.Security.Principal;

namespace IxmeZo.Mseries.MetadataSrv
{
    public static class WindowsLogon
    {
        public static WindowsIdentity LogonUser(string name, string domain, string password)
        {
            return WindowsIdentity.GetCurrent();
        }
    }
}
