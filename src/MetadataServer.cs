/*
 * Serves metadata requests for one media volume as a remoting object that the host keeps for its
 * whole lifetime, and keeps the media database in step with the folders on disk. The constructor
 * reads registry and file-system settings, fills the static volume map and sets up the proxy
 * client. It then opens or creates the database and starts the background threads: flush, cache
 * update, failover monitor, bad-folder search and scratch cleanup. Asset requests check that this
 * server is primary and resolve the caller through the registered-client map, so RegisterClient
 * must come first. Open assets live as shared AssetWriteFilter objects in _wfMap until their last
 * user closes them, while deletions queue folders in _mediaToDelete for the search thread to
 * remove.
 */
using System;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.IO;
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Diagnostics;
using System.Management;

using Microsoft.Win32;

using IxmeZo.MetadataAdmin;
using IxmeZo.Mseries.Security;
using IxmeZo.Mseries.MetadataSrv;

namespace IxmeZo.Mseries.MetadataSrv
{
    /// <summary>
    /// Implementation of IMetadataSrv
    /// The server syncs the database state with the actual file system.
    /// It tries to present a consisten view of the metadata to all clients.
    /// </summary>
    public class MetadataServer : MarshalByRefObject, IDisposable, IMetadataSrv, IMetadataSrv2, IMetadataSrv3, IMetadataCache, IMetadataSrvAdmin
    {
        /// <summary>
        /// For Clean up the Database, we only need to compress it if the size is more then 80MB,otherwise it is not necessary,
        /// </summary>
        private const int SIZEINBYTESTOCOMPRESSDB =  80000000;

        // Private data
        private bool _connected = false;
        /// <summary>
        /// Dispose clears _connected and then spins until this thread has ended, so no flush is
        /// still running while the open filters are closed and the databases are shut. It is the
        /// only background thread whose end Dispose waits for.
        /// </summary>
        private Thread _flushThread = null;
        /// <summary>
        /// Runs RunFailoverMon as a background thread, so it cannot keep the process alive. It only
        /// creates and initializes _failoverMonitor and then exits.
        /// </summary>
        private Thread _failoverMonitorThread;
        /// <summary>
        /// Null means no failover monitor, and IsPrimary, IsOnline and IsBackupOnline then all
        /// report true. It is assigned on the failover thread and set back to null there if
        /// Initialize throws, while the constructor polls it for at most _failoverHoldOffInMS.
        /// </summary>
        private FailoverMonitor _failoverMonitor = null;
        private Thread _badDirThread;
        private Thread _scratchClipThread;
        /// <summary>
        /// Read from the vfs Debug registry value at startup and again about once a second in
        /// RunBadDirSearch's idle loop, so verbose cleanup logging can be switched without a
        /// restart. Any value other than "0" turns it on.
        /// </summary>
        private bool _debug;
        /// <summary>
        /// Only the exact value "1" turns this on. When set, RunBadDirSearch retries the folders
        /// that failed to delete each time its 30-minute report runs, instead of only listing them.
        /// </summary>
        private bool _deleteFailedDeletes;
        /// <summary>
        /// Snapshot of the "~*.cmf" folders under the scratch media folder, taken once at startup.
        /// It stays null when that folder is missing, which keeps the scratch cleanup thread from
        /// starting. RunScratchClipCleanup sets it back to null after its single pass.
        /// </summary>
        private string[] _tempScratchClipDirectories;

        // Static data
        private static Dictionary<string, VolumeInfo> _volumeMap = new Dictionary<string, VolumeInfo>();
        /// <summary>
        /// Static and set from the Emulator registry value. When true, the constructor skips proxy
        /// setup, the failover monitor, the bad-folder thread, scratch cleanup and database
        /// validation.
        /// </summary>
        private static bool _emulator = false;
        /// <summary>
        /// Copied from VolumeInfo.IsRemoteUnc in the constructor. When true, no failover monitor is
        /// started, so the server always counts as primary.
        /// </summary>
        private static bool _remoteUnc = false;
        /// <summary>
        /// Set to "&lt;volume&gt;\proxy" when this host acts as the proxy server, or to
        /// "\\&lt;ProxyServer&gt;\proxy" when another host is named. It stays empty when neither
        /// applies or when running in the emulator.
        /// </summary>
        private static string _proxyPath = string.Empty;
        /// <summary>
        /// Set to "ProxyUser" once the proxy account has been registered as a client. CreateAsset
        /// and DeleteAsset look up and pass that user only while this is non-empty, and any proxy
        /// setup error resets it to empty.
        /// </summary>
        private static string _proxyClientId = string.Empty;
        /// <summary>
        /// Set when the volume's UNC path exists as a directory or when 0FsDisableFailoverMonitor
        /// is "1". Either way, no failover monitor is created.
        /// </summary>
        private static bool _isFailoverMonitorDisabled = false;
        /// <summary>
        /// Static queue of folder paths waiting for removal, always touched under _MediaDeleteLock.
        /// DeleteAsset, DeleteBin and the first pass of RunBadDirSearch enqueue paths and check
        /// Contains first, so a path is queued at most once. RunBadDirSearch is the only consumer.
        /// </summary>
        private static Queue _mediaToDelete = new Queue();

        // to enable journal support
        private bool _supportQuota = false;

        // Constants
        private const int _failoverHoldOffInMS = 30000;	// Maximum time to wait for failover monitor to initialize
        /// <summary>
        /// Compared with the time RunBadDirSearch started, which is never reset. Errors caught in
        /// that thread during its first minute are therefore not logged, and all later ones are.
        /// </summary>
        private const int _runBadDirSearchLoggingHoldOffInMS = 60000;	// Maximum time to wait between error message displays
        /// <summary>
        /// Account name looked up through WMI for the second entry of the proxy share's access
        /// list. SetSharePermissions also writes it as that trustee's name.
        /// </summary>
        private const string EveryoneUsername = "Everyone";

        // Volume / database related properties
        private bool IsRemoteDB { get { return (!string.IsNullOrEmpty(_dbPath)); } }
        /// <summary>
        /// True when the vfs 0unc registry value was present. getDBPath and DBRoot then use the UNC
        /// path, unless a DBPath value took precedence.
        /// </summary>
        private bool IsUnc { get { return (!string.IsNullOrEmpty(_0UncPath)); } }

        /// <summary>
        /// Precedence is DBPath, then the UNC path, then the volume key, and MediaRoot is always
        /// appended. For example, with DBPath and 0unc both empty and key "V:", the result is "V:"
        /// followed by MediaRoot. The constructor, Copy, PerformDBValidation and Dispose all use
        /// this single path, even while looping over volumes.
        /// </summary>
        public string getDBPath
        {
            get
            {
                if (IsRemoteDB)
                    return _dbPath + DBCoreAccess.MediaRoot;

                if (IsUnc)
                    return _0UncPath + DBCoreAccess.MediaRoot;

                return _volumePath + DBCoreAccess.MediaRoot;
            }
        }
        /// <summary>
        /// Follows the same precedence as getDBPath but without MediaRoot. SaveBadDB and
        /// PerformDBValidation build "&lt;DBRoot&gt;\media" from it to find and copy media.db.
        /// </summary>
        public string DBRoot
        {
            get
            {
                if (IsRemoteDB)
                    return _dbPath;

                if (IsUnc)
                    return _0UncPath;

                return _volumePath;
            }
        }

        // User-to-machine and machine-to-user dictionaries
        private Dictionary<string, AssetWriteFilter> _wfMap = new Dictionary<string, AssetWriteFilter>();
        /// <summary>
        /// Maps each client id to the UserProxy created when it registered. RegisterClientEx
        /// replaces an entry and disposes the old proxy; RevokeClient removes and disposes an
        /// entry; LookupUser turns a missing id into a NotRegistered error.
        /// </summary>
        private Dictionary<string, UserProxy> _userMap = new Dictionary<string, UserProxy>();
        /// <summary>
        /// Guards _wfMap, which maps an asset or group id to the single AssetWriteFilter shared by
        /// every client that has that asset open. Slow calls such as Open and Flush are made
        /// outside this lock, so code that adds an entry re-checks the map before adding.
        /// </summary>
        private object _wfLock = new object();
        /// <summary>
        /// Guards every read and write of _userMap, including the lookup done for each request.
        /// </summary>
        private object _userLock = new object();

        // Lookup tables
        private DBCacheAccess _dbCacheAccess = new DBCacheAccess(false);

        // media file deletion lock
        private string _scratchMediaFolder = string.Empty;
        /// <summary>
        /// Every Enqueue, Dequeue, Contains and Count on _mediaToDelete is done while holding this
        /// object.
        /// </summary>
        private object _MediaDeleteLock = new object();

        // quota related
        private string _snfsdir = "";
        /// <summary>
        /// 1024 * 1024 * 1024 = 1,073,741,824 bytes unless the Quota key's CutoffValue replaces it.
        /// Every AssetWriteFilter created here receives it as QuotaCutoffValue.
        /// </summary>
        private long _cutoffValue = 1024 * 1024 * 1024;     // 1GB in bytes

        // static volume for FSU WriteFilter
        private string _dbPath = string.Empty;
        private string _volumePath = string.Empty;
        /// <summary>
        /// Holds the volume's UNC path from the 0unc registry value. It is empty when that value is
        /// absent, which makes IsUnc false.
        /// </summary>
        private string _0UncPath = string.Empty;

        /// <summary>
        /// Replaced by the Proxy key's ProxyUser value. A value other than "GVAdmin" is decrypted,
        /// and if it has no backslash it gets the ProxyDomain prefix, "." by default; for example,
        /// a decrypted "editor" with no ProxyDomain becomes ".\editor". The result registers the
        /// proxy client and is the first trustee on the proxy share.
        /// </summary>
        private string ProxyAdminUsername = "GVAdmin";
        /// <summary>
        /// Replaced by the Proxy key's ProxyPwd value, which is decrypted only when it differs from
        /// this built-in default. It is used only when the proxy client is registered.
        /// </summary>
        private string ProxyAdminPassword = "<proxy-admin-password>";

