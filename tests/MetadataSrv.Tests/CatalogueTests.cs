/*
 * Runs catalogue queries over a bin tree that is new for each test. The constructor posts notices
 * through IMetadataSrv2.AddNotice, and each test reads the result back through the IMetadataCache
 * client, so every check depends on those notices having reached the cache. The tests cover
 * enumeration and paging through result handles, lookups between ids and paths with rename and
 * removal, an access rule filtering asset rows, and a snapshot copy whose feed position picks up a
 * later notice.
 */
using System;
using System.IO;
using System.Threading;
using IxmeZo.MetadataAdmin;
using IxmeZo.Mseries.MetadataSrv;
using Mono.Data.Sqlite;
using Xunit;

namespace MetadataSrv.Tests
{
    [Collection("service")]
    public class CatalogueTests
    {
        private readonly ServiceFixture _service;
        private readonly IMetadataSrv2 _srv;
        private readonly IMetadataCache _cache;
        private readonly string _a;
        private readonly string _id;

        /// <summary>
        /// Bins 'a' and 'a\b' (a new name each test) and three movies in 'a', made through AddNotice.
        /// </summary>
        public CatalogueTests(ServiceFixture service)
        {
            _service = service;
            _srv = service.Client<IMetadataSrv2>();
            _cache = service.Client<IMetadataCache>();
            // Eight hex characters of a new GUID keep each test's ids apart in the shared
            // database, and every SQL template receives them through {0}.
            _id = Guid.NewGuid().ToString("N").Substring(0, 8);
            _a = "c" + _id;
            AddNotice("INSERT INTO MovieGroup VALUES ('a{0}', 'c{0}', 'root')");
            // The child bin 'b{id}' is named 'b' and sits under 'a{id}', so its path is
            // V:\media\c{id}\b.
            AddNotice("INSERT INTO MovieGroup VALUES ('b{0}', 'b', 'a{0}')");
            for (int i = 1; i <= 3; i++)
                AddNotice("INSERT INTO Movie VALUES ('m" + i + "{0}', 'clip" + i + "', 'a{0}', 'DoneConstruction')");
        }

        private void AddNotice(string sql)
        {
            // The inner Format puts _id into the SQL, and the outer one wraps that SQL as a Notice
            // for volume V:.
            _srv.AddNotice(string.Format("<ns:Notice ClientId=\"test\" DatasetName=\"V:\" sql=\"{0}\"/>", string.Format(sql, _id)));
        }

