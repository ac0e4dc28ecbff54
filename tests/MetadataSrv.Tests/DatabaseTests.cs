/*
 * Checks the change feed and storage of the running service and its media database. Notices posted
 * through IMetadataSrv2.AddNotice are read back from the change feed by position, and
 * ServiceFixture.Scalar confirms what landed in the file. Other tests cover a rejected notice, the
 * start's scratch-clip clean-up, attachment storage beside a clip, and DBCoreAccess's quick and
 * integrity checks on a file with overwritten bytes.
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
    public class DatabaseTests
    {
        private readonly ServiceFixture _service;
        private readonly IMetadataSrv2 _srv;

        public DatabaseTests(ServiceFixture service)
        {
            _service = service;
            _srv = service.Client<IMetadataSrv2>();
        }

        /// <summary>
        /// Wraps raw SQL as a Notice for volume V: without substituting any id.
        /// </summary>
        private static string Notice(string sql)
        {
            return string.Format("<ns:Notice ClientId=\"test\" DatasetName=\"V:\" sql=\"{0}\"/>", sql);
        }

        [Fact]
        public void NoticeIsAppliedAndReadBackFromThePosition()
        {
            uint iterCount = 0;
            int index = 0;
            // Reading from 0,0 moves iterCount and index to the feed's current end, so later reads
            // from them return only what comes after.
            _srv.GetServerChanges(ref iterCount, ref index);
            string id = Guid.NewGuid().ToString("N");
            _srv.AddNotice(Notice(string.Format("INSERT INTO MovieGroup VALUES ('{0}', 'b{0}', 'root')", id)));
            _srv.AddNotice(Notice(string.Format("INSERT INTO Movie VALUES ('m{0}', 'clip', '{0}', 'DoneConstruction')", id)));

            uint fromStart = 0;
            int startIndex = 0;
            // A second position, starting from the beginning, reads the whole feed.
            string[] all = (string[])_srv.GetServerChanges(ref fromStart, ref startIndex);
            // Other tests share the feed, so only entries carrying this id are counted.
            string[] changes = Array.FindAll((string[])_srv.GetServerChanges(ref iterCount, ref index), c => c.Contains(id));
            Assert.Equal(2, changes.Length);
            Assert.Contains("INSERT INTO Movie VALUES ('m" + id, changes[1]);
            // The Movie insert, posted last, is the newest entry in the full feed.
            Assert.Equal(changes[1], all[all.Length - 1]);
            // Both reads reached the same end, so the two positions agree.
            Assert.Equal(startIndex, index);
            // A further read from the end returns nothing new for this id.
            Assert.DoesNotContain((string[])_srv.GetServerChanges(ref iterCount, ref index), c => c.Contains(id));
            Assert.Equal("clip", ServiceFixture.Scalar(string.Format("SELECT name FROM Movie WHERE binId='{0}'", id)));
        }

        [Fact]
        public void BrokenNoticeIsRefusedAndNotInTheFeed()
        {
            uint iterCount = 0;
            int index = 0;
            _srv.GetServerChanges(ref iterCount, ref index);
            // The notice names a table that does not exist, so AddNotice throws and nothing is
            // appended to the feed.
            Assert.Throws<MetadataException>(() => _srv.AddNotice(Notice("INSERT INTO NoSuchTable VALUES (1)")));
            Assert.DoesNotContain((string[])_srv.GetServerChanges(ref iterCount, ref index), c => c.Contains("NoSuchTable"));
        }

        [Fact]
        public void ScratchClipsAreCleanedAtStart()
        {
            // Polls up to 20 times at 250 ms, about 5 s, until no movie-rec row is left. Scalar
            // returns an object, hence the string comparison.
            for (int i = 0; i < 20 && ServiceFixture.Scalar("SELECT count(*) FROM Movie WHERE id='movie-rec'").ToString() != "0"; i++)
                Thread.Sleep(250);
            Assert.False(Directory.Exists("/tmp/mseries/vol/media/default/~rec.cmf"));
            Assert.Equal(0L, ServiceFixture.Scalar("SELECT count(*) FROM Movie WHERE id='movie-rec'"));
        }

        [Fact]
        public void AttachmentsRoundTrip()
        {
            string ann = _service.Register("ann");
            string folder;
            string bin = ServiceFixture.NewBin(out folder);
            _srv.CreateBin(ann, bin);
            // Xml gives the asset the id att1, which the attachment calls below address.
            _srv.CreateAsset(ann, bin + @"\clip", ServiceFixture.Xml("att1"));
            bool valid;
            _srv.WriteAttachment(ann, "att1", "notes", new byte[] { 7, 8, 9 });
            Assert.Equal(new byte[] { 7, 8, 9 }, (byte[])_srv.ReadAttachment(ann, "att1", "notes", out valid));
            Assert.True(valid);
            // Attachments are stored in attachments.db inside the clip's .cmf folder on disk.
            Assert.True(File.Exists(folder + "/clip.cmf/attachments.db"));

            _srv.DeleteAttachment(ann, "att1", "notes");
            // Reading a deleted attachment sets valid to false.
            _srv.ReadAttachment(ann, "att1", "notes", out valid);
            Assert.False(valid);
            _srv.CloseAsset(ann, "att1");
        }

        [Fact]
        public void DamagedDatabaseFailsTheChecks()
        {
            string db = "/tmp/mseries/damaged.db";
            File.Delete(db);
            DBCoreAccess.CreateMediaDB(db);
            DBCoreAccess.Close(db);
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + db))
            {
                connection.Open();
                // The overwrite below indexes up to 12287, so the file has to be at least 12288
                // bytes long, and the 300 rows are what grow it.
                for (int i = 0; i < 300; i++)
                    new SqliteCommand(string.Format("INSERT INTO Movie VALUES ('{0}', 'clip{0}', 'bin', 'DoneConstruction')", i), connection).ExecuteNonQuery();
            }
            Assert.True(DBCoreAccess.QuickCheck(db));
            // Close releases DBCoreAccess's hold on the path before the bytes are rewritten.
            DBCoreAccess.Close(db);

            byte[] bytes = File.ReadAllBytes(db);
            // Overwrites every byte from 4104 through 12287 with the same value.
            for (int i = 4096 + 8; i < 4096 * 3; i++)
                bytes[i] = 0x5A;
            File.WriteAllBytes(db, bytes);
            Assert.False(DBCoreAccess.QuickCheck(db));
            Assert.False(DBCoreAccess.IntegrityCheck(db));
            DBCoreAccess.Close(db);
        }
    }
}
