/*
 * Runs one long job at a time (a download, a resumed download, a patch install, patch creation,
 * metadata gathering, compression, or a directory or file upload) on a BackgroundWorker, and keeps
 * ProcessStatus as the single view of that job. Each Start method checks the current worker, marks
 * the status active, creates a fresh worker and hands it the request. The matching Background
 * handler builds a SubProcessManager subtype, wires its events through SetActiveProcess and runs
 * the work synchronously on the worker thread. Manager events replace ProcessStatus with the
 * object they carry. The handler's final result goes through ActiveManagerOnProcessFinished, which
 * ends the job in OnProcessFinished once that result is marked completed. Pause and cancel
 * requests are forwarded to the currently active manager.
 */
using System.ComponentModel;
using Newtonsoft.Json;
using SharedLib.Data;
using SharedLib.Data.WebHelper;
using SharedLib.Model.Versions;
using Util;
using static SolviLix.Util.StaticLib;

namespace SolviLix.AppManagement;

public class ProcessManager
{
    /// <summary>
    /// The event handlers reassign this property to the object each manager event carries, so a
    /// reference read earlier can go stale; read the property again rather than caching it.
    /// </summary>
    public SharedLib.Data.WebHelper.HelperProcessStatus ProcessStatus { get; private set; }

    private readonly SolviLix.Communication.MessageHandler? _messageHandler;

    /// <summary>
    /// Each Start method replaces this field with a new BackgroundWorker, and the busy checks only
    /// look at the latest one.
    /// </summary>
    public BackgroundWorker? backgroundWorker;

    /// <summary>
    /// Raised after each manager progress update, once ProcessStatus already holds the new values.
    /// </summary>
    public event EventHandler? ProcessUpdateHandler;
    /// <summary>
    /// Raised at the very end of OnProcessFinished; when the finish comes from a DoWork handler, it
    /// is raised on the worker's thread-pool thread.
    /// </summary>
    public event EventHandler? ProcessFinishedHandler;

    /// <summary>
    /// Null when no job runs and after a failure report; pause and cancel requests then return
    /// false.
    /// </summary>
    public SubProcessManager? activeManager;
    
    /// <summary>
    /// Checked only in OnProcessFinished, and only when a message handler exists, to stop that
    /// handler after a job ends.
    /// </summary>
    public bool QuitAfterProcessFinished { get; set; }

    public ProcessManager(SolviLix.Communication.MessageHandler messageHandler)
    {
        _messageHandler = messageHandler;
        // A status query before the first job therefore sees Failed with ProcessCompleted false,
        // not an idle state.
        ProcessStatus = new HelperProcessStatus
        {
            ActiveProcessStatus = EHelperProcessStatus.Failed,
            ProcessCompleted = false
        };
    }
    
    /// <summary>
    /// Starts a new download in a background worker apartment.
    /// This method will use the DownloadManager to create a download request and, if requested, quit the program when the process is done.
    /// </summary>
    /// <param name="build">Build information which are needed to start a new download.</param>
    public bool StartDownload(BuildInfo build)
    {
        // A start is refused only when the latest worker is busy and the status is still active;
        // the patch-install and continue paths check the worker alone.
        if (backgroundWorker != null && backgroundWorker.IsBusy && ProcessStatus.IsActive)
        {
            Logger.LogWarning("Cannot start new download while process is still active.");
            return false;
        }

        if (build != null)
        {
            Logger.Log("Start Download Process");
            // These flags are set on the calling thread before the worker starts, so a status
            // query right after a true return already shows the download as active.
            ProcessStatus.ActiveProcessStatus = EHelperProcessStatus.Download;
            ProcessStatus.IsActive = true;
            ProcessStatus.ProcessCompleted = false;
            
            backgroundWorker = new System.ComponentModel.BackgroundWorker();
            backgroundWorker.DoWork += BackgroundDownload;
            // The build travels as the DoWork argument; BackgroundDownload type-checks it and only
            // logs when it is not a BuildInfo.
            backgroundWorker.RunWorkerAsync(build);
            return true;
        }

        Logger.LogError("Cannot start download. Build is null!");

        return false;
    }
    
