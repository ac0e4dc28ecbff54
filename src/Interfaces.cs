/*
 * Declares the contracts that clients and this service share. IMetadataSrv works on bins and
 * assets named by path or id and carries the calling client's id. IMetadataSrv2 adds folder access
 * rules, a registration that can take encrypted credentials, a permission check and an asset-state
 * query, and IMetadataSrv3 adds nothing to it. IMetadataCache looks up ids, paths and properties
 * and returns selections as numbered result sets. IMetadataSrvAdmin reports the service's open
 * counts and its online, primary and failover flags.
 */
global using MetadataProxy;

namespace IxmeZo.MetadataAdmin
{
    /// <summary>
    /// Read is the only member; UserProxy.VerifyPermission matches it against a rule's Permission
    /// attribute by its name, "Read".
    /// </summary>
    public enum Permissions
    {
        Read = 1
    }

    /// <summary>
    /// All members except AddNotice, GetServerChanges and GetVolumes take the calling client's id
    /// first, and the tests call RegisterClient to get it before anything else.
    /// </summary>
    public interface IMetadataSrv
    {
        void AddNotice(object noticeObj);
        bool AssetExists(string clientId, string assetPath);
        bool BinExists(string clientId, string binPath);
        void CloseAsset(string clientId, string assetId);
        void CreateAsset(string clientId, string assetPath, string xml);
        void CreateBin(string clientId, string binPath);
        void DeleteAsset(string clientId, string assetPath);
        void DeleteBin(string clientId, string binPath);
        void DeleteAttachment(string clientId, string assetId, string attachmentId);
        void DeleteFiles(string clientId, string assetId, object fileList);
        /// <summary>
        /// Both arguments are ref, so the caller passes in its position and gets the updated
        /// position back for its next call.
        /// </summary>
        object GetServerChanges(ref uint iterCount, ref int index);
        object GetVolumes();
        void ModifyAsset(string clientId, string assetId, string assetPath, uint openFlags, string xml, object noticeObj);
        void MoveAsset(string clientId, string assetId, string newBinId, string newAssetPath);
        void MoveBin(string clientId, string binPath, string newPath);
        /// <summary>
        /// The path may end in "?assetId", and the returned string is the asset's XML. readWrite
        /// comes back false when another client already holds the asset read-write.
        /// </summary>
        string OpenAsset(string clientId, string assetPath, uint openFlags, out bool readWrite);
        object ReadAttachment(string clientId, string assetId, string attachmentId, out bool valid);
        object ReadThumbnail(string clientId, string assetId, string assetPath, out bool valid);
        void RegisterClient(string machine, string name, string password, string clientId);
        void RenameAsset(string clientId, string assetId, string newName);
        void RenameBin(string clientId, string binPath, string newName);
        void RevokeClient(string clientId);
        void WriteAttachment(string clientId, string assetId, string attachmentId, object data);
        void WriteThumbnail(string clientId, string assetId, object image);
    }

    public interface IMetadataSrv2 : IMetadataSrv
    {
        string GetAccessRules(string clientId, string path);
        /// <summary>
        /// With encrypted true, name and password must be base64 DPAPI data, which UserProxy
        /// decrypts before signing in.
        /// </summary>
        void RegisterClientEx(string machine, string name, string password, string domain, bool encrypted, string clientId);
        void SetAccessRules(string clientId, string path, string xml);
        bool VerifyPermission(string clientId, string path, Permissions permission);
        /// <summary>
        /// The tests pass either the asset id or the asset path as assetId, and the result is XML
        /// with Exists and Open attributes.
        /// </summary>
        string GetAssetState(string clientId, string assetId, string assetPath, uint flags);
    }

    public interface IMetadataSrv3 : IMetadataSrv2
    {
    }

    /// <summary>
    /// Enumerate and Select calls return a ushort result code. That code is passed to
    /// GetResultProperty or GetXmlResults to page through the set, and then to CloseResults to
    /// release it.
    /// </summary>
    public interface IMetadataCache
    {
        void ClientUpdate(string notice);
        void CloseResults(ushort resultCode);
        void CloseAllResults(string clientId);
        void Copy(string volumeKey, uint flags, out object snapshot, out uint iterCount, out int index);
        ushort EnumerateAssets(string clientId, string binPath, out int count);
        ushort EnumerateBins(string clientId, string parentPath, out int count);
        ushort EnumerateVolumes(string clientId, out int count);
        object GetAssetProperty(string assetPath, string propertyQuery, out bool valid);
        object GetBinProperty(string binPath, string propertyQuery, out bool valid);
        /// <summary>
        /// Same ref cursor as GetServerChanges, with maxCount capping one batch.
        /// </summary>
        object GetChanges(ref uint iterCount, ref int index, int maxCount, bool all);
        object GetExtensionProperty(string volume, string extensionId, string propertyQuery, out bool valid);
        string GetInstanceId(ref uint updateCount);
        int GetNumAssets(string binPath);
        object GetResultProperty(ushort resultCode, string propertyQuery, int startIndex, int maxCount, out int count);
        object GetXmlResults(ushort resultCode, int startIndex, int maxCount, out int count);
        ushort Select(string clientId, string volume, string query, out int count);
        ushort SelectAssets(string clientId, string volume, string where, out int count);
        ushort SelectBins(string clientId, string volume, string where, out int count);
        ushort SelectExtension(string clientId, string volume, string where, out int count);
        string CreatePath(string volume, string bin, string name);
        string GetAssetId(string assetPath);
        string GetAssetPath(string volume, string assetId);
        string GetBaseDir(string volume);
        string GetBinId(string binPath);
        string GetBinPath(string volume, string binId);
        void RemoveId(string id);
        void RenameId(string id, string newPath);
        /// <summary>
        /// The out values are meaningful only when the method returns true.
        /// </summary>
        bool TryGetAssetId(string assetPath, out string assetId, out string binId);
        bool TryGetBinId(string binPath, out string binId, out string parentId);
    }
}

namespace MetadataProxy
{
    /// <summary>
    /// The service's status, as clients and the peer server read it.
    /// </summary>
    public interface IMetadataSrvAdmin
    {
        uint OpenExclusive { get; }
        uint OpenReadWrite { get; }
        uint OpenReadOnly { get; }
        bool IsBackupOnline { get; }
        bool IsOnline { get; }
        bool IsPrimary { get; }
        bool IsFailoverRunning { get; }
    }
}