        [Fact]
        public void EnumerateAndPage()
        {
            int count;
            _cache.EnumerateVolumes("test", out count);
            Assert.Equal(1, count);
            // Only the child bin b sits under c{id}, hence a count of 1.
            _cache.EnumerateBins("test", @"V:\media\" + _a, out count);
            Assert.Equal(1, count);

            ushort result = _cache.EnumerateAssets(_service.Register("ann"), @"V:\media\" + _a, out count);
            Assert.Equal(3, count);
            Assert.Equal(3, _cache.GetNumAssets(@"V:\media\" + _a));
            // Starting at 0 and asking for 2 returns 2 of the 3 rows, with clip2 among them.
            string page = (string)_cache.GetXmlResults(result, 0, 2, out count);
            Assert.Equal(2, count);
            Assert.Contains("name=\"clip2\"", page);
            // Asking for 2 values from index 2 of 3 rows leaves only clip3, so count drops to 1.
            Assert.Equal(new object[] { "clip3" }, (object[])_cache.GetResultProperty(result, "name", 2, 2, out count));
            Assert.Equal(1, count);

            _cache.CloseResults(result);
            // Once the handle is closed it no longer resolves, and paging it throws.
            Assert.Throws<MetadataException>(() => _cache.GetXmlResults(result, 0, 2, out count));
        }

        [Fact]
        public void IdsAndPathsRoundTrip()
        {
            // An asset's path is its bin's path, then the movie name, then .cmf.
            string clip = @"V:\media\" + _a + @"\clip1.cmf";
            Assert.Equal("m1" + _id, _cache.GetAssetId(clip));
            Assert.Equal(clip, _cache.GetAssetPath("V:", "m1" + _id));
            Assert.Equal("b" + _id, _cache.GetBinId(@"V:\media\" + _a + @"\b"));
            Assert.Equal(@"V:\media\" + _a + @"\b", _cache.GetBinPath("V:", "b" + _id));
            string assetId, binId;
            Assert.False(_cache.TryGetAssetId(@"V:\media\" + _a + @"\none.cmf", out assetId, out binId));

            // RenameId moves the id to a new path. The lookups after it check both directions and
            // check that the old path no longer resolves.
            _cache.RenameId("m1" + _id, @"V:\media\" + _a + @"\renamed.cmf");
            Assert.Equal(@"V:\media\" + _a + @"\renamed.cmf", _cache.GetAssetPath("V:", "m1" + _id));
            Assert.True(_cache.TryGetAssetId(@"V:\media\" + _a + @"\renamed.cmf", out assetId, out binId));
            Assert.Equal("m1" + _id, assetId);
            Assert.False(_cache.TryGetAssetId(clip, out assetId, out binId));

            _cache.RemoveId("m2" + _id);
            Assert.False(_cache.TryGetAssetId(@"V:\media\" + _a + @"\clip2.cmf", out assetId, out binId));
            // After RemoveId, TryGetAssetId reports false, while GetAssetPath throws.
            Assert.Throws<MetadataException>(() => _cache.GetAssetPath("V:", "m2" + _id));
        }

        [Fact]
        public void AccessRuleExcludesTheBinsRows()
        {
            string ann = _service.Register("ann");
            string bob = _service.Register("bob");
            // Ann creates the bin at the path the constructor's notices already made, and the rule
            // is then set on it.
            _srv.CreateBin(ann, @"V:\media\" + _a);
            _srv.SetAccessRules(ann, @"V:\media\" + _a, "<AccessRules><Rule Identity=\"ann\" Permission=\"Read\" Access=\"Deny\"/></AccessRules>");
            int count;
            _cache.EnumerateAssets(ann, @"V:\media\" + _a, out count);
            // The Deny rule names only ann, so her enumeration is empty while bob still sees all
            // three rows.
            Assert.Equal(0, count);
            _cache.EnumerateAssets(bob, @"V:\media\" + _a, out count);
            Assert.Equal(3, count);
        }

        [Fact]
        public void SnapshotMatchesTheFeedPosition()
        {
            object snapshot;
            uint iterCount;
            int index;
            _cache.Copy("V:", 0, out snapshot, out iterCount, out index);
            // Copy hands back the snapshot as a file path, and backslashes become slashes for the
            // Sqlite data source.
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + ((string)snapshot).Replace('\\', '/')))
            {
                connection.Open();
                Assert.Equal(3L, new SqliteCommand(string.Format("SELECT count(*) FROM Movie WHERE binId='a{0}'", _id), connection).ExecuteScalar());
            }

            AddNotice("INSERT INTO Movie VALUES ('m4{0}', 'clip4', 'a{0}', 'DoneConstruction')");
            string[] changes = new string[0];
            // Polls up to 40 times at 100 ms, about 4 s, for the new notice to appear in the feed.
            for (int i = 0; i < 40 && changes.Length == 0; i++)
            {
                Thread.Sleep(100);
                // GetChanges advances its ref arguments, so the loop passes copies. Each poll
                // restarts from the snapshot's position, which means the one change found is m4
                // alone.
                uint it = iterCount;
                int at = index;
                changes = (string[])_cache.GetChanges(ref it, ref at, 100, false);
            }
            Assert.Single(changes);
            Assert.Contains("'m4" + _id + "'", changes[0]);
        }
    }
}
