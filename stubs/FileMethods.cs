// Stand-in for the shared file system's real-time I/O (SNFS), which this machine lacks: it has no effect here.
using Microsoft.Win32.SafeHandles;

namespace IxmeZo.Mseries.MetadataSrv
{
    public static class FileMethods
    {
        public static void RealTimeIO(SafeFileHandle handle)
        {
        }
    }
}
