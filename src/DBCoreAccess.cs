/*
 * Holds one open SQLite connection per database file and runs every statement through Query under
 * a single process-wide lock, so reads, writes, snapshots and feed changes never interleave.
 * SetVolumeInfo maps volume keys to media database paths, which DatasetPath looks up for
 * DBCacheAccess. PostUpdate applies a notice's SQL and then appends the notice to a change feed
 * that GetChanges serves by run number and index. Snapshot writes a copy of a database together
 * with the feed length that matches it. Schema creation, integrity checks and per-asset attachment
 * storage all go through the same Query path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Mono.Data.Sqlite;

namespace IxmeZo.Mseries.MetadataSrv
{
    /// <summary>
    /// The SQLite media database of each volume, its change feed, and the attachments database of each asset.
    /// </summary>
    public static class DBCoreAccess
    {
        public const string MediaRoot = @"\media\media.db";
        public const string OldMediaRoot = @"\media\media.db.old";

        /// <summary>
        /// These are the same values as AssetWriteFilter's, so open flags pass between the two
        /// unchanged.
        /// </summary>
        public const uint OpenExclusive = AssetWriteFilter.PdrOpenExclusive;
        public const uint OpenReadWrite = AssetWriteFilter.PdrOpenReadWrite;
        public const uint OpenReadOnly = AssetWriteFilter.PdrOpenReadOnly;

        /// <summary>
        /// IF NOT EXISTS lets the same statements create a new database or run again on an existing
        /// one; tables already there are left as they are, columns included.
        /// </summary>
        private static readonly string[] MediaSchema =
        {
            "CREATE TABLE IF NOT EXISTS MovieGroup (binId TEXT PRIMARY KEY, binName TEXT NOT NULL, parentId TEXT NOT NULL)",
            "CREATE TABLE IF NOT EXISTS Movie (id TEXT PRIMARY KEY, name TEXT NOT NULL, binId TEXT NOT NULL, construction TEXT)",
            "CREATE TABLE IF NOT EXISTS Extension (id TEXT PRIMARY KEY, movieId TEXT NOT NULL, name TEXT, value TEXT)",
            "CREATE TABLE IF NOT EXISTS Reference (id TEXT PRIMARY KEY, assetId TEXT NOT NULL)"
        };
        private static readonly string[] AttachmentsSchema =
        {
            "CREATE TABLE IF NOT EXISTS Attachment (id TEXT PRIMARY KEY, data BLOB NOT NULL)"
        };

        /// <summary>
        /// Guards every mutable static and is held across whole queries, so the process reaches its
        /// databases one statement at a time.
        /// </summary>
        private static object _lock = new object();
        /// <summary>
        /// Keyed by the path from UnixPath, so different spellings of one file share a connection.
        /// </summary>
        private static Dictionary<string, SqliteConnection> _connections = new Dictionary<string, SqliteConnection>();
        /// <summary>
        /// Volume keys are matched case-insensitively.
        /// </summary>
        private static Dictionary<string, string> _datasets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Applied notices as XML text, in the order they ran.
        /// </summary>
        private static List<string> _changes = new List<string>();
        /// <summary>
        /// Fixed for the process, so a client's iterCount stops matching only when it came from
        /// another process.
        /// </summary>
        private static readonly uint _run = (uint)Guid.NewGuid().GetHashCode() | 1;

        public static bool Exists(string path)
        {
            return File.Exists(path);
        }

        public static void Open(string path)
        {
            Connection(path);
        }

        public static void Close(string path)
        {
            lock (_lock)
            {
                SqliteConnection connection;
                // The path is normalized the same way as in Connection; a file with no open
                // connection is ignored.
                if (_connections.TryGetValue(UnixPath(path), out connection))
                {
                    connection.Close();
                    _connections.Remove(UnixPath(path));
                }
            }
        }

        public static void CreateMediaDB(string path)
        {
            Execute(path, MediaSchema);
        }

        public static void CreateAttachmentsDB(string path)
        {
            Execute(path, AttachmentsSchema);
        }

        public static void ValidateMediaDB(string path)
        {
            // Runs the same statements as CreateMediaDB, which add missing tables but do not
            // inspect existing ones.
            Execute(path, MediaSchema);
        }

        public static void SetVolumeInfo(string key, string dbPath)
        {
            lock (_lock)
            {
                // A later call for the same key replaces its path.
                _datasets[key] = dbPath;
            }
        }

        /// <summary>
        /// Runs a notice's sql on its dataset's database and appends the notice to the change feed.
        /// The notice is a string or an XmlDocument holding &lt;ns:Notice ClientId DatasetName sql/&gt;.
        /// </summary>
        public static void PostUpdate(object notice)
        {
            XmlDocument doc = notice as XmlDocument;
            if (doc == null)
            {
                doc = new XmlDocument();
                XmlTextReader reader = new XmlTextReader(new StringReader((string)notice));
                // With namespace processing off, a prefixed root such as ns:Notice loads without
                // its prefix being declared, and its attributes are read by their plain names.
                reader.Namespaces = false;
                doc.Load(reader);
            }
            XmlElement element = doc.DocumentElement;

            // The SQL runs before the notice is added, and both happen in one lock hold. The feed
            // therefore holds only notices whose SQL ran, in execution order, and a Snapshot never
            // falls between the two. If the SQL throws, nothing is added.
            lock (_lock)
            {
                Execute(DatasetPath(element.GetAttribute("DatasetName")), new string[] { element.GetAttribute("sql") });
                _changes.Add(doc.OuterXml);
            }
        }

        /// <summary>
        /// The database of a dataset (a volume key); an empty or unknown name means the one volume.
        /// </summary>
        internal static string DatasetPath(string name)
        {
            lock (_lock)
            {
                string path;
                // Without an exact key, the path left over from enumerating the values is used,
                // which is the registered volume when there is just one; with none registered it
                // is null.
                if (!_datasets.TryGetValue(name, out path))
                {
                    foreach (string volumePath in _datasets.Values)
                        path = volumePath;
                }
                return path;
            }
        }

        internal static string[] DatasetNames()
        {
            lock (_lock)
            {
                // A copy, so callers can iterate it after the lock is released.
                return new List<string>(_datasets.Keys).ToArray();
            }
        }

        /// <summary>
        /// The rows that a query gives, each a column name to value map; args are bound as @p0, @p1...
        /// </summary>
        internal static List<Dictionary<string, object>> Query(string path, string sql, params object[] args)
        {
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            lock (_lock)
            {
                using (SqliteCommand command = new SqliteCommand(sql, Connection(path)))
                {
                    for (int i = 0; i < args.Length; i++)
                        command.Parameters.AddWithValue("@p" + i, args[i]);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Dictionary<string, object> row = new Dictionary<string, object>();
                            for (int i = 0; i < reader.FieldCount; i++)
                                row[reader.GetName(i)] = reader.GetValue(i);
                            rows.Add(row);
                        }
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// Writes a consistent copy of a database to a new file; returns how many notices the feed held then.
        /// </summary>
        internal static int Snapshot(string path, string file)
        {
            lock (_lock)
            {
                // The target file is bound as a parameter. Reading the feed count in the same lock
                // hold ties the copy to exactly that many notices.
                Query(path, "VACUUM INTO @p0", UnixPath(file));
                return _changes.Count;
            }
        }

        /// <summary>
        /// Returns the notices after index (all of them when iterCount names another run) and moves both to the newest.
        /// </summary>
        public static object GetChanges(ref uint iterCount, ref int index)
        {
            lock (_lock)
            {
                // A foreign run restarts at 0, and there is no cap on how many notices come back.
                // For example, 12 notices and index 9 give notices 9 to 11 and index 12.
                int start = (iterCount == _run) ? Math.Min(Math.Max(index, 0), _changes.Count) : 0;
                string[] changes = _changes.GetRange(start, _changes.Count - start).ToArray();
                iterCount = _run;
                index = _changes.Count;
                return changes;
            }
        }

        public static bool QuickCheck(string path)
        {
            return Check(path, "PRAGMA quick_check");
        }

        public static bool IntegrityCheck(string path)
        {
            return Check(path, "PRAGMA integrity_check");
        }

        public static bool Compact(string path)
        {
            return Check(path, "VACUUM");
        }

        public static bool Reindex(string path)
        {
            return Check(path, "REINDEX");
        }

        public static void ReadAttachment(string path, string id, out object data, out int size)
        {
            List<Dictionary<string, object>> rows = Query(path, "SELECT data FROM Attachment WHERE id=@p0", id);
            // A missing id, or data that is not a blob, gives null and size 0.
            data = rows.Count > 0 ? rows[0]["data"] as byte[] : null;
            size = data == null ? 0 : ((byte[])data).Length;
        }

        public static void WriteAttachment(string path, string id, object data)
        {
            // INSERT OR REPLACE overwrites an attachment with the same id.
            Query(path, "INSERT OR REPLACE INTO Attachment (id, data) VALUES (@p0, @p1)", id, data);
        }

        public static void DeleteAttachment(string path, string id)
        {
            Query(path, "DELETE FROM Attachment WHERE id=@p0", id);
        }

        /// <summary>
        /// Hands the database file to the shared file system's real-time I/O.
        /// </summary>
        public static void RealTimeIO(string path)
        {
            // Read access with ReadWrite sharing lets the file open even when others have it open
            // for writing; the handle is closed once the call returns.
            using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                FileMethods.RealTimeIO(file.SafeFileHandle);
            }
        }

        /// <summary>
        /// The open connection of a database file; SQLite itself takes '/' only.
        /// </summary>
        internal static SqliteConnection Connection(string path)
        {
            lock (_lock)
            {
                string file = UnixPath(path);
                SqliteConnection connection;
                // Connections open on first use and stay open until Close, so each file has a
                // single shared connection.
                if (!_connections.TryGetValue(file, out connection))
                {
                    connection = new SqliteConnection("Data Source=" + file);
                    connection.Open();
                    _connections.Add(file, connection);
                }
                return connection;
            }
        }

        private static string UnixPath(string path)
        {
            // Backslashes become '/' and the path is made absolute, giving one key per file
            // whichever separator a caller used.
            return Path.GetFullPath(path.Replace('\\', '/'));
        }

        private static void Execute(string path, string[] sql)
        {
            lock (_lock)
            {
                // Statements run in order within one lock hold, so no other query falls between
                // them.
                foreach (string statement in sql)
                    Query(path, statement);
            }
        }

        private static bool Check(string path, string sql)
        {
            try
            {
                List<Dictionary<string, object>> rows = Query(path, sql);
                // Statements that give no rows, such as VACUUM and REINDEX, succeed. The checks
                // pass when the first row holds 'ok', as SQLite reports for a sound database, and
                // any other report fails.
                return rows.Count == 0 || rows[0].ContainsValue("ok");
            }
            catch (Exception e)
            {
                // Failures are logged and returned as false rather than thrown.
                LogAccess.WarningMsg("DBCoreAccess '{0}' on '{1}' failed: {2}", sql, path, e.Message);
                return false;
            }
        }
    }
}