    /// <summary>
    /// Chooses between a full download and a patch run: an initial version equal to the target
    /// version leads to a fresh download, an initial version that differs is rejected, and no
    /// initial version runs the patch in BackgroundPatch.
    /// </summary>
    public bool StartPatchPathInstallation(PatchPathBuildInfo buildInfo)
    {
        if (backgroundWorker != null && backgroundWorker.IsBusy)
        {
            Logger.LogWarning("Cannot start an update while process is still active.");
            return false;
        }

        if (buildInfo != null && buildInfo.PatchPath != null)
        {
            Logger.Log("Start Patch Process");

            // Example: InitialVersion.Version and ToVersion both compare equal as SoftwareVersion,
            // say 3.1.0 against 3.1.0; the existing LocalInstallDir is deleted recursively so
            // nothing of the old install remains before the download.
            if (buildInfo.PatchPath.InitialVersion != null &&
                new SoftwareVersion(buildInfo.PatchPath.InitialVersion.Version) == new SoftwareVersion(buildInfo.PatchPath.ToVersion) &&
                Directory.Exists(buildInfo.LocalInstallDir))
                Directory.Delete(buildInfo.LocalInstallDir, true);

            if (buildInfo.PatchPath.InitialVersion != null)
            {
                if (new SoftwareVersion(buildInfo.PatchPath.InitialVersion.Version) ==
                    new SoftwareVersion(buildInfo.PatchPath.ToVersion))
                {
                    var b = new BuildInfo
                    {
                        Version = buildInfo.PatchPath.InitialVersion.Version,
                        WebUrl = buildInfo.PatchPath.InitialVersion.DownloadPath,
                        LocalInstallDir = buildInfo.LocalInstallDir,
                        Token = buildInfo.Token,
                        ThreadAmount = buildInfo.ThreadAmount,
                    };

                    // The result of StartDownload is not passed back; this path returns true once
                    // the download was requested.
                    StartDownload(b);

                    return true;
                }

                Logger.LogError(
                    "There is an initial download path set, but it does not correspond with the toVersion version. This case is not specified at the moment.");

                return false;
            }

            ProcessStatus.ActiveProcessStatus = EHelperProcessStatus.UpdateRunning;
            ProcessStatus.IsActive = true;
            ProcessStatus.ProcessCompleted = false;
            // Patch runs start out reporting that they can neither be paused nor canceled, though
            // later manager events replace this status object.
            ProcessStatus.CanBePaused = false;
            ProcessStatus.CanBeCanceled = false;
            
            backgroundWorker = new System.ComponentModel.BackgroundWorker();
            backgroundWorker.DoWork += BackgroundPatch;
            backgroundWorker.RunWorkerAsync(buildInfo);
            return true;
        }

        Logger.LogError("Cannot start update. Build is null!");

        return false;
    }

    public bool StartPatchCreation(PatchRequest request)
    {
        // Same guard as StartDownload: refusing needs both a busy worker and an active status.
        if (backgroundWorker is { IsBusy: true } && ProcessStatus.IsActive)
        {
            Logger.LogWarning("Cannot start a new process while another process is still active.");
            return false;
        }

        ProcessStatus.ActiveProcessStatus = EHelperProcessStatus.CreatePatch;
        ProcessStatus.IsActive = true;
        ProcessStatus.ProcessCompleted = false;

        backgroundWorker = new BackgroundWorker();
        backgroundWorker.DoWork += BackgroundCreatePatch;
        // Unlike compression and uploads, this job has no RunWorkerCompleted handler, so
        // BackgroundWorkerOnCompleted does not see its exceptions.
        backgroundWorker.RunWorkerAsync(request);
        
        return true;
    }

