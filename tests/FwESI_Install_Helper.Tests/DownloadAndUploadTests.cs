using Newtonsoft.Json;
using SharedLib.Data;
using SharedLib.Data.WebHelper;
using Xunit;
using static FwESI_Install_Helper.Tests.TestUtil;

namespace FwESI_Install_Helper.Tests
{
    /// <summary>
    /// xUnit runs the classes of one collection one after another and gives them the collection's
    /// fixture. This matters because one test here changes a process-wide environment variable.
    /// </summary>
    [Collection("Backend")]
    public class DownloadAndUploadTests
    {
        private readonly BackendFixture _backend;

        public DownloadAndUploadTests(BackendFixture backend)
        {
            _backend = backend;
        }

        /// <summary>
        /// Two download threads, unless a test sets its own.
        /// </summary>
        private static BuildInfo Build(string webUrl, string installDir) =>
            new() { Token = Token, WebUrl = webUrl, LocalInstallDir = installDir, ThreadAmount = 2 };

        /// <summary>Starts a download of many large files and waits until the files themselves are coming in.</summary>
        private (string source, BuildInfo build) StartLargeDownload(SolviLix.AppManagement.ProcessManager processManager)
        {
            string source = MakeLargeFiles(TempDir(), 40);
            // A unique web path per call keeps publications in the shared backend root apart.
            string webUrl = "large-" + Guid.NewGuid().ToString("N");
            _backend.Publish(processManager, source, webUrl);
            var build = Build(webUrl, Path.Combine(TempDir(), "install"));
            Assert.True(processManager.StartDownload(build));
            // Waits until the sizes from the manifest are known and file bytes are arriving, so
            // that a pause or cancel hits the file phase rather than the manifest phase.
            Until(() => processManager.ProcessStatus.TotalBytes > 50_000 && processManager.ProcessStatus.BytesWritten > 0);
            return (source, build);
        }

        [Fact]
        public void DownloadGivesTheOriginalFiles()
        {
            var processManager = NewProcessManager();
            string source = MakeFiles(TempDir(), ("a.txt", "alpha"), ("sub/b.txt", "beta"), ("sub/deep/c.txt", "gamma"));
            _backend.Publish(processManager, source, "download-test");
            string install = Path.Combine(TempDir(), "install");

            Assert.True(processManager.StartDownload(Build("download-test", install)));
            WaitFor(processManager);

            Assert.True(processManager.ProcessStatus.ProcessCompleted);
            Assert.Equal("Download successful", processManager.ProcessStatus.Msg);
            Assert.Equal(ReadFiles(source), ReadFiles(install));
            // A successful download removes its saved state.
            Assert.False(File.Exists(Path.Combine(install, "download_info.json")));
        }

        [Fact]
        public void PausedDownloadContinuesToTheEnd()
        {
            var processManager = NewProcessManager();
            var (source, build) = StartLargeDownload(processManager);

            Assert.True(processManager.PauseActiveProcess());
            WaitFor(processManager);
            // A pause ends the process without completing it and keeps download_info.json, which
            // ContinueDownload needs for the same build.
            Assert.Equal("Download pausiert.", processManager.ProcessStatus.Msg);
            Assert.False(processManager.ProcessStatus.ProcessCompleted);
            Assert.True(File.Exists(Path.Combine(build.LocalInstallDir!, "download_info.json")));

            Assert.True(processManager.ContinueDownload(build));
            WaitFor(processManager);
            Assert.True(processManager.ProcessStatus.ProcessCompleted);
            Assert.Equal(ReadFiles(source), ReadFiles(build.LocalInstallDir!));
        }

        [Fact]
        public void DownloadPausedBeforeItsManifestContinuesToTheEnd()
        {
            var processManager = NewProcessManager();
            string source = MakeFiles(TempDir(), ("a.txt", "alpha"), ("sub/b.txt", "beta"));
            _backend.Publish(processManager, source, "paused-early");
            string install = Path.Combine(TempDir(), "install");
            Directory.CreateDirectory(install);
            // A hand-written state with DownloadedManifest false stands for a pause before the
            // manifest arrived.
            File.WriteAllText(Path.Combine(install, "download_info.json"),
                JsonConvert.SerializeObject(new { DownloadUrl = "paused-early", DownloadedManifest = false, TotalSize = 50_000 }));

            // The web URL is empty, so the download can only find its files through the
            // DownloadUrl saved in download_info.json.
            Assert.True(processManager.ContinueDownload(Build("", install)));
            WaitFor(processManager);

            Assert.Equal("Download successful", processManager.ProcessStatus.Msg);
            Assert.Equal(ReadFiles(source), ReadFiles(install));
        }