        #region Service Setup
        /// <summary>
        /// Setup runs in this order: logging, registry settings, the quota file, volume info, the
        /// proxy, the databases, and then the threads. The databases are opened before _connected
        /// is set and the threads start. Any exception that escapes is wrapped in a
        /// MetadataException, logged and rethrown, so construction fails as a whole.
        /// </summary>
        public MetadataServer()
        {
            try
            {
                // The log is opened before anything else so that every later message and warning
                // in the constructor has somewhere to go.
                LogAccess.LogOpen(Dns.GetHostName(), "MetadataSrv");

                // Check for emulator mode
                RegistryKey swKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\IxmeZo Group");
                if (swKey != null)
                {
                    // A missing Emulator value reads as 0, which means not the emulator. The cast
                    // to int expects the value to be stored as a number.
                    _emulator = ((int)swKey.GetValue("Emulator", 0, RegistryValueOptions.None) != 0);
                }

                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\IxmeZo Group"))
                {
                    if (key != null)
                    {
                        // A nonzero GVS1 value raises this process to High priority. If that
                        // fails, only a warning is logged and startup continues.
                        int gvs1 = (int)key.GetValue("GVS1", 0);
                        if (gvs1 != 0)
                        {
                            // for GVS1 prioritize media service - modify this process
                            try
                            {
                                Process self = Process.GetCurrentProcess();
                                self.PriorityClass = ProcessPriorityClass.High;
                                LogAccess.LogMsg("Running on a GVS1, process priority elevated to 'High'.");
                            }
                            catch (Exception e)
                            {
                                LogAccess.WarningMsg("Running on a GVS1, failed to elevate process priority to 'High'." + e.Message);
                            }
                        }
                    }
                }

                // The vfs key is opened writable so that missing Debug and DeleteFailedDeletes
                // values can be written back with defaults. This is also why the reread in
                // RunBadDirSearch always finds both values. The key must exist, or the next line
                // throws and construction fails.
                RegistryKey vfsKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\IxmeZo Group\\MAN\\vfs", true);
                if (vfsKey.GetValue("Debug") == null)
                {
                    vfsKey.SetValue("Debug", "0");
                }
                if (vfsKey.GetValue("DeleteFailedDeletes") == null)
                {
                    vfsKey.SetValue("DeleteFailedDeletes", "1");
                }
                // Debug counts as on for any text other than "0", while DeleteFailedDeletes counts
                // as on only for the exact text "1".
                _debug = vfsKey.GetValue("Debug").ToString() != "0";
                _deleteFailedDeletes = vfsKey.GetValue("DeleteFailedDeletes").ToString() == "1";

                LogAccess.LogMsg(string.Format("MetadataServer RunBadDirSearch Debug: {0}", _debug));
                LogAccess.LogMsg(string.Format("MetadataServer RunBadDirSearch DeleteFailedDeletes: {0}", _deleteFailedDeletes));

                // The 0FileSystemName value names the file-system configuration file that is read
                // below to decide quota support.
                string fileSystemName = vfsKey.GetValue("0FileSystemName").ToString();
                IsK2CentralServer = false;
                RegistryKey fmfKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\IxmeZo Group\\FMF");
                // Any HttpFileServer value other than "0" sets IsK2CentralServer. That skips the
                // failover monitor and makes Copy return database bytes rather than a file path.
                if (fmfKey.GetValue("HttpFileServer") != null)
                {
                    IsK2CentralServer = (fmfKey.GetValue("HttpFileServer").ToString() != "0");
                }

                // CvfsRoot sets _snfsdir to "<root>\bin\". Without this key _snfsdir stays empty,
                // and every filter created later gets SupportQuota = false regardless of the
                // configuration file.
                RegistryKey cvfsKey = Registry.LocalMachine.OpenSubKey("Software\\ADIC\\CentraVision File System\\1");
                string cvfsRoot = string.Empty;
                if (cvfsKey != null)
                {
                    cvfsRoot = (string)cvfsKey.GetValue("CvfsRoot");
                    _snfsdir = cvfsRoot + "\\bin\\";
                }

                // determine whether to use quota - if supports journal and sandbox not on array, we set support quota = false also
                try
                {
                    // Reads "<cvfsRoot>\config\<fileSystemName>.cfg" line by line. If cvfsRoot is
                    // empty, the path starts at "\config", and a missing file is caught below and
                    // only logged.
                    FileStream fs = new FileStream(string.Format("{0}\\config\\{1}.cfg", cvfsRoot, fileSystemName), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    StreamReader sr = new StreamReader(fs);
                    string s = sr.ReadLine();
                    while (s != null)
                    {
                        // The first line that contains "Quotas" and also has "Yes" at any position
                        // after the first character enables quota support. For example, in "Quotas
                        // Yes", IndexOf("Yes") is 7, which is greater than 0.
                        if (s.IndexOf("Quotas") >= 0 && s.IndexOf("Yes") > 0)
                        {
                            _supportQuota = true;
                            LogAccess.LogMsg("MetadataServer: quota settings is supported on this system.");
                            break;
                        }
                        s = sr.ReadLine();
                    }

                    // Closing the stream and its reader releases the file, which was opened with
                    // FileShare.ReadWrite. If an exception is thrown first, neither close runs.
                    fs.Close();
                    sr.Close();
                }
                catch (Exception e)
                {
                    LogAccess.LogMsg("MetadataServer didn't get quota settings from file system configuration file. " + e.Message);
                }
                // read cutoff value from registry entry
                RegistryKey quotaKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\IxmeZo Group\\Quota");
                if (quotaKey != null)
                {
                    // CutoffValue must exist and parse as a long. A missing or non-numeric value
                    // throws, and construction fails.
                    _cutoffValue = (long.Parse(quotaKey.GetValue("CutoffValue").ToString()));
                    LogAccess.LogMsg("MetadataServer: quota cutoff value is set to {0}", _cutoffValue);
                }

                // The volume starts under key "V:" and takes the vfs "0" value as its key when
                // that key exists. It is the only entry ever added to the static _volumeMap.
                VolumeInfo info = new VolumeInfo("V:");

                RegistryKey nodeKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\IxmeZo Group\\MAN\\vfs");
                if (nodeKey != null)
                {
                    info.Key = (string)nodeKey.GetValue("0");
                    info.UncPath = (string)nodeKey.GetValue("0unc");
                    info.UserName = (string)nodeKey.GetValue("0FsDelegateUser");
                    info.Password = (string)nodeKey.GetValue("0FsDelegatePwd");
                    try
                    {
                        // The delegate credentials are stored encrypted and are decrypted only
                        // when non-empty. If decryption throws, a warning is logged and any value
                        // not yet decrypted stays as read from the registry.
                        if (!string.IsNullOrEmpty(info.UserName))
                            info.UserName = SecurityLib.Crypto.DecryptData(info.UserName);
                        if (!string.IsNullOrEmpty(info.Password))
                            info.Password = SecurityLib.Crypto.DecryptData(info.Password);
                    }
                    catch (Exception ex)
                    {
                        LogAccess.WarningMsg("MetadataServer: Failed to decrypt vfs username/password." + ex.Message);
                    }

                    // Determine if the failover monitor is to be run for this system
                    if (Directory.Exists(info.UncPath))
                    {
                        _isFailoverMonitorDisabled = true;
                    }

                    else
                    {
                        string val = (string)nodeKey.GetValue("0FsDisableFailoverMonitor");
                        if (!string.IsNullOrEmpty(val) && val == "1")
                            _isFailoverMonitorDisabled = true;
                    }

                    // Determine the database path
                    _dbPath = (string)nodeKey.GetValue("DBPath");
                    _volumePath = info.Key;
                    _0UncPath = info.UncPath;
                }
                // _volumeMap is static, and Dictionary.Add throws on a key that is already
                // present. A second construction in the same process would therefore fail here.
                _volumeMap.Add(info.Key, info);

                // Setup the remote UNC flag
                _remoteUnc = info.IsRemoteUnc;
                if (_remoteUnc)
                    LogAccess.LogMsg("MetadataServer: using '{0}' for UNC share '{1}'", info.Key, info.Volume);

                bool processAsProxyServer = false;
                string proxyServerName = null;
                RegistryKey k2 = Registry.LocalMachine.OpenSubKey("SOFTWARE\\K2Personality");
                if (k2 != null)
                {
                    string targetType = ((string)k2.GetValue("TargetType")).Trim();
                    // A TargetType of "2" marks this host as a candidate proxy server. The Proxy
                    // key below can withdraw that when it names a different host.
                    if (targetType == "2") // Is Proxy Server
                    {
                        processAsProxyServer = true;
                    }
                }
                RegistryKey proxyKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\IxmeZo Group\\Proxy");
                if (proxyKey != null)
                {
                    proxyServerName = (string)proxyKey.GetValue("ProxyServer");
                    if (!string.IsNullOrEmpty(proxyServerName))
                    {
                        // A ProxyServer value that names another host (compared ignoring case)
                        // cancels proxy-server mode here. An empty ProxyServer leaves a TargetType
                        // "2" host as the proxy server.
                        if (processAsProxyServer && !proxyServerName.Equals(Dns.GetHostName(), StringComparison.CurrentCultureIgnoreCase))
                        {
                            // given a proxy server name, but not this server
                            processAsProxyServer = false;
                        }
                    }
                    // Both values fall back to the built-in defaults when absent. Only values that
                    // differ from those defaults are treated as encrypted.
                    ProxyAdminUsername = (string)proxyKey.GetValue("ProxyUser", "GVAdmin");
                    ProxyAdminPassword = (string)proxyKey.GetValue("ProxyPwd", "<proxy-admin-password>");
                    try
                    {
                        // Adds the ProxyDomain prefix only when the decrypted name has no
                        // backslash. RegisterClientEx later splits "domain\name" back into its two
                        // parts.
                        if (ProxyAdminUsername != "GVAdmin")
                        {
                            ProxyAdminUsername = SecurityLib.Crypto.DecryptData(ProxyAdminUsername);
                            if (!ProxyAdminUsername.Contains("\\"))
                                ProxyAdminUsername = string.Format(@"{0}\{1}", (string)proxyKey.GetValue("ProxyDomain", "."), ProxyAdminUsername);
                        }

                        if (ProxyAdminPassword != "<proxy-admin-password>")
                            ProxyAdminPassword = SecurityLib.Crypto.DecryptData(ProxyAdminPassword);
                    }
                    catch (Exception ex)
                    {
                        LogAccess.WarningMsg("MetadataServer: Failed to decrypt proxy username/password." + ex.Message);
                    }
                }

                // Proxy setup is skipped in the emulator, which leaves _proxyPath and
                // _proxyClientId empty.
                if (!IsEmulator)
                {
                    try
                    {
                        string message = "Using {0} for proxy files";
                        if (processAsProxyServer)
                        {
                            // In proxy-server mode, the proxy folder lives on this volume and is
                            // shared under the name "proxy" after it is created.
                            _proxyPath = info.Volume + @"\proxy";
                            LogAccess.LogMsg(message, _proxyPath);
                            _proxyClientId = "ProxyUser";
                            // _failoverMonitor is still null at this point, so the
                            // ValidatePrimaryDB call inside RegisterClientEx treats this server as
                            // primary and lets the registration through.
                            RegisterClient("localhost", ProxyAdminUsername, ProxyAdminPassword, _proxyClientId);
                            if (!Directory.Exists(_proxyPath))
                            {
                                try
                                {
                                    Directory.CreateDirectory(_proxyPath);
                                }
                                catch (Exception ex)
                                {
                                    LogAccess.WarningMsg("MetadataServer: Failed to create proxy folder {0}, {1}", _proxyPath, ex.Message);
                                }
                            }
                            ShareFSDrive(_proxyPath, "proxy");
                        }
                        else if (!string.IsNullOrEmpty(proxyServerName))
                        {
                            // For a remote proxy server, the client registers the proxy account
                            // for that host and then checks write access. It creates and deletes a
                            // folder with a random 32-character name while impersonating the proxy
                            // user.
                            _proxyPath = @"\\" + proxyServerName + @"\proxy";
                            LogAccess.LogMsg(message, _proxyPath);
                            _proxyClientId = "ProxyUser";
                            RegisterClient(proxyServerName, ProxyAdminUsername, ProxyAdminPassword, _proxyClientId);
                            // test that we can access this folder
                            string testFolder = Guid.NewGuid().ToString().Replace("-", "");
                            string testPath = _proxyPath + "\\" + testFolder;
                            DirectoryInfo di = new DirectoryInfo(testPath);
                            UserProxy user = LookupUser(_proxyClientId);
                            try
                            {
                                using (user.Impersonate())
                                {
                                    try
                                    {
                                        di.Create();
                                        di.Delete();
                                    }
                                    catch (Exception ex)
                                    {
                                        LogAccess.WarningMsg("MetadataServer: Failed to access proxy server folder {0}, {1}", testPath, ex.Message);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                LogAccess.WarningMsg("MetatdataServer: Failed to impersonate {0}, {1}", _proxyClientId, ex.Message);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        LogAccess.WarningMsg("MetadataServer: Proxy setup error, {0}", e.Message);
                        // After any proxy setup error, asset create and delete run without a proxy
                        // user, because they check _proxyClientId for empty.
                        _proxyClientId = string.Empty;
                    }
                }

                // Open database(s)
                foreach (KeyValuePair<string, VolumeInfo> kvp in _volumeMap)
                {
                    string volume = kvp.Value.Volume;	// can be a mapped drive, UNC path or "\\.\<volumeName>"
                    try
                    {
                        // Ensures media, media\default and "media\Recycle Bin" exist on the volume
                        // before the database is touched. The folder media\default is later
                        // scanned for scratch clips.
                        if (!Directory.Exists(volume + "\\media"))
                            Directory.CreateDirectory(volume + "\\media");

                        if (!Directory.Exists(volume + "\\media\\default"))
                            Directory.CreateDirectory(volume + "\\media\\default");

                        if (!Directory.Exists(volume + "\\media\\Recycle Bin"))
                            Directory.CreateDirectory(volume + "\\media\\Recycle Bin");

                        if (IsRemoteDB && (!Directory.Exists(_dbPath + @"\media")))
                            Directory.CreateDirectory(_dbPath + @"\media");

                        string path = getDBPath;
                        // Opens an existing database. If the database is missing at getDBPath but
                        // one sits at the volume's MediaRoot, it is copied to the new path and the
                        // volume copy is renamed to OldMediaRoot. If neither exists, a new
                        // database is created.
                        if (DBCoreAccess.Exists(path))
                            DBCoreAccess.Open(path);
                        else if (File.Exists(volume + DBCoreAccess.MediaRoot))
                        {
                            File.Copy(volume + DBCoreAccess.MediaRoot, path);
                            File.Move(volume + DBCoreAccess.MediaRoot, volume + DBCoreAccess.OldMediaRoot);
                        }
                        else
                            DBCoreAccess.CreateMediaDB(path);

                        // For each volume on the server, we are associating the actual Label, with the 'V' & 'X'
                        // volume key that is used through out the software.
                        LogAccess.LogMsg("kvp.Value.Key -  '{0}'", kvp.Value.Key);
                        // Links the volume key with the database path in DBCoreAccess. If any
                        // earlier step throws, this is skipped and the failure is only logged
                        // below.
                        DBCoreAccess.SetVolumeInfo(kvp.Value.Key, path);

                        LogAccess.LogMsg("MetadataSrv connected to database '{0}'", path);
                    }
                    catch (Exception e)
                    {
                        LogAccess.WarningMsg("MetadataServer: Database {0}, {1}", volume, e.Message);
                    }
                }
                // Both the startup scan for "~*.cmf" folders and RunScratchClipCleanup's
                // DatasetName come from this "<volume>\media\default" path.
                _scratchMediaFolder = string.Format(@"{0}\media\default", info.Volume);
                if (Directory.Exists(_scratchMediaFolder))
                {
                    _tempScratchClipDirectories = Directory.GetDirectories(_scratchMediaFolder, "~*.cmf"); // Clean-up temporary dirs on start-up
                }

                // _connected must be true before the threads start, because every thread loop runs
                // only while it is set. Dispose clears it to stop them.
                _connected = true;
                _flushThread = new Thread(RunWriteFilterFlush);
                _flushThread.Start();
                // The cache thread is not kept in a field, so Dispose does not wait for it. It
                // stops on its own at its next check of _connected.
                new Thread(RunDBCacheUpdate).Start();

                if (!IsEmulator)
                {
                    // The failover monitor starts only when the volume is not a remote UNC share,
                    // this is not the central server, and monitoring is not disabled.
                    if (!_remoteUnc && !IsK2CentralServer && !_isFailoverMonitorDisabled)
                    {
                        _failoverMonitorThread = new Thread(RunFailoverMon);
                        _failoverMonitorThread.IsBackground = true;
                        _failoverMonitorThread.Start();

                        // Wait for no more than 30 seconds 
                        DateTime startTime = DateTime.Now;
                        // Polls every 500 ms until the monitor exists and reports that the
                        // active-server info is set, or until 30,000 ms have passed. A monitor
                        // that fails to initialize is set back to null, so in that case the loop
                        // waits the full 30 s.
                        while ((_failoverMonitor == null || !_failoverMonitor.GetActiveServerInfoIsSet()) && (DateTime.Now - startTime).TotalMilliseconds <= _failoverHoldOffInMS)
                            Thread.Sleep(500);
                    }
                    // The bad-folder thread starts even when this server is not primary. It waits
                    // on its own until IsPrimary becomes true.
                    _badDirThread = new Thread(RunBadDirSearch);
                    _badDirThread.Start();

                    // IsPrimary is read after the failover wait, so it reflects the monitor's
                    // first answer. Scratch cleanup and database validation run only on the
                    // primary.
                    if (_connected && IsPrimary)
                    {
                        if (_tempScratchClipDirectories != null)
                        {
                            _scratchClipThread = new Thread(RunScratchClipCleanup);
                            _scratchClipThread.Start();
                        }
                        foreach (KeyValuePair<string, VolumeInfo> kvp in _volumeMap)
                        {
                            string volume = kvp.Value.Volume;	// can be a mapped drive, UNC path or "\\.\<volumeName>"
                            try
                            {
                                string path = getDBPath;
                                // Validation may compact, reindex or copy the database. Failures
                                // are logged per volume and do not stop construction.
                                PerformDBValidation(path);
                            }
                            catch (Exception e)
                            {
                                LogAccess.WarningMsg("MetadataServer: Database {0}, {1}", volume, e.Message);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataServer.MetadataServer");

                // Now throw the error
                exception.ThrowError();
            }
        }

        /// <summary>
        /// Returning null gives the remoting object an unlimited lease, so it is not collected
        /// while it sits idle between client calls.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// IsEmulator, IsRemoteUnc and ProxyPath are static read-only views of values the
        /// constructor sets, for use by other classes.
        /// </summary>
        public static bool IsEmulator        //made this way because I didn't want to have to reformat all the _emulator reads.
        { get { return _emulator; } }

        public static bool IsRemoteUnc        // made this way because I didn't want to have to reformat all the _remoteUnc reads.
        { get { return _remoteUnc; } }

        /// <summary>
        /// Set only in the constructor, from the FMF HttpFileServer value.
        /// </summary>
        public bool IsK2CentralServer { get; set; }

        public static string ProxyPath        // made this way because I didn't want to have to reformat all the _proxyPath reads.
        { get { return _proxyPath; } }

        /// <summary>
        /// The three open-flag values come from DBCoreAccess. OpenAsset combines and compares them
        /// as a bit mask.
        /// </summary>
        public uint OpenExclusive
        {
            get { return DBCoreAccess.OpenExclusive; }
        }
        public uint OpenReadWrite
        {
            get { return DBCoreAccess.OpenReadWrite; }
        }
        public uint OpenReadOnly
        {
            get { return DBCoreAccess.OpenReadOnly; }
        }
        /// <summary>
        /// Reports whether the peer's metadata service is online, and reports true when no monitor
        /// exists.
        /// </summary>
        public bool IsBackupOnline
        {
            get
            {
                // If no backup monitor is running, just return true
                return (_failoverMonitor == null) || _failoverMonitor.IsPeerFsmOnline();
            }
        }
        public bool IsOnline
        {
            get
            {
                // If no backup monitor is running, just return true
                return (_failoverMonitor == null) || _failoverMonitor.IsLocalFsmRunning();
            }
        }
        /// <summary>
        /// With a monitor, this retries IsActiveServer every 500 ms until it returns without
        /// throwing, and the caller blocks for that whole time. ValidatePrimaryDB calls it on every
        /// request, and the cache thread calls it twice a second.
        /// </summary>
        public bool IsPrimary
        {
            get
            {
                // If no backup monitor is running, just return true
                if (_failoverMonitor == null)
                    return true;

                bool inProgress = false;
                while (true)
                {
                    try
                    {
                        // The loop stops at the first call that does not throw. Its result becomes
                        // the answer, whether true or false.
                        inProgress = _failoverMonitor.IsActiveServer();
                        break;
                    }
                    catch (Exception)
                    {
                        Thread.Sleep(500);
                    }
                }

                return inProgress;
            }
        }
        public bool IsFailoverRunning
        {
            get { return _failoverMonitor != null; }
        }

        #endregion

        #region IMetadataSrv
        /// <summary>
        /// Posts a database notice only after the primary check. ModifyAsset posts its notices the
        /// same way.
        /// </summary>
        public void AddNotice(object noticeObj)
        {
            try
            {
                ValidatePrimaryDB();

                DBCoreAccess.PostUpdate(noticeObj);
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.AddNotice");

                // Now throw the error
                exception.ThrowError();
            }
        }
        /// <summary>
        /// An optional "?groupId" suffix is split off at the last '?'. For example,
        /// "V:\media\news\clip?ab12" gives group id "ab12" and path "V:\media\news\clip". A path
        /// with no '?' leaves the group id empty, and both values key the NameLock.
        /// </summary>
        public bool AssetExists(string clientId, string assetPath)
        {
            bool exists = false;

            try
            {
                ValidatePrimaryDB();

                UserProxy user = LookupUser(clientId);
                string groupId = string.Empty;

                // Uses LastIndexOf, so only the text after the final '?' becomes the group id, and
                // any earlier '?' stays in the path.
                int queryIndex = assetPath.LastIndexOf("?");
                if (queryIndex != -1)
                {
                    groupId = assetPath.Substring(queryIndex + 1);
                    assetPath = assetPath.Substring(0, queryIndex);
                }

                using (NameLock nameLock = new NameLock(groupId, assetPath))
                {
                    exists = AssetWriteFilter.AssetExists(user, assetPath);
                }
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.AssetExists '{0}'", assetPath);

                // Now throw the error
                exception.ThrowError();
            }

            return exists;
        }
        /// <summary>
        /// Checks whether the bin exists while holding a NameLock on the bin path, and uses the
        /// caller's registered user for the file-system check.
        /// </summary>
        public bool BinExists(string clientId, string binPath)
        {
            bool exists = false;

            try
            {
                ValidatePrimaryDB();

                UserProxy user = LookupUser(clientId);

                using (NameLock nameLock = new NameLock(binPath))
                {
                    exists = AssetWriteFilter.BinExists(user, binPath);
                }
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.BinExists '{0}'", binPath);

                // Now throw the error
                exception.ThrowError();
            }

            return exists;
        }
        /// <summary>
        /// The filter must already be open, or LookupWriteFilter reports NotOpen. Close returns the
        /// number of users still attached, and the map entry is dropped when that reaches 0. For
        /// example, with two clients open, the first close leaves 1 and the second removes the
        /// entry.
        /// </summary>
        public void CloseAsset(string clientId, string assetId)
        {
            try
            {
                ValidatePrimaryDB();

                using (NameLock nameLock = new NameLock(assetId))
                {
                    AssetWriteFilter assetWF = LookupWriteFilter(assetId);
                    lock (_wfLock)
                    {
                        // Done under _wfLock so that no request can find or join the filter
                        // between its last Close and its removal from the map.
                        int userCount = assetWF.Close(clientId);
                        if (userCount == 0)
                            _wfMap.Remove(assetId);
                    }
                }
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.CloseAsset '{0}'", assetId);

                // Now throw the error
                exception.ThrowError();
            }
        }
        /// <summary>
        /// Builds a filter with the server's quota settings and creates the asset. The id that
        /// Create returns becomes the map key. Dictionary.Add throws if that id is already open,
        /// and the error reaches the caller as a MetadataException.
        /// </summary>
        public void CreateAsset(string clientId, string assetPath, string xml)
        {
            try
            {
                ValidatePrimaryDB();

                UserProxy user = LookupUser(clientId);
                UserProxy proxyUser = null;
                if (!string.IsNullOrEmpty(_proxyClientId))
                {
                    proxyUser = LookupUser(_proxyClientId);
                }
                string groupId = string.Empty;

                int queryIndex = assetPath.LastIndexOf("?");
                if (queryIndex != -1)
                {
                    groupId = assetPath.Substring(queryIndex + 1);
                    assetPath = assetPath.Substring(0, queryIndex);
                }

                using (NameLock nameLock = new NameLock(groupId, assetPath))
                {
                    AssetWriteFilter assetWF = new AssetWriteFilter();
                    assetWF.SnfsDir = _snfsdir;
                    // Quota support passes to the filter only when the file-system bin folder is
                    // known; with no CvfsRoot it is forced off.
                    if (_snfsdir.Length > 0)
                    {
                        assetWF.SupportQuota = _supportQuota;
                    }
                    else
                    {
                        assetWF.SupportQuota = false;
                    }

                    assetWF.QuotaCutoffValue = _cutoffValue;
                    // The filter is added to the map only after Create succeeds, so a failed
                    // create leaves nothing behind in _wfMap.
                    groupId = assetWF.Create(user, proxyUser, assetPath, xml);
                    lock (_wfLock)
                    {
                        _wfMap.Add(groupId, assetWF);
                    }
                }
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.CreateAsset '{0}'", assetPath);

                // Now throw the error
                exception.ThrowError();
            }
        }
        /// <summary>
        /// Creates the bin on disk while holding a NameLock on the bin path. No write filter is
        /// involved.
        /// </summary>
        public void CreateBin(string clientId, string binPath)
        {
            try
            {
                ValidatePrimaryDB();

                UserProxy user = LookupUser(clientId);

                using (NameLock nameLock = new NameLock(binPath))
                {
                    AssetWriteFilter.CreateBin(user, binPath);
                }
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.CreateBin '{0}'", binPath);

                // Now throw the error
                exception.ThrowError();
            }
        }
        /// <summary>
        /// Splits off an optional "?groupId" the same way as OpenAsset. The delete is refused with
        /// AssetInUse while the NameLock reports other waiters.
        /// </summary>
        public void DeleteAsset(string clientId, string assetPath)
        {
            try
            {
                ValidatePrimaryDB();

                UserProxy user = LookupUser(clientId);
                UserProxy proxyUser = null;
                if (!string.IsNullOrEmpty(_proxyClientId))
                {
                    proxyUser = LookupUser(_proxyClientId);
                }
                string groupId = string.Empty;

                int queryIndex = assetPath.LastIndexOf("?");
                if (queryIndex != -1)
                {
                    groupId = assetPath.Substring(queryIndex + 1);
                    assetPath = assetPath.Substring(0, queryIndex);
                }

                using (NameLock nameLock = new NameLock(groupId, assetPath))
                {
                    // A positive WaitCount means other callers are queued on the same asset name.
                    // Deleting then would pull the asset out from under them, so the caller gets
                    // AssetInUse instead.
                    if (nameLock.WaitCount > 0)
                    {
                        // Return the in-use error
                        string message = string.Format("Asset '{0}' is in use.", assetPath);
                        MetadataException exception = new MetadataException(message, DBException.AssetInUse);
                        exception.ThrowError();
                    }

                    // Do the delete
                    string assetRoot = AssetWriteFilter.Delete(user, proxyUser, assetPath);
                    // Delete returns the folder to remove, or an empty string when there is none.
                    // A new, non-empty folder is queued for RunBadDirSearch, whose idle loop wakes
                    // within about a second once the queue is non-empty.
                    lock (_MediaDeleteLock)
                    {
                        if (assetRoot != string.Empty && _mediaToDelete.Contains(assetRoot) == false)
                            _mediaToDelete.Enqueue(assetRoot);
                    }
                }
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.DeleteAsset '{0}'", assetPath);

                // Now throw the error
                exception.ThrowError();
            }
        }
        /// <summary>
        /// Like DeleteAsset, but with no in-use check. The returned bin folder, when non-empty and
        /// not already queued, is handed to the background deletion queue.
        /// </summary>
        public void DeleteBin(string clientId, string binPath)
        {
            try
            {
                ValidatePrimaryDB();

                UserProxy user = LookupUser(clientId);
                DirectoryInfo dir = new DirectoryInfo(binPath);

                using (NameLock nameLock = new NameLock(binPath))
                {
                    string binRoot = AssetWriteFilter.DeleteBin(user, binPath);
                    lock (_MediaDeleteLock)
                    {
                        if (binRoot != string.Empty && _mediaToDelete.Contains(binRoot) == false)
                            _mediaToDelete.Enqueue(binRoot);
                    }
                }
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.DeleteBin '{0}'", binPath);

                // Now throw the error
                exception.ThrowError();
            }
        }
        /// <summary>
        /// The asset must already be open, or LookupWriteFilter reports NotOpen. The attachment is
        /// deleted through the shared filter as the caller's user.
        /// </summary>
        public void DeleteAttachment(string clientId, string assetId, string attachmentId)
        {
            try
            {
                ValidatePrimaryDB();

                UserProxy user = LookupUser(clientId);
                using (NameLock nameLock = new NameLock(assetId))
                {
                    AssetWriteFilter assetWF = LookupWriteFilter(assetId);
                    assetWF.DeleteAttachment(user, attachmentId);
                }
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.DeleteAttachment '{0}'", assetId);

                // Now throw the error
                exception.ThrowError();
            }
        }
        /// <summary>
        /// fileList must be a string array, or the cast throws and the caller gets a
        /// MetadataException. The asset must already be open.
        /// </summary>
        public void DeleteFiles(string clientId, string assetId, object fileList)
        {
            try
            {
                ValidatePrimaryDB();

                using (NameLock nameLock = new NameLock(assetId))
                {
                    AssetWriteFilter assetWF = LookupWriteFilter(assetId);
                    assetWF.DeleteFiles(clientId, (string[])fileList);
                }
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.DeleteFiles '{0}'", assetId);

                // Now throw the error
                exception.ThrowError();
            }
        }
        /// <summary>
        /// Reads straight from DBCoreAccess without a primary check. iterCount and index form a
        /// cursor that the call advances, so callers pass back the values they received to get only
        /// newer changes.
        /// </summary>
        public object GetServerChanges(ref uint iterCount, ref int index)
        {
            object changes = null;

            try
            {
                changes = DBCoreAccess.GetChanges(ref iterCount, ref index);
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.GetServerChanges");

                // Now throw the error
                exception.ThrowError();
            }

            return changes;
        }
        /// <summary>
        /// Returns a one-element array holding the first volume key. Only one volume is ever added,
        /// and the element stays null if the map is empty.
        /// </summary>
        public object GetVolumes()
        {
            string[] volumes = new string[1];
            foreach (KeyValuePair<string, VolumeInfo> var in _volumeMap)
            {
                volumes[0] = var.Key;
                break;
            }
            return volumes;
        }
        /// <summary>
        /// Uses the open filter if there is one. Otherwise it opens the asset outside _wfLock and
        /// then re-checks the map. Its outcomes are: add it as reclaimed, replace a read-only entry
        /// with a read-write one, or join the existing entry and discard the new filter. In that
        /// last case assetWF ends up null, Modify is not called, and only the notice is posted.
        /// </summary>
        public void ModifyAsset(string clientId, string assetId, string assetPath, uint openFlags, string xml, object noticeObj)
        {
            try
            {
                ValidatePrimaryDB();

                using (NameLock nameLock = new NameLock(assetId, assetPath))
                {
                    AssetWriteFilter assetWF = null;
                    lock (_wfLock)
                    {
                        // A plain lookup under the lock. Unlike LookupWriteFilter, a missing entry
                        // here is not an error and leads to the reopen path.
                        if (_wfMap.ContainsKey(assetId))
                        {
                            assetWF = _wfMap[assetId];
                        }
                    }
                    if (null == assetWF)
                    {
                        bool addMap = false;
                        UserProxy user = LookupUser(clientId);
                        string buffer;

                        assetWF = new AssetWriteFilter();
                        assetWF.SnfsDir = _snfsdir;
                        if (_snfsdir.Length > 0)
                        {
                            assetWF.SupportQuota = _supportQuota;
                        }
                        else
                        {
                            assetWF.SupportQuota = false;
                        }

                        assetWF.QuotaCutoffValue = _cutoffValue;

                        // Open may take time, so it runs without _wfLock. Another request may add
                        // the same asset meanwhile, which is why the map is checked again below.
                        assetWF.Open(user, assetPath, openFlags, true, out buffer);
                        lock (_wfLock)
                        {
                            if (!_wfMap.ContainsKey(assetWF.AssetId))
                            {
                                LogAccess.LogMsg("'{0}' has been reclaimed.", assetPath);
                                _wfMap.Add(assetWF.AssetId, assetWF);
                                addMap = true;
                            }
                            else
                            {
                                // Another caller added this asset while it was being opened. The
                                // existing entry is kept unless it is read-only and the new one is
                                // read-write.
                                AssetWriteFilter assetRef = _wfMap[assetWF.AssetId];

                                // Allow a readonly asset to be replaced if the new one is readwrite
                                if (assetRef.OpenFlagsActual == DBCoreAccess.OpenReadOnly &&
                                    assetWF.OpenFlagsActual == DBCoreAccess.OpenReadWrite)
                                {
                                    _wfMap.Remove(assetRef.AssetId);
                                    _wfMap.Add(assetWF.AssetId, assetWF);
                                    addMap = true;

                                    assetRef.Close(null);
                                    assetRef = null;
                                    LogAccess.LogMsg("MetadataSrv.ModifyAsset '{0}'. Close the existing readonly wf. Add new readwrite wf.", assetPath);
                                }
                                else
                                {
                                    // Up the ref-count
                                    assetRef.AddUser(user);
                                    addMap = false;
                                    LogAccess.LogMsg("MetadataSrv.ModifyAsset '{0}'. The wf is in the map.", assetPath);
                                }
                            }
                        }

                        // Cleanup if this wasn't added to the map
                        if (!addMap)
                        {
                            // Close(null) releases the unused filter without removing a user,
                            // because none was added to it.
                            assetWF.Close(null);	// don't need to do a remove user as it hasn't been set yet
                            assetWF = null;
                        }
                    }

                    // Can still be null here if we closed out or release our new asset
                    if (assetWF != null)
                        assetWF.Modify(xml);  // if no asset closed / recued and is in the map then we're ok to continue
                }

                // do the update outside the lock
                if (noticeObj != null)
                    DBCoreAccess.PostUpdate(noticeObj);
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.ModifyAsset '{0}'", assetId);

                // Now throw the error
                exception.ThrowError();
            }
        }
        /// <summary>
        /// Moves an already open asset to another bin and path through its shared filter, as the
        /// given client.
        /// </summary>
        public void MoveAsset(string clientId, string assetId, string newBinId, string newAssetPath)
        {
            try
            {
                ValidatePrimaryDB();

                using (NameLock nameLock = new NameLock(assetId))
                {
                    AssetWriteFilter assetWF = LookupWriteFilter(assetId);
                    assetWF.Move(clientId, newBinId, newAssetPath);
                }
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.MoveAsset");

                // Now throw the error
                exception.ThrowError();
            }
        }
        public void MoveBin(string clientId, string binPath, string newPath)
        {
            try
            {
                ValidatePrimaryDB();
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.MoveBin '{0}' '{1}'", binPath, newPath);

                // Now throw the error
                exception.ThrowError();
            }
        }
        /// <summary>
        /// Joins the filter already in the map when a group id is given. Otherwise it opens a new
        /// filter and either adds it to the map or attaches the caller to the entry that appeared
        /// meanwhile. readWrite is true only for the caller that becomes the primary user of a file
        /// that is not read-only.
        /// </summary>
        public string OpenAsset(string clientId, string assetPath, uint openFlags, out bool readWrite)
        {
            string assetData = string.Empty;
            readWrite = false;

            try
            {
                bool opened = false;
                ValidatePrimaryDB();

                UserProxy user = LookupUser(clientId);
                // True when openFlags carry neither the exclusive nor the read-write bit. Such an
                // open never adds a filter to the map; it only returns the asset XML, from the map
                // when present.
                bool ignoreCount = (openFlags & (DBCoreAccess.OpenExclusive | DBCoreAccess.OpenReadWrite)) == 0;

                string groupId = string.Empty;

                int queryIndex = assetPath.LastIndexOf("?");
                if (queryIndex != -1)
                {
                    groupId = assetPath.Substring(queryIndex + 1);
                    assetPath = assetPath.Substring(0, queryIndex);
                }

                using (NameLock nameLock = new NameLock(groupId, assetPath))
                {
                    // Only a caller that supplied "?groupId" can join an existing entry directly.
                    // A caller without it always opens a new filter first.
                    if (queryIndex != -1)
                    {
                        lock (_wfLock)
                        {
                            if (_wfMap.ContainsKey(groupId))
                            {
                                AssetWriteFilter assetWF = _wfMap[groupId] as AssetWriteFilter;

                                // Refused when the caller asks for exclusive access, or when the
                                // open filter is exclusive and the caller wants more than
                                // read-only. The exception is caught below and reaches the caller
                                // as AssetInUse.
                                if ((openFlags & DBCoreAccess.OpenExclusive) != 0 || ((assetWF.OpenFlagsActual & DBCoreAccess.OpenExclusive) != 0 && openFlags != DBCoreAccess.OpenReadOnly))
                                {
                                    string message = string.Format("Asset '{0}' is already open", assetPath);
                                    throw new MetadataException(message, DBException.AssetInUse);
                                }
                                else if (openFlags == DBCoreAccess.OpenReadOnly)
                                {
                                    assetData = assetWF.AssetXml;
                                    readWrite = false;
                                    opened = true;
                                }
                                else
                                {
                                    // Only the first caller without a primary user may write.
                                    // Later callers join as extra users and get readWrite = false.
                                    if (assetWF.HasPrimaryUser)
                                    {
                                        assetWF.AddUser(user);
                                        readWrite = false;
                                    }
                                    else
                                    {
                                        assetWF.AddPrimaryUser(user);
                                        readWrite = !assetWF.IsReadOnlyFile;
                                    }
                                    assetData = assetWF.AssetXml;
                                    opened = true;
                                }
                            }
                        }
                    }

                    // Reached when no group id was given or the group was not open. A fresh filter
                    // opens the asset so its id is known before the map is checked.
                    if (!opened)
                    {
                        bool addMap = false;
                        AssetWriteFilter assetWF = new AssetWriteFilter();
                        assetWF.SnfsDir = _snfsdir;
                        if (_snfsdir.Length > 0)
                        {
                            assetWF.SupportQuota = _supportQuota;
                        }
                        else
                        {
                            assetWF.SupportQuota = false;
                        }

                        assetWF.QuotaCutoffValue = _cutoffValue;

                        bool isPrimaryUser = assetWF.Open(user, assetPath, openFlags, false, out assetData);
                        // A count-free open reads the current XML from an open entry if there is
                        // one, so it sees unsaved changes. Its own filter is then closed below.
                        if (ignoreCount)
                        {
                            lock (_wfLock)
                            {
                                AssetWriteFilter assetRef;
                                if (_wfMap.TryGetValue(assetWF.AssetId, out assetRef))
                                {
                                    assetData = assetRef.AssetXml;
                                }
                            }
                        }
                        else
                        {
                            lock (_wfLock)
                            {
                                // Only one filter per asset id is kept. If another caller added
                                // one after Open, this caller joins that entry and the new filter
                                // is closed below.
                                if (!_wfMap.ContainsKey(assetWF.AssetId))
                                {
                                    _wfMap.Add(assetWF.AssetId, assetWF);
                                    addMap = true;
                                    readWrite = isPrimaryUser;
                                }
                                else
                                {
                                    AssetWriteFilter assetRef = _wfMap[assetWF.AssetId];
                                    if (assetRef.HasPrimaryUser)
                                    {
                                        assetRef.AddUser(user);
                                        readWrite = false;
                                    }
                                    else
                                    {
                                        assetRef.AddPrimaryUser(user);
                                        readWrite = !assetRef.IsReadOnlyFile;
                                    }

                                    assetData = assetRef.AssetXml;
                                }
                            }
                        }

                        // Cleanup if this wasn't added to the map
                        if (!addMap)
                        {
                            // The unused filter is closed without a user, because only map entries
                            // hold user counts.
                            assetWF.Close(null);
                            assetWF = null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.OpenAsset '{0}'", assetPath);

                // Now throw the error
                exception.ThrowError();
            }

            return assetData;
        }
        /// <summary>
        /// Reads through the open filter, so the asset must be open. valid reports whether an
        /// attachment was found.
        /// </summary>
        public object ReadAttachment(string clientId, string assetId, string attachmentId, out bool valid)
        {
            object blob = null;
            valid = false;

            try
            {
                ValidatePrimaryDB();

                using (NameLock nameLock = new NameLock(assetId))
                {
                    UserProxy user = LookupUser(clientId);
                    AssetWriteFilter assetWF = LookupWriteFilter(assetId);
                    blob = assetWF.ReadAttachment(user, attachmentId, out valid);
                }
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.ReadAttachment '{0}'", assetId);

                // Now throw the error
                exception.ThrowError();
            }

            return blob;
        }
        /// <summary>
        /// Uses the open filter when assetId is non-empty and in the map, so unsaved thumbnails are
        /// returned. Otherwise it reads the thumbnail from the file system by path.
        /// </summary>
        public object ReadThumbnail(string clientId, string assetId, string assetPath, out bool valid)
        {
            valid = false;
            byte[] image = null;

            try
            {
                ValidatePrimaryDB();

                UserProxy user = LookupUser(clientId);
                bool opened = false;
                // Try to read it if it is already opened
                if (assetId.Length > 0)
                {
                    // The map is only peeked at under _wfLock, and an absent entry simply falls
                    // through to the file read.
                    using (NameLock nameLock = new NameLock(assetId))
                    {
                        AssetWriteFilter assetWF = null;
                        lock (_wfLock)
                        {
                            if (_wfMap.ContainsKey(assetId))
                            {
                                assetWF = _wfMap[assetId];
                            }
                        }

                        if (assetWF != null)
                        {
                            opened = true;
                            valid = assetWF.GetThumbnail(user, out image);
                        }
                    }
                }

                // Else we have to get it from the filesystem
                if (!opened)
                {
                    // Reached when assetId is empty or the asset is not open. valid comes from the
                    // static file-system read.
                    valid = AssetWriteFilter.TryGetThumbnail(user, assetPath, out image);
                }
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.ReadThumbnail '{0}' '{1}'", assetId, assetPath);

                // Now throw the error
                exception.ThrowError();
            }

            return image;
        }
        /// <summary>
        /// A plain registration with no domain and no encrypted password. RegisterClientEx may
        /// still take a domain from a "domain\name" user name.
        /// </summary>
        public void RegisterClient(string machine, string name, string password, string clientId)
        {
            RegisterClientEx(machine, name, password, "", false, clientId);
        }
        /// <summary>
        /// Renames an already open asset through its shared filter, as the given client.
        /// </summary>
        public void RenameAsset(string clientId, string assetId, string newName)
        {
            try
            {
                ValidatePrimaryDB();

                using (NameLock nameLock = new NameLock(assetId))
                {
                    AssetWriteFilter assetWF = LookupWriteFilter(assetId);
                    assetWF.Rename(clientId, newName);
                }
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.RenameAsset '{0}' '{1}'", assetId, newName);

                // Now throw the error
                exception.ThrowError();
            }
        }
        public void RenameBin(string clientId, string binPath, string newName)
        {
            try
            {
                ValidatePrimaryDB();
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.RenameBin '{0}' '{1}'", binPath, newName);

                // Now throw the error
                exception.ThrowError();
            }
        }
        /// <summary>
        /// Removes and disposes the client's UserProxy. Revoking an unknown id only logs a message.
        /// Later calls with that id fail with NotRegistered.
        /// </summary>
        public void RevokeClient(string clientId)
        {
            try
            {
                ValidatePrimaryDB();

                UserProxy user = null;
                lock (_userLock)
                {
                    if (_userMap.ContainsKey(clientId))
                    {
                        user = _userMap[clientId];
                        _userMap.Remove(clientId);
                    }
                }

                if (user != null)
                {
                    // The trace writes a fixed "USERNAME" in place of the real name and only the
                    // first four characters of the id. Substring(0, 4) throws for an id shorter
                    // than four.
                    LogAccess.Trace("    Revoked '{0}' from machine '{1}' id='{2}...' cnt={3}", "USERNAME", user.Machine, clientId.Substring(0, 4), _userMap.Count);
                    user.Dispose();
                    user = null;
                }
                else
                {
                    LogAccess.LogMsg("Client '{0}' was never registered so can't be revoked", clientId);
                }
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.RevokeClient '{0}'", clientId);

                // Now throw the error
                exception.ThrowError();
            }
        }
        /// <summary>
        /// The asset must be open. The data is passed unchanged to the filter under the caller's
        /// user.
        /// </summary>
        public void WriteAttachment(string clientId, string assetId, string attachmentId, object data)
        {
            try
            {
                ValidatePrimaryDB();

                UserProxy user = LookupUser(clientId);

                using (NameLock nameLock = new NameLock(assetId))
                {
                    AssetWriteFilter assetWF = LookupWriteFilter(assetId);
                    assetWF.WriteAttachment(user, attachmentId, data);
                }
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.WriteAttachment '{0}'", assetId);

                // Now throw the error
                exception.ThrowError();
            }
        }
        /// <summary>
        /// The filter lookup comes before the size check, so an asset that is not open still fails
        /// with NotOpen even when the image is empty. The image must be a byte array.
        /// </summary>
        public void WriteThumbnail(string clientId, string assetId, object image)
        {
            try
            {
                ValidatePrimaryDB();

                using (NameLock nameLock = new NameLock(assetId))
                {
                    AssetWriteFilter assetWF = LookupWriteFilter(assetId);
                    // A null or zero-length image is ignored, so an existing thumbnail is never
                    // replaced with nothing.
                    if (image != null && ((byte[])image).Length > 0)	// Dont try to write if told to write zero bytes
                    {
                        assetWF.SetThumbnail(clientId, (byte[])image);
                    }
                }
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.WriteThumbnail '{0}'", assetId);

                // Now throw the error
                exception.ThrowError();
            }
        }
        #endregion

        #region IMetadataSrv2
        /// <summary>
        /// A permission failure while reading the rules returns an empty string instead of an
        /// error. Other failures still reach the caller.
        /// </summary>
        public string GetAccessRules(string clientId, string path)
        {
            string xml = string.Empty;

            try
            {
                ValidatePrimaryDB();

                UserProxy user = LookupUser(clientId);
                xml = user.GetAccessRules(path);
            }
            catch (UnauthorizedAccessException)
            {
                // Returns before the generic handler, so no MetadataException is logged for access
                // denials.
                return "";
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.GetAccessRules '{0}'", path);

                // Now throw the error
                exception.ThrowError();
            }

            return xml;
        }
        /// <summary>
        /// A user name with exactly two parts split by '/' or '\' replaces the domain argument. For
        /// example, "NEWS\editor" gives domain "NEWS" and name "editor", while "editor" keeps the
        /// given domain. A name with three or more parts is left unchanged.
        /// </summary>
        public void RegisterClientEx(string machine, string name, string password, string domain, bool encrypted, string clientId)
        {
            try
            {
                ValidatePrimaryDB();

                char[] sep = { '/', '\\' };
                // RemoveEmptyEntries drops empty pieces, so "\\NEWS\editor" also splits into the
                // two parts "NEWS" and "editor".
                string[] parts = name.Split(sep, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2)
                {
                    domain = parts[0];
                    name = parts[1];
                }
                UserProxy user = new UserProxy(machine, name, password, domain, encrypted, clientId);

                string oldName = "";
                bool exists = false;
                // Re-registering an id replaces its entry and disposes the old proxy inside the
                // lock, so no lookup can return a disposed user.
                lock (_userLock)
                {
                    if (_userMap.ContainsKey(clientId))
                    {
                        exists = true;
                        UserProxy cur = _userMap[clientId];
                        oldName = cur.Name;
                        _userMap.Remove(clientId);
                        cur.Dispose();
                        cur = null;
                    }
                    _userMap.Add(clientId, user);
                }

                if (exists)
                    LogAccess.Trace("    Switching user '{0}' to '{1}' from machine '{2}' id='{3}...'", oldName, user.Name, machine, clientId.Substring(0, 4));
                else
                    LogAccess.Trace("    Registering '{0}' from machine '{1}' id='{2}...' cnt={3}", user.Name, machine, clientId.Substring(0, 4), _userMap.Count);
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.RegisterClient '{0}' '{1}' '{2}' '{3}'", machine, name, domain, clientId);

                // Now throw the error
                exception.ThrowError();
            }
        }
        /// <summary>
        /// Writes access rules as the caller's user. An UnauthorizedAccessException is ignored, so
        /// a denied write returns without any error.
        /// </summary>
        public void SetAccessRules(string clientId, string path, string xml)
        {
            try
            {
                ValidatePrimaryDB();

                UserProxy user = LookupUser(clientId);
                user.SetAccessRules(path, xml);
            }
            catch (UnauthorizedAccessException)
            {
                return;
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.SetAccessRules '{0}'", path);

                // Now throw the error
                exception.ThrowError();
            }
        }
        /// <summary>
        /// Starts as true, and a permission exception turns the answer into false rather than an
        /// error. ExcludeResults calls this once for each bin in a result.
        /// </summary>
        public bool VerifyPermission(string clientId, string path, Permissions permission)
        {
            bool success = true;
            try
            {
                ValidatePrimaryDB();

                UserProxy user = LookupUser(clientId);
                success = user.VerifyPermission(path, permission);
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.VerifyPermission '{0}'", path);

                // Now throw the error
                exception.ThrowError();
            }
            return success;
        }
        /// <summary>
        /// Writes an indented XML "AssetState" element with Id, Path, Exists and Open attributes.
        /// An asset open in the map counts as existing without a disk check. There is no primary
        /// check here, and only LookupUser on the closed-asset path can report an unregistered
        /// client.
        /// </summary>
        public string GetAssetState(string clientId, string assetId, string assetPath, uint flags)
        {
            StringWriter writer = new StringWriter();
            try
            {
                XmlTextWriter xml = new XmlTextWriter(writer);
                xml.WriteStartDocument();
                xml.Formatting = Formatting.Indented;
                xml.WriteStartElement("AssetState");
                xml.WriteAttributeString("Id", assetId);
                xml.WriteAttributeString("Path", assetPath);

                bool isOpen = false;
                // The open check and the file check run under the same NameLock, so the reported
                // state is not mixed from before and after another request on that asset.
                using (NameLock nameLock = new NameLock(assetId, assetPath))
                {
                    lock (_wfLock)
                    {
                        isOpen = _wfMap.ContainsKey(assetId);
                    }

                    // An open asset reports Exists="true" and Open="true" straight from the map. A
                    // closed asset is checked on disk and reports Open="false".
                    if (isOpen)
                    {
                        xml.WriteAttributeString("Exists", "true");
                        xml.WriteAttributeString("Open", "true");
                    }
                    else
                    {
                        UserProxy user = LookupUser(clientId);
                        bool exists = AssetWriteFilter.AssetExists(user, assetPath);
                        xml.WriteAttributeString("Exists", exists ? "true" : "false");
                        xml.WriteAttributeString("Open", "false");
                    }
                }

                xml.WriteEndElement();
                xml.WriteEndDocument();
                xml.Close();
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.GetAssetState '{0}'", assetPath);

                // Now throw the error
                exception.ThrowError();
            }

            // The StringWriter holds the XML written before any failure. The writer is closed
            // first, so the end tags are written.
            return writer.ToString();
        }
        #endregion

        #region IMetadataCache
        /// <summary>
        /// Like most cache calls below, this runs the primary check through InitClipCache and then
        /// passes the call to the shared DBCacheAccess.
        /// </summary>
        public void ClientUpdate(string notice)
        {
            try
            {
                InitClipCache();
                _dbCacheAccess.ClientUpdate(notice);
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.ClientUpdate");

                // Now throw the error
                exception.ThrowError();
            }
        }
        public void CloseResults(ushort resultCode)
        {
            try
            {
                InitClipCache();
                _dbCacheAccess.CloseResults(resultCode);
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.CloseResults");

                // Now throw the error
                exception.ThrowError();
            }
        }
        public void CloseAllResults(string clientId)
        {
            try
            {
                InitClipCache();
                _dbCacheAccess.CloseAllResults(clientId);
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.CloseAllResults");

                // Now throw the error
                exception.ThrowError();
            }
        }
        /// <summary>
        /// Has _dbCacheAccess write a snapshot of the database and returns its cursor. The central
        /// server and a remote database get the file bytes, and the snapshot file is then deleted;
        /// otherwise the file path is returned. There is no primary check, and volumeKey only
        /// appears in the error log.
        /// </summary>
        public void Copy(string volumeKey, uint flags, out object snapshot, out uint iterCount, out int index)
        {
            snapshot = null;
            iterCount = 0;
            index = 0;

            try
            {
                object fileName;
                _dbCacheAccess.Copy(getDBPath, flags, out fileName, out iterCount, out index);

                LogAccess.Trace("    Creating snapshot '{0}'", (string)fileName);

                // For these two cases the snapshot is returned as bytes, so the client does not
                // have to read the file over UNC.
                if (IsK2CentralServer || IsRemoteDB)
                {

                    // For MCS or a remote DB, we return the DB bytes instead of the snapshot path,
                    // so the client does not have to read it via UNC.

                    using (FileStream fs = File.OpenRead((string)fileName))
                    {
                        // SetLength sizes the stream's buffer to the file, the read fills it, and
                        // ToArray copies it into a byte array.
                        MemoryStream ms = new MemoryStream();
                        ms.SetLength(fs.Length);
                        fs.Read(ms.GetBuffer(), 0, (int)fs.Length);
                        snapshot = ms.ToArray();
                    }

                    // The snapshot file is deleted only after its bytes are copied. In the path
                    // case the file stays for the client to read.
                    File.Delete((string)fileName);
                }
                else
                    snapshot = fileName;

                LogAccess.Trace("    Created snapshot '{0}'", (string)fileName);
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.Copy '{0}'", volumeKey);

                // Now throw the error
                exception.ThrowError();
            }
        }
        /// <summary>
        /// Lists a bin's assets and then drops the bins the client may not read. count is the
        /// possibly reduced total from ExcludeResults.
        /// </summary>
        public ushort EnumerateAssets(string clientId, string binPath, out int count)
        {
            count = 0;
            ushort resultCode = 0;
            try
            {
                InitClipCache();
                resultCode = _dbCacheAccess.EnumerateAssets(clientId, binPath, out count);
                // The filter works on the bin ids stored with this result code, so the count the
                // client pages through matches what it may read.
                count = ExcludeResults(clientId, binPath, resultCode, count);
                return resultCode;
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.EnumerateAssets '{0}'", binPath);

                // Now throw the error
                exception.ThrowError();
            }
            return resultCode;
        }
        /// <summary>
        /// Lists the child bins of parentPath. Unlike EnumerateAssets, the result is not filtered
        /// by read permission.
        /// </summary>
        public ushort EnumerateBins(string clientId, string parentPath, out int count)
        {
            count = 0;
            ushort resultCode = 0;
            try
            {
                InitClipCache();
                resultCode = _dbCacheAccess.EnumerateBins(clientId, parentPath, out count);
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.EnumerateBins '{0}'", parentPath);

                // Now throw the error
                exception.ThrowError();
            }
            return resultCode;
        }
        /// <summary>
        /// Lists the volumes known to the cache and returns a result code with its count.
        /// </summary>
        public ushort EnumerateVolumes(string clientId, out int count)
        {
            count = 0;
            ushort resultCode = 0;
            try
            {
                InitClipCache();
                resultCode = _dbCacheAccess.EnumerateVolumes(clientId, out count);
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.EnumerateVolumes");

                // Now throw the error
                exception.ThrowError();
            }
            return resultCode;
        }
        /// <summary>
        /// valid reports whether the cache found the asset and the property.
        /// </summary>
        public object GetAssetProperty(string assetPath, string propertyQuery, out bool valid)
        {
            valid = false;
            object value = null;
            try
            {
                InitClipCache();
                value = _dbCacheAccess.GetAssetProperty(assetPath, propertyQuery, out valid);
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.GetAssetProperty '{0}' '{1}'", assetPath, propertyQuery);

                // Now throw the error
                exception.ThrowError();
            }
            return value;
        }
        public object GetBinProperty(string binPath, string propertyQuery, out bool valid)
        {
            valid = false;
            object value = null;
            try
            {
                InitClipCache();
                value = _dbCacheAccess.GetBinProperty(binPath, propertyQuery, out valid);
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.GetBinProperty '{0}' '{1}'", binPath, propertyQuery);

                // Now throw the error
                exception.ThrowError();
            }
            return value;
        }
        /// <summary>
        /// The cache version of GetServerChanges. maxCount limits the batch and all is passed
        /// through, while iterCount and index are advanced as the cursor.
        /// </summary>
        public object GetChanges(ref uint iterCount, ref int index, int maxCount, bool all)
        {
            object changes = null;

            try
            {
                InitClipCache();
                changes = _dbCacheAccess.GetChanges(ref iterCount, ref index, maxCount, all);
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.GetChanges");

                // Now throw the error
                exception.ThrowError();
            }

            return changes;
        }
        public object GetExtensionProperty(string volume, string extensionId, string propertyQuery, out bool valid)
        {
            valid = false;
            object value = null;
            try
            {
                InitClipCache();
                value = _dbCacheAccess.GetExtensionProperty(volume, extensionId, propertyQuery, out valid);
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.GetExtensionProperty '{0}' '{1}'", extensionId, propertyQuery);

                // Now throw the error
                exception.ThrowError();
            }
            return value;
        }
        /// <summary>
        /// The cache returns a native string pointer. It is copied into a managed string and
        /// released with FreeCoTaskMem, so the cache must have allocated it from the COM task
        /// memory heap.
        /// </summary>
        public string GetInstanceId(ref uint updateCount)
        {
            updateCount = 0;
            string str = "";
            try
            {
                InitClipCache();
                IntPtr value = _dbCacheAccess.GetInstanceId(ref updateCount);
                // The string is copied before the memory is freed on the next line. The order
                // matters, because the pointer is invalid after the free.
                str = Marshal.PtrToStringAuto(value);
                Marshal.FreeCoTaskMem(value);
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.GetInstanceId");

                // Now throw the error
                exception.ThrowError();
            }
            return str;
        }
        /// <summary>
        /// Returns the number of assets in the bin as the cache holds it, after the primary check.
        /// </summary>
        public int GetNumAssets(string binPath)
        {
            int count = 0;
            try
            {
                InitClipCache();
                count = _dbCacheAccess.GetNumAssets(binPath);
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.GetNumAssets");

                // Now throw the error
                exception.ThrowError();
            }
            return count;
        }
        /// <summary>
        /// Reads one property across a window of a stored result. startIndex and maxCount choose
        /// the rows, and count reports how many were returned.
        /// </summary>
        public object GetResultProperty(ushort resultCode, string propertyQuery, int startIndex, int maxCount, out int count)
        {
            count = 0;
            object value = null;
            try
            {
                InitClipCache();
                value = _dbCacheAccess.GetResultProperty(resultCode, propertyQuery, startIndex, maxCount, out count);
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.GetResultProperty '{0}'", propertyQuery);

                // Now throw the error
                exception.ThrowError();
            }
            return value;
        }
        /// <summary>
        /// Returns XML for a window of a stored result, using the same paging as GetResultProperty.
        /// </summary>
        public object GetXmlResults(ushort resultCode, int startIndex, int maxCount, out int count)
        {
            count = 0;
            object value = null;
            try
            {
                InitClipCache();
                value = _dbCacheAccess.GetXmlResults(resultCode, startIndex, maxCount, out count);
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.GetXmlResults");

                // Now throw the error
                exception.ThrowError();
            }
            return value;
        }
        /// <summary>
        /// Runs a raw query against the cache and returns a result code. The rows are not filtered
        /// by permission.
        /// </summary>
        public ushort Select(string clientId, string volume, string query, out int count)
        {
            count = 0;
            ushort resultCode = 0;
            try
            {
                InitClipCache();
                resultCode = _dbCacheAccess.Select(clientId, volume, query, out count);
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.Select");

                // Now throw the error
                exception.ThrowError();
            }
            return resultCode;
        }
        /// <summary>
        /// Like EnumerateAssets, but it filters on the volume argument, so ExcludeResults builds
        /// bin paths from that volume's prefix.
        /// </summary>
        public ushort SelectAssets(string clientId, string volume, string where, out int count)
        {
            count = 0;
            ushort resultCode = 0;
            try
            {
                InitClipCache();
                resultCode = _dbCacheAccess.SelectAssets(clientId, volume, where, out count);
                count = ExcludeResults(clientId, volume, resultCode, count);
                return resultCode;
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.SelectAssets");

                // Now throw the error
                exception.ThrowError();
            }
            return resultCode;
        }
        public ushort SelectBins(string clientId, string volume, string where, out int count)
        {
            count = 0;
            ushort resultCode = 0;
            try
            {
                InitClipCache();
                resultCode = _dbCacheAccess.SelectBins(clientId, volume, where, out count);
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.SelectBins");

                // Now throw the error
                exception.ThrowError();
            }
            return resultCode;
        }
        public ushort SelectExtension(string clientId, string volume, string where, out int count)
        {
            count = 0;
            ushort resultCode = 0;
            try
            {
                InitClipCache();
                resultCode = _dbCacheAccess.SelectExtension(clientId, volume, where, out count);
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.SelectExtension");

                // Now throw the error
                exception.ThrowError();
            }
            return resultCode;
        }
        /// <summary>
        /// Passed straight to the cache with no primary check and no exception wrapping.
        /// </summary>
        public string CreatePath(string volume, string bin, string name)
        {
            return _dbCacheAccess.CreatePath(volume, bin, name);
        }
        public string GetAssetId(string assetPath)
        {
            string assetId = "";
            try
            {
                InitClipCache();
                assetId = _dbCacheAccess.GetAssetId(assetPath);
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.GetAssetId");

                // Now throw the error
                exception.ThrowError();
            }
            return assetId;
        }
        /// <summary>
        /// Adds MediaRoot to the volume to form the database path that the cache expects. For
        /// example, "V:" becomes "V:" followed by MediaRoot.
        /// </summary>
        public string GetAssetPath(string volume, string assetId)
        {
            string path = "";
            try
            {
                InitClipCache();
                path = _dbCacheAccess.GetAssetPath(volume + DBCoreAccess.MediaRoot, assetId);
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.GetAssetPath");

                // Now throw the error
                exception.ThrowError();
            }
            return path;
        }
        /// <summary>
        /// Passed straight to the cache with no primary check.
        /// </summary>
        public string GetBaseDir(string volume)
        {
            return _dbCacheAccess.GetBaseDir(volume);
        }
        public string GetBinId(string binPath)
        {
            string binId = "";
            try
            {
                InitClipCache();
                binId = _dbCacheAccess.GetBinId(binPath);
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.GetBinId '{0}'", binPath);

                // Now throw the error
                exception.ThrowError();
            }
            return binId;
        }
        public string GetBinPath(string volume, string binId)
        {
            string path = "";
            try
            {
                InitClipCache();
                path = _dbCacheAccess.GetBinPath(volume, binId);
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.GetBinPath");

                // Now throw the error
                exception.ThrowError();
            }
            return path;
        }
        /// <summary>
        /// RemoveId and RenameId update the cache's id table directly after the primary check.
        /// </summary>
        public void RemoveId(string id)
        {
            try
            {
                InitClipCache();
                _dbCacheAccess.RemoveId(id);
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.RemoveId");

                // Now throw the error
                exception.ThrowError();
            }
        }
        public void RenameId(string id, string newPath)
        {
            try
            {
                InitClipCache();
                _dbCacheAccess.RenameId(id, newPath);
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.RenameId");

                // Now throw the error
                exception.ThrowError();
            }
        }
        /// <summary>
        /// Both out values start as empty strings, so they stay empty when the cache call throws
        /// before setting them.
        /// </summary>
        public bool TryGetAssetId(string assetPath, out string assetId, out string binId)
        {
            binId = "";
            assetId = "";
            bool exists = false;
            try
            {
                InitClipCache();
                exists = _dbCacheAccess.TryGetAssetId(assetPath, out assetId, out binId);
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.TryGetAssetId");

                // Now throw the error
                exception.ThrowError();
            }
            return exists;
        }
        public bool TryGetBinId(string binPath, out string binId, out string parentId)
        {
            binId = "";
            parentId = "";
            bool exists = false;
            try
            {
                InitClipCache();
                exists = _dbCacheAccess.TryGetBinId(binPath, out binId, out parentId);
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.TryGetBinId");

                // Now throw the error
                exception.ThrowError();
            }
            return exists;
        }
        #endregion

        #region IDispose

        /// <summary>
        /// Public Dispose() function to shut down all resources
        /// </summary>
        public void Dispose()
        {
            try
            {
                // The monitor is disposed first, so no failover activity overlaps the shutdown of
                // filters and databases.
                if (_failoverMonitor != null)
                {
                    _failoverMonitor.Dispose();
                }
                // stop flush thread first (to stop using db)
                if (_connected)
                {
                    // Clearing _connected ends every thread loop. Only the flush thread is waited
                    // for, with a 1 ms spin.
                    _connected = false;
                    while (_flushThread != null && _flushThread.IsAlive)
                        Thread.Sleep(1);
                }
                // Each open filter is closed without a user and the map is emptied, so all pending
                // asset state is released before the databases close.
                lock (_wfLock)
                {
                    foreach (KeyValuePair<string, AssetWriteFilter> kvp in _wfMap)
                    {
                        kvp.Value.Close(null);
                    }
                    _wfMap.Clear();
                }
                // The database at getDBPath is closed once per volume entry. There is only one
                // entry.
                foreach (KeyValuePair<string, VolumeInfo> kvp in _volumeMap)
                {
                    string volume = kvp.Value.Volume;
                    DBCoreAccess.Close(getDBPath);
                }
                LogAccess.LogMsg("MetadataSrv stopped");
                LogAccess.LogClose();
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.Message);
                // After printing the message to the console, the exception is rethrown to the
                // caller of Dispose.
                throw e;
            }
        }
        #endregion

        #region Private functions

        /// <summary>
        /// Drops from a stored result the bins the client may not read and returns the new total.
        /// The volume is the path up to and including its first ':'. For example, "V:\media\news"
        /// gives "V:", a path with no colon is used whole, and an empty path gives "".
        /// </summary>
        private int ExcludeResults(string clientId, string path, ushort resultCode, int count)
        {
            // Get the base volume information out of the path passed in
            string volume = "";
            if (path.Length > 0)
            {
                int index = path.IndexOf(':');
                if (index == -1)
                {
                    volume = path;
                }
                else
                {
                    volume = path.Substring(0, index + 1);
                }
            }

            // Get the paths
            List<string> remove = new List<string>();
            // The result's bin ids come back as an object that must be a string array.
            object obj = _dbCacheAccess.GetResultBinInfo(resultCode);
            foreach (string id in (string[])obj)
            {
                string item = _dbCacheAccess.GetBinPath(volume, id);

                // See if this client can read this path and if not update the count
                // so that the total returned is correct
                if (!VerifyPermission(clientId, item, Permissions.Read))
                {
                    // Each denied id is collected first, and all of them are removed in one
                    // ExcludeResultBinInfo call. This avoids changing the result while it is being
                    // read.
                    remove.Add(id);
                }
            }

            // If we have any items to remove then go do it
            if (remove.Count > 0)
                count = _dbCacheAccess.ExcludeResultBinInfo(resultCode, remove.ToArray());

            // count is unchanged when nothing was removed; otherwise it is the cache's new total.
            return count;
        }

        /// <summary>
        /// Get the validated DB access (NOTE: checks for primary first)
        /// </summary>
        /// <returns></returns>
        private bool InitClipCache()
        {
            // Always returns true. A non-primary server gets a NoPermission exception instead of a
            // return value.
            ValidatePrimaryDB();	// Makes sure the active DB eadk type access is verified

            return (true);
        }

        /// <summary>
        /// Lookup user by psearching dictionary with client token
        /// </summary>
        /// <param name="clientId"></param>
        /// <returns></returns>
        private UserProxy LookupUser(string clientId)
        {
            // An unknown id makes the dictionary indexer throw. The error is logged and rethrown
            // as NotRegistered.
            UserProxy user = null;
            try
            {
                lock (_userLock)
                {
                    // The read is done under _userLock, so it cannot race with RegisterClientEx or
                    // RevokeClient changing the map.
                    user = _userMap[clientId];
                }
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.LookupUser '{0}'", clientId);

                // Now throw the error
                exception.ThrowError(DBException.NotRegistered, "Client '{0}' is not registered", clientId);
            }
            return user;
        }

        /// <summary>
        /// Lookup writable file from asset Id
        /// </summary>
        /// <param name="assetId"></param>
        /// <returns></returns>
        private AssetWriteFilter LookupWriteFilter(string assetId)
        {
            // A missing asset id makes the indexer throw, and that becomes NotOpen. Most asset
            // operations therefore require a prior OpenAsset, ModifyAsset or CreateAsset.
            AssetWriteFilter assetWF = null;
            try
            {
                lock (_wfLock)
                {
                    assetWF = _wfMap[assetId];
                }
            }
            catch (Exception ex)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(ex);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataSrv.LookupWriteFilter '{0}'", assetId);

                // Now throw the error
                exception.ThrowError(DBException.NotOpen, "Asset '{0}' is not open", assetId);
            }
            return assetWF;
        }

        /// <summary>
        /// Thread proc to update the DB cache
        /// </summary>
        private void RunDBCacheUpdate()
        {
            // Twice a second while primary, this pulls database changes since the last cursor and
            // applies them to the cache. firstTime is set after the first update, and only then
            // does losing primary detach the volumes and reset the cursor to 0,0, so the next
            // primary phase starts from the beginning. Errors are logged and the loop continues.
            uint iterCount = 0;
            int index = 0;
            bool firstTime = false;
            while (_connected)
            {
                try
                {
                    // Update DSM no more than 2 times every sec
                    Thread.Sleep(500);

                    // IsPrimary may block while the monitor is unreachable, which also holds up
                    // the cache updates.
                    if (IsPrimary)
                    {
                        if (!firstTime)
                            InitClipCache();

                        object changes = DBCoreAccess.GetChanges(ref iterCount, ref index);

                        _dbCacheAccess.Update(changes);
                        firstTime = true;
                    }
                    else if (firstTime)
                    {
                        // Detaching each volume drops the cache's attachment while another server
                        // is primary.
                        foreach (KeyValuePair<string, VolumeInfo> kvp in _volumeMap)
                        {
                            string volume = kvp.Value.Volume;	// can be a mapped drive, UNC path or "\\.\<volumeName>"
                            _dbCacheAccess.Detach(volume, 0);
                        }
                        firstTime = false;
                        iterCount = 0;
                        index = 0;
                    }
                }
                catch (Exception e)
                {
                    // Create the Metadata exception
                    MetadataException exception = new MetadataException(e);

                    // Log the error that has happened
                    exception.LogEntryPoint("MetadataServer.RunDBCacheUpdate");
                }
            }
        }

        /// <summary>
        /// Thread proc to monitor for failover
        /// </summary>
        private void RunFailoverMon()
        {
            // The monitor is assigned before Initialize, so the constructor's wait can see it
            // while its active-server info is not yet set.
            _failoverMonitor = new FailoverMonitor();
            try
            {
                // Initialize runs on this thread, so the constructor can wait on it with a time
                // limit instead of blocking.
                _failoverMonitor.Initialize();
            }
            catch (Exception ex)
            {
                LogAccess.LogMsg("MetadataServer.FailoverMonitor can't be started: {0}", ex.Message);
                _failoverMonitor.Dispose();
                // Setting the monitor back to null makes this server act as primary with no
                // failover checks.
                _failoverMonitor = null;
            }
        }

        /// <summary>
        /// Thread proc to flush write filters
        /// </summary>
        private void RunWriteFilterFlush()
        {
            // Copies the open filters under _wfLock and flushes each one outside it, so requests
            // are not blocked during disk writes. A filter reported as abandoned is removed from
            // the map and closed. Each cycle starts about every 5 s; for example, a flush taking
            // 1200 ms is followed by a 3800 ms sleep, and a flush over 5000 ms by no sleep.
            while (_connected)
            {
                try
                {
                    DateTime startTime = DateTime.Now;

                    // Flush all the assets
                    List<AssetWriteFilter> copy;
                    // Copying the values lets the loop below run without the lock, even if other
                    // requests add or remove entries meanwhile.
                    lock (_wfLock)
                    {
                        copy = new List<AssetWriteFilter>(_wfMap.Count);
                        foreach (KeyValuePair<string, AssetWriteFilter> item in _wfMap)
                        {
                            copy.Add(item.Value);
                        }
                    }

                    // Flush all the assets
                    foreach (AssetWriteFilter asset in copy)
                    {
                        bool abandoned;
                        // abandoned reports that the filter should be dropped. Success alone does
                        // not decide that.
                        bool success = asset.Flush(out abandoned);

                        // Close the asset is Flush() was abandoned
                        // Remove the entry from the map no lock was held during Flush()
                        if (abandoned)
                        {
                            // The map entry is removed only if it is still present, because a
                            // close request may already have removed it while Flush ran.
                            lock (_wfLock)
                            {
                                if (_wfMap.ContainsKey(asset.AssetId))
                                {
                                    LogAccess.LogMsg("'{0}' has been abandoned. Forcing close.", asset.AssetPath);
                                    _wfMap.Remove(asset.AssetId);
                                }
                            }
                            asset.Close(null);
                        }
                        // Bail out if need to shutdown
                        if (_connected == false)
                            break;
                    }

                    // Cleanup
                    copy.Clear();

                    // Check flush time to compute sleep time - only wake once every 5s in this loop
                    TimeSpan duration = DateTime.Now - startTime;
                    // Sleeps the rest of the 5000 ms window. The check keeps the sleep argument
                    // from going negative.
                    if (duration.TotalMilliseconds < 5000)
                    {
                        Thread.Sleep(5000 - (int)duration.TotalMilliseconds);
                    }
                }
                catch (Exception e)
                {
                    // Create the Metadata exception
                    MetadataException exception = new MetadataException(e);

                    // Log the error that has happened
                    exception.LogEntryPoint("MetadataServer.RunWriteFilterFlush");

                    // We do not want to quit flushing
                }
            }
        }

        /// <summary>
        /// Throws NoPermission when this server is not primary. Every write and cache entry point
        /// calls this first, and it may block while IsPrimary retries.
        /// </summary>
        private void ValidatePrimaryDB()
        {
            if (IsPrimary == false)
            {
                MetadataException exception = new MetadataException("This is not the primary server.", DBException.NoPermission);
                exception.LogEntryPoint("MetadataSrv.ValidatePrimaryDB");
                exception.ThrowError();
            }
        }

        // Bad directories or folders get created as a Result of an Application error or a Server Crash
        // Bad directories are labeled with a 'bad' file extension.

        // This routine will attempt to clean up these bad directories when opportunity permits

        [HandleProcessCorruptedStateExceptions]
        private void RunBadDirSearch()
        {
            // Removes leftover folders while primary. The first pass queues every ".del" and
            // ".bdel" folder, and ".bad" folders are scanned then and again every 20 minutes. The
            // queue is emptied until one delete fails, and at most 100 ".bad" folders go per pass.
            // Between passes the thread sleeps in 1 s steps until something is queued or the 20
            // minutes are up.
            DateTime dtLogHoldOffStart = DateTime.Now;
            DateTime lastProgressSearchTime = DateTime.Now;
            string badDirRoot = string.Empty;
            List<string> tempBadDirectories = null;
            List<string> tempDelDirectories = null;
            List<string> tempBinDelDirectories = null;
            List<string> tempFailedDeleteDirectories = new List<string>();	// temp storage for problematic folders
            int itemsToRemove = 0;
            int numberRemoved = 0;

            Stopwatch timer = new Stopwatch();
            // Twenty minutes, or 12,000,000,000 ticks, is both the rescan interval for ".bad"
            // folders and the longest idle wait between passes.
            TimeSpan searchWaitTimeSpan = new TimeSpan(0, 20, 0);
            long longRun = searchWaitTimeSpan.Ticks;
            long startTime = System.DateTime.Now.Ticks;
            long currentTime = System.DateTime.Now.Ticks;

            bool doOnce = true;
            int mediaToDeleteCount = 0;

            timer.Start();
            LogAccess.LogMsg("RunBadDirSearch thread is starting.");

            // Nothing is deleted until this server is primary, because deletions change the
            // database and shared folders.
            while (_connected && IsPrimary == false)
            {
                // Wait till we are the active metadata service
                // because we modify the DB in this thread
                Thread.Sleep(5000);
            }
            while (_connected)
            {
                try
                {
                    // For each volume (SM entry) in the volume dictionary
                    foreach (KeyValuePair<string, VolumeInfo> kvp in _volumeMap)
                    {
                        string volume = kvp.Value.Volume;
                        badDirRoot = string.Format(@"{0}\media\", volume);

                        //we will reset our stop watch each time on purpose, to know how
                        //long the entire search process takes for all the volumes.
                        timer.Restart();

                        // doOnce forces the first scan. After that, a rescan happens only when the
                        // idle loop ended by timing out, because startTime and currentTime are
                        // reset just before that loop. A wake-up caused by queued work leaves
                        // currentTime inside the 20 minutes, so only the queue is processed.
                        if ((doOnce == true) || ((startTime + longRun) < currentTime))
                        {
                            // Searches every level below "<volume>\media\" for folders named
                            // "*.bad".
                            tempBadDirectories = new List<string>(Directory.EnumerateDirectories(badDirRoot, "*.bad", SearchOption.AllDirectories));
                            if (_debug && tempBadDirectories.Count > 0)
                            {
                                LogAccess.LogMsg("RunBadDirSearch: tempBadDirectories");
                                foreach (string item in tempBadDirectories)
                                {
                                    LogAccess.LogMsg(string.Format("  Item: {0}", item));
                                }
                            }
                            // Folders that failed to delete before are left out. This keeps them
                            // from using up the 100-item budget on every pass.
                            tempBadDirectories.RemoveAll(x => tempFailedDeleteDirectories.Contains(x));	// remove found problematic folders
                            if (_debug && tempBadDirectories.Count > 0)
                            {
                                LogAccess.LogMsg("RunBadDirSearch: removed Failed Deletes tempBadDirectories");
                                foreach (string item in tempBadDirectories)
                                {
                                    LogAccess.LogMsg(string.Format("  Item: {0}", item));
                                }
                            }
                        }

                        // ".del" and ".bdel" folders are collected only on the first pass. Later
                        // ones reach the queue through DeleteAsset and DeleteBin.
                        if (doOnce == true)
                        {
                            //Search for "*.del/.bdel" directories
                            //Lock our queue and add the .del/.bdel directory for it to be deleted.

                            tempDelDirectories = new List<string>(Directory.EnumerateDirectories(badDirRoot, "*.del", SearchOption.AllDirectories));
                            tempBinDelDirectories = new List<string>(Directory.EnumerateDirectories(badDirRoot, "*.bdel", SearchOption.AllDirectories));

                            tempDelDirectories.RemoveAll(x => tempFailedDeleteDirectories.Contains(x));	// remove found problematic folders
                            if (_debug && tempDelDirectories.Count > 0)
                            {
                                LogAccess.LogMsg("RunBadDirSearch: removed Failed Deletes tempDelDirectories");
                                foreach (string item in tempDelDirectories)
                                {
                                    LogAccess.LogMsg(string.Format("  Item: {0}", item));
                                }
                            }
                            tempBinDelDirectories.RemoveAll(x => tempFailedDeleteDirectories.Contains(x));	// remove found problematic folders
                            if (_debug && tempBinDelDirectories.Count > 0)
                            {
                                LogAccess.LogMsg("RunBadDirSearch: removed Failed Deletes tempBinDelDirectories");
                                foreach (string item in tempBinDelDirectories)
                                {
                                    LogAccess.LogMsg(string.Format("  Item: {0}", item));
                                }
                            }

                            // Queued under the lock and skipped when already queued, so a folder
                            // also queued by DeleteAsset is not deleted twice.
                            if ((tempDelDirectories != null) && (tempDelDirectories.Count > 0))
                            {
                                lock (_MediaDeleteLock)
                                {
                                    foreach (string item in tempDelDirectories)
                                    {
                                        if ((!string.IsNullOrEmpty(item)) && (_mediaToDelete.Contains(item) == false))
                                            _mediaToDelete.Enqueue(item);
                                    }
                                }
                                tempDelDirectories = null;
                            }

                            if ((tempBinDelDirectories != null) && (tempBinDelDirectories.Count > 0))
                            {
                                lock (_MediaDeleteLock)
                                {
                                    foreach (string item in tempBinDelDirectories)
                                    {
                                        if ((!string.IsNullOrEmpty(item)) && (_mediaToDelete.Contains(item) == false))
                                            _mediaToDelete.Enqueue(item);
                                    }
                                }
                                tempDelDirectories = null;
                            }

                            doOnce = false;
                        }

                        //Find out many entries/items we queue up for removal
                        lock (_MediaDeleteLock)
                        {
                            // The count is taken under the lock, and it decides whether the drain
                            // loop below runs at all.
                            mediaToDeleteCount = _mediaToDelete.Count;
                        }

                        //The .del folders are deleted first on purpose..as they consume the most
                        //disk space.  We recorded our results in a tempQueue to report status at the end.

                        if (_debug)
                        {
                            timer.Stop();
                            LogAccess.LogMsg("{0} .del/.bdel directories are queued for removal.", mediaToDeleteCount);
                            if (tempBadDirectories == null)
                            {
                                LogAccess.LogMsg("Search found 0 .bad directories - Time: {0}.", timer.Elapsed.ToString());
                            }
                            else
                            {
                                LogAccess.LogMsg("Search found {0} .bad directories - Time: {1}.", tempBadDirectories.Count, timer.Elapsed.ToString());
                            }
                        }

                        //Remove the items that are left in our queue up to 'numberRemoved' number of directories
                        //For a media service that is NOT the primary - it will not contain any .del directories etc.
                        //Only the primary service processes the entries in the queue.
                        while (mediaToDeleteCount > 0)
                        {
                            // Each round takes one item under the lock and deletes it outside the
                            // lock. Items that other requests add meanwhile are drained in the
                            // same loop.
                            string itemToDelete = string.Empty;
                            lock (_MediaDeleteLock)
                            {
                                itemToDelete = _mediaToDelete.Dequeue().ToString();
                                mediaToDeleteCount = _mediaToDelete.Count;
                            }

                            // A failed delete puts the item back at the end of the queue and ends
                            // the drain. The remaining items wait for the next pass, which follows
                            // at once because the count is still above zero.
                            if (DeleteDirectory(itemToDelete) == false)
                            {
                                if (_debug)
                                    LogAccess.LogMsg("  RunBadDirSearch: Unable to delete .del/.bdel folder: {0}", itemToDelete);
                                lock (_MediaDeleteLock)
                                {
                                    _mediaToDelete.Enqueue(itemToDelete);
                                    mediaToDeleteCount = _mediaToDelete.Count;
                                }
                                break;
                            }
                        }

                        //Next, start removing directories that are "*.bad"
                        if ((tempBadDirectories != null) && (tempBadDirectories.Count > 0))
                        {
                            //Determine the correct number of directories to remove
                            if (tempBadDirectories.Count > 100)
                                itemsToRemove = 100;
                            else
                                itemsToRemove = tempBadDirectories.Count;

                            if (_debug)
                                timer.Start();

                            //Remove any "*.bad" directories
                            numberRemoved = 0;
                            // At most 100 ".bad" folders are tried per pass. For example, with 250
                            // found, 100 are tried now. The list is cleared at the end of the
                            // pass, so the other 150 are found again only at the next 20-minute
                            // rescan.
                            for (int i = 0; i < itemsToRemove; i++)
                            {
                                if (_connected)
                                {
                                    LogAccess.LogMsg(string.Format("RunBadDirSearch attempting delete: {0}", tempBadDirectories[i]));
                                    if (DeleteDirectory(tempBadDirectories[i].ToString()) == false)
                                    {
                                        // Failed paths are kept for the rest of the thread's life.
                                        // They are left out of later scans and listed in the
                                        // 30-minute report.
                                        tempFailedDeleteDirectories.Add(tempBadDirectories[i]);	// save problematic folder for later
                                        if (_debug)
                                            LogAccess.LogMsg(string.Format("Unable to delete .bad folder: {0}", tempBadDirectories[i]));
                                    }
                                    else
                                    {
                                        numberRemoved++;
                                        LogAccess.LogMsg(string.Format("  MeteadataSrv Deleted: {0}", tempBadDirectories[i]));
                                    }
                                }
                                else
                                    i = itemsToRemove;
                            }

                            timer.Stop();
                            if (_debug)
                                LogAccess.LogMsg(string.Format("{0} .bad folder were Deleted w/Elapsed Time: {1}", numberRemoved, timer.Elapsed));

                            //If the timer is exceeded - display failures for investagation.
                            var span = (DateTime.Now - lastProgressSearchTime);    //create a timestamp for deltalog
                            // 1,800,000 ms is 30 minutes since the last report. The report runs
                            // only on a pass that had ".bad" folders to remove.
                            if (span.TotalMilliseconds >= 1800000)                 //30 minutes has elapsed
                            {
                                lastProgressSearchTime = DateTime.Now;

                                List<string> displayFailedList = tempFailedDeleteDirectories;
                                if (displayFailedList.Count > 0)
                                {
                                    LogAccess.WarningMsg("**************************************************");
                                    foreach (string item in displayFailedList)
                                    {
                                        LogAccess.WarningMsg(string.Format("**********  {0}  *****************", item));
                                    }
                                    LogAccess.WarningMsg("**************************************************");
                                    // With the retry setting on, each failed folder is tried again
                                    // through DeleteDirectory, and those that succeed are dropped
                                    // from the failure list.
                                    if (_deleteFailedDeletes)
                                    {
                                        foreach (string item in tempFailedDeleteDirectories.ToArray())
                                        {
                                            LogAccess.WarningMsg(string.Format("  Failed Folder: {0}", item));
                                            if (DeleteDirectory(item))
                                            {
                                                LogAccess.WarningMsg("    Successful.");
                                                tempFailedDeleteDirectories.Remove(item);
                                            }
                                            else
                                            {
                                                LogAccess.WarningMsg("    Failed.");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Resetting both times to now starts a new 20-minute window for the idle loop
                    // below.
                    currentTime = System.DateTime.Now.Ticks;
                    startTime = System.DateTime.Now.Ticks;
                    // The loop ends when the thread disconnects, when something is queued, or when
                    // 20 minutes pass. It checks the queue once a second.
                    while (_connected && ((mediaToDeleteCount < 1) && ((startTime + longRun) >= currentTime)))
                    {
                        Thread.Sleep(1000);		// one second
                        currentTime = System.DateTime.Now.Ticks;
                        lock (_MediaDeleteLock)
                        {
                            mediaToDeleteCount = _mediaToDelete.Count;
                        }

                        using RegistryKey vfsKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\IxmeZo Group\\MAN\\vfs");
                        // Debug and DeleteFailedDeletes are reread from the registry every second,
                        // so a change takes effect without a restart.
                        _debug = vfsKey.GetValue("Debug").ToString() != "0";
                        _deleteFailedDeletes = vfsKey.GetValue("DeleteFailedDeletes").ToString() == "1";
                    }
                }
                catch (AccessViolationException ex)
                {
                    // The HandleProcessCorruptedStateExceptions attribute on this method lets this
                    // handler catch access violations raised during the file-system scans. The
                    // thread then keeps running.
                    TimeSpan duration = DateTime.Now - dtLogHoldOffStart;
                    if (duration.TotalMilliseconds >= _runBadDirSearchLoggingHoldOffInMS)
                    {
                        LogAccess.LogMsg("RunBadDirSearch AccessViolationException: {0}", ex.Message);
                    }
                }
                catch (Exception e)
                {
                    TimeSpan duration = DateTime.Now - dtLogHoldOffStart;
                    if (duration.TotalMilliseconds >= _runBadDirSearchLoggingHoldOffInMS)
                    {
                        LogAccess.LogMsg("RunBadDirSearch Message: {0}", e.Message);
                    }
                }
                // The ".bad" list is cleared after every pass. It is refilled only by a rescan.
                if (tempBadDirectories != null)
                    tempBadDirectories.Clear();
            }

            LogAccess.LogMsg("RunBadDirSearch thread has stopped.");
        }

        /// <summary>
        /// Tries to delete the folder and its contents up to three times, 1 s apart. Errors are
        /// logged only on the third try. The method returns whether the folder is gone, so a path
        /// that never existed returns true.
        /// </summary>
        public static bool DeleteDirectory(string dirToRemove)
        {
            try
            {
                // Attempt to delete the bad directory - perform it 3 times
                for (int i = 0; i < 3; i++)
                {
                    try
                    {
                        // ensure the path exists before attempting to delete it
                        if (Directory.Exists(dirToRemove))
                        {
                            // The existence check before the delete makes a folder that was
                            // removed elsewhere count as done rather than as an error.
                            Directory.Delete(dirToRemove, true);
                        }
                    }
                    catch (ArgumentNullException e)
                    {
                        if (i == 2)
                        {
                            // Create the Metadata exception
                            MetadataException exception = new MetadataException(e);

                            // Log the error that has happened
                            exception.LogEntryPoint("MetadataServer.DeleteDirectory.ArgumentNullException");
                        }
                    }
                    catch (ArgumentException e)
                    {
                        if (i == 2)
                        {
                            // Create the Metadata exception
                            MetadataException exception = new MetadataException(e);

                            // Log the error that has happened
                            exception.LogEntryPoint("MetadataServer.DeleteDirectory.ArgumentException");
                        }
                    }
                    catch (DirectoryNotFoundException e)
                    {
                        if (i == 2)
                        {
                            // Create the Metadata exception
                            MetadataException exception = new MetadataException(e);

                            // Log the error that has happened
                            exception.LogEntryPoint("MetadataServer.DeleteDirectory.DirectoryNotFoundException");
                        }
                    }
                    catch (Exception e)
                    {
                        if (i == 2)
                        {
                            // On the third try, a folder still in use by another process returns
                            // false at once, without logging an exception.
                            if (e.Message.Contains("because it is being used by another process."))
                            {
                                return false;
                            }
                            // Create the Metadata exception
                            MetadataException exception = new MetadataException(e);

                            // Log the error that has happened
                            exception.LogEntryPoint("MetadataServer.DeleteDirectory.Exception");
                        }
                    }
                    //Check if the folder still exists, if not we are done, if so sleep and retry
                    if (!Directory.Exists(dirToRemove))
                    {
                        // Stops retrying as soon as the folder is gone, so a successful first try
                        // costs no sleep.
                        break;
                    }
                    Thread.Sleep(1000);
                }
                // The answer depends only on whether the folder still exists after the attempts,
                // whatever errors were caught along the way.
                return !Directory.Exists(dirToRemove);
            }
            catch (Exception e)
            {
                // Create the Metadata exception
                MetadataException exception = new MetadataException(e);

                // Log the error that has happened
                exception.LogEntryPoint("MetadataServer.DeleteDirectory");
            }
            return false;
        }

        /// <summary>
        /// Creates a disk share for the folder through the WMI Win32_Share class on the local
        /// root\cimv2 namespace. Access comes from SetSharePermissions. The method returns true for
        /// return code 0 or 22 and false for any other code or exception.
        /// </summary>
        private bool ShareFSDrive(string folderPath, string shareName)
        {
            ManagementScope mgmtScope = null;
            ConnectionOptions connObject = null;

            try
            {
                // instantlite a connection object
                connObject = new ConnectionOptions();
                // The WMI connection impersonates the caller and enables privileges, which the
                // share-creation call runs under.
                connObject.Impersonation = ImpersonationLevel.Impersonate; // Impersonate the user
                connObject.EnablePrivileges = true;
                // instantlite the management scope object
                mgmtScope = new ManagementScope(@"\ROOT\CIMV2", connObject);
                mgmtScope.Connect();

                ManagementBaseObject securityDescriptorObj = null;
                // If the access list cannot be built, securityDescriptorObj stays null and the
                // share is still created with a null Access value.
                if (!SetSharePermissions(out securityDescriptorObj))
                {
                    LogAccess.WarningMsg("Failed to create share permissions on the folder: {0}.", folderPath);
                    // we will still try to share the directory
                }

                // Instantiate a ManagementClass object
                ManagementBaseObject inParams = null;
                // Win32_Share's Create method takes the share's access descriptor, name, path and
                // type as named input parameters.
                ManagementClass classShare = new ManagementClass(mgmtScope, new ManagementPath("Win32_Share"), null);
                // Get the parameters for the method
                inParams = classShare.GetMethodParameters("Create");

                // Fill in the input parameters
                inParams["Access"] = securityDescriptorObj;
                inParams["Name"] = shareName;			// share name 
                inParams["Path"] = folderPath;			// physical path on the disk 
                inParams["Type"] = 0x0;					// for a disk drive

                // Execute the method
                ManagementBaseObject outParams = classShare.InvokeMethod("Create", inParams, null);

                // return the outcome of the operation
                int result = System.Convert.ToInt32(outParams["ReturnValue"]);
                // The code treats both 0 and 22 as success, so for either code the method returns
                // true.
                if ((result == 0) || (0x16 == result)) // is 0 or 22, means success
                    return true;

                LogAccess.WarningMsg("Cannot share the folder: {0}", folderPath);
                return false;
            }
            catch (Exception ex)
            {
                LogAccess.WarningMsg("Cannot share the folder {0}: {1}", folderPath, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds a Win32_SecurityDescriptor whose DACL holds two ACEs: the first for
        /// ProxyAdminUsername and the second for Everyone, each with its own fixed access mask.
        /// Each account's SID is found through Win32_Account and Win32_SID. If either account is
        /// not found, the null lookup result throws, the error is logged, and false is returned
        /// with a null descriptor.
        /// </summary>
        private bool SetSharePermissions(out ManagementBaseObject securityDescriptorObj)
        {
            // Create a Trustee for the share
            ManagementBaseObject newSecurityDescriptorObj = null;
            securityDescriptorObj = null;

            try
            {
                // get the singleton instance for Win32_SecurityDescriptor (which has only the static method)
                // and get a new instance for Win32_SecurityDescriptor
                newSecurityDescriptorObj = new ManagementClass("Win32_SecurityDescriptor").CreateInstance();

                // for ACL, we need 2 ManagementBaseObject objects
                ManagementBaseObject[] exstWIM32ACEs = new ManagementBaseObject[2];

                // Both lookups return null when no account matches. Reading Properties on that
                // null then throws and ends the method through the catch.
                ManagementObject user = GetUserAccountObject(ProxyAdminUsername);
                ManagementObject userGroup = GetUserAccountObject(EveryoneUsername);

                // SID relevant to user
                ManagementObject userSID = new ManagementObject(string.Format("Win32_SID.SID='{0}'", (string)user.Properties["SID"].Value));

                // SID relevant to user group
                ManagementObject userGroupSID = new ManagementObject(string.Format("Win32_SID.SID='{0}'", (string)userGroup.Properties["SID"].Value));

                userSID.Get();
                userGroupSID.Get();

                //let's set the first ACE Object (for Administrators)
                ManagementObject trusteeAdmin = new ManagementClass("Win32_Trustee").CreateInstance();
                trusteeAdmin.Properties["Name"].Value = ProxyAdminUsername;
                trusteeAdmin.Properties["SID"].Value = userSID.Properties["BinaryRepresentation"].Value;
                trusteeAdmin.Properties["SidLength"].Value = userSID.Properties["SidLength"].Value;
                trusteeAdmin.Properties["SIDString"].Value = userSID.Properties["SID"].Value;

                //Note: for the AccessMask bitmask value, please refer the NTFS.H header file.
                ManagementObject trusteeADminACEs0 = new ManagementClass("Win32_ACE").CreateInstance();
                // AceFlags and AceType are 0 for both entries, and only the AccessMask differs
                // between the two trustees.
                trusteeADminACEs0.Properties["AccessMask"].Value = 2032127u;
                trusteeADminACEs0.Properties["AceFlags"].Value = 0u;
                trusteeADminACEs0.Properties["AceType"].Value = 0u;
                trusteeADminACEs0.Properties["Trustee"].Value = trusteeAdmin;

                exstWIM32ACEs[0] = trusteeADminACEs0;

                // Create a Trustee for the group
                ManagementObject trusteeUsers = new ManagementClass("Win32_Trustee").CreateInstance();
                trusteeUsers.Properties["Name"].Value = EveryoneUsername;
                trusteeUsers.Properties["SID"].Value = userGroupSID.Properties["BinaryRepresentation"].Value;
                trusteeUsers.Properties["SidLength"].Value = userGroupSID.Properties["SidLength"].Value;
                trusteeUsers.Properties["SIDString"].Value = userGroupSID.Properties["SID"].Value;

                ManagementObject trusteeUsersACEs0 = new ManagementClass("Win32_ACE").CreateInstance();
                trusteeUsersACEs0.Properties["AccessMask"].Value = 1179817u;
                trusteeUsersACEs0.Properties["AceFlags"].Value = 0u;
                trusteeUsersACEs0.Properties["AceType"].Value = 0u;
                trusteeUsersACEs0.Properties["Trustee"].Value = trusteeUsers;
                exstWIM32ACEs[1] = trusteeUsersACEs0;

                // add ACL (2 ACEs) into this securityDescriptorObj
                newSecurityDescriptorObj.Properties["DACL"].Value = exstWIM32ACEs;
            }
            catch (Exception ex)
            {
                // On failure, the out parameter stays null, which ShareFSDrive passes on as the
                // share's Access value.
                LogAccess.LogMsg("SetSharePermissions(): Error creating security descriptors for share. {0}", ex.Message);
                return false;
            }

            // The descriptor is handed out only after both ACEs are in place, so callers never see
            // one that is only half built.
            securityDescriptorObj = newSecurityDescriptorObj;
            return true;
        }

        /// <summary>
        /// Finds the first Win32_Account whose Name equals the given name, or returns null when
        /// none matches or the query throws. A null name searches for an empty name.
        /// </summary>
        static ManagementObject GetUserAccountObject(string username)
        {
            try
            {
                ManagementObject userAccount = null;

                // Backslashes and single quotes are escaped for the quoted WQL literal. For
                // example, "NEWS\editor" becomes "NEWS\\editor", and O'Neil becomes O\'Neil.
                string escapedName = (username ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
                ManagementObjectSearcher objectSearcher = new ManagementObjectSearcher(string.Format("select * from Win32_Account where Name = '{0}'", escapedName));

                ManagementObjectCollection objectCollection = objectSearcher.Get();

                // Only the first match is used, even when several accounts share the name.
                if (objectCollection.Count > 0)
                {
                    foreach (ManagementObject mo in objectCollection)
                    {
                        userAccount = mo;
                        break;
                    }
                }
                return userAccount;
            }
            catch (Exception ex)
            {
                LogAccess.LogMsg("Could not find the user: {0}. {1}", username, ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Returns null for an unknown key instead of throwing.
        /// </summary>
        static public VolumeInfo LookupVolume(string key)
        {
            VolumeInfo var = null;
            _volumeMap.TryGetValue(key, out var);
            return var;
        }

        /// <summary>
        /// Maps a volume key to the volume's path and returns the key itself when it is not in the
        /// map. For example, an unknown "W:" comes back as "W:".
        /// </summary>
        static public string ResolveVolume(string key)
        {
            string retVal;

            if (_volumeMap.ContainsKey(key))
            {
                retVal = _volumeMap[key].Volume;
            }
            else
            {
                retVal = key;
            }

            return (retVal);
        }

        /// <summary>
        /// A single pass run at startup on the primary. It first deletes the startup snapshot of
        /// "~*.cmf" folders, retrying once after 1 s. Then, for each folder that is now gone, it
        /// posts three database deletes for the clip of that name in the root "default" bin.
        /// Folders that could not be deleted are left in the database and logged at the end.
        /// </summary>
        void RunScratchClipCleanup()
        {
            ArrayList removeDirList = new ArrayList();
            int totalScratch = 0;
            int itemsRemoved = 0;

            Stopwatch timer = new Stopwatch();
            Stopwatch timerDBRemove = new Stopwatch();

            LogAccess.LogMsg("RunScratchClipCleanup starting.");

            //_tempScratchClipDirectories contains all directories in /media/default/*.cmf
            //These directories appear named as:
            //  "~RndClpName-MachineId-ThreadId-.cmf"

            string tempDrive = _scratchMediaFolder.Substring(0, 2);

            // tempDrive is the first two characters of the scratch folder. For example,
            // "V:\media\default" gives "V:", which names the dataset in each posted notice.
            LogAccess.LogMsg("\tRunScratchClipCleanup Search found {0} directories on the file system {1} - Time: {2}.", _tempScratchClipDirectories.Length, tempDrive, timer.Elapsed.ToString());
            foreach (string item in _tempScratchClipDirectories)
            {
                LogAccess.LogMsg("\tRunScratchClipCleanup directory {0}.", item);
            }

            timer.Start();

            try
            {
                // With no snapshot, or after disconnecting, the pass skips both phases and only
                // logs and clears the snapshot.
                if ((_connected) && (_tempScratchClipDirectories != null) && (_tempScratchClipDirectories.Length > 0))
                {
                    //Start our timing for this time period (search and process)
                    timerDBRemove.Start();

                    //Numbers of directories to remove
                    itemsRemoved = 0;

                    //Number of items that were captured on the file system
                    totalScratch = _tempScratchClipDirectories.Length;

                    // First - perform any file system cleanup
                    // Remove the found .cmf directories from the file system
                    for (int i = 0; i < totalScratch; i++)
                    {
                        // A failed first delete waits 1 s and then tries once more. Each
                        // DeleteDirectory call already makes up to three attempts of its own.
                        if (DeleteDirectory(_tempScratchClipDirectories[i].ToString()) == false)
                        {
                            System.Threading.Thread.Sleep(1000);
                            //Attempt the delete one more time before giving up
                            bool diditRemove = !DeleteDirectory(_tempScratchClipDirectories[i].ToString());
                            if (diditRemove)
                                removeDirList.Add(_tempScratchClipDirectories[i].ToString());
                        }
                        else
                            itemsRemoved++;
                    }

                    timerDBRemove.Stop();
                    LogAccess.LogMsg("\t{0} scratch clips removed from file system w/Elapsed Time: {1}", itemsRemoved.ToString(), timerDBRemove.Elapsed.ToString());
                    timerDBRemove.Reset();
                    timerDBRemove.Start();

                    itemsRemoved = 0;
                    LogAccess.LogMsg("RunScratchClipCleanup beginning DB cleanup.");
                    for (int i = 0; i < totalScratch; i++)
                    {
                        // The database phase uses the same snapshot order as the file phase and
                        // skips every path recorded as failed.
                        string clipName = _tempScratchClipDirectories[i].ToString();
                        string sql_movie = string.Empty;
                        string sql_reference = string.Empty;
                        string sql_update = string.Empty;
                        string sql_extension = string.Empty;
                        //only clean up the items we removed from the file system
                        if (removeDirList.Contains(clipName) == false)
                        {

                            //eg. V:\media\default\~ch_rec_1.cmf
                            string[] attachedDrive = clipName.Split(Path.DirectorySeparatorChar);
                            //get the last entry in the array
                            string clipNameDB = attachedDrive[attachedDrive.Length - 1];
                            //remove the last 4 characters eg. '.cmf'
                            clipNameDB = clipNameDB.Remove(clipNameDB.Length - 4, 4);

                            // The clip name is the last path segment without its last four
                            // characters. For example, "V:\media\default\~ch_rec_1.cmf" gives
                            // "~ch_rec_1".
                            LogAccess.LogMsg("\tRunScratchClipCleanup ClipName: {0}.", clipNameDB);
                            // Doubling single quotes keeps a clip name such as "~o'neil" inside
                            // the SQL string literal.
                            string clipNameSql = clipNameDB.Replace("'", "''");
                            sql_extension = string.Format("DELETE FROM Extension WHERE movieId=(SELECT id FROM Movie WHERE name='{0}' AND binId=(SELECT binId from MovieGroup where binName='default' and parentId='root'))", clipNameSql);
                            sql_reference = string.Format("DELETE FROM Reference WHERE assetId=(SELECT id FROM Movie WHERE name='{0}' AND binId=(SELECT binId from MovieGroup where binName='default' and parentId='root'))", clipNameSql);
                            sql_movie = string.Format("DELETE FROM Movie WHERE name='{0}' AND binId=(SELECT binId FROM MovieGroup WHERE binName='default' AND parentId='root')", clipNameSql);

                            // Reference and Extension rows are deleted before the Movie row
                            // because their subqueries find the movie id by name. Deleting Movie
                            // first would leave those subqueries nothing to match.
                            for (int x = 0; x < 3; x++) //We need to delete 3 sql elements from the database - extension, reference and movie
                            {
                                if (x == 0)
                                    sql_update = sql_reference;
                                else if (x == 1)
                                    sql_update = sql_extension;
                                else
                                    sql_update = sql_movie;

                                //must build an XmlDocument for updates
                                XmlDocument doc = new XmlDocument();

                                // Each statement goes in an "ns:Notice" element with ClientId,
                                // DatasetName and sql attributes. It is posted as XML text through
                                // the same PostUpdate path used for client notices.
                                XmlElement noticeObj = doc.CreateElement("ns:Notice");
                                noticeObj.SetAttribute("ClientId", "MetadataSrv");
                                noticeObj.SetAttribute("DatasetName", tempDrive);
                                noticeObj.SetAttribute("sql", sql_update);
                                doc.AppendChild(noticeObj);

                                string result = doc.OuterXml;

                                // Each post is followed by a 250 ms pause, so one clip costs at
                                // least 750 ms of database time.
                                DBCoreAccess.PostUpdate(result);
                                System.Threading.Thread.Sleep(250);
                            }

                            itemsRemoved++;
                        }
                    }

                    timerDBRemove.Stop();

                    LogAccess.LogMsg("{0} scratch clips removed from DB w/Elapsed Time: {1}", itemsRemoved.ToString(), timerDBRemove.Elapsed.ToString());
                    timerDBRemove.Reset();
                }

                timer.Stop();
                if (_tempScratchClipDirectories.Length > 0)
                    LogAccess.LogMsg("RunScratchClipCleanup total Elapsed Time: {0}", timer.Elapsed.ToString());

                // itemsRemoved counts clips cleaned from the database. Any shortfall against the
                // snapshot size lists the folders that could not be deleted.
                if (itemsRemoved != _tempScratchClipDirectories.Length)
                {
                    LogAccess.LogMsg("RunScratchClipCleanup failed to clean-up all scratch clips in 'default'");
                    string errorMessage = string.Empty;
                    foreach (string item in removeDirList)
                    {
                        errorMessage = string.Format("RunScratchClipCleanup could not delete: {0}", item);
                        LogAccess.LogMsg(errorMessage);
                    }
                }
            }
            catch (Exception e)
            {
                LogAccess.LogMsg("RunScratchClipCleanup Exception: {0}", e.Message);
            }
            // Clearing the snapshot marks the single pass as done.
            _tempScratchClipDirectories = null;
            LogAccess.LogMsg("RunScratchClipCleanup stopped.");
        }

        /// <summary>
        /// Copies the database file to "&lt;DBRoot&gt;\media\media_&lt;date&gt;_&lt;time&gt;.bad",
        /// with '/' in the date and ':' in the time replaced by '-'. The copy is a file, so
        /// RunBadDirSearch, which only enumerates folders, never deletes it.
        /// </summary>
        private void SaveBadDB(string file)
        {
            // 'hide' it in the media directory of the array (in case it is important for diagnostics) Case 05124..11
            string newFile = string.Format(@"{0}\media\media_{1}_{2}.bad", DBRoot, DateTime.Now.ToShortDateString().Replace('/', '-'), DateTime.Now.ToLongTimeString().Replace(':', '-'));
            // File.Copy throws if a copy with the same name exists, which can happen when two
            // saves fall within the same second.
            System.IO.File.Copy(file, newFile);
            string errorMsg = string.Format("Database cannot be fixed - copied DB to '{0}'", newFile);
            LogAccess.WriteError(DBException.DBError, @"MetadataServer.cs", 570, errorMsg, 0);
        }

        // This will check the DB.  If a DB is corrupt it will try and fix it,
        // and if that fails it will store a copy of the
        // bad DB as a forensic event
        //
        private void PerformDBValidation(string file)
        {
            // Validates the database, then runs a quick integrity check. A good database is
            // compacted when media.db is larger than 80,000,000 bytes. A failed one is compacted,
            // reindexed and fully checked, and only a failed full check after a successful compact
            // and reindex saves a copy through SaveBadDB.
            DBCoreAccess.ValidateMediaDB(file);

            DateTime st = DateTime.Now;
            string result = string.Empty;

            st = DateTime.Now;
            LogAccess.LogMsg("MetadataSrv checking database quick integrity for '{0}'", file);
            // The quick check decides the path: size housekeeping for a good database, or repair
            // for a failed one.
            bool checkOK = DBCoreAccess.QuickCheck(file);
            result = checkOK ? "Good" : "Failed";
            LogAccess.LogMsg(string.Format("     DB Check Result: '{0}' took '{1}' ms", result, (DateTime.Now - st).TotalMilliseconds));

            if (checkOK)			// Database is not corrupt, so we may continue
            {
                string dbFilePath = string.Format(@"{0}\media", DBRoot);
                DirectoryInfo info = new DirectoryInfo(dbFilePath);
                // files[0] requires media.db to exist in "<DBRoot>\media"; if it does not, the
                // index throws and the caller logs the failure.
                FileInfo[] files = info.GetFiles("media.db");  // should be just one file
                LogAccess.LogMsg(string.Format("MetadataSrv DB '{0}' Size is: '{1}' bytes", files[0].Name, files[0].Length));
                // For example, a 95,000,000-byte file is compacted and its size is logged again. A
                // 50,000,000-byte file is left as it is.
                if (files[0].Length > SIZEINBYTESTOCOMPRESSDB)
                {
                    bool compressSuccess = DBCoreAccess.Compact(file);
                    if (!compressSuccess)
                    {
                        LogAccess.WarningMsg(string.Format("DBCoreAccess.Compress failed"));
                        return;
                    }
                    files = info.GetFiles("media.db");
                    LogAccess.LogMsg(string.Format("MetadataSrv DB '{0}' Size is: '{1}' bytes", files[0].Name, files[0].Length));
                }
            }
            else
            {
                st = DateTime.Now;
                bool compressSuccess = false;
                bool rebuildSuccess = false;

                // Repair runs as compact, then reindex, then a full integrity check, and each step
                // runs only if the one before succeeded.
                compressSuccess = DBCoreAccess.Compact(file);
                if (compressSuccess)
                {
                    rebuildSuccess = DBCoreAccess.Reindex(file);
                    if (rebuildSuccess)
                    {
                        LogAccess.LogMsg("MetadataSrv re-checking database FULL integrity for '{0}'", file);
                        // The full check runs only after compact and reindex succeed, and its
                        // result alone decides between logging success and saving a copy.
                        bool checkOK1 = DBCoreAccess.IntegrityCheck(file);
                        result = checkOK1 ? "Good" : "Failed";
                        LogAccess.LogMsg(string.Format("     DB Check Result: '{0}' took '{1}' ms", result, (DateTime.Now - st).TotalMilliseconds));

                        if (compressSuccess && rebuildSuccess && checkOK1)
                        {
                            LogAccess.LogMsg(string.Format("MetadataSrv Bad Database Compress & Reindex took '{0}' ms", (DateTime.Now - st).TotalMilliseconds));
                            return;
                        }
                        else
                        {
                            // A copy of the database is kept only when compact and reindex
                            // succeeded but the full check still failed.
                            SaveBadDB(@file);
                            LogAccess.LogMsg(string.Format("MetadataSrv Failed Bad Database Fix: took '{0}' ms", (DateTime.Now - st).TotalMilliseconds));
                            return;
                        }
                    }
                    else
                    {
                        // A failed reindex, or a failed compact in the branch below, is logged and
                        // returns without keeping a copy of the database.
                        LogAccess.LogMsg(string.Format("MetadataSrv Compress Database failed"));
                        return;
                    }
                }
                else
                {
                    LogAccess.LogMsg(string.Format("MetadataSrv Compress Reindex failed"));
                    return;
                }
            }
        }
        #endregion
    }
}