    /// <summary>
    /// Continues an interrupted download in a background worker apartment.
    /// This method will use the DownloadManager to resume the download and, if requested, quit the program when the process is done.
    /// </summary>
    /// <param name="build">Build information which are needed to continue the download.</param>
    public bool ContinueDownload(BuildInfo build)
    {
        if (backgroundWorker != null && backgroundWorker.IsBusy)
        {
            Logger.LogWarning("Cannot continue a download while process is still active.");
            return false;
        }

        if (build != null)
        {
            Logger.Log("Continue Download Process");
            ProcessStatus.ActiveProcessStatus = EHelperProcessStatus.Download;
            ProcessStatus.IsActive = true;
            ProcessStatus.ProcessCompleted = false;
            
            backgroundWorker = new BackgroundWorker();
            backgroundWorker.DoWork += BackgroundContinuation;
            backgroundWorker.RunWorkerAsync(build);
            return true;
        }

        Logger.LogError("Cannot start download. Build is null!");

        return false;
    }

    public bool StartCompressDir(CompressionRequest request)
    {
        if (backgroundWorker is { IsBusy: true } && ProcessStatus.IsActive)
        {
            Logger.LogWarning("Cannot start a new process while another process is still active.");
            return false;
        }

        // InitiateNewProcess sets the same three flags that the other Start methods set inline.
        InitiateNewProcess(EHelperProcessStatus.Compress);

        backgroundWorker = new BackgroundWorker();
        backgroundWorker.DoWork += BackgroundCompressDir;
        // The completed handler only acts when DoWork threw; normal completion is reported by
        // BackgroundCompressDir itself.
        backgroundWorker.RunWorkerCompleted += BackgroundWorkerOnCompleted;
        backgroundWorker.RunWorkerAsync(request);
        return true;
    }

    public bool StartMetadataCreation(MetadataRequest request)
    {
        if (backgroundWorker is { IsBusy: true } && ProcessStatus.IsActive)
        {
            Logger.LogWarning("Cannot start a new process while another process is still active.");
            return false;
        }

        ProcessStatus.ActiveProcessStatus = EHelperProcessStatus.GatherMetadata;
        ProcessStatus.IsActive = true;
        ProcessStatus.ProcessCompleted = false;

        backgroundWorker = new BackgroundWorker();
        backgroundWorker.DoWork += BackgroundMetadataCreation;
        backgroundWorker.RunWorkerAsync(request);
        return true;
    }

    public bool StartUpload(UploadRequest request)
    {
        if (backgroundWorker is { IsBusy: true } && ProcessStatus.IsActive)
        {
            Logger.LogWarning("Cannot start a new process while another process is still active.");
            return false;
        }

        ProcessStatus.ActiveProcessStatus = EHelperProcessStatus.Upload;
        // ProcessCompleted is not reset here; BackgroundUpload resets it through
        // InitiateNewProcess once the worker runs.
        ProcessStatus.IsActive = true;

        backgroundWorker = new BackgroundWorker();
        backgroundWorker.DoWork += BackgroundUpload;
        backgroundWorker.RunWorkerCompleted += BackgroundWorkerOnCompleted;
        backgroundWorker.RunWorkerAsync(request);
        return true;
    }

    public bool StartFileUpload(UploadFileRequest request)
    {
        if (backgroundWorker is { IsBusy: true } && ProcessStatus.IsActive)
        {
            Logger.LogWarning("Cannot start a new process while another process is still active.");
            return false;
        }

        ProcessStatus.ActiveProcessStatus = EHelperProcessStatus.Upload;
        ProcessStatus.IsActive = true;

        backgroundWorker = new BackgroundWorker();
        backgroundWorker.DoWork += BackgroundFileUpload;
        backgroundWorker.RunWorkerCompleted += BackgroundWorkerOnCompleted;
        backgroundWorker.RunWorkerAsync(request);
        return true;
    }

    /// <summary>
    /// Runs synchronously on the caller's thread, outside the worker and ProcessStatus, so it can
    /// run while a job is active. Any exception from CopyDirectory is logged and turned into an
    /// Error status code instead of propagating.
    /// </summary>
    public WebHelperResponse CopyDir(CopyRequest request)
    {
        var response = new WebHelperResponse();
        response.StatusCode = EStatusCode.Ok;
        try
        {
            CopyDirectory(request.SourceDir, request.TargetDir, true, true);
            Logger.Log("Copying dirs successful!");
            return response;
        }
        catch (Exception e)
        {
            Logger.LogError(e.ToString());
            response.StatusCode = EStatusCode.Error;
            return response;
        }
    }