        [Fact]
        public void FilesMissingOrDamagedOnTheServerAreDownloadedAgainUntilTheyAreThere()
        {
            var processManager = NewProcessManager();
            string source = MakeFiles(TempDir(), ("a.txt", "alpha"), ("sub/b.txt", "beta"), ("sub/c.txt", "gamma"));
            _backend.Publish(processManager, source, "late");
            string published = Path.Combine(_backend.Root, "late", "sub"), kept = TempDir();
            // b.txt.zs is taken off the server, and c.txt.zs is replaced by bytes that are not
            // Zstandard. The good copies are kept aside.
            File.Move(Path.Combine(published, "b.txt.zs"), Path.Combine(kept, "b.txt.zs"));
            File.Copy(Path.Combine(published, "c.txt.zs"), Path.Combine(kept, "c.txt.zs"));
            File.WriteAllText(Path.Combine(published, "c.txt.zs"), "not zstd");
            var build = Build("late", Path.Combine(TempDir(), "install"));
            build.ThreadAmount = 3; // one for each file

            Assert.True(processManager.StartDownload(build));
            // Once a.txt is in, the two bad files are put back. The download has to keep trying
            // them and still end with every file intact.
            Until(() => File.Exists(Path.Combine(build.LocalInstallDir!, "a.txt")));
            foreach (string file in Directory.GetFiles(kept))
                File.Move(file, Path.Combine(published, Path.GetFileName(file)), true); // a rename: the stand-in may be reading the file
            WaitFor(processManager);
            Assert.Equal("Download successful", processManager.ProcessStatus.Msg);
            Assert.Equal(ReadFiles(source), ReadFiles(build.LocalInstallDir!));
        }

        [Fact]
        public void CancelledDownloadRemovesTheInstallFolder()
        {
            var processManager = NewProcessManager();
            var (_, build) = StartLargeDownload(processManager);

            Assert.True(processManager.CanBeCanceled());
            Assert.True(processManager.CancelActiveProcess());
            WaitFor(processManager);

            // A cancel counts as completed, with status Canceled, and removes the whole install
            // folder.
            Assert.Equal(EHelperProcessStatus.Canceled, processManager.ProcessStatus.ActiveProcessStatus);
            Assert.True(processManager.ProcessStatus.ProcessCompleted);
            Assert.False(Directory.Exists(build.LocalInstallDir));
        }

        [Fact]
        public void DownloadWithoutWebUrlOrContinuationWithoutDownloadInfoFails()
        {
            var processManager = NewProcessManager();

            // StartDownload accepts a build with an empty web URL. The failure shows only in the
            // status and its message.
            Assert.True(processManager.StartDownload(Build("", Path.Combine(TempDir(), "install"))));
            WaitFor(processManager);
            Assert.Equal(EHelperProcessStatus.Failed, processManager.ProcessStatus.ActiveProcessStatus);
            Assert.Equal("DownloadingFailed", processManager.ProcessStatus.Msg);

            // A fresh folder has no download_info.json, so there is nothing to continue from.
            Assert.True(processManager.ContinueDownload(Build("", TempDir())));
            WaitFor(processManager);
            Assert.Equal(EHelperProcessStatus.Failed, processManager.ProcessStatus.ActiveProcessStatus);
            Assert.True(processManager.ProcessStatus.ProcessCompleted);
        }

        [Fact]
        public void DownloadLargerThanTheFreeDiskSpaceFetchesNoFile()
        {
            var processManager = NewProcessManager();
            _backend.Publish(processManager, MakeFiles(TempDir(), ("a.txt", "alpha")), "no-space");
            var build = Build("no-space", Path.Combine(TempDir(), "install"));
            build.FreeDiskSpace = 4L << 30;

            Assert.True(processManager.StartDownload(build));
            WaitFor(processManager);

            // The test expects the MissingDiskSpace status for this build and no file fetched.
            Assert.Equal(EHelperProcessStatus.MissingDiskSpace, processManager.ProcessStatus.ActiveProcessStatus);
            Assert.False(File.Exists(Path.Combine(build.LocalInstallDir!, "a.txt")));
        }

        [Fact]
        public void ManifestPathLeavingTheInstallFolderIsNotWritten()
        {
            string web = Path.Combine(_backend.Root, "escape");
            MakeFiles(web, ("a.txt", "alpha"));
            // outside.txt is placed in the backend root, one level above the escape folder, so a
            // download that followed ../outside.txt would find it.
            MakeFiles(_backend.Root, ("outside.txt", "evil"));
            // The second entry points one level above the install folder.
            var manifest = new Manifest { MetaDataList = { new() { RelativePath = "a.txt", UncompressedSize = 5 }, new() { RelativePath = "../outside.txt", UncompressedSize = 4 } } };
            File.WriteAllText(Path.Combine(web, "fwesi_manifest.json"), JsonConvert.SerializeObject(manifest));
            string parent = TempDir();
            var processManager = NewProcessManager();

            Assert.True(processManager.StartDownload(Build("escape", Path.Combine(parent, "install"))));
            WaitFor(processManager);

            Assert.True(File.Exists(Path.Combine(parent, "install", "a.txt")));
            // The regular entry must still be written, and nothing may appear next to the install
            // folder.
            Assert.False(File.Exists(Path.Combine(parent, "outside.txt")));
        }

