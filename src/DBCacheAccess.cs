/*
 * Keeps a change feed of notices, numbered result sets for clients, and a table of renamed or
 * removed ids, and converts between client paths and database ids by walking the MovieGroup bin
 * tree of the volume's SQLite database through DBCoreAccess.Query. Core notices come in through
 * Update and client notices through ClientUpdate, into one feed. Clients page through that feed
 * with GetChanges, using a run number and an index that Detach invalidates. Copy pairs a database
 * snapshot with the matching feed position, waiting for the update path to catch up. Enumerate and
 * Select calls store their rows under a new ushort code until they are closed, and the
 * Get...Results calls page through them. Fields change only under one lock, while database queries
 * run outside it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;
using Row = System.Collections.Generic.Dictionary<string, object>;

namespace IxmeZo.Mseries.MetadataSrv
{
    /// <summary>
    /// The catalogue over the volume's media database: lookups between ids and client paths
    /// ('V:\media\bin\sub\clip.cmf'), result sets held for their clients, snapshots and the change feed.
    /// </summary>
    public class DBCacheAccess
    {
        /// <summary>
        /// Appended to a volume key to give the base directory, so 'V:' becomes 'V:\media'; bin
        /// names follow it in client paths.
        /// </summary>
        private const string Media = @"\media";
        /// <summary>
        /// The parentId of top-level bins, and the bin id that stands for the base directory
        /// itself; TryGetBinId starts its walk here and GetBinPath stops here.
        /// </summary>
        private const string Root = "root";

        /// <summary>
        /// One query's rows, kept until closed, together with the client that opened them so that
        /// CloseAllResults can drop all of that client's sets.
        /// </summary>
        private class Result
        {
            public string ClientId;
            public List<Row> Rows;
        }

        private object _lock = new object();
        /// <summary>
        /// Fixed for the life of this object, unlike _run, which Detach replaces.
        /// </summary>
        private string _instanceId = Guid.NewGuid().ToString();
        /// <summary>
        /// Clients echo this back as iterCount, and a mismatch makes GetChanges start over at 0;
        /// OR-ing 1 makes it odd and so never 0.
        /// </summary>
        private uint _run = (uint)Guid.NewGuid().GetHashCode() | 1;
        /// <summary>
        /// Core notices from Update and client notices from ClientUpdate, in arrival order.
        /// </summary>
        private List<string> _changes = new List<string>();
        /// <summary>
        /// For each core notice, the feed length just after it was added. For example, core A, then
        /// client X, then core B gives [1, 3]; Copy maps a count of core notices to a feed index
        /// with it.
        /// </summary>
        private List<int> _corePositions = new List<int>();
        private Dictionary<ushort, Result> _results = new Dictionary<ushort, Result>();
        /// <summary>
        /// Open moves on from the last code it handed out.
        /// </summary>
        private ushort _lastCode = 0;
        /// <summary>
        /// Maps an id to its new client path, or to null when the id was removed; path and id
        /// lookups consult it before the database.
        /// </summary>
        private Dictionary<string, string> _renamed = new Dictionary<string, string>();

        public DBCacheAccess(bool readOnly)
        {
        }

        #region Change feed

        /// <summary>
        /// Takes what DBCoreAccess.GetChanges returned into the feed.
        /// </summary>
        public void Update(object changes)
        {
            lock (_lock)
            {
                // The cast throws unless the argument is a string array.
                foreach (string change in (string[])changes)
                {
                    _changes.Add(change);
                    // Recorded after the Add, so the entry is the index just past this notice.
                    _corePositions.Add(_changes.Count);
                }
            }
        }

        public void ClientUpdate(string notice)
        {
            lock (_lock)
            {
                // Client notices get no core position, so they never count toward the core totals
                // that Copy compares against.
                _changes.Add(notice);
            }
        }

        /// <summary>
        /// The feed after index (all of it when iterCount names another run), maxCount at most unless all.
        /// </summary>
        public object GetChanges(ref uint iterCount, ref int index, int maxCount, bool all)
        {
            lock (_lock)
            {
                // A matching run resumes at index clamped into 0..Count, and any other run starts
                // at 0. For example, with 10 notices, index 4 and maxCount 3, notices 4 to 6 are
                // returned and index becomes 7.
                int start = (iterCount == _run) ? Math.Min(Math.Max(index, 0), _changes.Count) : 0;
                int count = all ? _changes.Count - start : Math.Min(maxCount, _changes.Count - start);
                // The caller's run and index move past what was returned, ready for the next call.
                iterCount = _run;
                index = start + count;
                return _changes.GetRange(start, count).ToArray();
            }
        }

        public IntPtr GetInstanceId(ref uint updateCount)
        {
            lock (_lock)
            {
                updateCount = (uint)_changes.Count;
                // The string is allocated with the COM task allocator, so the caller frees it with
                // Marshal.FreeCoTaskMem; updateCount is the feed length at that same moment.
                return Marshal.StringToCoTaskMemAuto(_instanceId);
            }
        }

        public void Detach(string volume, int flags)
        {
            lock (_lock)
            {
                // Clears the feed, every open result code and the rename table, then draws a new
                // run number so that clients holding the old one start over at 0.
                _changes.Clear();
                _corePositions.Clear();
                _results.Clear();
                _renamed.Clear();
                _run = (uint)Guid.NewGuid().GetHashCode() | 1;
            }
        }

        /// <summary>
        /// Writes a snapshot of the media database to a new file; the position returned is the feed's at that moment.
        /// </summary>
        public void Copy(string dbPath, uint flags, out object fileName, out uint iterCount, out int index)
        {
            // A fresh GUID suffix gives each call its own file name beside the database.
            string file = dbPath + "." + Guid.NewGuid().ToString("N");
            // coreCount is how many notices the core feed held when the snapshot was written, so
            // the snapshot holds the changes of exactly those notices.
            int coreCount = DBCoreAccess.Snapshot(dbPath, file);

            // wait for the update thread to bring the feed up to the snapshot
            for (int i = 0; i < 100 && CoreCount() < coreCount; i++)
                Thread.Sleep(100);

            // The wait above runs outside the lock because Update needs the lock to add the
            // notices being waited for. It gives up after 100 rounds of 100 ms, about 10 seconds.
            lock (_lock)
            {
                fileName = file;
                iterCount = _run;
                // If the feed fell short, the position of the last core notice that did arrive is
                // used. For example, positions [1, 3, 4] with coreCount 2 give index 3, so
                // GetChanges from there returns only notices newer than the snapshot; coreCount 0
                // gives index 0.
                int taken = Math.Min(coreCount, _corePositions.Count);
                index = taken == 0 ? 0 : _corePositions[taken - 1];
            }
        }

        private int CoreCount()
        {
            lock (_lock)
            {
                // Read under the lock so that the wait in Copy sees the entries Update adds on
                // another thread.
                return _corePositions.Count;
            }
        }

        #endregion

        #region Result sets

        public ushort EnumerateVolumes(string clientId, out int count)
        {
            // One row per registered volume key, each with a single Volume column.
            List<Row> rows = new List<Row>();
            foreach (string volume in DBCoreAccess.DatasetNames())
            {
                Row row = new Row();
                row["Volume"] = volume;
                rows.Add(row);
            }
            return Open(clientId, rows, out count);
        }

        public ushort EnumerateBins(string clientId, string parentPath, out int count)
        {
            // GetBinId throws when the parent path does not resolve. The base directory resolves
            // to the root id, which lists the top-level bins.
            return Open(clientId, Query(parentPath, "SELECT * FROM MovieGroup WHERE parentId=@p0 ORDER BY binName", GetBinId(parentPath)), out count);
        }

        public ushort EnumerateAssets(string clientId, string binPath, out int count)
        {
            return Open(clientId, Query(binPath, "SELECT * FROM Movie WHERE binId=@p0 ORDER BY name", GetBinId(binPath)), out count);
        }

        public ushort Select(string clientId, string volume, string query, out int count)
        {
            // query runs as given on the database picked by the first segment of volume, which may
            // be a bare key or any path starting with it.
            return Open(clientId, Query(volume, query), out count);
        }

        public ushort SelectAssets(string clientId, string volume, string where, out int count)
        {
            // where is placed after WHERE as given, so it must be a complete condition over Movie
            // columns.
            return Open(clientId, Query(volume, "SELECT * FROM Movie WHERE " + where), out count);
        }

        public ushort SelectBins(string clientId, string volume, string where, out int count)
        {
            return Open(clientId, Query(volume, "SELECT * FROM MovieGroup WHERE " + where), out count);
        }

        public ushort SelectExtension(string clientId, string volume, string where, out int count)
        {
            return Open(clientId, Query(volume, "SELECT * FROM Extension WHERE " + where), out count);
        }

        public object GetXmlResults(ushort resultCode, int startIndex, int maxCount, out int count)
        {
            XmlDocument doc = new XmlDocument();
            // Each row of the page becomes a Row element with one attribute per column holding its
            // value as text; SQL NULLs come out as empty strings.
            XmlElement results = doc.CreateElement("Results");
            doc.AppendChild(results);
            foreach (Row row in Page(resultCode, startIndex, maxCount))
            {
                XmlElement element = doc.CreateElement("Row");
                foreach (KeyValuePair<string, object> column in row)
                    element.SetAttribute(column.Key, Convert.ToString(column.Value));
                results.AppendChild(element);
            }
            count = results.ChildNodes.Count;
            return doc.OuterXml;
        }

        public object GetResultProperty(ushort resultCode, string propertyQuery, int startIndex, int maxCount, out int count)
        {
            List<object> values = new List<object>();
            foreach (Row row in Page(resultCode, startIndex, maxCount))
            {
                object value;
                // A row without the column adds null, so entries stay one per row and in the order
                // of the page.
                row.TryGetValue(propertyQuery, out value);
                values.Add(value);
            }
            count = values.Count;
            return values.ToArray();
        }

        /// <summary>
        /// The bin id of each row of a result set.
        /// </summary>
        public object GetResultBinInfo(ushort resultCode)
        {
            List<string> bins = new List<string>();
            foreach (Row row in Lookup(resultCode).Rows)
                bins.Add(row.ContainsKey("binId") ? Convert.ToString(row["binId"]) : string.Empty);
            return bins.ToArray();
        }

        /// <summary>
        /// Drops the rows in the bins given; returns the rows left.
        /// </summary>
        public int ExcludeResultBinInfo(ushort resultCode, string[] binIds)
        {
            lock (_lock)
            {
                List<Row> rows = Lookup(resultCode).Rows;
                // Matching uses the text form of binId, and rows without one are kept. The stored
                // list itself shrinks, so later pages and counts see the smaller set.
                rows.RemoveAll(row => row.ContainsKey("binId") && Array.IndexOf(binIds, Convert.ToString(row["binId"])) != -1);
                return rows.Count;
            }
        }

        public void CloseResults(ushort resultCode)
        {
            lock (_lock)
            {
                // Lookup throws NotOpen for an unknown code, so closing a code twice is reported
                // rather than ignored.
                Lookup(resultCode);
                _results.Remove(resultCode);
            }
        }

        public void CloseAllResults(string clientId)
        {
            lock (_lock)
            {
                // The keys are copied first because removing from a dictionary while enumerating
                // it throws.
                foreach (ushort code in new List<ushort>(_results.Keys))
                {
                    if (_results[code].ClientId == clientId)
                        _results.Remove(code);
                }
            }
        }

        private ushort Open(string clientId, List<Row> rows, out int count)
        {
            lock (_lock)
            {
                // Codes run upward and wrap from 65535 to 0 through ushort overflow, skipping 0
                // and codes still open. For example, a last code of 65535 with code 1 free gives
                // 1.
                do
                {
                    _lastCode++;
                } while (_lastCode == 0 || _results.ContainsKey(_lastCode));
                _results.Add(_lastCode, new Result { ClientId = clientId, Rows = rows });
                count = rows.Count;
                return _lastCode;
            }
        }

        private Result Lookup(ushort resultCode)
        {
            // The lock is reentrant, so callers that already hold it, such as Page and
            // CloseResults, can call this too.
            lock (_lock)
            {
                Result result;
                if (!_results.TryGetValue(resultCode, out result))
                    throw new MetadataException(string.Format("Result {0} is not open", resultCode), DBException.NotOpen);
                return result;
            }
        }

        private List<Row> Page(ushort resultCode, int startIndex, int maxCount)
        {
            lock (_lock)
            {
                List<Row> rows = Lookup(resultCode).Rows;
                // startIndex is clamped into 0..Count and the count is cut to what remains. For
                // example, 25 rows with startIndex 20 and maxCount 10 give rows 20 to 24.
                int start = Math.Min(Math.Max(startIndex, 0), rows.Count);
                // GetRange returns a new list, so callers iterating it after the lock is released
                // do not see later removals.
                return rows.GetRange(start, Math.Min(maxCount, rows.Count - start));
            }
        }

        #endregion

        #region Properties

        public int GetNumAssets(string binPath)
        {
            // Counts the rows by fetching their ids; GetBinId throws for an unknown bin.
            return Query(binPath, "SELECT id FROM Movie WHERE binId=@p0", GetBinId(binPath)).Count;
        }

        public object GetAssetProperty(string assetPath, string propertyQuery, out bool valid)
        {
            string assetId, binId;
            // valid is false when the path does not resolve; otherwise Property sets it again from
            // the asset's row.
            valid = TryGetAssetId(assetPath, out assetId, out binId);
            return valid ? Property(Query(assetPath, "SELECT * FROM Movie WHERE id=@p0", assetId), propertyQuery, out valid) : null;
        }

        public object GetBinProperty(string binPath, string propertyQuery, out bool valid)
        {
            string binId, parentId;
            valid = TryGetBinId(binPath, out binId, out parentId);
            return valid ? Property(Query(binPath, "SELECT * FROM MovieGroup WHERE binId=@p0", binId), propertyQuery, out valid) : null;
        }

        public object GetExtensionProperty(string volume, string extensionId, string propertyQuery, out bool valid)
        {
            // extensionId is used as given, with no path lookup; volume only picks the database.
            return Property(Query(volume, "SELECT * FROM Extension WHERE id=@p0", extensionId), propertyQuery, out valid);
        }

        private static object Property(List<Row> rows, string column, out bool valid)
        {
            object value = null;
            // valid needs both a first row and the column in it; a column holding NULL still
            // counts as valid and returns DBNull.
            valid = rows.Count > 0 && rows[0].TryGetValue(column, out value);
            return value;
        }

        #endregion

        #region Ids and paths

        public string GetBaseDir(string volume)
        {
            // For example, both 'V:\media\bin\clip.cmf' and 'V:' give 'V:\media'.
            return Volume(volume) + Media;
        }

        public string CreatePath(string volume, string bin, string name)
        {
            // bin is inserted as given, so a nested bin is passed as 'a\b'.
            return GetBaseDir(volume) + "\\" + bin + "\\" + name + AssetWriteFilter.AssetExtension;
        }

        public string GetAssetId(string assetPath)
        {
            string assetId, binId;
            if (!TryGetAssetId(assetPath, out assetId, out binId))
                throw new MetadataException(string.Format("Asset '{0}' is not in the catalogue", assetPath), DBException.DBError);
            return assetId;
        }

        public string GetBinId(string binPath)
        {
            string binId, parentId;
            if (!TryGetBinId(binPath, out binId, out parentId))
                throw new MetadataException(string.Format("Bin '{0}' is not in the catalogue", binPath), DBException.DBError);
            return binId;
        }

        public bool TryGetAssetId(string assetPath, out string assetId, out string binId)
        {
            // A renamed id is found by its new path first, but it still needs the parent bin path
            // to resolve.
            assetId = Renamed(assetPath);
            binId = string.Empty;
            // The text before the last backslash is the bin path, and the rest is the file name.
            int slash = assetPath.LastIndexOf('\\');
            string parentId;
            if (!TryGetBinId(assetPath.Substring(0, slash), out binId, out parentId))
                return false;
            if (assetId != null)
                return true;

            string name = assetPath.Substring(slash + 1);
            // The extension is stripped whatever its case, and the query matches the name
            // case-insensitively.
            if (name.EndsWith(AssetWriteFilter.AssetExtension, StringComparison.OrdinalIgnoreCase))
                name = name.Substring(0, name.Length - AssetWriteFilter.AssetExtension.Length);
            List<Row> rows = Query(assetPath, "SELECT id FROM Movie WHERE binId=@p0 AND name=@p1 COLLATE NOCASE", binId, name);
            // assetId is filled even when the match is rejected below, and is empty when nothing
            // matched.
            assetId = rows.Count > 0 ? Convert.ToString(rows[0]["id"]) : string.Empty;
            // An id in the rename table has moved or been removed, so its old database path no
            // longer leads to it.
            return rows.Count > 0 && !IsRenamed(rows[0]["id"], out _);
        }

        public bool TryGetBinId(string binPath, out string binId, out string parentId)
        {
            // A bin renamed to exactly this path is taken at once, with parentId left empty;
            // otherwise the walk starts at the root id.
            binId = Renamed(binPath) ?? Root;
            parentId = string.Empty;
            if (binId != Root)
                return true;

            string baseDir = GetBaseDir(binPath);
            // For example, 'V:\media\a\b' leaves '\a\b', which splits into 'a' and 'b'. The base
            // directory itself leaves nothing and resolves to the root id.
            string bins = binPath.Length > baseDir.Length ? binPath.Substring(baseDir.Length) : string.Empty;
            foreach (string name in bins.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Each step finds the child of the current bin with that name, ignoring case; a
                // missing or renamed child ends the walk with false.
                List<Row> rows = Query(binPath, "SELECT binId FROM MovieGroup WHERE parentId=@p0 AND binName=@p1 COLLATE NOCASE", binId, name);
                if (rows.Count == 0 || IsRenamed(rows[0]["binId"], out _))
                    return false;
                // parentId trails one step behind and ends as the id of the bin that holds the
                // result.
                parentId = binId;
                binId = Convert.ToString(rows[0]["binId"]);
            }
            return true;
        }

        public string GetAssetPath(string volume, string assetId)
        {
            string path;
            // A renamed id returns its new path, and a removed one throws through Found because
            // its path is null.
            if (IsRenamed(assetId, out path))
                return Found(path, assetId);
            List<Row> rows = Query(volume, "SELECT name, binId FROM Movie WHERE id=@p0", assetId);
            if (rows.Count == 0)
                return Found(null, assetId);
            // For example, an asset named 'clip' in bin 'a' gives 'V:\media\a\clip' plus the asset
            // extension.
            return GetBinPath(volume, Convert.ToString(rows[0]["binId"])) + "\\" + rows[0]["name"] + AssetWriteFilter.AssetExtension;
        }

        public string GetBinPath(string volume, string binId)
        {
            string path;
            if (IsRenamed(binId, out path))
                return Found(path, binId);
            string bins = string.Empty;
            // Walks parent links up to the root, putting each name in front. For example, bin 'y'
            // under bin 'x', whose parent is the root, gives '\x\y' and so 'V:\media\x\y'; the
            // root id itself gives the base directory.
            for (string id = binId; id != Root; )
            {
                List<Row> rows = Query(volume, "SELECT binName, parentId FROM MovieGroup WHERE binId=@p0", id);
                if (rows.Count == 0)
                    return Found(null, binId);
                bins = "\\" + rows[0]["binName"] + bins;
                id = Convert.ToString(rows[0]["parentId"]);
            }
            return GetBaseDir(volume) + bins;
        }

        /// <summary>
        /// Later lookups of the id give the new path.
        /// </summary>
        public void RenameId(string id, string newPath)
        {
            lock (_lock)
            {
                // Each id has one entry, so a later rename or removal replaces it.
                _renamed[id] = newPath;
            }
        }

        /// <summary>
        /// Later lookups of the id find nothing.
        /// </summary>
        public void RemoveId(string id)
        {
            lock (_lock)
            {
                // A null path marks a removal: IsRenamed still finds the id, but Renamed never
                // matches it by path.
                _renamed[id] = null;
            }
        }

        /// <summary>
        /// The id renamed to this path, or null.
        /// </summary>
        private string Renamed(string path)
        {
            lock (_lock)
            {
                // A linear scan that compares paths without regard to case.
                foreach (KeyValuePair<string, string> item in _renamed)
                {
                    if (string.Equals(item.Value, path, StringComparison.OrdinalIgnoreCase))
                        return item.Key;
                }
                return null;
            }
        }

        /// <summary>
        /// Whether an id was renamed or removed (its path then null), so that its database path no longer leads to it.
        /// </summary>
        private bool IsRenamed(object id, out string path)
        {
            lock (_lock)
            {
                // Database values arrive as objects, so the id is compared by its text form.
                return _renamed.TryGetValue(Convert.ToString(id), out path);
            }
        }

        private static string Found(string path, string id)
        {
            // A null path, from a removed id or a missing row, becomes a DBError.
            if (path == null)
                throw new MetadataException(string.Format("Id '{0}' is not in the catalogue", id), DBException.DBError);
            return path;
        }

        #endregion

        /// <summary>
        /// The volume key that a client path or database path starts with.
        /// </summary>
        private static string Volume(string path)
        {
            // For example, 'V:\media\bin' gives 'V:'; a string with no backslash is itself the
            // key.
            int slash = path.IndexOf('\\');
            return slash == -1 ? path : path.Substring(0, slash);
        }

        private static List<Row> Query(string path, string sql, params object[] args)
        {
            // DatasetPath maps the volume key to its database path and falls back to a registered
            // volume for keys it does not know.
            return DBCoreAccess.Query(DBCoreAccess.DatasetPath(Volume(path)), sql, args);
        }
    }
}
