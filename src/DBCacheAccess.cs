using System;

namespace IxmeZo.Mseries.MetadataSrv
{
    /// <summary>
    /// The catalogue over the volume's media database: lookups, result sets, snapshots and the change feed.
    /// </summary>
    public class DBCacheAccess
    {
        public DBCacheAccess(bool readOnly)
        {
        }

        public void ClientUpdate(string notice) { throw new NotImplementedException(); }
        public void CloseResults(ushort resultCode) { throw new NotImplementedException(); }
        public void CloseAllResults(string clientId) { throw new NotImplementedException(); }
        public void Copy(string dbPath, uint flags, out object fileName, out uint iterCount, out int index) { throw new NotImplementedException(); }
        public ushort EnumerateAssets(string clientId, string binPath, out int count) { throw new NotImplementedException(); }
        public ushort EnumerateBins(string clientId, string parentPath, out int count) { throw new NotImplementedException(); }
        public ushort EnumerateVolumes(string clientId, out int count) { throw new NotImplementedException(); }
        public object GetAssetProperty(string assetPath, string propertyQuery, out bool valid) { throw new NotImplementedException(); }
        public object GetBinProperty(string binPath, string propertyQuery, out bool valid) { throw new NotImplementedException(); }
        public object GetChanges(ref uint iterCount, ref int index, int maxCount, bool all) { throw new NotImplementedException(); }
        public object GetExtensionProperty(string volume, string extensionId, string propertyQuery, out bool valid) { throw new NotImplementedException(); }
        public IntPtr GetInstanceId(ref uint updateCount) { throw new NotImplementedException(); }
        public int GetNumAssets(string binPath) { throw new NotImplementedException(); }
        public object GetResultProperty(ushort resultCode, string propertyQuery, int startIndex, int maxCount, out int count) { throw new NotImplementedException(); }
        public object GetXmlResults(ushort resultCode, int startIndex, int maxCount, out int count) { throw new NotImplementedException(); }
        public ushort Select(string clientId, string volume, string query, out int count) { throw new NotImplementedException(); }
        public ushort SelectAssets(string clientId, string volume, string where, out int count) { throw new NotImplementedException(); }
        public ushort SelectBins(string clientId, string volume, string where, out int count) { throw new NotImplementedException(); }
        public ushort SelectExtension(string clientId, string volume, string where, out int count) { throw new NotImplementedException(); }
        public string CreatePath(string volume, string bin, string name) { throw new NotImplementedException(); }
        public string GetAssetId(string assetPath) { throw new NotImplementedException(); }
        public string GetAssetPath(string volume, string assetId) { throw new NotImplementedException(); }
        public string GetBaseDir(string volume) { throw new NotImplementedException(); }
        public string GetBinId(string binPath) { throw new NotImplementedException(); }
        public string GetBinPath(string volume, string binId) { throw new NotImplementedException(); }
        public void RemoveId(string id) { throw new NotImplementedException(); }
        public void RenameId(string id, string newPath) { throw new NotImplementedException(); }
        public bool TryGetAssetId(string assetPath, out string assetId, out string binId) { throw new NotImplementedException(); }
        public bool TryGetBinId(string binPath, out string binId, out string parentId) { throw new NotImplementedException(); }
        public object GetResultBinInfo(ushort resultCode) { throw new NotImplementedException(); }
        public int ExcludeResultBinInfo(ushort resultCode, string[] binIds) { throw new NotImplementedException(); }
        public void Update(object changes) { throw new NotImplementedException(); }
        public void Detach(string volume, int flags) { throw new NotImplementedException(); }
    }
}
