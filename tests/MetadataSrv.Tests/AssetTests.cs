/*
 * Exercises the asset and bin calls of a running service through IMetadataSrv2, checking both the
 * files left on disk and the error messages of refusals. Each test gets client "ann" and a fresh
 * bin from the shared ServiceFixture. Background work, such as flushed XML, reference files and
 * removal of deleted folders, is awaited by polling. Refused asserts a MetadataException whose
 * message contains the given text.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using IxmeZo.MetadataAdmin;
using IxmeZo.Mseries.MetadataSrv;
using Xunit;

namespace MetadataSrv.Tests
{
    /// <summary>
    /// xUnit shares one ServiceFixture across the "service" collection and runs its tests one at a
    /// time.
    /// </summary>
    [Collection("service")]
    public class AssetTests
    {
        private const uint ReadOnly = AssetWriteFilter.PdrOpenReadOnly;
        private const uint ReadWrite = AssetWriteFilter.PdrOpenReadWrite;
        private const uint Exclusive = AssetWriteFilter.PdrOpenExclusive;

        private readonly ServiceFixture _service;
        private readonly IMetadataSrv2 _srv;
        private readonly string _ann;
        private readonly string _bin;
        private readonly string _folder;

        /// <summary>
        /// xUnit builds a new instance per test, so each test registers ann again and gets its own
        /// empty bin.
        /// </summary>
        public AssetTests(ServiceFixture service)
        {
            _service = service;
            _srv = service.Client<IMetadataSrv2>();
            _ann = service.Register("ann");
            _bin = ServiceFixture.NewBin(out _folder);
            _srv.CreateBin(_ann, _bin);
        }

        private static void Refused(string message, Action call)
        {
            MetadataException e = Assert.Throws<MetadataException>(() => call());
            Assert.Contains(message, e.Message);
        }

        private static bool Eventually(Func<bool> done)
        {
            // Polls up to 60 times at 500 ms, about 30 seconds, then checks once more so the
            // result reflects the final state.
            for (int i = 0; i < 60 && !done(); i++)
                Thread.Sleep(500);
            return done();
        }

        [Fact]
        public void CreateExistsStateAndDelete()
        {
            // Creating makes the "clip1.cmf" folder with "clip1.xml" and leaves the asset open to
            // its creator, which is why the delete below is refused until CloseAsset.
            _srv.CreateAsset(_ann, _bin + @"\clip1", ServiceFixture.Xml("c1"));
            Assert.True(File.Exists(_folder + "/clip1.cmf/clip1.xml"));
            Refused("already exists", () => _srv.CreateAsset(_ann, _bin + @"\clip1", ServiceFixture.Xml("c1")));
            Assert.True(_srv.AssetExists(_ann, _bin + @"\clip1"));
            Assert.Contains("Exists=\"true\" Open=\"true\"", _srv.GetAssetState(_ann, "c1", _bin + @"\clip1", 0));
            // Passing the path where the id goes still finds the asset.
            Assert.Contains("Exists=\"true\"", _srv.GetAssetState(_ann, _bin + @"\clip1", _bin + @"\clip1", 0));

            Refused("is in use", () => _srv.DeleteAsset(_ann, _bin + @"\clip1"));
            _srv.CloseAsset(_ann, "c1");
            // FileShare.None on the .mov makes the delete fail, naming that file.
            using (File.Open(_folder + "/clip1.cmf/clip1.mov", FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                Refused("(.mov) is in use", () => _srv.DeleteAsset(_ann, _bin + @"\clip1"));
            _srv.DeleteAsset(_ann, _bin + @"\clip1");
            Assert.False(_srv.AssetExists(_ann, _bin + @"\clip1"));
            // A deleted asset's folder is first renamed to ".del" and removed later in the
            // background.
            Assert.True(Eventually(() => !Directory.Exists(_folder + "/clip1.del")), "the clean-up removes the .del folder");
        }

        [Fact]
        public void BinsAreCreatedAndDeleted()
        {
            Assert.True(_srv.BinExists(_ann, _bin));
            Refused("already exists", () => _srv.CreateBin(_ann, _bin));
            _srv.DeleteBin(_ann, _bin);
            Assert.False(_srv.BinExists(_ann, _bin));
            // A deleted bin likewise leaves a ".bdel" folder that later disappears.
            Assert.True(Eventually(() => !Directory.Exists(_folder + ".bdel")));
        }

        [Fact]
        public void OpenReadWriteThenSecondClientAndExclusive()
        {
            string bob = _service.Register("bob");
            _srv.CreateAsset(_ann, _bin + @"\clip2", ServiceFixture.Xml("c2"));
            _srv.CloseAsset(_ann, "c2");
            bool readWrite;
            Assert.Contains("AssetId=\"c2\"", _srv.OpenAsset(_ann, _bin + @"\clip2", ReadWrite, out readWrite));
            Assert.True(readWrite);
            // Bob opens by path with the "?c2" id suffix while ann holds it read-write, so bob
            // only reads and a write by bob is refused.
            _srv.OpenAsset(bob, _bin + @"\clip2?c2", ReadWrite, out readWrite);
            Assert.False(readWrite);
            Refused("does not have write access", () => _srv.WriteThumbnail(bob, "c2", new byte[] { 1 }));
            Refused("is already open", () => _srv.OpenAsset(bob, _bin + @"\clip2?c2", Exclusive, out readWrite));
            Refused("does not exist", () => _srv.OpenAsset(bob, _bin + @"\missing", ReadOnly, out readWrite));
            _srv.CloseAsset(_ann, "c2");
            bool valid;
            // No thumbnail was ever written, so the result is null and valid is false.
            Assert.Null(_srv.ReadThumbnail(bob, "c2", _bin + @"\clip2", out valid));
            Assert.False(valid);
            _srv.CloseAsset(bob, "c2");

            // an asset in the namespaced schema, which has no plain Asset element
            _srv.CreateAsset(_ann, _bin + @"\pdr", "<XML xmlns=\"PdrDB__1.0\"><Data><Movie MovieId=\"p1\"/></Data></XML>");
            // Bob gets read-only because ann still has p1 open from CreateAsset.
            Assert.Contains("MovieId=\"p1\"", _srv.OpenAsset(bob, _bin + @"\pdr?p1", ReadWrite, out readWrite));
            Assert.False(readWrite);
            _srv.CloseAsset(bob, "p1");
            _srv.CloseAsset(_ann, "p1");
        }

        [Fact]
        public void ModifyIsFlushedAndLockingMakesTheXmlReadOnly()
        {
            string xmlPath = _folder + "/clip3.cmf/clip3.xml";
            _srv.CreateAsset(_ann, _bin + @"\clip3", ServiceFixture.Xml("c3"));
            _srv.ModifyAsset(_ann, "c3", _bin + @"\clip3", ReadWrite, "<Asset AssetId=\"c3\" MovieId=\"m-c3\" Title=\"new\"><Attributes Locked=\"false\" Construction=\"DoneConstruction\"/></Asset>", null);
            // ModifyAsset returns before the XML is on disk, so the test waits for the flush.
            Assert.True(Eventually(() => File.ReadAllText(xmlPath).Contains("Title=\"new\"")), "the flush thread writes the new XML");
            Assert.True(Eventually(() => File.Exists(_folder + "/clip3.cmf/clip3.mov")), "a QuickTime reference file is written");

            // Xml("c3", true) locks the asset, which marks the XML file read-only and later
            // refuses its deletion. Modifying with an unlocked document clears the flag.
            _srv.ModifyAsset(_ann, "c3", _bin + @"\clip3", ReadWrite, ServiceFixture.Xml("c3", true), null);
            Assert.True((File.GetAttributes(xmlPath) & FileAttributes.ReadOnly) != 0);
            _srv.CloseAsset(_ann, "c3");
            Refused("is locked", () => _srv.DeleteAsset(_ann, _bin + @"\clip3"));

            bool readWrite;
            _srv.OpenAsset(_ann, _bin + @"\clip3", ReadWrite, out readWrite);
            _srv.ModifyAsset(_ann, "c3", _bin + @"\clip3", ReadWrite, ServiceFixture.Xml("c3"), null);
            Assert.True((File.GetAttributes(xmlPath) & FileAttributes.ReadOnly) == 0);
            _srv.CloseAsset(_ann, "c3");
        }

        [Fact]
        public void ReferenceFileThatCannotBeWrittenDoesNotHoldUpDelete()
        {
            _srv.CreateAsset(_ann, _bin + @"\clipR", ServiceFixture.Xml("cR"));
            // A folder where "clipR.mov" would go makes the reference-file write fail.
            Directory.CreateDirectory(_folder + "/clipR.cmf/clipR.mov");
            _srv.ModifyAsset(_ann, "cR", _bin + @"\clipR", ReadWrite, ServiceFixture.Xml("cR"), null);
            _srv.CloseAsset(_ann, "cR");
            Thread.Sleep(1000);
            // The delete must finish within 20 seconds despite that failed write.
            Assert.True(Task.Run(() => _srv.DeleteAsset(_ann, _bin + @"\clipR")).Wait(20000), "the delete does not wait for a failed reference file");
        }

        [Fact]
        public void MoveAndRename()
        {
            string otherFolder;
            string other = ServiceFixture.NewBin(out otherFolder);
            _srv.CreateBin(_ann, other);
            _srv.CreateAsset(_ann, _bin + @"\clip4", ServiceFixture.Xml("c4"));
            // An empty bin id moves the asset by its new path alone, into the other bin under a
            // new name.
            _srv.MoveAsset(_ann, "c4", "", other + @"\clip5");
            Assert.False(Directory.Exists(_folder + "/clip4.cmf"));
            Assert.True(File.Exists(otherFolder + "/clip5.cmf/clip5.xml"));

            // Rename keeps the asset in its current bin, the one it was moved to, and the id stays
            // "c4".
            _srv.RenameAsset(_ann, "c4", "clip6");
            Assert.True(File.Exists(otherFolder + "/clip6.cmf/clip6.xml"));
            _srv.CloseAsset(_ann, "c4");
        }

        [Fact]
        public void ThumbnailIsTheLastOneWritten()
        {
            _srv.CreateAsset(_ann, _bin + @"\clip7", ServiceFixture.Xml("c7"));
            _srv.WriteThumbnail(_ann, "c7", new byte[10]);
            _srv.WriteThumbnail(_ann, "c7", new byte[] { 1, 2, 3, 4, 5 });
            bool valid;
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, (byte[])_srv.ReadThumbnail(_ann, "c7", _bin + @"\clip7", out valid));
            _srv.CloseAsset(_ann, "c7");
            // The last of the two thumbnails is still returned after the asset is closed, and
            // valid is true.
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, (byte[])_srv.ReadThumbnail(_ann, "c7", _bin + @"\clip7", out valid));
            Assert.True(valid);
        }

        [Fact]
        public void DeleteFilesOnlyInsideTheAssetFolder()
        {
            _srv.CreateAsset(_ann, _bin + @"\clip8", ServiceFixture.Xml("c8"));
            File.WriteAllText(_folder + "/clip8.cmf/a.mxf", "essence");
            File.WriteAllText(_folder + "/clip8.cmf/a_mxf.idx", "index");
            // Deleting "a.mxf" also removes its "a_mxf.idx" index, while a name that climbs out
            // with ".." is refused.
            _srv.DeleteFiles(_ann, "c8", new[] { "a.mxf" });
            Assert.False(File.Exists(_folder + "/clip8.cmf/a.mxf"));
            Assert.False(File.Exists(_folder + "/clip8.cmf/a_mxf.idx"));
            Refused("not inside asset folder", () => _srv.DeleteFiles(_ann, "c8", new[] { @"..\x.mxf" }));
            _srv.CloseAsset(_ann, "c8");
        }

        [Fact]
        public void BinOverItsQuotaRefusesCreate()
        {
            string quota = "/tmp/mseries/vol/media/quota";
            Directory.CreateDirectory(quota);
            // Puts 2048 bytes in the quota folder before creating an asset under V:\media\quota,
            // which the service refuses.
            File.WriteAllBytes(quota + "/essence", new byte[2048]);
            Refused("Not enough quota", () => _srv.CreateAsset(_ann, @"V:\media\quota\clip9", ServiceFixture.Xml("c9")));
        }
    }
}