    private void BackgroundUpload(object? sender, DoWorkEventArgs e)
    {
        // A wrong argument type returns without any status change, leaving the status active as
        // StartUpload set it.
        if (e.Argument is not UploadRequest request) return;

        Logger.Log("Starting upload");
        var manager = new UploadManager(this, request.Token);
        SetActiveProcess(manager);
        InitiateNewProcess(EHelperProcessStatus.Upload);

        manager.ProcessUpdate += ActiveManagerOnProcessUpdate;
        // SetActiveProcess does not wire ProcessFailed, so each job that needs failure reports
        // subscribes it here.
        manager.ProcessFailed += ActiveManagerOnProcessFailed;
        
        // The call blocks until the upload ends; a failure reported in the meantime through
        // ProcessFailed has already replaced ProcessStatus, which the next step reads.
        manager.UploadDirToServer(request.SourceDir, request.IsPatch, request.Version, request.IsBuild, request.FromVersion, request.ToVersion, request.IsNightly, request.DownloadPath, request.IsPdb);
        
        // The outcome is read from ProcessStatus: if the manager's failure left it at Failed, its
        // message is forwarded; any other status counts as success.
        var result = ProcessStatus.ActiveProcessStatus == EHelperProcessStatus.Failed
            ? new HelperProcessStatus(true, EHelperProcessStatus.Failed, ProcessStatus.Msg)
            : new HelperProcessStatus(true, EHelperProcessStatus.Upload, "Upload successful");
        
        ActiveManagerOnProcessFinished(this, result);
    }

    private void BackgroundFileUpload(object? sender, DoWorkEventArgs e)
    {
        if (e.Argument is not UploadFileRequest request) return;
        
        Logger.Log("Starting upload");
        var manager = new UploadManager(this, request.Token);
        SetActiveProcess(manager);
        InitiateNewProcess(EHelperProcessStatus.Upload);

        manager.ProcessUpdate += ActiveManagerOnProcessUpdate;
        manager.ProcessFailed += ActiveManagerOnProcessFailed;
        
        // As in BackgroundUpload, success or failure is decided afterwards from ProcessStatus
        // rather than from a return value.
        manager.UploadFileToServer(request.SourcePath, request.DestinationPath);
        
        var result = ProcessStatus.ActiveProcessStatus == EHelperProcessStatus.Failed
            ? new HelperProcessStatus(true, EHelperProcessStatus.Failed, ProcessStatus.Msg)
            : new HelperProcessStatus(true, EHelperProcessStatus.Upload, "Upload successful");
        
        ActiveManagerOnProcessFinished(this, result);
    }

    private void BackgroundMetadataCreation(object? sender, DoWorkEventArgs e)
    {
        if (e.Argument is not MetadataRequest request) return;
        
        Logger.Log("Starting to gather metadata");
        var manager = new SolviLix.AppManagement.Update.PatchManager(this);
        SetActiveProcess(manager);
        InitiateNewProcess(EHelperProcessStatus.GatherMetadata);
        
        manager.ProcessUpdate += ActiveManagerOnProcessUpdate;
        
        // Passes Environment.ProcessorCount, the machine's logical processor count; a null
        // manifest is the only failure signal checked afterwards.
        var manifest = manager.CalculateMetaDataInParallel(request.DirPath, request.Version, Environment.ProcessorCount, request.Modules, request.CreateSignatures, request.IsModule);

        if (manifest != null)
        {
            Logger.Log("Metadata collected");
            // The manifest travels back as JSON in Content, which is how the gathered data leaves
            // this class.
            var result = new HelperProcessStatus(true, EHelperProcessStatus.GatherMetadata, "Metadata successfully gathered")
            {
                Content = JsonConvert.SerializeObject(manifest)
            };

            ActiveManagerOnProcessFinished(this, result);
        }
        else ActiveManagerOnProcessFinished(this, HelperProcessStatus.Failed(EHelperProcessStatus.GatherMetadata));
    }

