using FwesiLibrary.Model.Versions;
using SharedLib.Data;
using SharedLib.Data.WebHelper;
using SolviLix.AppManagement;
using Xunit;
using static FwESI_Install_Helper.Tests.TestUtil;

namespace FwESI_Install_Helper.Tests
{
    [Collection("Backend")]
    public class UpdateTests
    {
        private readonly BackendFixture _backend;
        private readonly ProcessManager _processManager = NewProcessManager();
        /// <summary>
        /// Keeps this test's published paths apart from those of other tests under the single
        /// server root.
        /// </summary>
        private readonly string _prefix = Guid.NewGuid().ToString("N");
        private readonly string _v1 = MakeFiles(TempDir(), ("a.txt", "one"), ("sub/same.txt", "same"), ("old.txt", "gone"));
        private readonly string _v2 = MakeFiles(TempDir(), ("a.txt", "two"), ("sub/same.txt", "same"), ("new/n.txt", "fresh"));
        private readonly string _games = TempDir();

        public UpdateTests(BackendFixture backend)
        {
            _backend = backend;
            _backend.Publish(_processManager, _v1, _prefix + "/1.0.0");
            // A target of "1.0" is accepted against initial version "1.0.0", while the refusal
            // test below shows that "1.1.0" is not.
            Assert.True(Install(new FwesiPatchPath { InitialVersion = new() { Version = "1.0.0", DownloadPath = _prefix + "/1.0.0" }, ToVersion = "1.0" }));
            Assert.Equal(ReadFiles(_v1), ReadFiles(Path.Combine(_games, "1.0.0")));
        }

        private bool Install(FwesiPatchPath patchPath)
        {
            // Returns only whether the start was accepted; it waits in either case, and the job's
            // outcome must be read from ProcessStatus.
            bool started = _processManager.StartPatchPathInstallation(new PatchPathBuildInfo
                { Token = Token, LocalInstallDir = Path.Combine(_games, "1.0.0"), ThreadAmount = 2, PatchPath = patchPath });
            WaitFor(_processManager);
            return started;
        }

        /// <summary>Creates the patch between two folders through the helper and publishes it compressed.</summary>
        private FwesiPatch PublishPatch(string fromDir, string toDir, string toVersion)
        {
            string patchDir = TempDir();
            Assert.True(_processManager.StartPatchCreation(new PatchRequest { FromVersionDir = fromDir, ToVersionDir = toDir, OutputDir = patchDir }));
            WaitFor(_processManager);
            string downloadPath = $"{_prefix}/patch/{toVersion}";
            var manifest = Newtonsoft.Json.JsonConvert.DeserializeObject<Manifest>(_processManager.ProcessStatus.Content!)!;
            Compress(_processManager, patchDir, Path.Combine(_backend.Root, downloadPath), null, manifest);
            return new FwesiPatch { DownloadPath = downloadPath };
        }

        [Fact]
        public void PatchTakesTheInstallToTheNewVersion()
        {
            // The collection initializer adds the patch to the Patches list that FwesiPatchPath
            // already holds.
            Assert.True(Install(new FwesiPatchPath { ToVersion = "1.1.0", Patches = { PublishPatch(_v1, _v2, "1.1.0") } }));

            Assert.Equal("Update successful", _processManager.ProcessStatus.Msg);
            // Only a 1.1.0 folder remains in the games folder; no 1.0.0 folder is left beside it.
            Assert.Equal(new[] { "1.1.0" }, Directory.GetDirectories(_games).Select(Path.GetFileName));
            Assert.Equal(ReadFiles(_v2), ReadFiles(Path.Combine(_games, "1.1.0")));
            // The Patch working folder is not left inside the updated install.
            Assert.False(Directory.Exists(Path.Combine(_games, "1.1.0", "Patch")));
        }

        [Fact]
        public void ChainOfTwoPatchesEndsAtTheLastVersion()
        {
            string v3 = MakeFiles(TempDir(), ("a.txt", "three"), ("new/n.txt", "fresh"), ("more/m.txt", "more"));
            // The install applies the chain in order, v1 to v2 and then v2 to v3.
            var patches = new List<FwesiPatch> { PublishPatch(_v1, _v2, "1.1.0"), PublishPatch(_v2, v3, "1.2.0") };

            Assert.True(Install(new FwesiPatchPath { ToVersion = "1.2.0", Patches = patches }));

            Assert.Equal(ReadFiles(v3), ReadFiles(Path.Combine(_games, "1.2.0")));
        }

        [Fact]
        public void InitialVersionOtherThanTheTargetIsRefused()
        {
            // The start is refused, and the installed 1.0.0 files stay as they were.
            Assert.False(Install(new FwesiPatchPath { InitialVersion = new() { Version = "1.0.0", DownloadPath = _prefix + "/1.0.0" }, ToVersion = "1.1.0" }));
            Assert.Equal(ReadFiles(_v1), ReadFiles(Path.Combine(_games, "1.0.0")));
        }

        [Fact]
        public void PatchThatCannotBeAppliedEndsTheUpdateFailed()
        {
            // The broken download path holds only a manifest file that is not JSON. It is listed
            // first, so the update fails before reaching the valid patch.
            MakeFiles(Path.Combine(_backend.Root, _prefix, "broken"), ("fwesi_manifest.json", "not a manifest"));
            var patches = new List<FwesiPatch> { new() { DownloadPath = _prefix + "/broken" }, PublishPatch(_v1, _v2, "1.1.0") };

            // The start is accepted; the failure appears afterwards as ApplyPatchFailed.
            Assert.True(Install(new FwesiPatchPath { ToVersion = "1.1.0", Patches = patches }));

            Assert.Equal(EHelperProcessStatus.ApplyPatchFailed, _processManager.ProcessStatus.ActiveProcessStatus);
            Assert.True(_processManager.ProcessStatus.ProcessCompleted);
            // The single remaining install folder still holds v1, so the valid second patch did
            // not take effect.
            Assert.Equal(ReadFiles(_v1), ReadFiles(Directory.GetDirectories(_games).Single()));
        }

        [Fact]
        public void CancelledUpdateKeepsTheInstalledVersion()
        {
            // A 40 MiB random target makes the download long enough to cancel while it is still
            // running.
            var patch = PublishPatch(_v1, MakeLargeFiles(TempDir(), 40), "large");

            Assert.True(_processManager.StartPatchPathInstallation(new PatchPathBuildInfo
                { Token = Token, LocalInstallDir = Path.Combine(_games, "1.0.0"), ThreadAmount = 2, PatchPath = new() { ToVersion = "2.0.0", Patches = { patch } } }));
            // Waits until the download has actually begun: TotalBytes above 50,000 and at least
            // some bytes written.
            Until(() => _processManager.ProcessStatus.TotalBytes > 50_000 && _processManager.ProcessStatus.BytesWritten > 0);
            Assert.True(_processManager.CancelActiveProcess());
            WaitFor(_processManager);

            Assert.Equal(EHelperProcessStatus.Canceled, _processManager.ProcessStatus.ActiveProcessStatus);
            Assert.Equal(ReadFiles(_v1), ReadFiles(Path.Combine(_games, "1.0.0")));
            // Cancelling also leaves no Patch folder inside the install.
            Assert.False(Directory.Exists(Path.Combine(_games, "1.0.0", "Patch")));
        }
    }
}
