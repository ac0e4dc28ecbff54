// Stand-in for the QuickTime reference writer (IxmeZo.Mseries.QtCreator), which this machine lacks.
// It writes '<asset>\<name>.mov' holding the asset's metadata document; it makes no real movie.
using System;
using System.IO;
using System.Xml;

namespace IxmeZo.Mseries.QtCreator
{
    public class QtUnsupportedException : Exception
    {
    }

    public class XmlToQt
    {
        public static readonly XmlToQt Instance = new XmlToQt();

        public static void AbortQtInProgress(bool abort)
        {
        }

        public void SummitCreateQtMovieFromXml(string assetPath, XmlDocument doc)
        {
            doc.Save(assetPath + "\\" + Path.GetFileNameWithoutExtension(assetPath) + ".mov");
        }
    }
}
