/*
 * Downloads and applies a chain of patches to a local install, one patch at a time. StartPatch
 * fills a queue from the build info and sets up a PatchManager and a DownloadManager whose events
 * are re-raised as this manager's own. For each patch, StartNextPatchFromPatchQueue downloads it
 * into a Patch folder inside the install, renames the install folder to the target version,
 * applies the patch and deletes the Patch folder. The paths are shared fields that change after
 * the rename, and both a cancel and a failed patch stop the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SolviLix.AppManagement.Download;
using FwesiLibrary.Model.Versions;
using Newtonsoft.Json;
using RestSharp;
using SharedLib.Data;
using SharedLib.Data.WebHelper;
using Util;

namespace SolviLix.AppManagement.Update
{
    public class UpdateManager : SubProcessManager
    {
        private DownloadManager _downloadManager;
        private PatchManager _patchManager;
        private string _activeDownloadLink;
        private string _localBuildDir;
        private string _localPatchDir;
        private string _downloadRelPath;
        private List<Manifest> _patchList;
        private List<string> _downloadUrlList;

        private BuildInfo _build;
        private PatchPathBuildInfo _buildInfo;

        private readonly string _token;

        /// <summary>
        /// Filled once by StartPatch and drained in order, one patch per loop pass.
        /// </summary>
        private Queue<FwesiPatch> _patchQueue;
        private FwesiPatch _activePatch;

        /// <summary>
        /// Set after the first patch download returns, whether or not it was cancelled; from then
        /// on CanBeCanceled reports false.
        /// </summary>
        private bool _firstDownloadFinished;
        /// <summary>
        /// Set only when ApplyPatch throws; StartPatch checks it to stop the loop.
        /// </summary>
        private bool _patchFailed;

        public UpdateManager(ProcessManager processManager, string buildToken) : base(processManager)
        {
            _token = buildToken;
            _patchQueue = new Queue<FwesiPatch>();
        }

        public void StartPatch(PatchPathBuildInfo buildInfo)
        {
            _localBuildDir = buildInfo.LocalInstallDir;
            // For example, an install dir of C:\Games\1.0 gives C:\Games\1.0\Patch.
            _localPatchDir = Path.Combine(_localBuildDir, "Patch");
            _buildInfo = buildInfo;

            foreach (var s in buildInfo.PatchPath.Patches)
            {
                _patchQueue.Enqueue(s);
            }


            // This check runs before either sub-manager exists, so an empty patch list logs an
            // error and raises neither a started nor a finished event.
            if (_patchQueue.Count < 1)
            {
                Logger.LogError("Empty patch queue");
                return;
            }
            _patchManager = new PatchManager(ProcessManager);
            _patchManager.ProcessStarted += PatchManagerOnProcessStarted;
            _patchManager.ProcessUpdate += PatchManagerOnProcessUpdate;
            _patchManager.ProcessFinished += PatchManagerOnProcessFinished;
            // A null ThreadAmount falls back to DownloadManager.DefaultThreadAmount.
            _downloadManager = new DownloadManager(ProcessManager, _token, buildInfo.ThreadAmount ?? DownloadManager.DefaultThreadAmount);

            _downloadManager.ProcessStarted += DownloadManagerOnProcessStarted;
            _downloadManager.ProcessUpdate += DownloadManagerOnProcessUpdate;
            _downloadManager.ProcessFinished += DownloadManagerOnProcessFinished;

            OnProcessStarted(new HelperProcessStatus(EHelperProcessStatus.ProcessStarted, "Starte Download"));
            while (_patchQueue.Count > 0)
            {
                Logger.Log("Start Patch Download to " + _localPatchDir);
                StartNextPatchFromPatchQueue();
                // Returns without OnProcessFinished; a failed patch has already raised
                // OnProcessFailed.
                if (ShouldCancel || _patchFailed) return;
            }

            Logger.Log("Patch process completed");

            // Reached only when the queue has been fully drained with no cancel and no failure.
            OnProcessFinished(new HelperProcessStatus(true, EHelperProcessStatus.InstallDone, "Update erfolgreich installiert"));
        }

        /// <summary>
        /// The handlers below re-raise sub-manager events, with this manager's own message on start
        /// and finish and the status passed through unchanged on updates.
        /// </summary>
        private void DownloadManagerOnProcessFinished(object sender, HelperProcessStatus e)
        {
            OnProcessFinished(new HelperProcessStatus(EHelperProcessStatus.ProcessStarted, "Download abgeschlossen"));
        }

        private void DownloadManagerOnProcessUpdate(object sender, HelperProcessStatus e)
        {
            OnProcessUpdate(e);
        }

        private void DownloadManagerOnProcessStarted(object sender, HelperProcessStatus e)
        {
            OnProcessStarted(new HelperProcessStatus(EHelperProcessStatus.ProcessStarted, "Download wird gestartet"));
        }

        private void PatchManagerOnProcessFinished(object sender, HelperProcessStatus e)
        {
            OnProcessFinished(new HelperProcessStatus(EHelperProcessStatus.ProcessStarted, "Patchvorgang abgeschlossen"));
        }
        private void PatchManagerOnProcessUpdate(object sender, HelperProcessStatus e)
        {
            OnProcessUpdate(e);
        }

        private void PatchManagerOnProcessStarted(object sender, HelperProcessStatus e)
        {
            OnProcessStarted(new HelperProcessStatus(EHelperProcessStatus.ProcessStarted, "Patchvorgang wird gestartet"));
        }


        private void StartNextPatchFromPatchQueue()
        {
            if (_patchQueue.Count > 0)
            {
                _activePatch = _patchQueue.Dequeue();
                // The steps below move and patch the install right after this call returns, using
                // the files it has written into the Patch folder.
                _downloadManager.StartDownloadDirectory(_activePatch.DownloadPath, _localPatchDir);
                _firstDownloadFinished = true;

                if (ShouldCancel) return;

                // The target is a sibling of the current install named after ToVersion; for
                // example, parent C:\Games and ToVersion 1.2 give C:\Games\1.2. Every patch in the
                // chain uses the same ToVersion, so once the first pass has moved the install,
                // later passes find the paths equal and skip the move.
                var finalDir = Path.Combine(Directory.GetParent(_buildInfo.LocalInstallDir).FullName,
                    _buildInfo.PatchPath.ToVersion);
                
                Logger.Log("Update dir name to: " + finalDir);
                // Both sides go through GetFullPath so that two spellings of the same folder do
                // not trigger a move onto itself.
                if (Path.GetFullPath(_buildInfo.LocalInstallDir) != Path.GetFullPath(finalDir))
                    Directory.Move(_buildInfo.LocalInstallDir, finalDir);

                // The Patch folder moved along with the install, so both paths are recomputed from
                // the new location for ApplyPatch and for the next pass.
                _buildInfo.LocalInstallDir = finalDir;

                _localBuildDir = _buildInfo.LocalInstallDir;
                _localPatchDir = Path.Combine(_localBuildDir, "Patch");
                try
                {
                    _patchManager.ApplyPatch(_localBuildDir, _localPatchDir);
                }
                catch (Exception e)
                {
                    Logger.LogError("Exception while applying patch!");
                    Logger.LogError(e.Message);
                    // The downloaded patch files are removed on failure as well, before the
                    // failure is reported.
                    if (Directory.Exists(_localPatchDir))
                    {
                        Directory.Delete(_localPatchDir, true);
                    }
                    _patchFailed = true;
                    OnProcessFailed(new HelperProcessStatus(true, EHelperProcessStatus.ApplyPatchFailed, "Something went wrong"));
                    return;
                }

                // Emptying the Patch folder after each success means the next patch downloads into
                // a fresh folder.
                if (Directory.Exists(_localPatchDir))
                {
                    Directory.Delete(_localPatchDir, true);
                    Logger.Log("Remove Patch Dir");
                }
            }
        }
        

        /// <summary>
        /// Streams a manifest JSON into a temp file, deserializes it and returns its
        /// CompressedSize, or 0 when the file is missing or the JSON yields null.
        /// </summary>
        private long GetDownloadSize(string relativeUri)
        {
            var tempFile = Path.GetTempFileName();
            using (var writer = File.OpenWrite(tempFile))
            {
                var client = new RestClient("https://backend.example");
                var request = new RestRequest("/api/download/fwesi");

                var token = _build.Token;
                client.Authenticator = new RestSharp.Authenticators.JwtAuthenticator(token);

                // The response body is copied straight into the open temp file instead of being
                // buffered in memory.
                request.ResponseWriter = (responseStream) =>
                {
                    using (responseStream)
                    {
                        responseStream.CopyTo(writer);
                    }
                };

                client.DownloadData(request);
                writer.Close();
                writer.Dispose();
                Logger.Log("Downloaded mani: " + tempFile);
                // Reading starts only after the writer is closed, so the whole body is on disk.
                if (!File.Exists(tempFile)) return 0;
                using (StreamReader sr = new StreamReader(tempFile))
                {
                    var manifest = JsonConvert.DeserializeObject<Manifest>(sr.ReadToEnd());
                    if (manifest != null)
                        return manifest.CompressedSize;
                }

                return 0;
            }
        }

        /// <summary>
        /// Requests the manifest for a from/to version pair, sent as request parameters, and
        /// returns the deserialized result, which is null when the content deserializes to nothing.
        /// </summary>
        private Manifest? GetPatchManifest(string fromVersion, string toVersion)
        {
            var client = new RestClient("https://backend.example");
            var request = new RestRequest("/api/patch/manifest");
            request.AddParameter("fromVersion", fromVersion);
            request.AddParameter("toVersion", toVersion);

            var token = _build.Token;
            client.Authenticator = new RestSharp.Authenticators.JwtAuthenticator(token);

            var response = client.Execute(request);

            return JsonConvert.DeserializeObject<Manifest>(response.Content);
        }

        /// <summary>
        /// Cancelling is allowed only until the first patch download has returned.
        /// </summary>
        public override bool CanBeCanceled()
        {
            return !_firstDownloadFinished;
        }

        /// <summary>
        /// Always returns true, whether or not the download manager could be cancelled.
        /// </summary>
        public override bool Cancel()
        {
            Logger.Log("Cancel Update");
            base.Cancel();

            if (_downloadManager != null && _downloadManager.CanBeCanceled())
            {
                _downloadManager.Cancel();
            }

            // The partly downloaded Patch folder is removed through the retrying delete helper.
            if (Directory.Exists(_localPatchDir)) // the download threads may still be writing into it
                SolviLix.Util.StaticLib.TryDeleteDirectory(_localPatchDir, 10, 30);
            return true;
        }

    }
}
