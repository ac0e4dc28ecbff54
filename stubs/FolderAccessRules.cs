// Stand-in for a folder's NTFS permissions, which Mono on Linux cannot read or set:
// a folder's access rules are kept as XML in the file '.accessrules.xml' in that folder.
using System.IO;

namespace IxmeZo.Mseries.MetadataSrv
{
    public static class FolderAccessRules
    {
        private const string FileName = "\\.accessrules.xml";

        public static string Read(string folder)
        {
            return File.Exists(folder + FileName) ? File.ReadAllText(folder + FileName) : string.Empty;
        }

        public static void Write(string folder, string xml)
        {
            if (!Directory.Exists(folder))
                throw new DirectoryNotFoundException(string.Format("Folder '{0}' does not exist", folder));
            File.WriteAllText(folder + FileName, xml);
        }
    }
}