    private void BackgroundCreatePatch(object? sender, DoWorkEventArgs e)
    {
        if (e.Argument is not PatchRequest request) return;
        
        Logger.Log("Starting to create patch");
        var manager = new SolviLix.AppManagement.Update.PatchManager(this);
        SetActiveProcess(manager);
        InitiateNewProcess(EHelperProcessStatus.CreatePatch);
        
        manager.ProcessUpdate += ActiveManagerOnProcessUpdate;
        
        // As with metadata, a null manifest from CreatePatch selects the failure result; otherwise
        // the manifest is serialized into Content.
        var manifest = manager.CreatePatch(request.FromVersionDir, request.ToVersionDir, request.OutputDir,
            request.OverwriteSignatures, request.FromVersion, request.ToVersion,
            request.OnlyCreateFromMetadata);

        if (manifest != null)
        {
            Logger.Log("Patch created");
            var result = new HelperProcessStatus(true, EHelperProcessStatus.CreatePatch, "Patch created successfully")
            {
                Content = JsonConvert.SerializeObject(manifest)
            };

            ActiveManagerOnProcessFinished(this, result);
        }
        else ActiveManagerOnProcessFinished(this, HelperProcessStatus.Failed(EHelperProcessStatus.CreatePatch));
    }

    private void BackgroundCompressDir(object? sender, DoWorkEventArgs e)
    {
        if (e.Argument is not CompressionRequest request) return;

        Logger.Log("Starting to compress dir");
        var manager = new Zstandard.Net.CompressionManager(this);
        SetActiveProcess(manager);
        InitiateNewProcess(EHelperProcessStatus.Compress);
        manager.ProcessUpdate += ActiveManagerOnProcessUpdate;
        
        // Success is reported as soon as CompressBuild returns; an exception instead ends DoWork
        // and reaches BackgroundWorkerOnCompleted.
        manager.CompressBuild(request.SourceDir, request.TargetDir, request.Manifest, request.CopySignatures, request.Version);
        Logger.Log("Compression successful!");
        var result = new HelperProcessStatus(true, EHelperProcessStatus.Compress, "Compression successful");

        ActiveManagerOnProcessFinished(this, result);
    }

    /// <summary>A job whose source can't be read throws; it ends failed instead of staying active.</summary>
    private void BackgroundWorkerOnCompleted(object? sender, RunWorkerCompletedEventArgs e)
    {
        if (e.Error == null) return;

        Logger.LogError(e.Error.ToString());
        // Tags the failure with the current activity value, so it names the kind of job that
        // threw.
        ActiveManagerOnProcessFinished(this, HelperProcessStatus.Failed(ProcessStatus.ActiveProcessStatus));
    }

    private void BackgroundDownload(object? sender, DoWorkEventArgs e)
    {
        if (e.Argument is not BuildInfo info)
        {
            Logger.Log("BuildInfo is not recognized");
            return;
        }

        var manager =
            new SolviLix.AppManagement.Download.DownloadManager(this, info.Token, info.ThreadAmount ?? SolviLix.AppManagement.Download.DownloadManager.DefaultThreadAmount);
        SetActiveProcess(manager);
        InitiateNewProcess(EHelperProcessStatus.Download);

        manager.ProcessFailed += ActiveManagerOnProcessFailed;
        // StartDownloadDirectory blocks until the download ends or stops; a missing FreeDiskSpace
        // is passed as -1.
        manager.StartDownloadDirectory(info.WebUrl!, info.LocalInstallDir!, false, info.FreeDiskSpace ?? -1);
        // A cancel request overrides whatever status the manager left, so a canceled download is
        // reported as Canceled even if it also failed.
        if (manager.ShouldCancel) ProcessStatus.ActiveProcessStatus = EHelperProcessStatus.Canceled;

        // Canceled and MissingDiskSpace end the job through OnProcessFinished on the current
        // status object, keeping its value. Failed forwards the failure message, and a completed
        // status reports success. If none of these holds, no finish is raised and the status stays
        // as the manager left it.
        if (ProcessStatus.ActiveProcessStatus is EHelperProcessStatus.Canceled or EHelperProcessStatus.MissingDiskSpace)
        {
            OnProcessFinished();
        }
        else if (ProcessStatus.ActiveProcessStatus == EHelperProcessStatus.Failed)
        {
            var result = new HelperProcessStatus(true, EHelperProcessStatus.Failed, ProcessStatus.Msg);
            ActiveManagerOnProcessFinished(this, result);
        }
        else if (ProcessStatus.ProcessCompleted)
        {
            var result =
                new HelperProcessStatus(true, EHelperProcessStatus.Download, "Download successful");

            ActiveManagerOnProcessFinished(this, result);
        }
    }

