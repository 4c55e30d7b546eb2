/*
 * Runs the helper's metadata, compression and patch-creation jobs on a ProcessManager and checks
 * what they produce. Each job is started, awaited until the background worker goes idle, and then
 * judged by ProcessStatus. For metadata and patch jobs, the resulting manifest arrives as JSON in
 * ProcessStatus.Content and is deserialized into Manifest. Compressed output is checked by
 * decompressing each .zs file with Zstandard. Patches are checked by applying them with
 * PatchManager and comparing folder contents byte for byte. Every test builds its own folders
 * under fresh temporary directories, so tests share no files.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Newtonsoft.Json;
using SharedLib.Data;
using SharedLib.Data.WebHelper;
using SolviLix.AppManagement.Update;
using Xunit;
using Zstandard.Net;
using static FwESI_Install_Helper.Tests.TestUtil;

namespace FwESI_Install_Helper.Tests
{
    public class PatchAndCompressionTests
    {
        /// <summary>
        /// Against NewVersion this folder has one changed file (a.txt), one unchanged file
        /// (sub/same.txt), one removed file (old.txt) and one added file (new/n.txt), so a patch
        /// between the two exercises each kind of change.
        /// </summary>
        private static string OldVersion() => MakeFiles(TempDir(), ("a.txt", "one"), ("sub/same.txt", "same"), ("old.txt", "gone"));

        private static string NewVersion() => MakeFiles(TempDir(), ("a.txt", "two"), ("sub/same.txt", "same"), ("new/n.txt", "fresh"));

        /// <summary>
        /// Starts patch creation on its own manager and waits for it. A finished patch run is
        /// expected to leave CreatePatch as the active status, with the patch manifest in Content.
        /// </summary>
        private static Manifest CreatePatch(PatchRequest request)
        {
            var processManager = NewProcessManager();
            Assert.True(processManager.StartPatchCreation(request));
            WaitFor(processManager);
            Assert.Equal(EHelperProcessStatus.CreatePatch, processManager.ProcessStatus.ActiveProcessStatus);
            return JsonConvert.DeserializeObject<Manifest>(processManager.ProcessStatus.Content!)!;
        }

        [Fact]
        public void MetadataListsTheFilesWithoutModulesAndWritesSignatures()
        {
            // The module folder mod and the helper's own fwesi_manifest.json sit beside the
            // ordinary files, so the assertions below show that both are left out of the list.
            string dir = MakeFiles(TempDir(), ("a.txt", "abc"), ("sub/b.txt", "hello"), ("mod/m.txt", "module"), ("fwesi_manifest.json", "{}"));

            var manifest = Metadata(NewProcessManager(), new MetadataRequest
                { DirPath = dir, Version = "2.0", Modules = new() { "mod" }, CreateSignatures = true, IsModule = true });

            Assert.Equal(new[] { "a.txt", "sub/b.txt" }, manifest.MetaDataList.Select(m => m.RelativePath));
            Assert.Equal("b.txt", manifest.MetaDataList[1].FileName);
            // 8 is the 3 bytes of "abc" plus the 5 bytes of "hello"; the module file and the
            // manifest do not count toward the size.
            Assert.Equal(8, manifest.UncompressedSize);
            Assert.True(manifest.IsModule);
            Assert.Equal("2.0", manifest.Version);
            var signatures = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(Path.Combine(dir, "fwesi_signatures.json")))!;
            // A signature is the uppercase hex SHA-256 of the file's bytes, keyed by its relative
            // path with forward slashes.
            Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(dir, "sub/b.txt")))), signatures["sub/b.txt"]);
            // Exactly two entries, so the module file and the manifest get no signature either.
            Assert.Equal(2, signatures.Count);
        }

        [Fact]
        public void MetadataOfAMissingFolderEndsFailedWithoutManifest()
        {
            var processManager = NewProcessManager();
            // The start call is accepted even though the folder does not exist; the failure shows
            // only in the status once the worker has ended.
            Assert.True(processManager.StartMetadataCreation(new MetadataRequest { DirPath = Path.Combine(TempDir(), "missing") }));
            WaitFor(processManager);

            Assert.Equal(EHelperProcessStatus.Failed, processManager.ProcessStatus.ActiveProcessStatus);
            Assert.Null(processManager.ProcessStatus.Content);
        }

        [Fact]
        public void CompressedFolderDecompressesToTheOriginalFiles()
        {
            // The nested sub/deep path checks that compression keeps the folder structure in the
            // target.
            string dir = MakeFiles(TempDir(), ("a.txt", "abc abc abc"), ("sub/deep/b.txt", "hello"));
            var processManager = NewProcessManager();
            // One manager runs the metadata and compression jobs one after the other, since each
            // wait lasts until the worker is idle.
            var manifest = Metadata(processManager, new MetadataRequest { DirPath = dir, CreateSignatures = true });
            string target = TempDir();

            Assert.True(processManager.StartCompressDir(new CompressionRequest
                { SourceDir = dir, TargetDir = target, Manifest = manifest, CopySignatures = true, Version = "1.2" }));
            WaitFor(processManager);

            var written = JsonConvert.DeserializeObject<Manifest>(File.ReadAllText(Path.Combine(target, "fwesi_manifest.json")))!;
            Assert.Equal("1.2", written.Version);
            // The manifest's total compressed size must equal the sum of the per-file sizes; for
            // example, files of 20 and 14 bytes give 34.
            Assert.Equal(written.MetaDataList.Sum(m => m.CompressedSize), written.CompressedSize);
            foreach (var file in written.MetaDataList)
            {
                string compressed = Path.Combine(target, file.RelativePathCompressed!);
                // Each file is compressed on its own into its relative path plus ".zs", not into a
                // single archive.
                Assert.Equal(file.RelativePath + ".zs", file.RelativePathCompressed);
                Assert.Equal(new FileInfo(compressed).Length, file.CompressedSize);
                using var decompressor = new ZstandardStream(File.OpenRead(compressed), CompressionMode.Decompress);
                Assert.Equal(File.ReadAllText(Path.Combine(dir, file.RelativePath)), new StreamReader(decompressor).ReadToEnd());
            }

            Assert.True(File.Exists(Path.Combine(target, "fwesi_signatures.json")));

            // a source folder without the manifest's files
            Assert.True(processManager.StartCompressDir(new CompressionRequest { SourceDir = TempDir(), TargetDir = TempDir(), Manifest = manifest }));
            // Polls ProcessCompleted rather than the worker's busy flag.
            Until(() => processManager.ProcessStatus.ProcessCompleted);
            Assert.Equal(EHelperProcessStatus.Failed, processManager.ProcessStatus.ActiveProcessStatus);
        }

        [Fact]
        public void PatchAppliedToTheOldVersionGivesTheNewOne()
        {
            string oldDir = OldVersion(), newDir = NewVersion(), patchDir = TempDir();

            var manifest = CreatePatch(new PatchRequest { FromVersionDir = oldDir, ToVersionDir = newDir, OutputDir = patchDir, FromVersion = "1.0", ToVersion = "1.1" });

            // The unchanged sub/same.txt is left out; only changed and added files go into the
            // patch.
            Assert.Equal(new[] { "a.txt", "new/n.txt" }, manifest.MetaDataList.Select(m => m.RelativePath));
            Assert.Equal(new[] { "old.txt" }, manifest.RemovedFiles);
            // The patch folder holds just those two files; ReadFiles ignores the manifest and
            // signatures files.
            Assert.Equal(new[] { "a.txt", "new/n.txt" }, ReadFiles(patchDir).Keys.Order());
            // ApplyPatch changes oldDir in place, so the comparison after it shows that a.txt was
            // replaced, new/n.txt was added and old.txt was deleted.
            new PatchManager(NewProcessManager()).ApplyPatch(oldDir, patchDir);
            Assert.Equal(ReadFiles(newDir), ReadFiles(oldDir));
        }

        [Fact]
        public void PatchFromMetadataNeedsOnlyTheSignaturesOfTheOldVersion()
        {
            string oldDir = OldVersion(), signaturesOnly = TempDir();
            Metadata(NewProcessManager(), new MetadataRequest { DirPath = oldDir, CreateSignatures = true });
            // The folder gets the old version's signatures file and nothing else, so with
            // OnlyCreateFromMetadata the old side is compared through its signatures alone.
            File.Copy(Path.Combine(oldDir, "fwesi_signatures.json"), Path.Combine(signaturesOnly, "fwesi_signatures.json"));

            var manifest = CreatePatch(new PatchRequest { FromVersionDir = signaturesOnly, ToVersionDir = NewVersion(), OutputDir = TempDir(), OnlyCreateFromMetadata = true });

            Assert.Equal(new[] { "a.txt", "new/n.txt" }, manifest.MetaDataList.Select(m => m.RelativePath));
            Assert.Equal(new[] { "old.txt" }, manifest.RemovedFiles);
        }

        [Fact]
        public void StaleSignaturesAreRecomputedWhenOverwritten()
        {
            string oldDir = OldVersion();
            Metadata(NewProcessManager(), new MetadataRequest { DirPath = oldDir, CreateSignatures = true });
            // The signatures still describe the old "one" content, but a.txt now matches the new
            // version's "two".
            File.WriteAllText(Path.Combine(oldDir, "a.txt"), "two");

            var manifest = CreatePatch(new PatchRequest { FromVersionDir = oldDir, ToVersionDir = NewVersion(), OutputDir = TempDir(), OverwriteSignatures = true });

            // With OverwriteSignatures the signatures are recomputed from the current files, so
            // a.txt no longer differs and only the added file remains.
            Assert.Equal(new[] { "new/n.txt" }, manifest.MetaDataList.Select(m => m.RelativePath));
        }
    }
}
