/*
 * Manages one asset folder, a directory ending in .cmf that holds an XML metadata file, a
 * Thumb.jpg thumbnail, an attachments database and optional .mov or .mxf reference files, plus
 * static helpers that create, delete and rename asset and bin folders. Create or Open loads the
 * metadata into an XmlDocument and keeps its files open. Clients are tracked in a user map with at
 * most one primary writer. Modify marks edits dirty, and Flush, or Close when the last user
 * leaves, writes them back. Reference-file building and proxy-folder deletion run on two static
 * background threads fed by shared queues.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;
using Microsoft.Win32;

namespace IxmeZo.Mseries.MetadataSrv
{
    public class AssetWriteFilter
    {
        #region Constants

        /// <summary>
        /// Every asset is a directory with this extension. ValidateAssetPath appends it when a path
        /// lacks it, so callers may pass asset paths with or without it.
        /// </summary>
        public const string AssetExtension = ".cmf";
        /// <summary>
        /// Metadata and reference files inside the asset folder are named after the folder without
        /// .cmf, e.g. Clip.cmf\Clip.xml and Clip.cmf\Clip.mov.
        /// </summary>
        public const string MetadataExtension = ".xml";
        public const string QuickTimeExtension = ".mov";
        public const string MxfExtension = ".mxf";
        public const string ThumbnailExtension = ".jpg";

        /// <summary>
        /// Open and state flags are bit masks. OpenAssetFiles tests the read-only bit before the
        /// exclusive bit, so a mask holding the read-only bit plus any other open bit is treated as
        /// read-only.
        /// </summary>
        public const uint PdrLocked = 0x00000004;
        public const uint PdrOpenExclusive = 0x00040000;
        public const uint PdrOpenReadWrite = 0x00020000;
        public const uint PdrOpenReadOnly = 0x00080000;
        /// <summary>
        /// PdrOpenMultiple is the union of the read-write and read-only bits (0x00020000 |
        /// 0x00080000). Open recognises it only when both bits are set; it then opens read-only but
        /// records read-write as the request.
        /// </summary>
        public const uint PdrOpenMultiple = 0x000A0000;

        public const uint PdrCodecConstruction = 0x20000000;
        public const uint PdrStreamConstruction = 0x00800000;
        /// <summary>
        /// PdrUnderConstruction equals PdrCodecConstruction | PdrStreamConstruction |
        /// PdrOpenReadWrite (0x20000000 + 0x00800000 + 0x00020000).
        /// </summary>
        public const uint PdrUnderConstruction = 0x20820000;

        /// <summary>
        /// Values of the ReferenceFileType registry setting read by GetReferenceFileType. 1 and 2
        /// select which reference file the background worker writes, and 0 turns generation off.
        /// </summary>
        public const int NoReferenceFile = 0;
        public const int QTReferenceFile = 1;
        public const int MxfReferenceFile = 2;

        #endregion

        /// <summary>
        /// Full resolved path of the asset folder. It is set after a successful Create or Open and
        /// replaced by Move and Rename, and every per-file path is derived from it.
        /// </summary>
        private string _assetPath = string.Empty;

        /// <summary>
        /// The one client allowed to write attachments and the thumbnail and to move or rename;
        /// Modify takes no user and is not checked. Create, AddPrimaryUser, or an Open granted
        /// read-write or exclusive access set it, and closing that client clears it. _userMap holds
        /// every client, including the primary, keyed by ClientId. _userLock guards both.
        /// </summary>
        private UserProxy _primaryUser;
        private Dictionary<string, UserProxy> _userMap = new Dictionary<string, UserProxy>();
        private object _userLock = new object();

        /// <summary>
        /// _openFlagsRequest is what the client asked for and _openFlagsActual is what was granted.
        /// They differ after Open falls back to read-only or while the asset is locked, and Open
        /// returns whether they match.
        /// </summary>
        private uint _openFlagsRequest;
        private uint _openFlagsActual;

        /// <summary>
        /// The in-memory metadata that DoFlush writes and AssetXml returns. Modify can replace this
        /// instance outright with a newly parsed document.
        /// </summary>
        private XmlDocument _doc = new XmlDocument();

        /// <summary>
        /// These dirty flags and the timestamps below are guarded by _updateLock. _dirty covers the
        /// XML file and _qtDirty the reference file; each is flushed on its own schedule.
        /// </summary>
        private bool _dirty;
        private bool _qtDirty;
        /// <summary>
        /// Mirrors the ReadOnly attribute of the metadata file, read in OpenAssetFiles. That
        /// attribute is how a locked asset is represented on disk.
        /// </summary>
        private bool _readOnlyFile;

        /// <summary>
        /// _lastUpdate marks the latest Modify, Move, Rename or Close. Flush compares it before and
        /// after writing to tell whether a newer edit arrived meanwhile, and uses it for the
        /// 60-second idle timeout.
        /// </summary>
        private DateTime _lastUpdate = DateTime.Now;
        private DateTime _lastFlush = DateTime.Now;
        private DateTime _qtLastFlush = DateTime.Now;
        /// <summary>
        /// Lock nesting in this file: _userLock is taken innermost (VerifyPrimaryUser under
        /// _metadataLock), _pendingRefFileCreationLock may be taken under _metadataLock, and
        /// _updateLock is never held together with _metadataLock.
        /// </summary>
        private object _updateLock = new object();
        private object _metadataLock = new object();

        /// <summary>
        /// Handles kept open for the asset's lifetime. The share mode chosen in OpenAssetFiles is
        /// what blocks conflicting opens elsewhere, so closing them is what lets Delete, Move and
        /// Rename proceed.
        /// </summary>
        private FileStream _xmlFile;
        private FileStream _jpegFile;

        /// <summary>
        /// Cached thumbnail bytes. _attachmentPath stays empty until OpenAttachmentFile opens the
        /// database, and CloseAssetFiles resets it.
        /// </summary>
        private byte[] _thumbnail;
        private string _attachmentPath = string.Empty;
        /// <summary>
        /// Set once a reference file cannot be produced for this asset. After that, DoRefFileFlush
        /// stops queuing it.
        /// </summary>
        private bool _refNotSupported = false;
        private IxmeZo.Mseries.QtCreator.XmlToQt _xmlToQt = IxmeZo.Mseries.QtCreator.XmlToQt.Instance;

        /// <summary>
        /// Quota headroom in bytes, 1 GiB (2^30) by default, that GetAvailableQuotaSpace holds
        /// back. QuotaCutoffValue overrides it.
        /// </summary>
        private long _cutoffValue = 1073741824L;
        /// <summary>
        /// Seconds Flush waits between reference-file refreshes. DoRefFileFlush reloads it from the
        /// registry on every call, clamped to 1..15.
        /// </summary>
        private int RefMovUpdateFrequency = 15;

        static AssetWriteFilter()
        {
            // Static field initialisers run before this body, so both thread objects exist here.
            // The workers start once per process, the first time the class is used.
            _pendingRefFileThread.Start();
            _pendingProxyDeletionThread.Start();
        }

        public AssetWriteFilter()
        {
        }

        #region Properties

        /// <summary>
        /// Reads the id from whichever of two schemas the document uses. The first is an Asset root
        /// with an AssetId attribute. The second is a namespaced XML/Data/Movie element with a
        /// MovieId attribute.
        /// </summary>
        public string AssetId
        {
            get
            {
                string id;

                XmlElement asset = (XmlElement)_doc.SelectSingleNode("Asset");
                if (asset != null)
                {
                    // this code path is to support both deprecated AAF-based asset schema and actual PDR schema
                    id = asset.GetAttribute("AssetId");
                }
                else
                {
                    // this code path is to support the divergent PDR schema for vs. a native CMF asset
                    XmlNamespaceManager nsmgr = new XmlNamespaceManager(_doc.NameTable);
                    nsmgr.AddNamespace("ns", "PdrDB__1.0");
                    asset = (XmlElement)_doc.SelectSingleNode("./ns:XML/ns:Data/ns:Movie", nsmgr);
                    id = asset.GetAttribute("MovieId");
                }

                return id;
            }
        }

        public string AssetPath
        {
            get { return _assetPath; }
        }

        public string AssetXml
        {
            // Serialises the current document on each read, unflushed edits included.
            get { return _doc.OuterXml; }
        }

        public XmlDocument AssetXmlDocument
        {
            get { return _doc; }
        }

        public bool HasPrimaryUser
        {
            get
            {
                lock (_userLock)
                {
                    return _primaryUser != null;
                }
            }
        }

        /// <summary>
        /// IsReadOnlyFile and OpenFlagsActual take _metadataLock, so they never see a value midway
        /// through Modify's lock toggle or Open's fallback.
        /// </summary>
        public bool IsReadOnlyFile
        {
            get
            {
                lock (_metadataLock)
                {
                    return _readOnlyFile;
                }
            }
        }

        public uint OpenFlagsActual
        {
            get
            {
                lock (_metadataLock)
                {
                    return _openFlagsActual;
                }
            }
        }

        // Storage Quota properties

        public string SnfsDir
        {
            // Quota settings. The quota tool is run from _snfsdir, and the checks in Create and
            // Move run only when SupportQuota is set.
            set { _snfsdir = value; }
        }

        public bool SupportQuota
        {
            set { _supportQuota = value; }
        }

        public long QuotaCutoffValue
        {
            set { _cutoffValue = value; }
        }

        #endregion

        /// <summary>
        /// Registers a further client and returns how many are registered. A duplicate ClientId is
        /// only logged and leaves the count unchanged. AccessServer is refreshed from the primary
        /// user's machine, not from the added client, and only in the Asset-root schema.
        /// </summary>
        public int AddUser(UserProxy user)
        {
            int userCount = 0;

            lock (_userLock)
            {
                if (!_userMap.ContainsKey(user.ClientId))
                {
                    _userMap.Add(user.ClientId, user);
                }
                else
                {
                    LogAccess.LogMsg("AssetWriteFilter.AddUser '{0}' already in list", user.ClientId);
                }

                if (_doc != null && _primaryUser != null)
                {
                    XmlElement asset = (XmlElement)_doc.SelectSingleNode("Asset");
                    if (asset != null)
                        asset.SetAttribute("AccessServer", _primaryUser.Machine);
                }

                userCount = _userMap.Count;
            }

            return userCount;
        }

        /// <summary>
        /// Registers the client and makes it the writer. A client already present is promoted to
        /// primary without being added again, and AccessServer is updated only when the client was
        /// not yet present.
        /// </summary>
        public int AddPrimaryUser(UserProxy user)
        {
            int userCount = 0;

            lock (_userLock)
            {
                if (!_userMap.ContainsKey(user.ClientId))
                {
                    _primaryUser = user;
                    _userMap.Add(user.ClientId, user);

                    if (_doc != null && _primaryUser != null)
                    {
                        XmlElement asset = (XmlElement)_doc.SelectSingleNode("Asset");
                        if (asset != null)
                            asset.SetAttribute("AccessServer", _primaryUser.Machine);
                    }
                }
                else
                {
                    _primaryUser = user;
                    LogAccess.LogMsg("AssetWriteFilter.AddPrimaryUser '{0}' already in list", user.ClientId);
                }

                userCount = _userMap.Count;
            }

            return userCount;
        }

        /// <summary>
        /// AssetExists appends .cmf before resolving the volume, while BinExists only resolves the
        /// volume.
        /// </summary>
        public static bool AssetExists(UserProxy user, string assetPath)
        {
            ValidateAssetPath(ref assetPath);
            return Directory.Exists(assetPath);
        }

        public static bool BinExists(UserProxy user, string binPath)
        {
            ValidatePath(ref binPath);
            return Directory.Exists(binPath);
        }

        /// <summary>
        /// Removes one client or, with a null id, all of them, and returns how many remain. When
        /// none remain, the dirty flags are taken and cleared under _updateLock so a concurrent
        /// Flush finds nothing left to write. The pending writes then run under _metadataLock, and
        /// the files are closed last so DoFlush still has its handle.
        /// </summary>
        public int Close(string userId)
        {
            int userCount = 0;

            lock (_userLock)
            {
                if (userId == null)
                {
                    _userMap.Clear();
                    _primaryUser = null;
                }
                else if (_userMap.ContainsKey(userId))
                {
                    // Closing the primary leaves the remaining clients as readers. Nobody becomes
                    // primary until AddPrimaryUser or a later Open grants write access.
                    if (_primaryUser != null && userId == _primaryUser.ClientId)
                    {
                        _primaryUser = null;
                    }

                    _userMap.Remove(userId);
                }
                else
                {
                    LogAccess.LogMsg("AssetWriteFilter.Close '{0}' not found in user list", userId);
                }

                userCount = _userMap.Count;
            }

            if (userCount == 0)
            {
                bool dirty = false;
                bool qtDirty = false;

                lock (_updateLock)
                {
                    dirty = _dirty;
                    qtDirty = _qtDirty;
                    _dirty = false;
                    _qtDirty = false;
                    _lastUpdate = DateTime.Now;
                }

                lock (_metadataLock)
                {
                    if (dirty)
                    {
                        DoFlush();
                    }
                    
                    if (qtDirty)
                    {
                        DoRefFileFlush();
                    }

                    CloseAssetFiles();
                }
            }

            return userCount;
        }

        /// <summary>
        /// Creates a new asset folder and metadata file from xml, registers user as primary and
        /// returns AssetId read from the new document. The quota and existing-folder checks run
        /// under the service's own identity. Folder and file creation run impersonating user.
        /// </summary>
        public string Create(UserProxy user, UserProxy proxyUser, string assetPath, string xml)
        {
            ValidateAssetPath(ref assetPath);

            // Quota walk, e.g. for D:\Bin\Clip.cmf: D:\Bin is queried first. A result of -1 moves
            // up to D:\, 0 throws, and any positive value, including long.MaxValue on error, ends
            // the walk. Path.GetDirectoryName of a root returns null, which also ends it.
            if (_supportQuota)
            {
                string parPath = Path.GetDirectoryName(assetPath);

                while (parPath != null)
                {
                    long availableSpace = GetAvailableQuotaSpace(parPath);

                    if (availableSpace == 0)
                    {
                        MetadataException me = new MetadataException("Not enough quota is available to process this command.", -2147023080);
                        me.LogEntryPoint("AssetWriteFilter.Create '{0}'", assetPath);
                        me.ThrowError();
                    }
                    else if (availableSpace < 0)
                    {
                        parPath = Path.GetDirectoryName(parPath);
                    }
                    else
                        break;
                }
            }

            // An existing folder older than one minute is treated as leftover and removed before
            // creating. One created within the last minute counts as a live asset, so the create
            // fails: a folder created 30 s ago gives diffMin 0 and "already exists".
            if (Directory.Exists(assetPath))
            {
                // Check if it's already cleaned up by file system clean-up stuff
                DirectoryInfo assetDirInfo = new DirectoryInfo(assetPath);
                DateTime createTime = assetDirInfo.CreationTime;
                TimeSpan diff = DateTime.Now - createTime;
                int diffMin = (int)diff.TotalMinutes;

                if (diffMin >= 1)
                {
                    LogAccess.LogMsg("File system clean-up is removing {0}...", assetPath);

                    MetadataServer.DeleteDirectory(assetPath);

                    if (Directory.Exists(assetPath))
                    {
                        string msg = string.Format("Asset '{0}' cannot be removed from the file system.", assetPath);
                        MetadataException me = new MetadataException(msg, -2147200509);
                        me.LogEntryPoint("AssetWriteFilter.Create '{0}'", assetPath);
                        me.ThrowError();
                    }
                }
                else
                {
                    string msg = string.Format("Asset '{0}' already exists", assetPath);
                    MetadataException me = new MetadataException(msg, -2147200509);
                    me.LogEntryPoint("AssetWriteFilter.Create '{0}'", assetPath);
                    me.ThrowError();
                }
            }

            using (user.Impersonate())
            {
                // The XML is parsed before any folder is created, so malformed input throws with
                // nothing on disk.
                _doc.LoadXml(xml);

                try
                {
                    Directory.CreateDirectory(assetPath);
                }
                catch (UnauthorizedAccessException uae)
                {
                    MetadataException me = new MetadataException(uae);
                    me.LogEntryPoint("AssetWriteFilter.Create '{0}'", assetPath);
                    me.ThrowError(DBException.NoPermission, uae.Message);
                }
                catch (Exception e)
                {
                    MetadataException me = new MetadataException(e);
                    me.LogEntryPoint("AssetWriteFilter.Create '{0}'", assetPath);
                    me.ThrowError();
                }

                string xmlPath = GetMetadataPath(assetPath);

                try
                {
                    // FileShare.Read lets other clients read the metadata while this instance
                    // holds the only write handle. RealTimeIO is applied to the handle before the
                    // first write.
                    _xmlFile = new FileStream(xmlPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                    FileMethods.RealTimeIO(_xmlFile.SafeFileHandle);

                    _doc.Save(_xmlFile);
                    _xmlFile.Flush();

                    _assetPath = assetPath;

                    // Create expects a fresh instance. _userMap.Add throws if the ClientId is
                    // already present, and that lands in the catch below, which removes the new
                    // file and folder.
                    _userMap.Add(user.ClientId, user);
                    _primaryUser = user;
                    _dirty = false;
                    _qtDirty = false;
                    _lastUpdate = DateTime.Now;
                }
                catch (Exception e)
                {
                    // Rollback removes the half-written metadata file and the now-empty folder,
                    // then rethrows. The inner finally nulls _xmlFile even if the deletes fail.
                    if (_xmlFile != null)
                    {
                        try
                        {
                            _xmlFile.Close();
                        }
                        finally
                        {
                            try
                            {
                                File.Delete(xmlPath);
                                Directory.Delete(assetPath);
                                _xmlFile.Close();
                                _xmlFile = null;
                            }
                            finally
                            {
                                _xmlFile = null;
                            }
                        }
                    }

                    throw e;
                }
            }

            return AssetId;
        }

        /// <summary>
        /// Creates a bin, a plain folder with no .cmf suffix, impersonating user. An existing
        /// folder is an error rather than being reused.
        /// </summary>
        public static void CreateBin(UserProxy user, string binPath)
        {
            ValidatePath(ref binPath);

            if (Directory.Exists(binPath))
            {
                string msg = string.Format("Folder '{0}' already exists", binPath);
                MetadataException me = new MetadataException(msg, -2147200509);
                me.LogEntryPoint("AssetWriteFilter.CreateBin '{0}'", binPath);
                me.ThrowError();
            }

            using (user.Impersonate())
            {
                try
                {
                    Directory.CreateDirectory(binPath);
                }
                catch (UnauthorizedAccessException uae)
                {
                    MetadataException me = new MetadataException(uae);
                    me.LogEntryPoint("AssetWriteFilter.CreateBin '{0}'", binPath);
                    me.ThrowError(DBException.NoPermission, uae.Message);
                }
                catch (Exception e)
                {
                    MetadataException me = new MetadataException(e);
                    me.LogEntryPoint("AssetWriteFilter.CreateBin '{0}'", binPath);
                    me.ThrowError();
                }
            }
        }

        /// <summary>
        /// Deletes an asset folder without needing an open instance. It cancels reference-file work
        /// on the asset, takes exclusive handles to prove no one else has the files open, deletes
        /// the metadata and reference files, then renames the folder to a .del name instead of
        /// removing it. It returns that name, or empty when the folder is already gone, and queues
        /// the proxy folder for background deletion.
        /// </summary>
        public static string Delete(UserProxy user, UserProxy proxyUser, string assetPath)
        {
            System.Diagnostics.Stopwatch perfTimer = new System.Diagnostics.Stopwatch();
            perfTimer.Start();

            bool result = true;
            string assetId = string.Empty;
            
            ValidateAssetPath(ref assetPath);
            DirectoryInfo assetDirInfo = new DirectoryInfo(assetPath);

            string delPath = string.Empty;
            if (!Directory.Exists(assetPath))
            {
                LogAccess.LogMsg("Folder for '{0}' no longer exists", assetPath);
                return string.Empty;
            }

            using (user.Impersonate())
            {
                // A pending job for this path is dropped here. If the worker is building this very
                // asset, it is asked to abort and the event is reset, so WaitOne below blocks
                // until the worker's next Set. Otherwise the event stays set and WaitOne returns
                // at once.
                lock (_pendingRefFileCreationLock)
                {
                    AssetWriteFilter assFilter = null;
                    foreach (AssetWriteFilter tmpFilter in _pendingRefFileCreationList)
                    {
                        if (tmpFilter.AssetPath == assetPath)
                        {
                            assFilter = tmpFilter;
                            break;
                        }
                    }

                    if (assFilter != null)
                    {
                        _pendingRefFileCreationList.Remove(assFilter);
                    }


                    if (_workingRefFileAsset != null && !_workingRefFileAsset._refNotSupported
                        && _workingRefFileAsset.AssetPath == assetPath)
                    {
                        IxmeZo.Mseries.QtCreator.XmlToQt.AbortQtInProgress(true);
                        _refFileAbortFinished.Reset();
                    }
                }
                _refFileAbortFinished.WaitOne();

                string xmlPath = GetMetadataPath(assetPath);
                string qtPath = GetQuickTimePath(assetPath);
                string mxfPath = GetMxfPath(assetPath);

                FileStream xmlFile = null;
                FileStream qtFile = null;
                FileStream mxfFile = null;
                string fileType = "";

                // A FileShare.None open fails while any other handle is open on the file,
                // including an open instance's handles. That failure becomes AssetInUse, and
                // fileType names the last file whose open was attempted.
                try
                {
                    if (File.Exists(xmlPath))
                    {
                        xmlFile = new FileStream(xmlPath, FileMode.Open, FileAccess.Read, FileShare.None);
                    }

                    if (File.Exists(qtPath))
                    {
                        fileType = " (.mov)";
                        qtFile = new FileStream(qtPath, FileMode.Open, FileAccess.Read, FileShare.None);
                    }

                    if (File.Exists(mxfPath))
                    {
                        fileType = " (.mxf)";
                        mxfFile = new FileStream(mxfPath, FileMode.Open, FileAccess.Read, FileShare.None);
                    }
                }
                catch (UnauthorizedAccessException uae)
                {
                    if (xmlFile != null) xmlFile.Close();
                    if (qtFile != null) qtFile.Close();
                    MetadataException me = new MetadataException(uae);
                    me.LogEntryPoint("AssetWriteFilter.Delete '{0}'", assetPath);
                    me.ThrowError(DBException.NoPermission, uae.Message);
                }
                catch (Exception e)
                {
                    if (xmlFile != null) xmlFile.Close();
                    if (qtFile != null) qtFile.Close();
                    string msg = string.Format("Asset '{0}'{1} is in use: {2}", assetPath, fileType, e.Message);
                    MetadataException me = new MetadataException(msg, DBException.AssetInUse);
                    me.LogEntryPoint("AssetWriteFilter.Delete '{0}'", assetPath);
                    me.ThrowError();
                }

                // A read-only metadata file marks a locked asset (see Modify). The handles are
                // released and the delete is refused.
                if (File.Exists(xmlPath) && ((File.GetAttributes(xmlPath) & FileAttributes.ReadOnly) != 0))
                {
                    if (xmlFile != null)
                    {
                        xmlFile.Close();
                        xmlFile = null;
                    }

                    if (qtFile != null)
                    {
                        qtFile.Close();
                        qtFile = null;
                    }

                    if (mxfFile != null)
                    {
                        mxfFile.Close();
                        mxfFile = null;
                    }
                    
                    string msg = string.Format("Asset '{0}' is locked so cannot be deleted", assetPath);
                    MetadataException me = new MetadataException(msg, -2147200493);
                    me.LogEntryPoint("AssetWriteFilter.Delete '{0}'", assetPath);
                    me.ThrowError();
                }

                // The id used for proxy clean-up is read from the Asset-root schema only. A parse
                // failure just leaves assetId empty, so no proxy deletion is queued.
                if (xmlFile != null)
                {
                    XmlDocument doc = new XmlDocument();

                    try
                    {
                        doc.Load(xmlFile);

                        XmlElement asset = (XmlElement)doc.SelectSingleNode("Asset");
                        if (asset != null)
                        {
                            assetId = asset.GetAttribute("AssetId");
                        }
                    }
                    catch (Exception)
                    {
                    }

                    xmlFile.Close();
                    xmlFile = null;

                    // Failing to delete the metadata file aborts with NoPermission. Failing to
                    // delete a reference file only sets result to false, which sends the folder to
                    // a .bad name below.
                    try
                    {
                        File.Delete(xmlPath);
                    }
                    catch (Exception ex)
                    {
                        MetadataException me = new MetadataException(ex);
                        me.LogEntryPoint("AssetWriteFilter.Delete '{0}'", assetPath);
                        me.ThrowError(DBException.NoPermission, ex.Message);
                    }
                }

                if (qtFile != null)
                {
                    qtFile.Close();
                    qtFile = null;

                    try
                    {
                        File.Delete(qtPath);
                    }
                    catch (Exception ex)
                    {
                        LogAccess.LogMsg(ex.ToString());
                        result = false;
                    }
                }

                if (mxfFile != null)
                {
                    mxfFile.Close();
                    mxfFile = null;

                    try
                    {
                        File.Delete(mxfPath);
                    }
                    catch (Exception ex)
                    {
                        LogAccess.LogMsg(ex.ToString());
                        result = false;
                    }
                }

                // Rename target for E:\Bin\Clip.cmf: first E:\Bin\Clip.del. After a failed move
                // delCount is 1, so the next try is E:\Bin\Clip_1.del, and so on for at most
                // DelNamingRetry attempts. The loop also stops as soon as the source folder is
                // gone.
                string assetDir = Path.GetDirectoryName(assetPath);
                delPath = string.Format("{0}\\{1}.del", assetDir, Path.GetFileNameWithoutExtension(assetPath));
                int delCount = 0;
                
				while (Directory.Exists(assetPath) && delCount++ < DelNamingRetry)
                {
                    try 
                    {
                        assetDirInfo.MoveTo(delPath);
                                             
                        if (!Directory.Exists(assetPath) && Directory.Exists(delPath))
                        {
                            result = true;
                            break;
                        }
                    }
                    catch (Exception)
                    {
                        delPath = string.Format("{0}\\{1}_{2}.del", assetDir, Path.GetFileNameWithoutExtension(assetPath), delCount);
                    }
                }
            }

            // If a reference file could not be removed, the folder goes to ~Clip.bad instead. An
            // older folder of that name is deleted first; if that fails, the name becomes
            // ~Clip_1.bad and so on. The leading ~ makes the reference-file worker skip the path.
            if (!result)
            {
                string asPath = Path.GetDirectoryName(assetPath);
                string badPath = asPath + "\\~" + Path.GetFileNameWithoutExtension(assetPath) + ".bad";
                int badCount = 0;

                while (Directory.Exists(badPath) && badCount++ < BadNamingRetry)
                {
                    try
                    {
                        Directory.Delete(badPath, true);
                    }
                    catch (Exception)
                    {
                        badPath = asPath + "\\~" + Path.GetFileNameWithoutExtension(assetPath) + "_" + badCount + ".bad";
                    }
                }

                assetDirInfo.MoveTo(badPath);
            }

            // Proxy clean-up is queued only when there is an asset id, a configured proxy root and
            // a proxy user. A nonzero ManageExternal registry value turns it off; a missing key or
            // value leaves it on.
            if (!string.IsNullOrEmpty(assetId) && !string.IsNullOrEmpty(MetadataServer.ProxyPath) && proxyUser != null)
            {
                bool manageExternal = true;


                RegistryKey proxyKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\IxmeZo Group\\Proxy");
                if (proxyKey != null)
                {
                    object manageValue = proxyKey.GetValue("ManageExternal");
                    if (manageValue != null && (int)manageValue != 0)
                    {
                        manageExternal = false;
                    }
                    proxyKey.Close();
                }

                if (manageExternal)
                {
                    string proxyPath = MetadataServer.ProxyPath + "\\" + assetId;

                    lock (_pendingProxyDeletesLock)
                    {
                        _pendingProxyDeletes.Enqueue(proxyPath);

                        // The first proxy user supplied is kept for all later proxy deletions, and
                        // the background thread impersonates it.
                        if (_proxyDeleteUser == null)
                        {
                            _proxyDeleteUser = proxyUser;
                        }
                    }
                }
            }

            perfTimer.Stop();
            // Only deletes that take at least PERF_WARNING_THRESHOLD ms are traced.
            if (perfTimer.ElapsedMilliseconds >= PERF_WARNING_THRESHOLD)
            {
                LogAccess.Trace("Deletion of Asset '{0}' took {1}ms", assetPath, perfTimer.ElapsedMilliseconds);
            }

            return delPath;
        }

        /// <summary>
        /// Uses the same rename-to-tombstone scheme as Delete, with a .bdel suffix, and checks no
        /// files inside. The extra delCount &lt; 50 test caps the attempts at 49. Any failure,
        /// including a path error, is reported as NoPermission.
        /// </summary>
        public static string DeleteBin(UserProxy user, string binPath)
        {
            string delPath = string.Empty;

            try
            {
                ValidatePath(ref binPath);

                if (!Directory.Exists(binPath))
                {
                    LogAccess.LogMsg("Folder '{0}' no longer exists", binPath);
                    return string.Empty;
                }

                using (user.Impersonate())
                {
                    DirectoryInfo binDirInfo = new DirectoryInfo(binPath);

                    string binDir = Path.GetDirectoryName(binPath);
                    delPath = string.Format("{0}\\{1}.bdel", binDir, Path.GetFileNameWithoutExtension(binPath));
                    int delCount = 0;

                    while (Directory.Exists(binPath) && delCount++ < DelNamingRetry && delCount < 50)
                    {
                        try 
                        {
                            binDirInfo.MoveTo(delPath);
                        
                            if (!Directory.Exists(binPath) && Directory.Exists(delPath))
                            {
                                break;
                            }
                        }
                        catch (Exception)
                        {
                            delPath = string.Format("{0}\\{1}_{2}.bdel", binDir, Path.GetFileNameWithoutExtension(binPath), delCount);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MetadataException me = new MetadataException(e);
                me.LogEntryPoint("AssetWriteFilter.DeleteBin '{0}'", binPath);
                me.ThrowError(DBException.NoPermission, e.Message);
            }

            return delPath;
        }

        /// <summary>
        /// Only the primary user may delete. The attachment database is opened on first use and
        /// stays open until CloseAssetFiles.
        /// </summary>
        public void DeleteAttachment(UserProxy user, string attachmentId)
        {
            try
            {
                VerifyPrimaryUser(user.ClientId);
                lock (_metadataLock)
                {
                    using (user.Impersonate())
                    {
                        OpenAttachmentFile();
                        DBCoreAccess.DeleteAttachment(_attachmentPath, attachmentId);
                    }
                }
            }
            catch (Exception e)
            {
                MetadataException me = new MetadataException(e);
                me.LogEntryPoint("AssetWriteFilter.DeleteAttachment '{0}' '{1}'", _attachmentPath, attachmentId);
                me.ThrowError();
            }
        }

        /// <summary>
        /// Each entry is a file name relative to the asset folder and is deleted with its index
        /// companion: audio.wav also removes audio_wav.idx. Both paths must resolve inside the
        /// folder. A rejected entry stops the loop, leaving earlier entries already deleted, and
        /// missing files are skipped silently.
        /// </summary>
        public void DeleteFiles(string userId, string[] fileList)
        {
            try
            {
                VerifyPrimaryUser(userId);
                foreach (string file in fileList)
                {
                    string filename = Path.GetFileNameWithoutExtension(file);
                    string extension = Path.GetExtension(file).TrimStart('.');

                    string path = _assetPath + "\\" + file;
                    string indexPath = _assetPath + "\\" + filename + "_" + extension + ".idx";

                    if (!IsInsideAssetFolder(path) || !IsInsideAssetFolder(indexPath))
                    {
                        throw new ArgumentException(string.Format("File '{0}' is not inside asset folder '{1}'", file, _assetPath));
                    }

                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }

                    if (File.Exists(indexPath))
                    {
                        File.Delete(indexPath);
                    }
                }
            }
            catch (Exception e)
            {
                MetadataException me = new MetadataException(e);
                me.LogEntryPoint("AssetWriteFilter.DeleteFiles");
                me.ThrowError();
            }
        }

        /// <summary>
        /// Both paths go through GetFullPath, which resolves .. segments, and the base gets exactly
        /// one trailing separator. That stops a sibling such as D:\Bin\Clip.cmf2\x from matching
        /// D:\Bin\Clip.cmf. Case is ignored.
        /// </summary>
        private bool IsInsideAssetFolder(string path)
        {
            string basePath = Path.GetFullPath(_assetPath).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Meant for periodic calls. It writes the XML if dirty and more than 5 s have passed since
        /// the last XML flush. It queues a reference file if ref-dirty and more than
        /// RefMovUpdateFrequency seconds have passed. timeout reports more than 60 s without an
        /// update. Returns whether anything was written or queued.
        /// </summary>
        public bool Flush(out bool timeout)
        {
            timeout = false;

            bool dirty = false;
            bool qtDirty = false;
            DateTime lastFlush;
            DateTime qtLastFlush;
            DateTime lastUpdate;

            // Values are snapshotted under _updateLock so the slow file work below does not block
            // Modify.
            lock (_updateLock)
            {
                dirty = _dirty;
                qtDirty = _qtDirty;
                lastFlush = _lastFlush;
                qtLastFlush = _qtLastFlush;
                lastUpdate = _lastUpdate;
            }

            DateTime now = DateTime.Now;
            TimeSpan diff = now - lastFlush;
            TimeSpan qtDiff = now - qtLastFlush;
            TimeSpan lastDiff = now - lastUpdate;

            if (lastDiff.TotalSeconds > 60)
            {
                timeout = true;
            }

            bool flushed = false;
            bool qtFlushed = false;
            
            if (dirty || qtDirty) {
                lock (_metadataLock)
                {
                    if (dirty && diff.TotalSeconds > 5)
                    {
                        flushed = DoFlush();
                    }

                    if (qtDirty && qtDiff.TotalSeconds > RefMovUpdateFrequency)
                    {
                        DoRefFileFlush();
                        qtFlushed = true;
                    }
                }
            
                // Flags are cleared only if no Modify arrived while writing, i.e. _lastUpdate
                // still equals the snapshot. Example: snapshot at t=0, a Modify at t=1 s during
                // DoFlush; the values differ, _dirty stays true and the newer document is written
                // on a later call. A failed DoFlush leaves flushed false, so the XML is retried.
                lock (_updateLock)
                {
                    if (flushed && _lastUpdate == lastUpdate)
                    {
                        _dirty = false;
                        _lastFlush = DateTime.Now;
                    }
                    // Reference-file timing restarts once the job is queued, not when the worker
                    // finishes it.
                    if (qtFlushed && _lastUpdate == lastUpdate)
                    {
                        _qtDirty = false;
                        _qtLastFlush = DateTime.Now;
                    }
                }
            }

            return flushed || qtFlushed;
        }

        /// <summary>
        /// Serves the cached bytes. The file is read only when neither a stream nor a cache exists,
        /// and read errors are swallowed so the result is just false. A stream opened here stays
        /// open for later SetThumbnail calls.
        /// </summary>
        public bool GetThumbnail(UserProxy user, out byte[] thumbnail)
        {
            bool thumbValid = false;

            lock (_metadataLock)
            {
                if (_jpegFile == null && _thumbnail == null)
                {
                    using (user.Impersonate())
                    {
                        try
                        {
                            string thumbPath = GetThumbnailPath(_assetPath);

                            if (File.Exists(thumbPath))
                            {
                                _jpegFile = new FileStream(thumbPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                                FileMethods.RealTimeIO(_jpegFile.SafeFileHandle);

                                _thumbnail = new byte[_jpegFile.Length];

                                _jpegFile.Read(_thumbnail, 0, _thumbnail.Length);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                thumbnail = _thumbnail;
                thumbValid = _thumbnail != null;
            }
            
            return thumbValid;
        }

        /// <summary>
        /// Applies an edit in one of two forms and marks both files dirty. Nothing is written to
        /// disk here, which Flush does later, except when the edit locks the asset. Parse and I/O
        /// errors are logged, not rethrown.
        /// </summary>
        public void Modify(string xml)
        {
            bool modified = false;
            bool locking = false;

            lock (_metadataLock)
            {
                if (xml != null && xml.Length > 0)
                {
                    try
                    {
                        modified = true;
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(xml);
                        XmlNode modify = doc.SelectSingleNode("Modify");
                        if (modify != null)
                        {
                            //
                            // previous version of client code (deprecated)
                            //
                            XmlNodeList list = modify.SelectNodes("Attrib");
                            foreach (XmlElement node in list)
                            {
                                // Legacy form: each Attrib gives an XPath that must select an
                                // existing attribute of the current document, whose value is
                                // overwritten. XPaths that select nothing are ignored.
                                string xpath = node.GetAttribute("xpath");
                                string value = node.GetAttribute("value");

                                XmlAttribute attrib = (XmlAttribute)_doc.SelectSingleNode(xpath);
                                if (attrib != null)
                                {
                                    attrib.Value = value;
                                }
                            }
                        }
                        else
                        {
                            //
                            // current version of client/MxfEssenceWriter code
                            //

                            // XmlMerge could produce undesirable results with the PDR schema, 
                            // so just replace _doc with new version.
                            _doc = doc;

                            // Locked in Asset/Attributes drives locking. True on an unlocked asset
                            // flushes both files, marks the metadata file ReadOnly and reopens
                            // read-only. False on a locked asset clears the attribute and reopens
                            // with the originally requested flags. The flush must come first,
                            // while the writable handle is still open.
                            XmlElement attribNode = (XmlElement)_doc.SelectSingleNode("Asset/Attributes");
                            bool lockingAttrib = Convert.ToBoolean(attribNode.GetAttribute("Locked"));

                            if (lockingAttrib && !_readOnlyFile)
                            {
                                DoFlush();
                                DoRefFileFlush();
                                // Locking has already flushed everything, so the dirty flags are
                                // cleared and the flush times reset below instead of being marked
                                // dirty.
                                modified = false;
                                locking = true;

                                _readOnlyFile = true;
                                _openFlagsActual = AssetWriteFilter.PdrOpenReadOnly;
                                CloseAssetFiles();
                                File.SetAttributes(GetMetadataPath(_assetPath), FileAttributes.ReadOnly);

                                // noRead keeps the in-memory document, which now has Locked set,
                                // rather than reloading it from disk.
                                OpenAssetFiles(_assetPath, _openFlagsActual, true);
                            }
                            else if ((!lockingAttrib) && _readOnlyFile)
                            {
                                _readOnlyFile = false;
                                _openFlagsActual = _openFlagsRequest;
                                CloseAssetFiles();
                                FileAttributes attribs = File.GetAttributes(GetMetadataPath(_assetPath));
                                File.SetAttributes(GetMetadataPath(_assetPath), attribs & ~FileAttributes.ReadOnly);

                                OpenAssetFiles(_assetPath, _openFlagsActual, true);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        MetadataException me = new MetadataException(e);
                        me.LogEntryPoint("AssetWriteFilter.Modify '{0}'. {1}", _assetPath, e.Message);
                    }
                }
            }

            lock (_updateLock)
            {
                if (modified)
                {
                    _dirty = true;
                    _qtDirty = true;
                }

                if (locking)
                {
                    _dirty = false;
                    _qtDirty = false;
                    _lastFlush = DateTime.Now;
                    _qtLastFlush = DateTime.Now;
                }

                // _lastUpdate advances even for empty xml, which restarts Flush's idle timeout.
                _lastUpdate = DateTime.Now;
            }
        }

        //System.IO.Directory.Move() didn't work, since it can't move directory between different network drives
        //So, use this instead
        private void MoveDirectory(string oldDir, string newDir)
        {
            // Moves file by file, recurses into subfolders, then removes the emptied source. Each
            // file is a separate File.Move, so a failure midway leaves the contents split between
            // the two folders.
            Directory.CreateDirectory(newDir);
            List<string> fileNames = new List<string>(Directory.EnumerateFiles(oldDir));
            foreach (string file in fileNames)
            {
                // The substring starts at the last separator and keeps it: D:\a\x.xml gives
                // \x.xml, so oldDir + fileName rebuilds the source and newDir + fileName the
                // target.
                int bloc = file.LastIndexOf(Path.DirectorySeparatorChar);
                string fileName = file.Substring(bloc, file.Length - bloc);
                Console.WriteLine("Before move: from {0} to {1}.", oldDir + fileName, newDir + fileName);
                File.Move(oldDir + fileName, newDir + fileName);
                Console.WriteLine("Move succ: from {0} to {1}.", oldDir + fileName, newDir + fileName);
            }

            List<string> dirNames = new List<string>(Directory.EnumerateDirectories(oldDir));
            foreach (string subdir in dirNames)
            {
                int bloc = subdir.LastIndexOf(Path.DirectorySeparatorChar);
                string subdirName = subdir.Substring(bloc, subdir.Length - bloc);
                Console.WriteLine("Move directory: from {0} to {1}.", subdir, newDir + subdirName);
                MoveDirectory(subdir, newDir + subdirName);
            }

            Directory.Delete(oldDir);
        }

        /// <summary>
        /// Moves the asset folder to newAssetPath (resolved, with .cmf added), renames the inner
        /// files when the folder name changes and reopens at the new place. Only the primary user
        /// may move. The pending reference-file job is dropped because it would build at the old
        /// path.
        /// </summary>
        public void Move(string userId, string newBinId, string newAssetPath)
        {
            lock (_metadataLock)
            {
                VerifyPrimaryUser(userId);
                using (_primaryUser.Impersonate())
                {
                    lock (_pendingRefFileCreationLock)
                    {
                        _pendingRefFileCreationList.Remove(this);
                    }

                    string oldName = Path.GetFileNameWithoutExtension(_assetPath);

                    ValidateAssetPath(ref newAssetPath);

                    string newName = Path.GetFileNameWithoutExtension(newAssetPath);

                    DirectoryInfo assetDirInfo = new DirectoryInfo(_assetPath);

                    // Unlike Create, a positive quota here is checked against the asset's size:
                    // the files directly in the folder, subfolders not counted, must fit. 3 GB of
                    // files against 2 GB available fails. A result of -1 moves the check up a
                    // level.
                    if (_supportQuota)
                    {
                        string parPath = Path.GetDirectoryName(newAssetPath);

                        while (parPath != null)
                        {
                            long availableSpace = GetAvailableQuotaSpace(parPath);

                            if (availableSpace == 0)
                            {
                                MetadataException me = new MetadataException("Not enough quota is available to process this command.", -2147023080);
                                me.LogEntryPoint("AssetWriteFilter.Move '{0}'", _assetPath);
                                me.ThrowError();
                            }
                            else if (availableSpace > 0)
                            {
                                long curSize = 0;
                                FileInfo[] files = assetDirInfo.GetFiles();
                                foreach (FileInfo f in files)
                                {
                                    curSize += f.Length;
                                }

                                if (curSize <= availableSpace)
                                    break;
                                else
                                {
                                    MetadataException me = new MetadataException("Not enough quota is available to process this command.", -2147023080);
                                    me.LogEntryPoint("AssetWriteFilter.Move '{0}'", parPath);
                                    me.ThrowError();
                                    break;
                                }
                            }
                            else
                                parPath = Path.GetDirectoryName(parPath);
                        }
                    }

                    try
                    {
                        // The handles must be closed for the folder to move. MoveDirectory is used
                        // when quota support is on, DirectoryInfo.MoveTo otherwise.
                        CloseAssetFiles();
                        //Didn't move metadata file, directly moving the whole directory has the same effect here
                        if (_supportQuota)
                        {
                            MoveDirectory(_assetPath, newAssetPath);
                        }
                        else
                        {
                            assetDirInfo.MoveTo(newAssetPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        // On failure, the files are reopened at the old path with noRead, keeping
                        // the document. The error is then mapped by its inner code to in-use,
                        // illegal name or already exists.
                        OpenAssetFiles(_assetPath, _openFlagsActual, true);
                        MetadataException me = new MetadataException(ex);
                        me.LogEntryPoint("AssetWriteFilter.Move '{0}' '{1}'", newBinId, newAssetPath);
                        if (me.InnerError == -2146232800)
                        {
                            me.ThrowError(DBException.AssetInUse, "One or more files for '{0}' are in use", _assetPath);
                        }
                        else if (me.InnerError == -2146233088)
                        {
                            me.ThrowError(-2147200478, "Ilegal file or directory name '{0}'", _assetPath);
                        }
                        else
                        {
                            me.ThrowError(-2147200509, "Asset '{0}' already exists", newAssetPath);
                        }
                    }

                    if (oldName != newName)
                    {
                        FileInfo xml = new FileInfo(newAssetPath + "\\" + oldName + MetadataExtension);
                        xml.MoveTo(newAssetPath + "\\" + newName + MetadataExtension);

                        if (File.Exists(newAssetPath + "\\" + oldName + QuickTimeExtension))
                        {
                            FileInfo mov = new FileInfo(newAssetPath + "\\" + oldName + QuickTimeExtension);
                            mov.MoveTo(newAssetPath + "\\" + newName + QuickTimeExtension);
                        }

                        if (File.Exists(newAssetPath + "\\" + oldName + MxfExtension))
                        {
                            FileInfo mxf = new FileInfo(newAssetPath + "\\" + oldName + MxfExtension);
                            mxf.MoveTo(newAssetPath + "\\" + newName + MxfExtension);
                        }
                    }

                    // Reopening with noRead keeps the in-memory document. _assetPath changes only
                    // after this reopen succeeds.
                    OpenAssetFiles(newAssetPath, _openFlagsActual, true);

                    string oldPath = _assetPath;
                    _assetPath = newAssetPath;
                }
            }

            lock (_updateLock)
            {
                _dirty = false;
                _qtDirty = false;
                _lastUpdate = DateTime.Now;
            }
        }

        /// <summary>
        /// Opens an existing asset for user, loads its metadata and returns the XML text. Returns
        /// true when the granted access equals the requested access. A read-write request that
        /// cannot be met falls back to read-only; other failed requests throw.
        /// </summary>
        public bool Open(UserProxy user, string assetPath, uint openFlags, bool reopen, out string xml)
        {
            xml = string.Empty;

            lock (_metadataLock)
            {
                // Both bits set (PdrOpenMultiple) records read-write as the request but read-only
                // as the grant, so this call returns false.
                if ((openFlags & PdrOpenMultiple) == PdrOpenMultiple)
                {
                    _openFlagsRequest = PdrOpenReadWrite;
                    _openFlagsActual = PdrOpenReadOnly;
                    openFlags = PdrOpenReadOnly;
                }
                else
                {
                    _openFlagsRequest = openFlags;
                    _openFlagsActual = openFlags;
                }

                ValidateAssetPath(ref assetPath);

                if (!Directory.Exists(assetPath))
                {
                    string msg = string.Format("Asset '{0}' does not exist", assetPath);
                    MetadataException me = new MetadataException(msg, -2147200479);
                    me.LogEntryPoint("AssetWriteFilter.Open '{0}' failed. Asset doesn't exist.", assetPath);
                    me.ThrowError();
                }

                bool opened = false;

                using (user.Impersonate())
                {
                    try
                    {
                        OpenAssetFiles(assetPath, openFlags, false);
                        opened = true;
                    }
                    catch (UnauthorizedAccessException uae)
                    {
                        // Only a read-write request may fall back; other requests throw, mapped
                        // per exception type. Example: read-write while another instance holds the
                        // file with FileShare.Read raises an IOException, caught by the last
                        // handler, and the retry below opens read-only.
                        if (_openFlagsRequest != PdrOpenReadWrite)
                        {
                            MetadataException me = new MetadataException(uae);
                            me.LogEntryPoint("AssetWriteFilter.Open '{0}' failed. Unauthorized access.", assetPath);
                            me.ThrowError(DBException.NoPermission, uae.Message);
                        }

                        _openFlagsActual = PdrOpenReadOnly;
                        LogAccess.LogMsg("AssetWriteFilter.Open '{0}' failed. Unauthorized access. Change access to ReadOnly.", assetPath);
                    }
                    catch (FileNotFoundException fnf)
                    {
                        if (_openFlagsRequest != PdrOpenReadWrite)
                        {
                            MetadataException me = new MetadataException(fnf);
                            me.LogEntryPoint("AssetWriteFilter.Open '{0}' failed. File not found.", assetPath);
                            me.ThrowError(DBException.NoPermission, fnf.Message);
                        }

                        _openFlagsActual = PdrOpenReadOnly;
                        LogAccess.LogMsg("AssetWriteFilter.Open '{0}' failed. File not found. Change access to Readonly.", assetPath);
                    }
                    catch (Exception e)
                    {
                        if (_openFlagsRequest != PdrOpenReadWrite)
                        {
                            MetadataException me = new MetadataException(e);
                            me.LogEntryPoint("AssetWriteFilter.Open '{0}' failed. {1}", assetPath, e.Message);
                            me.ThrowError(DBException.AssetInUse, e.Message);
                        }

                        _openFlagsActual = PdrOpenReadOnly;
                        LogAccess.LogMsg("AssetWriteFilter.Open '{0}' failed. Change access to Readonly.", assetPath);
                    }

                    if (!opened)
                    {
                        try
                        {
                            // Retries with the downgraded flags. A failure here throws AssetInUse.
                            OpenAssetFiles(assetPath, _openFlagsActual, false);
                        }
                        catch (Exception ex)
                        {
                            MetadataException me = new MetadataException(ex);
                            me.LogEntryPoint("AssetWriteFilter.Open '{0}' for read only failed. {1}", assetPath, ex.Message);
                            me.ThrowError(DBException.AssetInUse, ex.Message);
                        }

                        LogAccess.LogMsg("AssetWriteFilter.Open {0} to readonly instead of readwrite.", assetPath);
                    }
                }

                // On a first read-write open (reopen false), any Construction value other than
                // DoneConstruction is set to done, written to disk, and reported to the database
                // through a posted SQL notice without waiting for a result. Only the Asset-root
                // schema has Asset/Attributes, so other documents skip this.
                if (!reopen && _openFlagsActual == PdrOpenReadWrite)
                {
                    XmlElement attribNode = (XmlElement)_doc.SelectSingleNode("Asset/Attributes");
                    if (attribNode != null)
                    {
                        string construction = attribNode.GetAttribute("Construction");
                        if (construction != "DoneConstruction")
                        {
                            LogAccess.LogMsg("'{0}' resetting construction state on re-open", assetPath);

                            attribNode.SetAttribute("Construction", "DoneConstruction");

                            // !!!
                            // somehow doc was getting out of synch with disk
                            // !!!
                            DoFlush();

                            // and database too, because of prior bugs we need to update the database through MediaSrvAdmin
                            string dataset = assetPath.Substring(0, assetPath.IndexOf(@":\") + 1);

                            // The dataset name is the path up to and including its colon, so
                            // D:\Bin\Clip.cmf gives D:. Single quotes in the movie id are doubled,
                            // which is how SQL writes a quote inside a literal.
                            XmlDocument sql = new XmlDocument();
                            XmlElement asset = (XmlElement)_doc.SelectSingleNode("Asset");
                            XmlElement notice = sql.CreateElement("ns:Notice");
                            notice.SetAttribute("ClientId", "MetadataSrv");
                            notice.SetAttribute("DatasetName", dataset);
                            notice.SetAttribute("sql", string.Format("update Movie set construction='DoneConstruction' where id='{0}'",
                                asset.GetAttribute("MovieId").Replace("'", "''")));
                            sql.AppendChild(notice);

                            string xmlSql = sql.OuterXml;

                            // do not wait for return code for asset path
                            DBCoreAccess.PostUpdate(xmlSql);
                        }
                    }
                }

                xml = _doc.OuterXml;
                _assetPath = assetPath;
            }

            // The user is added after the files are open. Only a read-write or exclusive grant
            // makes it primary, so a fallback open leaves no new writer. A client already in the
            // map is not promoted.
            lock (_userLock)
            {
                if (!_userMap.ContainsKey(user.ClientId))
                {
                    _userMap.Add(user.ClientId, user);

                    if (_openFlagsActual == PdrOpenReadWrite || _openFlagsActual == PdrOpenExclusive)
                    {
                        _primaryUser = user;
                    }
                }
                else
                {
                    LogAccess.LogMsg("AssetWriteFilter.Open '{0}' already in list", user.ClientId);
                }
            }

            return _openFlagsRequest == _openFlagsActual;
        }

        /// <summary>
        /// Any registered client may read. valid is true only when the database reports a nonzero
        /// size.
        /// </summary>
        public object ReadAttachment(UserProxy user, string attachmentId, out bool valid)
        {
            object data = null;
            valid = false;

            try
            {
                VerifyUser(user.ClientId);
                lock (_metadataLock)
                {
                    using (user.Impersonate())
                    {
                        int size = 0;

                        OpenAttachmentFile();
                        DBCoreAccess.ReadAttachment(_attachmentPath, attachmentId, out data, out size);
                        if (size > 0)
                        {
                            valid = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MetadataException me = new MetadataException(e);
                me.LogEntryPoint("AssetWriteFilter.ReadAttachment '{0}' '{1}'", _attachmentPath, attachmentId);
                me.ThrowError();
            }

            return data;
        }

        /// <summary>
        /// Renames the asset folder within its bin, e.g. Clip to New gives D:\Bin\New.cmf, and
        /// renames the inner files to match. Handles are closed first and reopened in finally, at
        /// the new path on success or the old one otherwise, with the document reloaded from disk.
        /// The return value is always true.
        /// </summary>
        public bool Rename(string userId, string newName)
        {
            bool renamed = false;

            lock (_metadataLock)
            {
                VerifyPrimaryUser(userId);
                using (_primaryUser.Impersonate())
                {
                    lock (_pendingRefFileCreationLock)
                    {
                        _pendingRefFileCreationList.Remove(this);
                    }

                    DirectoryInfo assetDirInfo = new DirectoryInfo(_assetPath);
                    string oldName = Path.GetFileNameWithoutExtension(_assetPath);
                    string assetDir = Path.GetDirectoryName(_assetPath);
                    string newAssetPath = assetDir + "\\" + newName;

                    ValidateAssetPath(ref newAssetPath);


                    System.Diagnostics.Stopwatch perfTimer = new System.Diagnostics.Stopwatch();

                    CloseAssetFiles();

                    try
                    {
                        // renaming SNFS files is often delayed, need to try a few times
                        for (int iRetry = 0; iRetry < 3; iRetry++)
                        {
                            // Up to three attempts 1 s apart, but only the in-use code is retried;
                            // other codes go to ThrowError on the first failure. The stopwatch is
                            // restarted each attempt but never reset, so the traced time covers
                            // every attempt so far.
                            try
                            {
                                perfTimer.Start();
                                assetDirInfo.MoveTo(newAssetPath);

                                string xmlPath = newAssetPath + "\\" + oldName + MetadataExtension;
                                string newxmlPath = newAssetPath + "\\" + newName + MetadataExtension;

                                FileInfo xml = new FileInfo(xmlPath);
                                xml.MoveTo(newxmlPath);

                                string qtPath = newAssetPath + "\\" + oldName + QuickTimeExtension;
                                if (File.Exists(qtPath))
                                {
                                    string newQtPath = newAssetPath + "\\" + newName + QuickTimeExtension;
                                    FileInfo qt = new FileInfo(qtPath);
                                    qt.MoveTo(newQtPath);
                                }

                                string mxfPath = newAssetPath + "\\" + oldName + MxfExtension;
                                if (File.Exists(mxfPath))
                                {
                                    string newMxfPath = newAssetPath + "\\" + newName + MxfExtension;
                                    FileInfo mxf = new FileInfo(mxfPath);
                                    mxf.MoveTo(newMxfPath);
                                }

                                renamed = true;
                                perfTimer.Stop();
                                if (perfTimer.ElapsedMilliseconds >= PERF_WARNING_THRESHOLD)
                                {
                                    LogAccess.Trace("Rename of Asset '{0}' took {1}ms", newName, perfTimer.ElapsedMilliseconds);
                                }
                            }
                            catch (Exception e)
                            {
                                renamed = false;
                                perfTimer.Stop();
                                if (perfTimer.ElapsedMilliseconds >= PERF_WARNING_THRESHOLD)
                                {
                                    LogAccess.Trace("Rename of Asset '{0}' took {1}ms", newName, perfTimer.ElapsedMilliseconds);
                                }

                                MetadataException me = new MetadataException(e);
                                me.LogEntryPoint("AssetWriteFilter.Rename '{0}'", newName);
                                if (me.InnerError == -2146232800)
                                {
                                    if (iRetry == 2)
                                    {
                                        me.ThrowError(DBException.AssetInUse, "One or more files for '{0}' are in use", _assetPath);
                                    }
                                }
                                else if (me.InnerError == -2146233088)
                                {
                                    me.ThrowError(-2147200478, "Ilegal file or directory name '{0}'", _assetPath);
                                    break;
                                }
                                else
                                {
                                    me.ThrowError(-2147200509, "Asset '{0}' already exists", newAssetPath);
                                    break;
                                }
                            }

                            if (renamed)
                            {
                                break;
                            }
                            else
                            {
                                // try again to acquire file system safe handles in AssetWriteFilter.OpenAssetFiles
                                System.Threading.Thread.Sleep(1000);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                    finally
                    {
                        // The finally reopens whatever the outcome, so the instance regains
                        // handles even when the rename throws.
                        if (renamed)
                        {
                            _assetPath = newAssetPath;
                        }
                        OpenAssetFiles(_assetPath, _openFlagsActual, false);
                    }
                }
            }

            lock (_updateLock)
            {
                _dirty = false;
                _qtDirty = false;
                _lastUpdate = DateTime.Now;
            }

            return true;
        }

        /// <summary>
        /// Primary only. Writes the image from offset 0 and truncates to its length, so a shorter
        /// image leaves no tail: a 6 KB image over a 10 KB file ends at 6 KB. The stream is created
        /// on first use and kept open, and the cache then refers to the given array.
        /// </summary>
        public void SetThumbnail(string userId, byte[] image)
        {
            lock (_metadataLock)
            {
                VerifyPrimaryUser(userId);
                using (_primaryUser.Impersonate())
                {
                    if (_jpegFile == null)
                    {
                        string thumbPath = GetThumbnailPath(_assetPath);

                        _jpegFile = new FileStream(thumbPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                        FileMethods.RealTimeIO(_jpegFile.SafeFileHandle);
                    }
                    else
                    {
                        _jpegFile.Seek(0, SeekOrigin.Begin);
                    }

                    _jpegFile.Write(image, 0, image.Length);
                    _jpegFile.SetLength(image.Length);
                    _jpegFile.Flush();

                    _thumbnail = new byte[image.Length];
                    _thumbnail = image;
                }
            }
        }

        /// <summary>
        /// Reads the thumbnail straight from disk, without an open instance or impersonation.
        /// Returns false when the file does not exist.
        /// </summary>
        public static bool TryGetThumbnail(UserProxy user, string assetPath, out byte[] thumbnail)
        {
            bool thumbValid = false;

            thumbnail = null;
            string thumbPath = GetThumbnailPath(assetPath);

            if (File.Exists(thumbPath))
            {
                thumbnail = File.ReadAllBytes(thumbPath);
                thumbValid = true;
            }

            return thumbValid;
        }

        /// <summary>
        /// Primary only. The attachment database is created on first use if it does not exist yet.
        /// </summary>
        public void WriteAttachment(UserProxy user, string attachmentId, object data)
        {
            try
            {
                VerifyPrimaryUser(user.ClientId);
                lock (_metadataLock)
                {
                    using (user.Impersonate())
                    {
                        OpenAttachmentFile();
                        DBCoreAccess.WriteAttachment(_attachmentPath, attachmentId, data);
                    }
                }
            }
            catch (Exception e)
            {
                MetadataException me = new MetadataException(e);
                me.LogEntryPoint("AssetWriteFilter.WriteAttachment '{0}' '{1}'", _attachmentPath, attachmentId);
                me.ThrowError();
            }
        }

        /// <summary>
        /// Releases the XML, JPEG and attachment handles and resets _attachmentPath, so the next
        /// attachment call reopens at the current _assetPath. Every caller here holds
        /// _metadataLock. The cached document and thumbnail bytes are kept.
        /// </summary>
        private void CloseAssetFiles()
        {
            if (_xmlFile != null)
            {
                _xmlFile.Close();
                _xmlFile = null;
            }

            if (_jpegFile != null)
            {
                _jpegFile.Close();
                _jpegFile = null;
            }

            if (_attachmentPath != string.Empty)
            {
                DBCoreAccess.Close(_attachmentPath);
                _attachmentPath = string.Empty;
            }
        }

        /// <summary>
        /// Rewrites the whole metadata file through the held handle: seek to the start, save, then
        /// cut the file at the new end. A document shrinking from 5000 to 4200 bytes drops the last
        /// 800. Returns false on a logged error. With no handle open it writes nothing and returns
        /// true.
        /// </summary>
        private bool DoFlush()
        {
            try
            {
                if (_xmlFile != null)
                {
                    _xmlFile.Seek(0, SeekOrigin.Begin);

                    _doc.Save(_xmlFile);
                    _xmlFile.Flush();

                    _xmlFile.SetLength(_xmlFile.Position);
                }
            }
            catch (Exception e)
            {
                MetadataException me = new MetadataException(e);
                me.LogEntryPoint("AssetWriteFilter.DoFlush '{0}' failed. {1}.", _assetPath, e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads ReferenceFileType from the local-machine registry. A missing key or value is
        /// created as NoReferenceFile (0), and any error also yields 0.
        /// </summary>
        private static int GetReferenceFileType()
        {
            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\IxmeZo Group\\MAN");
                if (key == null)
                {
                    key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\IxmeZo Group\\MAN", RegistryKeyPermissionCheck.ReadWriteSubTree);
                    key.SetValue("ReferenceFileType", NoReferenceFile, RegistryValueKind.DWord);
                    return NoReferenceFile;
                }

                object value = key.GetValue("ReferenceFileType");
                if (value == null)
                {
                    key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\IxmeZo Group\\MAN", RegistryKeyPermissionCheck.ReadWriteSubTree);
                    key.SetValue("ReferenceFileType", NoReferenceFile, RegistryValueKind.DWord);
                    return NoReferenceFile;
                }

                key.Close();
                return (int)value;
            }
            catch (Exception e)
            {
                MetadataException me = new MetadataException(e);
                me.LogEntryPoint("Exception in AssetWriteFilter.GetReferenceFileType: {0}", e.Message);
                return AssetWriteFilter.NoReferenceFile;
            }
        }

        

        /// <summary>
        /// Valid range is 1 to 15 seconds. A missing value, or one outside the range, is replaced
        /// in the registry by the default 15: a stored 30 is rewritten to 15 and 15 is returned.
        /// </summary>
        private static int GetRefMovUpdateFrequency()
        {
            string keyName = "SOFTWARE\\IxmeZo Group\\Streaming\\MOV";
            string valueName = "UpdateFrequency";
            int retValue = DefaultRefMovUpdateFrequency;

            RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName, true);
            if (key == null)
            {
                key = Registry.LocalMachine.CreateSubKey(keyName);
                key.SetValue(valueName, DefaultRefMovUpdateFrequency);
            }
            else
            {
                object value = key.GetValue(valueName);
                if ( value == null )
                {
                    key.SetValue(valueName, DefaultRefMovUpdateFrequency);
                }
                else 
                {
                    int ivalue = (int)value;
                    if (ivalue > 15 || ivalue < 1 )
                    {
                        retValue = DefaultRefMovUpdateFrequency;
                        key.SetValue(valueName, DefaultRefMovUpdateFrequency);
                    }
                    else
                    {
                        retValue = ivalue;
                    }
                }
            }

            key.Close();
            return retValue;
        }

        /// <summary>
        /// Does not build the reference file itself. It adds this instance to the shared queue once
        /// and wakes the worker, which builds later from the document as it is at that time.
        /// Nothing is queued on an emulator or when the registry type is not 1 or 2.
        /// </summary>
        private void DoRefFileFlush()
        {

            if (_refNotSupported)
            {
                return;
            }

            int RefFileType = GetReferenceFileType();
            RefMovUpdateFrequency = GetRefMovUpdateFrequency();
            
            try
            {
                if (!MetadataServer.IsEmulator)
                {
                    if ( RefFileType == QTReferenceFile || RefFileType == MxfReferenceFile )
                    {
                        lock (_pendingRefFileCreationLock)
                        {
                            if (!_pendingRefFileCreationList.Contains(this))
                            {
                                _pendingRefFileCreationList.Add(this);
                            }
                        }

                        _pendingRefFileEvent.Set();
                    }
                }
            } 
            catch (IxmeZo.Mseries.QtCreator.QtUnsupportedException)
            {
                System.Diagnostics.Trace.WriteLine("QtUnsupportedException caught");
                _workingRefFileAsset._refNotSupported = true;
            }
            catch (Exception e)
            {
                MetadataException me = new MetadataException(e);
                me.LogEntryPoint("AssetWriteFilter.DoQTFlush '{0}'", _assetPath);
            }
        }

        /// <summary>
        /// Inner files are named after the folder without .cmf: D:\Bin\Clip.cmf gives
        /// D:\Bin\Clip.cmf\Clip.xml. ValidateAssetPath runs again here, adding .cmf and resolving
        /// the volume prefix.
        /// </summary>
        private static string GetMetadataPath(string assetPath)
        {
            ValidateAssetPath(ref assetPath);

            string assetName = Path.GetFileNameWithoutExtension(assetPath);
            string xmlPath = assetPath + "\\" + assetName + MetadataExtension;

            return xmlPath;
        }

        private static string GetQuickTimePath(string assetPath)
        {
            ValidateAssetPath(ref assetPath);

            string assetName = Path.GetFileNameWithoutExtension(assetPath);
            string quicktimePath = assetPath + "\\" + assetName + QuickTimeExtension;

            return quicktimePath;
        }

        private static string GetMxfPath(string assetPath)
        {
            ValidateAssetPath(ref assetPath);

            string assetName = Path.GetFileNameWithoutExtension(assetPath);
            string mxfPath = assetPath + "\\" + assetName + MxfExtension;

            return mxfPath;
        }

        /// <summary>
        /// The thumbnail has the fixed name Thumb.jpg, whatever the asset is called.
        /// </summary>
        private static string GetThumbnailPath(string assetPath)
        {
            ValidateAssetPath(ref assetPath);

            string jpegPath = assetPath + "\\Thumb.jpg";

            return jpegPath;
        }

        /// <summary>
        /// Opens the metadata and thumbnail and, unless noRead is set, loads the document and
        /// thumbnail bytes from them. noRead is used on reopens where the in-memory state is newer
        /// than disk. A metadata failure is rethrown with the handle cleared; a thumbnail failure
        /// is only logged.
        /// </summary>
        private void OpenAssetFiles(string assetPath, uint openFlags, bool noRead)
        {
            string xmlPath = GetMetadataPath(assetPath);

            _readOnlyFile = ((File.GetAttributes(xmlPath) & FileAttributes.ReadOnly) != 0);

            FileShare fileShare;
            FileAccess fileAccess;

            // Read-only flags give Read access and let others write unless the file is locked.
            // Exclusive gives no sharing. Anything else, read-write included, lets others read
            // only. A locked file forces Read access in every case, while _openFlagsActual stays
            // unchanged.
            if ((openFlags & PdrOpenReadOnly) != 0)
            {
                fileAccess = FileAccess.Read;
                fileShare = _readOnlyFile ? FileShare.Read : FileShare.ReadWrite;
            }
            else if ((openFlags & PdrOpenExclusive) != 0)
            {
                // Locked file asset doesn't allow manifest ingestion
                fileAccess = _readOnlyFile ? FileAccess.Read : FileAccess.ReadWrite;
                fileShare = FileShare.None;
            }
            else
            {
                // Unclear if Locked file asset allows manifest ingestion
                fileAccess = _readOnlyFile ? FileAccess.Read : FileAccess.ReadWrite;
                fileShare = FileShare.Read;
            }

            try
            {
                _xmlFile = new FileStream(xmlPath, FileMode.Open, fileAccess, fileShare);
                FileMethods.RealTimeIO(_xmlFile.SafeFileHandle);
                if (!noRead) _doc.Load(_xmlFile);
            }
            catch (Exception ex)
            {
                LogAccess.LogMsg("AssetWriterFilter.OpenAssetFiles(): Failed to open xml file {0}. Ex: {1}", xmlPath, ex.Message);
                if (_xmlFile != null) _xmlFile.Close();
                _xmlFile = null;
                throw ex;
            }

            string jpegPath = null;
            FileAccess jpegFileAccess = 0;

            try
            {
                jpegPath = GetThumbnailPath(assetPath);
                if (File.Exists(jpegPath))
                {
                    // The thumbnail is always shared ReadWrite, and it is opened writable except
                    // on read-only opens.
                    jpegFileAccess = ((openFlags & PdrOpenReadOnly) != 0) ? FileAccess.Read : FileAccess.ReadWrite;
                    FileShare jpegFileShare = FileShare.ReadWrite;

                    _jpegFile = new FileStream(jpegPath, FileMode.Open, jpegFileAccess, jpegFileShare);
                    FileMethods.RealTimeIO(_jpegFile.SafeFileHandle);

                    if (!noRead)
                    {
                        _thumbnail = new byte[_jpegFile.Length];

                        _jpegFile.Read(_thumbnail, 0, _thumbnail.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                LogAccess.LogMsg("AssetWriterFilter.OpenAssetFiles(): Failed to open JPEG file {0}. FileAccess: {1}. Ex: {2}", jpegPath, jpegFileAccess, ex.Message);
            }
        }

        /// <summary>
        /// Lazily opens, or creates, attachments.db in the asset folder. The path is cached, so it
        /// tracks a moved or renamed folder only after CloseAssetFiles clears it.
        /// </summary>
        private void OpenAttachmentFile()
        {
            if (_attachmentPath == string.Empty)
            {
                _attachmentPath = _assetPath + "\\attachments.db";

                if (DBCoreAccess.Exists(_attachmentPath))
                {
                    DBCoreAccess.Open(_attachmentPath);
                }
                else
                {
                    DBCoreAccess.CreateAttachmentsDB(_attachmentPath);
                }

                DBCoreAccess.RealTimeIO(_attachmentPath);
            }
        }

        /// <summary>
        /// Appends .cmf when the path does not already end in it, ignoring case, then resolves the
        /// volume. Vol1\Bin\Clip becomes the resolution of Vol1 followed by \Bin\Clip.cmf.
        /// </summary>
        private static void ValidateAssetPath(ref string assetPath)
        {
            if (!assetPath.ToLower().EndsWith(AssetExtension))
            {
                assetPath = assetPath + AssetExtension;
            }

            ValidatePath(ref assetPath);
        }

        /// <summary>
        /// The text before the first / or \ is treated as a volume name and replaced with
        /// MetadataServer.ResolveVolume's result. A path with no separator is left as is.
        /// </summary>
        internal static void ValidatePath(ref string path)
        {
            int index = path.IndexOfAny(new char[] { '/', '\\' });

            if (index != -1)
            {
                string volume = path.Substring(0, index);

                path = MetadataServer.ResolveVolume(volume) + path.Substring(index);
            }
        }

        /// <summary>
        /// Throws NotOpen for a client not in the map and a write-access error for a registered
        /// client that is not primary. _userLock is held only for the check, so the primary can
        /// change right after it returns.
        /// </summary>
        private void VerifyPrimaryUser(string userId)
        {
            lock (_userLock)
            {
                if (!_userMap.ContainsKey(userId))
                {
                    string msg = string.Format("Client '{0}' has not opened '{1}'", userId, _assetPath);
                    MetadataException me = new MetadataException(msg, DBException.NotOpen);
                    me.LogEntryPoint("AssetWriteFilter.ValidatePrimaryUser '{0}'", userId);
                    me.ThrowError();
                }

                if (_primaryUser == null || _primaryUser.ClientId != userId)
                {
                    UserProxy user = _userMap[userId];
                    string msg = string.Format("'{0}/{1}' does not have write access to '{2}'", user.Machine, user.Name, _assetPath);
                    MetadataException me = new MetadataException(msg, -2147200494);
                    me.LogEntryPoint("AssetWriteFilter.ValidatePrimaryUser '{0}'", userId);
                    me.ThrowError();
                }
            }
        }

        /// <summary>
        /// Any registered client passes; unlike VerifyPrimaryUser, primary status is not required.
        /// </summary>
        private void VerifyUser(string userId)
        {
            bool verified = false;

            lock (_userLock)
            {
                verified = _userMap.ContainsKey(userId);
            }

            if (!verified)
            {
                string msg = string.Format("Client '{0}' did not open '{1}'", userId, _assetPath);
                MetadataException me = new MetadataException(msg, -2147200494);
                me.LogEntryPoint("AssetWriteFilter.VerifyUser '{0}'", userId);
                me.ThrowError();
            }
        }

        /// <summary>
        /// Queries SNQuota to determine if a directory is hardlimited.
        /// Then calculates the available quota space, after deducting the cutoff length.
        /// If it returns 0, it means there is no available space.
        /// If it returns -1, snquota produced no output.
        /// </summary>
        /// <param name="strDirectory">A full path to the directory</param>
        /// <returns>Available hardlimit space in bytes</returns>
        private long GetAvailableQuotaSpace(string strDirectory)
        {
            // Any error, such as a missing tool or unparsable output, returns long.MaxValue, which
            // the callers treat as enough space.
            try
            {
                // The search starts at index 1 so a leading separator is not taken as the end of
                // the volume: D:\Bin\Clip gives volume D: and directory \Bin\Clip.
                int retSlash = strDirectory.IndexOf(Path.DirectorySeparatorChar, 1);

                if (retSlash <= 0)
                    return long.MaxValue;

                string strVolName = strDirectory.Substring(0, retSlash);
                string strDir = strDirectory.Substring(retSlash, strDirectory.Length - retSlash);

                ProcessStartInfo startInfo = new ProcessStartInfo(string.Format("{0}snquota.exe", _snfsdir),
                                                string.Format("-P {0} -G -e -d \"{1}\" -o xml", strVolName, strDir));
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;
                Process proc = new Process();
                proc.StartInfo = startInfo;
                proc.Start();
                // Standard error is drained asynchronously while standard output is read to the
                // end before WaitForExit, so neither pipe can fill up and stall the child process.
                proc.BeginErrorReadLine();

                // Added the standardOutput code just in case the Process keeps lying around
                string strOutput = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                proc.Close();

                // On -1, Create and Move move on to check the parent folder.
                if (strOutput.Length == 0)
                    return -1;

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(strOutput);

                XmlNode node = xmlDoc.SelectSingleNode("./snquota/directoryQuotas/quota/hardLimit");
                XmlNode node1 = xmlDoc.SelectSingleNode("./snquota/directoryQuotas/quota/curSize");

                long hardLimit = long.Parse(node.InnerText);
                long curSize = long.Parse(node1.InnerText);

                LogAccess.LogMsg(string.Format("Hardlimit {0}, cursize {1}, available {2}",
                                         hardLimit, curSize, hardLimit - curSize - _cutoffValue));

                // With the 1 GiB cutoff: a 10 GiB hard limit with 8.5 GiB used returns 0.5 GiB.
                // With 9.2 GiB used, the 0.8 GiB headroom is not above the cutoff, so 0 is
                // returned.
                if (hardLimit - curSize > _cutoffValue)
                    return hardLimit - curSize - _cutoffValue;

                return 0;
            }
            catch (Exception)
            {
                return long.MaxValue;
            }
        }
        
        /// <summary>
        /// The trace threshold in ms for Delete and Rename, and the retry limits for the .del and
        /// .bad renames.
        /// </summary>
        private const int PERF_WARNING_THRESHOLD = 1500; //milliseconds
        public const int DelNamingRetry = 100;
        public const int BadNamingRetry = 200;

        private string _snfsdir;
        private bool _supportQuota;
        
        /// <summary>
        /// Shared reference-file queue. DoRefFileFlush adds assets; the worker, Delete, Move and
        /// Rename remove them, all under _pendingRefFileCreationLock. The AutoResetEvent wakes the
        /// worker, which drains the whole queue each time it wakes.
        /// </summary>
        private static List<AssetWriteFilter> _pendingRefFileCreationList = new List<AssetWriteFilter>();
        private static object _pendingRefFileCreationLock = new object();
        private static Thread _pendingRefFileThread = new Thread(new ThreadStart(DoRefFileCreation));
        private static AutoResetEvent _pendingRefFileEvent = new AutoResetEvent(false);

        /// <summary>
        /// Starts set, so Delete waits only after resetting it to abort the asset being built; the
        /// worker sets it again after each item. _workingRefFileAsset is the asset in progress and
        /// is null between items.
        /// </summary>
        private static ManualResetEvent _refFileAbortFinished = new ManualResetEvent(true);
        private static AssetWriteFilter _workingRefFileAsset = null;

        /// <summary>
        /// Proxy folders queued by Delete are removed by DoProxyDeletion, impersonating
        /// _proxyDeleteUser.
        /// </summary>
        private static Thread _pendingProxyDeletionThread = new Thread(new ThreadStart(DoProxyDeletion));
        private static UserProxy _proxyDeleteUser = null;
        private static Queue<string> _pendingProxyDeletes = new Queue<string>();
        private static object _pendingProxyDeletesLock = new object();

        private static int DefaultRefMovUpdateFrequency = 15;

        /// <summary>
        /// Worker thread body. The reference type is read once at start; if it is neither 1 nor 2
        /// the thread returns and builds nothing. Otherwise it waits on the event and, when woken,
        /// takes queued assets in FIFO order until the queue is empty.
        /// </summary>
        private static void DoRefFileCreation()
        {
            int RefFileType = GetReferenceFileType();
            
            if (RefFileType != AssetWriteFilter.QTReferenceFile 
                && RefFileType != AssetWriteFilter.MxfReferenceFile)
            {
                return;
            }
        
            while (true)
            {
                // Several Set calls made while the worker is busy collapse into one wake-up, which
                // is enough because each wake drains the queue.
                _pendingRefFileEvent.WaitOne();

                while (true)
                {
                    try
                    {
                        string assPath = string.Empty;
                        XmlDocument metaDoc = null;

                        lock (_pendingRefFileCreationLock)
                        {
                            if (_pendingRefFileCreationList.Count > 0)
                            {
                                _workingRefFileAsset = _pendingRefFileCreationList[0];
                                _pendingRefFileCreationList.RemoveAt(0);

                                // Path and document are taken from the live instance, so edits
                                // made after queuing are included. Folder names starting with ~,
                                // like Delete's .bad folders, are skipped below.
                                assPath = _workingRefFileAsset.AssetPath;
                                metaDoc = _workingRefFileAsset.AssetXmlDocument;
                            }
                            else
                            {
                                break;
                            }
                        }

                        // skip files in recycle bin
                        if (assPath != string.Empty && metaDoc != null && assPath[assPath.LastIndexOf("\\") + 1] != '~')
                        {
                            if (RefFileType == AssetWriteFilter.QTReferenceFile || RefFileType == AssetWriteFilter.MxfReferenceFile)
                            {

                                if (RefFileType == AssetWriteFilter.QTReferenceFile)
                                {
                                    IxmeZo.Mseries.QtCreator.XmlToQt.Instance.SummitCreateQtMovieFromXml(assPath, metaDoc);
                                }
                                else if (RefFileType == AssetWriteFilter.MxfReferenceFile)
                                {
                                    string tmpAssPath = assPath;
                                    string tmpXml = metaDoc.OuterXml;
                                    Interop.MxfRefFileGenerator.MxfRefFileGenObjClass mxfRefFileGen = new Interop.MxfRefFileGenerator.MxfRefFileGenObjClass();
                                    mxfRefFileGen.CreateReferenceFile2(ref tmpAssPath, ref tmpXml);
                                }
                            }
                        }

                        // After each item the working asset is cleared, the abort request is reset
                        // for .mov building, and the event is set to release any Delete waiting on
                        // this asset.
                        lock (_pendingRefFileCreationLock)
                        {
                            _workingRefFileAsset = null;
                            if (RefFileType == AssetWriteFilter.QTReferenceFile)
                            {
                                IxmeZo.Mseries.QtCreator.XmlToQt.AbortQtInProgress(false);
                            }
                            _refFileAbortFinished.Set();
                        }
                    }
                    catch (IxmeZo.Mseries.QtCreator.QtUnsupportedException)
                    {
                        // The unsupported asset is flagged so DoRefFileFlush stops queuing it.
                        System.Diagnostics.Trace.WriteLine("QtUnsupportedException caught");
                        _workingRefFileAsset._refNotSupported = true;
                        _refFileAbortFinished.Set();
                    }
                    catch (Exception)
                    {
                        lock (_pendingRefFileCreationLock)
                        {
                            _workingRefFileAsset = null;
                            if (RefFileType == AssetWriteFilter.QTReferenceFile)
                            {
                                IxmeZo.Mseries.QtCreator.XmlToQt.AbortQtInProgress(false);
                            }
                            _refFileAbortFinished.Set();
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Polls every 5 s and recursively deletes each queued proxy folder as the stored user. A
        /// folder that still exists after a failed delete is requeued only once the current pass
        /// has ended, so it is retried on the next pass rather than looping inside this one.
        /// </summary>
        private static void DoProxyDeletion()
        {
            Queue<string> retries = new Queue<string>();

            while (true)
            {
                try
                {
                    // Count is read without the lock as a quick check, then re-checked under the
                    // lock before dequeuing.
                    while (_pendingProxyDeletes.Count > 0)
                    {
                        string path = null;
                        UserProxy user = null;

                        lock (_pendingProxyDeletesLock)
                        {
                            if (_pendingProxyDeletes.Count > 0)
                            {
                                path = _pendingProxyDeletes.Dequeue();
                            }
                            user = _proxyDeleteUser;
                        }

                        if (user != null && path != null)
                        {
                            using (user.Impersonate())
                            {
                                try
                                {
                                    if (Directory.Exists(path))
                                    {
                                        DirectoryInfo proxyDirInfo = new DirectoryInfo(path);
                                        proxyDirInfo.Delete(true);
                                    }
                                }
                                catch (Exception)
                                {
                                    if (Directory.Exists(path))
                                    {
                                        retries.Enqueue(path);
                                    }
                                }
                            }
                        }
                    }

                    lock (_pendingProxyDeletesLock)
                    {
                        while (retries.Count > 0)
                        {
                            _pendingProxyDeletes.Enqueue(retries.Dequeue());
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogAccess.WarningMsg("Exception in AssetWriteFilter.DoProxyDeletion: {0}", ex.Message);
                }

                Thread.Sleep(5 * 1000);
            }
        }
    }
}