    private void BackgroundContinuation(object? sender, DoWorkEventArgs e)
    {
        if (e.Argument is not BuildInfo info)
        {
            Logger.Log("BuildInfo is not recognized");
            return;
        }

        var manager =
            new SolviLix.AppManagement.Download.DownloadManager(this, info.Token, info.ThreadAmount ?? SolviLix.AppManagement.Download.DownloadManager.DefaultThreadAmount);
        SetActiveProcess(manager);
        InitiateNewProcess(EHelperProcessStatus.Download);

        // Unlike BackgroundDownload, no ProcessFailed handler is attached. Only Canceled, or a
        // completed status that is not Failed, ends the job here.
        manager.ContinueDownloadDirectory(info.LocalInstallDir!, false);
        if (manager.ShouldCancel) ProcessStatus.ActiveProcessStatus = EHelperProcessStatus.Canceled;

        if (ProcessStatus.ActiveProcessStatus == EHelperProcessStatus.Canceled)
            OnProcessFinished();
        else if (ProcessStatus.ProcessCompleted && ProcessStatus.ActiveProcessStatus != EHelperProcessStatus.Failed)
        {
            var result =
                new HelperProcessStatus(true, EHelperProcessStatus.Download, "Download successful");

            ActiveManagerOnProcessFinished(this, result);
        }
    }

    private void BackgroundPatch(object? sender, DoWorkEventArgs e)
    {
        // The argument must be the PatchPathBuildInfo handed over by StartPatchPathInstallation.
        if (e.Argument is not PatchPathBuildInfo patchPath) return;

        var manager = new SolviLix.AppManagement.Update.UpdateManager(this, patchPath.Token);
        SetActiveProcess(manager);
        // The job is marked active with status Idle, replacing the UpdateRunning value set in
        // StartPatchPathInstallation; success is likewise reported as Idle.
        InitiateNewProcess(EHelperProcessStatus.Idle);
        manager.ProcessFailed += ActiveManagerOnProcessFailed;

        manager.StartPatch(patchPath);
        // A cancel request wins over the patch outcome: the status becomes Canceled and the job
        // finishes directly, without building a result.
        if (manager.ShouldCancel)
        {
            ProcessStatus.ActiveProcessStatus = EHelperProcessStatus.Canceled;
            OnProcessFinished();
            return;
        }

        // Only ApplyPatchFailed selects the failure result; every other status left by the manager
        // is reported with Idle and the success message.
        var result = ProcessStatus.ActiveProcessStatus == EHelperProcessStatus.ApplyPatchFailed
            ? new HelperProcessStatus(true, EHelperProcessStatus.ApplyPatchFailed, ProcessStatus.Msg)
            : new HelperProcessStatus(true, EHelperProcessStatus.Idle, "Update successful");

        ActiveManagerOnProcessFinished(this, result);
    }

    public static bool DeleteInstallation(BuildInfo info)
    {
        Logger.Log("Deleting installation: " + info.LocalInstallDir);
        // Static, so it needs no running job; it returns whatever TryDeleteDirectory reports.
        return TryDeleteDirectory(info.LocalInstallDir!, 10, 30);
    }