        /// <summary>
        /// Each row pairs a request with the folder under the backend root where its files should
        /// appear. For example, a patch from up-1.0 to up-1.1 lands in patch/up-1.0-up-1.1.
        /// </summary>
        public static TheoryData<UploadRequest, string> Uploads => new()
        {
            { new UploadRequest { Version = "up-1.0", IsBuild = true }, "up-1.0" },
            { new UploadRequest { IsPatch = true, FromVersion = "up-1.0", ToVersion = "up-1.1" }, "patch/up-1.0-up-1.1" },
            { new UploadRequest { IsNightly = true, DownloadPath = "nightly/up" }, "nightly/up" },
        };

        [Theory]
        [MemberData(nameof(Uploads))]
        public void UploadedFolderLandsWhereTheBackendKeepsIt(UploadRequest request, string stored)
        {
            // The rows carry no token or source, so both are set for each run.
            request.Token = Token;
            request.SourceDir = MakeFiles(TempDir(), ("a.txt", "alpha"), ("sub/b.txt", "beta"));
            var processManager = NewProcessManager();

            Assert.True(processManager.StartUpload(request));
            WaitFor(processManager);

            Assert.Equal("Upload successful", processManager.ProcessStatus.Msg);
            Assert.Equal(ReadFiles(request.SourceDir), ReadFiles(Path.Combine(_backend.Root, stored)));
        }

        [Fact]
        public void UploadedPdbAndFileLandWhereTheBackendKeepsThem()
        {
            string dir = MakeFiles(TempDir(), ("game.pdb", "symbols"), ("notes.txt", "notes"));
            var processManager = NewProcessManager();

            // For a pdb upload, SourceDir names a single file, which is expected under
            // pdb/<Version>.
            Assert.True(processManager.StartUpload(new UploadRequest { Token = Token, SourceDir = Path.Combine(dir, "game.pdb"), IsPdb = true, Version = "pdb-1.0" }));
            WaitFor(processManager);
            // The file keeps its name under DestinationPath.
            Assert.True(processManager.StartFileUpload(new UploadFileRequest { Token = Token, SourcePath = Path.Combine(dir, "notes.txt"), DestinationPath = "docs/latest" }));
            WaitFor(processManager);

            Assert.Equal("symbols", File.ReadAllText(Path.Combine(_backend.Root, "pdb/pdb-1.0/game.pdb")));
            Assert.Equal("notes", File.ReadAllText(Path.Combine(_backend.Root, "docs/latest/notes.txt")));
        }

        [Fact]
        public void UploadOfAMissingSourceOrToAnUnreachableServerFails()
        {
            var processManager = NewProcessManager();
            Assert.True(processManager.StartUpload(new UploadRequest { Token = Token, SourceDir = Path.Combine(TempDir(), "missing"), Version = "unsent" }));
            Until(() => processManager.ProcessStatus.ProcessCompleted);
            Assert.Equal(EHelperProcessStatus.Failed, processManager.ProcessStatus.ActiveProcessStatus);

            Assert.True(processManager.StartFileUpload(new UploadFileRequest { Token = Token, SourcePath = Path.Combine(TempDir(), "missing.txt"), DestinationPath = "docs" }));
            WaitFor(processManager);
            Assert.Equal(EHelperProcessStatus.Failed, processManager.ProcessStatus.ActiveProcessStatus);

            // UploadUrl reads this variable on every access, so the change applies to the next
            // upload without a restart. If the variable was unset, setting null in the finally
            // block removes it again.
            string backendUrl = Environment.GetEnvironmentVariable("FWESI_UPLOAD_URL")!;
            Environment.SetEnvironmentVariable("FWESI_UPLOAD_URL", "http://127.0.0.1:1"); // nothing listens there
            try
            {
                Assert.True(processManager.StartUpload(new UploadRequest { Token = Token, SourceDir = MakeFiles(TempDir(), ("a.txt", "alpha")), Version = "unsent" }));
                WaitFor(processManager);
            }
            finally
            {
                Environment.SetEnvironmentVariable("FWESI_UPLOAD_URL", backendUrl);
            }

            // Even with nothing listening, the upload must end as completed and Failed, not hang.
            Assert.Equal(EHelperProcessStatus.Failed, processManager.ProcessStatus.ActiveProcessStatus);
            Assert.True(processManager.ProcessStatus.ProcessCompleted);
        }
    }
}
