using System;
using System.IO;
using Microsoft.Win32;
using Mono.Data.Sqlite;
using IxmeZo.MetadataAdmin;
using IxmeZo.Mseries.MetadataSrv;
using Xunit;

namespace MetadataSrv.Tests
{
    /// <summary>
    /// The service as the start makes it, with the shipped single-server settings, and a client over Remoting.
    /// One MetadataServer per process: its volume map is static.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public const string Url = "tcp://127.0.0.1:50000/IMetadataSrvAdmin";
        public MetadataServer Server;

        public ServiceFixture()
        {
            // A scratch clip left by an earlier run, with its row; the start's clean-up removes both.
            string db = "/tmp/mseries/vol/media/media.db";
            Directory.CreateDirectory("/tmp/mseries/vol/media/default/~rec.cmf");
            DBCoreAccess.CreateMediaDB(db);
            DBCoreAccess.SetVolumeInfo("V:", db);
            DBCoreAccess.PostUpdate("<ns:Notice ClientId=\"test\" DatasetName=\"V:\" sql=\"INSERT OR IGNORE INTO MovieGroup VALUES ('bin-default', 'default', 'root')\"/>");
            DBCoreAccess.PostUpdate("<ns:Notice ClientId=\"test\" DatasetName=\"V:\" sql=\"INSERT OR IGNORE INTO Movie VALUES ('movie-rec', '~rec', 'bin-default', 'DoneConstruction')\"/>");
            DBCoreAccess.Close(db);

            Server = Program.Start("single");
            // QuickTime reference files for the reference file test; read when the first asset call starts.
            Registry.LocalMachine.OpenSubKey("SOFTWARE\\IxmeZo Group\\MAN", true).SetValue("ReferenceFileType", 1);
        }

        public T Client<T>()
        {
            return (T)Activator.GetObject(typeof(T), Url);
        }

        public string Register(string name)
        {
            string clientId = Guid.NewGuid().ToString();
            Client<IMetadataSrv2>().RegisterClientEx("client-machine", name, "pw", "", false, clientId);
            return clientId;
        }

        public static string Xml(string assetId, bool locked = false)
        {
            return string.Format("<Asset AssetId=\"{0}\" MovieId=\"m-{0}\"><Attributes Locked=\"{1}\" Construction=\"DoneConstruction\"/></Asset>", assetId, locked ? "true" : "false");
        }

        /// <summary>
        /// A new bin under V:\media, as the client names it and as it lies on disk.
        /// </summary>
        public static string NewBin(out string folder)
        {
            string name = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
            folder = "/tmp/mseries/vol/media/" + name;
            return @"V:\media\" + name;
        }

        public static object Scalar(string sql)
        {
            using (SqliteConnection connection = new SqliteConnection("Data Source=/tmp/mseries/vol/media/media.db"))
            {
                connection.Open();
                return new SqliteCommand(sql, connection).ExecuteScalar();
            }
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
