// Stand-in for the MXF reference writer (COM Interop.MxfRefFileGenerator), which this machine lacks.
// It writes '<asset>\<name>.mxf' holding the asset's metadata document; it makes no real MXF file.
using System.IO;

namespace Interop.MxfRefFileGenerator
{
    public class MxfRefFileGenObjClass
    {
        public void CreateReferenceFile2(ref string assetPath, ref string xml)
        {
            File.WriteAllText(assetPath + "\\" + Path.GetFileNameWithoutExtension(assetPath) + ".mxf", xml);
        }
    }
}