    /// <summary>
    /// Changes the current ProcessStatus object in place rather than replacing it.
    /// </summary>
    private void InitiateNewProcess(EHelperProcessStatus newStatus)
    {
        ProcessStatus.ActiveProcessStatus = newStatus;
        ProcessStatus.IsActive = true;
        ProcessStatus.ProcessCompleted = false;
    }

    /// <summary>
    /// The previous manager is unhooked first so that its stale events cannot overwrite the new
    /// job's status. Only started, update and finished are wired here; the Background handlers add
    /// ProcessFailed and other handlers themselves.
    /// </summary>
    private void SetActiveProcess(SubProcessManager? newManager)
    {
        RemoveActiveProcessEvents();
        activeManager = newManager;

        if (activeManager != null)
        {
            activeManager.ProcessStarted += ActiveManagerOnProcessStarted;
            activeManager.ProcessUpdate += ActiveManagerOnProcessUpdate;
            activeManager.ProcessFinished += ActiveManagerOnProcessFinished;
        }
    }

    private void RemoveActiveProcessEvents()
    {
        if (activeManager != null)
        {
            activeManager.ProcessStarted -= ActiveManagerOnProcessStarted;
            activeManager.ProcessUpdate -= ActiveManagerOnProcessUpdate;
            activeManager.ProcessFinished -= ActiveManagerOnProcessFinished;
        }
    }

    private void ActiveManagerOnProcessStarted(object? sender, HelperProcessStatus e)
    {
        // Adopts the manager's status object without raising ProcessUpdateHandler.
        ProcessStatus = e;
    }

    private void ActiveManagerOnProcessUpdate(object? sender, HelperProcessStatus e)
    {
        ProcessStatus = e;
        ProcessUpdateHandler?.Invoke(this, EventArgs.Empty);
    }

    private void ActiveManagerOnProcessFailed(object? sender, HelperProcessStatus e)
    {
        ProcessStatus = e;
        // These flags are set after the assignment on the same object, so ProcessStatus itself
        // ends up inactive and not completed. Clearing activeManager makes later pause and cancel
        // requests return false, while the manager's event subscriptions stay in place.
        e.IsActive = false;
        e.ProcessCompleted = false;
        activeManager = null;
        
        // CancelAsync is requested only when the worker supports cancellation; the Background
        // handler still returns normally and builds its result from this status.
        if(backgroundWorker!.WorkerSupportsCancellation)
            backgroundWorker?.CancelAsync();
    }

    private void ActiveManagerOnProcessFinished(object? sender, HelperProcessStatus e)
    {
        ProcessStatus = e;
        // A result not marked completed only replaces the status, and the job does not end.
        if (e.ProcessCompleted) OnProcessFinished();
    }

    private void OnProcessFinished()
    {
        // The order is: unhook the manager, mark the status completed and inactive, clear the
        // manager, stop the message handler if requested, then raise ProcessFinishedHandler, so
        // listeners see the final status.
        RemoveActiveProcessEvents();
        ProcessStatus.ProcessCompleted = true;
        ProcessStatus.IsActive = false;
        activeManager = null;

        if (_messageHandler != null)
        {
            if (QuitAfterProcessFinished)
                _messageHandler.Stop();
        }

        Logger.Log("Process Manager completed process. Now idling...");

        ProcessFinishedHandler?.Invoke(this, EventArgs.Empty);
    }
    
    public bool CanBePaused()
    {
        // Each of the four pass-through calls returns false when no manager is active and
        // otherwise returns the manager's own answer.
        return activeManager != null && activeManager.CanBePaused();
    }

    public bool PauseActiveProcess()
    {
        Logger.Log("ProcessManager: Try to pause active process");
        return activeManager != null && activeManager.Pause();
    }

    public bool CanBeCanceled()
    {
        return activeManager != null && activeManager.CanBeCanceled();
    }

    public bool CancelActiveProcess()
    {
        Logger.Log("ProcessManager: Try to cancel active process");
        return activeManager != null && activeManager.Cancel();
    }
}
