/*
 * Downloads a directory in two stages: a single thread fetches the manifest, then worker threads
 * fetch every file it lists into a target directory. Each stage runs on the caller's thread
 * through StartParallelDownload, which starts DownloadThread workers, blocks while polling
 * progress and then raises TaskFinished. The handler subscribed for the stage
 * (ManifestDownloadFinished, then DirectoryDownloadFinished) runs inside that call, so the file
 * stage runs nested inside the manifest stage's call. Workers share FileStack, FinishedFileStack
 * and the per-thread BytesWrittenArray, and progress is saved to download_info.json so
 * ContinueDownloadDirectory can rebuild the stacks after a pause or crash.
 */
using FwesiLibrary.Data;
using FwESI_Install_Helper;
using Newtonsoft.Json;
using SharedLib.Data;
using SharedLib.Data.WebHelper;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Util;
using static SolviLix.Util.StaticLib;

namespace SolviLix.AppManagement.Download
{
    public class DownloadManager : SubProcessManager
    {
        private ProcessManager _processManager;
        private Manifest _manifest;

        public const int DefaultThreadAmount = 2;
        private const int ChunkSize = 5 * 1024; // in KiB

        private static Mutex FilestackMutex = new Mutex();

        /// <summary>
        /// One running byte count per worker index; UpdateDownloadProgress sums all slots, so the
        /// array must be at least as long as the thread count passed to StartParallelDownload.
        /// </summary>
        public long[] BytesWrittenArray;
        /// <summary>
        /// One flag per started thread; AllThreadsFinished needs every entry true before the
        /// polling loop in UpdateDownloadProgress ends.
        /// </summary>
        public bool[] ThreadsFinished;

        /// <summary>
        /// This number of threads will be used to download and decompress the download.
        /// </summary>

        private int UsedThreadCount { get; set; }

        /// <summary>
        /// This property returns false if the download should be paused or cancelled.
        /// Simply pass in an while loop until ShouldPause and ShouldCancel are false.
        /// </summary>
        ///
        public bool IsAllowedToRun => !ShouldPause && !ShouldCancel;

        /// <summary>
        /// Serialized as download_info.json; it holds the URL, total size, manifest flag and the
        /// file list that a resumed download starts from.
        /// </summary>
        private DownloadInfo DownloadInfo { get; set; }

        /// <summary>
        /// Files still waiting to be fetched; a worker pops an entry through RequestFromFilestack
        /// and it moves to FinishedFileStack through FinishFile.
        /// </summary>
        public ConcurrentStack<DownloadFileInfo> FileStack { get; private set; }
        public ConcurrentStack<DownloadFileInfo> FinishedFileStack { get; private set; }

        public string Token { get; private set; }

        /// <summary>
        /// Holds the handler for the current stage; each handler removes itself first, so raising
        /// the event once runs that stage's follow-up once.
        /// </summary>
        private event EventHandler TaskFinished;

        private bool _isRunning;
        private readonly object _outputLock = new object();
        private string _sourceDir;
        private string _targetDir;
        private long _freeSpace;
        private Stopwatch _stopwatch;

        // Constructor

        public DownloadManager(ProcessManager processManager, string token, int threadAmount = 8)
            : base(processManager)
        {
            Token = token;
            _processManager = processManager;
            UsedThreadCount = threadAmount;
        }

        /// <summary>
        /// Pops the next pending file under FilestackMutex; when the stack is empty, TryPop returns
        /// false and the tuple is (null, false).
        /// </summary>
        public (DownloadFileInfo fileInfo, bool available) RequestFromFilestack(int threadId = -1, DownloadFileInfo oldFileInfo = null)
        {
            // simultaneous access not allowed!
            FilestackMutex.WaitOne();
            bool popped = FileStack.TryPop(out DownloadFileInfo res);
            FilestackMutex.ReleaseMutex();

            Logger.Log($"Thread: {threadId} | File number: {++fileCounter} | Acquired DownloadFileInfo: {res} | Old DownloadFileInfo: {oldFileInfo}");

            return (res, popped);
        }

        private int fileCounter = 0;

        /// <summary>
        /// Counts a file as done only if its output exists on disk; otherwise it goes back onto
        /// FileStack to be fetched again and false is returned.
        /// </summary>
        public bool FinishFile(DownloadFileInfo fileInfo)
        {
            Logger.Log("Finishing file: " + fileInfo);

            // Compressed entries end in ".zs" but are stored decompressed, so "data/a.bin.zs" is
            // checked as "data/a.bin" under _targetDir.
            string fileName = fileInfo.RelFilePath.EndsWith(".zs") ? fileInfo.RelFilePath.Substring(0, fileInfo.RelFilePath.Length - 3) : fileInfo.RelFilePath;
            string path = Path.Combine(_targetDir, fileName);

            if (!File.Exists(path))
            {
                Logger.LogError("File does not exist: " + fileInfo + " at path: " + path);
                FileStack.Push(fileInfo);

                return false;
            }

            Logger.Log("Finishing file was successful: " + fileInfo);

            FinishedFileStack.Push(fileInfo);

            return true;
        }

        // Methods

        public void StartDownloadDirectory(string sourceDir, string targetDir, bool isPatch = false, long freeSpace = -1)
        {
            // reset download mngr
            _isRunning = true;
            _sourceDir = sourceDir;
            _targetDir = targetDir;
            _freeSpace = freeSpace;
            ShouldCancel = false;
            ShouldPause = false;
            TaskFinished = null; // what an earlier paused or cancelled download left subscribed

            // One slot, matching the single thread used for the manifest stage below.
            BytesWrittenArray = new long[1];

            if (string.IsNullOrEmpty(_sourceDir) || string.IsNullOrEmpty(_targetDir))
            {
                Logger.LogError("Source and/or target dir are empty! Aborting download...");
                OnProcessFinished(HelperProcessStatus.Failed(EHelperProcessStatus.DownloadingFailed));

                return;
            }

            Logger.Log("Start Download Directory: sourceDir: " + sourceDir + " targetDir: " + targetDir);

            DownloadInfo = new DownloadInfo
            {
                IsPatch = isPatch,
                DownloadUrl = sourceDir
            };

            Logger.Log("Start new download.");
            // Recursively deletes everything already in the target directory, so a fresh start
            // never reuses earlier partial files.
            DeleteDownloadDir();

            FileStack = new();
            FinishedFileStack = new();

            // first to download is the manifest
            DownloadFileInfo manifestFileInfo = new DownloadFileInfo
            {
                RelFilePath = "fwesi_manifest.json"
            };
            FileStack.Push(manifestFileInfo);

            // Writes download_info.json with the manifest as the only pending entry, so a crash
            // during the manifest stage can be resumed.
            SaveDownloadInfo(targetDir);

            var threadStartInfo = new ThreadStartInfo
            {
                ChunkSize = ChunkSize,
                SourceUrl = _sourceDir,
                TargetDir = _targetDir
            };

            // GetManifestSize returns a fixed 50,000 for any URI; this total only drives progress
            // during the manifest stage and is replaced by the manifest's CompressedSize
            // afterwards.
            DownloadInfo.TotalSize = GetManifestSize(_sourceDir + "/fwesi_manifest.json");

            OnProcessStarted(new HelperProcessStatus(EHelperProcessStatus.Preparing, "Download wird gestartet"));

            TaskFinished += ManifestDownloadFinished;

            // Start the stopwatch
            _stopwatch = Stopwatch.StartNew();
            // Blocks until the manifest thread ends, and then, through ManifestDownloadFinished,
            // until the whole directory stage ends.
            StartParallelDownload(threadStartInfo, 1);
        }

        /// <summary>Continues a previously paused or crashed directory download.</summary>
        /// <param name="targetDir">The target directory.</param>
        /// <param name="isPatch">Whether the setup is a patch or a new version.</param>
        public void ContinueDownloadDirectory(string targetDir, bool isPatch = false)
        {
            // reset mngr
            _isRunning = true;
            _targetDir = targetDir;
            ShouldCancel = false;
            ShouldPause = false;
            TaskFinished = null;

            // Sized for the worker count, because resuming can enter the file stage directly with
            // UsedThreadCount threads.
            BytesWrittenArray = new long[UsedThreadCount];

            // load latest download info from file
            string downloadInfoPath = Path.Combine(targetDir, "download_info.json");
            DownloadInfo = LoadDownloadInfo(downloadInfoPath);

            if (DownloadInfo != null)
            {
                Logger.Log("Found download info. Resume download.");

                OnProcessStarted(new HelperProcessStatus(EHelperProcessStatus.Preparing, "Download wird fortgesetzt"));

                // load manifest and add all files to the download stack
                if (DownloadInfo.DownloadedManifest)
                {
                    // With the manifest already on disk, the resumed run is the file stage, so
                    // completion goes straight to DirectoryDownloadFinished.
                    TaskFinished += DirectoryDownloadFinished;

                    string manifestPath = Path.Combine(_targetDir, "fwesi_manifest.json");
                    _manifest = LoadManifest(manifestPath);
                }

                else
                {
                    // Restores the fields the manifest handler reads later; free space becomes -1,
                    // which makes ManifestDownloadFinished skip the disk space check.
                    _sourceDir = DownloadInfo.DownloadUrl;
                    _freeSpace = -1;
                    _stopwatch = Stopwatch.StartNew();
                    TaskFinished += ManifestDownloadFinished;
                }

                // empty no longer needed stack data
                FileStack = new();
                FinishedFileStack = new();
                // Seeds slot 0 with the bytes saved earlier, so the summed progress continues from
                // the earlier total instead of zero.
                BytesWrittenArray[0] = DownloadInfo.BytesWritten;

                // download must be saved
                bool save = false;

                if (DownloadInfo.DownloadedManifest)
                {
                    // Sorts each saved entry into one of three cases: never started, partly done,
                    // or complete.
                    foreach (var file in DownloadInfo.DownloadFileInfos)
                    {
                        // case: file needs to be downloaded (bytesWritten == 0)
                        if (file.BytesWritten == 0)
                        {
                            FileStack.Push(file);
                        }

                        // case: file has not been downloaded and decompressed fully
                        else if (file.BytesWritten != file.FileSize || !file.CompressionFinished)
                        {
                            save = true;

                            // reset bytesWritten and add it to the download stack again
                            file.BytesWritten = 0;

                            // Replace removes ".zs" anywhere in the path, e.g. "pak/b.dat.zs"
                            // becomes "pak/b.dat".
                            string filePath = Path.Combine(targetDir, file.RelFilePath.Replace(".zs", ""));

                            DeleteFileIfExists(filePath);
                            FileStack.Push(file);
                        }

                        // case: file has been downloaded fully
                        else
                        {
                            // A complete entry is still checked on disk; if its file is missing,
                            // FinishFile pushes it back onto FileStack.
                            FinishFile(file);
                        }
                    }
                }
                else
                {
                    // original manifest has not been downloaded
                    DownloadFileInfo manifestFileInfo = new DownloadFileInfo
                    {
                        RelFilePath = "fwesi_manifest.json"
                    };

                    FileStack.Push(manifestFileInfo);
                }

                if (save)
                {
                    SaveDownloadInfo(targetDir);
                }

                var threadStartInfo = new ThreadStartInfo
                {
                    ChunkSize = ChunkSize,
                    SourceUrl = DownloadInfo.DownloadUrl,
                    TargetDir = _targetDir,
                };

                // Uses UsedThreadCount even when only the manifest entry is pending.
                StartParallelDownload(threadStartInfo, UsedThreadCount);
            }
            else
            {
                Logger.LogError("Continue Download failed -> Did not find an Download Info file");
                OnProcessFinished(HelperProcessStatus.Failed(EHelperProcessStatus.DownloadingFailed));
            }
        }

        /// <summary>
        /// Creates threadCount DownloadThread workers that share this manager, starts them, then
        /// blocks in UpdateDownloadProgress until every worker has ended.
        /// </summary>
        private void StartParallelDownload(ThreadStartInfo info, int threadCount)
        {
            Logger.Log($"Start download with {threadCount} threads");
            ShouldPause = false;
            ShouldCancel = false;
            // Rebuilt on each call, so the flags always match the number of threads started here.
            ThreadsFinished = new bool[threadCount];
            List<DownloadThread> threads = new List<DownloadThread>();

            // With nothing to fetch, no threads start and no stage event or finish status is
            // raised.
            if (FileStack.IsEmpty)
            {
                Logger.LogError("File stack is empty. This should not be the case!");
                return;
            }
            else
            {
                Logger.Log("File stack populated: " + FileStack.Count);
            }

            // setup threads
            for (int i = 0; i < threadCount; i++)
            {
                // Each worker gets its index i, which matches its slot in ThreadsFinished and
                // BytesWrittenArray.
                var thread = new DownloadThread(i, info, this);
                threads.Add(thread);
            }

            // start threads
            foreach (var thread in threads)
            {
                Thread t = new Thread(thread.ThreadProc);
                t.Start();
            }

            _isRunning = true;

            // wait for threads to finish
            UpdateDownloadProgress();

            Logger.Log("All threads terminated");

            // Only a run that was neither paused nor cancelled moves on to the next stage through
            // TaskFinished.
            if (!ShouldCancel && !ShouldPause)
            {
                Logger.Log("After finished download: FileStack length: " + FileStack.Count + "; Finished FileStack length: " + FinishedFileStack.Count);
                OnTaskFinished();
            }
            else
            {
                if (ShouldPause)
                {
                    Logger.Log("Trigger Pause");

                    // For a paused run, progress counts the FileSize of finished files only, e.g.
                    // 3,000,000 done of 12,000,000 gives 0.25; bytes of unfinished files are not
                    // counted.
                    long bytesWritten = CountBytesWritten();
                    long totalBytes = DownloadInfo.TotalSize;
                    float progress = (float)bytesWritten / totalBytes;

                    HelperProcessStatus status = new(bytesWritten, totalBytes, progress, 0, EHelperProcessStatus.Preparing, "Download pausiert.")
                    {
                        CanBePaused = true,
                        CanBeCanceled = true,
                        IsActive = false
                    };

                    OnProcessUpdate(status);
                    SaveDownloadInfo(_targetDir);
                }

                if (ShouldCancel)
                {
                    // Cancelling deletes the whole target directory, including download_info.json,
                    // so nothing is left to resume.
                    DeleteDownloadDir();
                    OnProcessFinished(new HelperProcessStatus(true, EHelperProcessStatus.DownloadingCancelled, "Download was cancelled"));
                }
            }
        }

        private void ManifestDownloadFinished(object sender, EventArgs e)
        {
            // Unsubscribes first, so a later OnTaskFinished from the file stage does not run this
            // handler again.
            TaskFinished -= ManifestDownloadFinished;

            string file = Path.Combine(_targetDir, "fwesi_manifest.json");
            Logger.Log("Download manifest file finsihed: " + file);

            DownloadInfo.DownloadedManifest = true;
            DownloadInfo.ResetThreadData();

            // load manifest
            _manifest = LoadManifest(file);

            // manifest exceptions
            if (_manifest == null)
            {
                Logger.LogError("Failed to load manifest!");
                OnProcessFinished(HelperProcessStatus.Failed(EHelperProcessStatus.DownloadingFailed));
                return;
            }

            // From here on, the total is the manifest's compressed size, because files are fetched
            // compressed.
            DownloadInfo.TotalSize = _manifest.CompressedSize;
            if (DownloadInfo.TotalSize == 0)
            {
                Logger.LogError("Download Size is 0.");
            }

            Logger.Log("Manifest Uncompressed size:" + _manifest.UncompressedSize + " | free disk space: " + _freeSpace);
            // The margin is 4096 × 1,048,576 = 4,294,967,296 bytes. For example, 10,000,000,000
            // uncompressed plus the margin is 14,294,967,296, which exceeds 14,000,000,000 free
            // and stops the download.
            long marginMB = 4096; // 4GB margin
            marginMB *= 1048576; // to bytes

            if (_manifest.UncompressedSize + marginMB > _freeSpace && _freeSpace != -1)
            {
                Logger.LogError("Download directory is to big for remaining disk space. Manifest Uncompressed size:" + _manifest.UncompressedSize + " | free disk space: " + _freeSpace);
                // Only the status is set before returning; no file threads start and
                // OnProcessFinished is not called on this path.
                _processManager.ProcessStatus.ActiveProcessStatus = EHelperProcessStatus.MissingDiskSpace;
                _processManager.ProcessStatus.Msg = "MissingDiskSpace";
                return;
            }

            Logger.Log("Manifest loaded");

            // save manifest in download info
            SaveDownloadInfo(_targetDir);

            var threadStartInfo = new ThreadStartInfo
            {
                ChunkSize = ChunkSize,
                SourceUrl = _sourceDir,
                TargetDir = _targetDir
            };

            TaskFinished += DirectoryDownloadFinished;

            // The manifest entry is dropped from both stacks, so the file list saved from now on
            // holds only the listed files.
            FileStack = new ConcurrentStack<DownloadFileInfo>();
            FinishedFileStack = new ConcurrentStack<DownloadFileInfo>();

            // fill file stack with compressed files and no directories!
            foreach (FileMetadata metadata in _manifest.MetaDataList)
            {
                // has compressed data
                if (metadata.RelativePathCompressed != null && metadata.RelativePathCompressed.Length > 0)
                {
                    DownloadFileInfo fileInfo = new()
                    {
                        RelFilePath = metadata.RelativePathCompressed,
                        FileSize = metadata.CompressedSize
                    };

                    FileStack.Push(fileInfo);
                }
                else
                {   // has only uncompressed data
                    DownloadFileInfo fileInfo = new()
                    {
                        RelFilePath = metadata.RelativePath,
                        FileSize = metadata.UncompressedSize
                    };

                    FileStack.Push(fileInfo);
                }
            }
            // Replaces the single manifest slot with one slot per worker, which discards the
            // manifest's bytes from the progress sum.
            BytesWrittenArray = new long[UsedThreadCount];

            // This nested call blocks until the file stage finishes; DirectoryDownloadFinished
            // runs inside it.
            StartParallelDownload(threadStartInfo, UsedThreadCount);

            // The stopwatch spans both stages, because it was started before the manifest stage or
            // when resuming before the manifest.
            _stopwatch.Stop();
            Logger.Log("Finished Test. Threads: " + UsedThreadCount + ", Duration: " + (_stopwatch.ElapsedMilliseconds * 0.001) + "s");
        }

        /// <summary>
        /// Updates the download progress.
        /// </summary>
        private void UpdateDownloadProgress()
        {
            long bytesWritten = 0;
            long previousBytes = 0;
            float progress = 0;
            float previousSpeed = 0;
            Stopwatch speedWatch = Stopwatch.StartNew();

            // Polls about every 100 ms and leaves only when every worker flag is true, so pausing
            // or cancelling waits for all threads to end.
            while (true)
            {
                bytesWritten = CountBytesWrittenArray();
                // For example, 2,500,000 of 10,000,000 bytes gives 0.25; a TotalSize of 0 gives a
                // non-finite float.
                progress = (float)bytesWritten / DownloadInfo.TotalSize;

                if (speedWatch.ElapsedMilliseconds > 1000)
                {
                    // Speed in MB/s over the last window: 3,000,000 new bytes in 1,200 ms gives 3
                    // ÷ 1,200 × 1,000 = 2.5.
                    previousSpeed = (float)((bytesWritten - previousBytes) * 0.000001) / speedWatch.ElapsedMilliseconds * 1000;
                    previousBytes = bytesWritten;
                    speedWatch.Restart();
                }

                Logger.Log("File stack: " + FileStack.Count);
                Logger.Log("Finished File stack: " + FinishedFileStack.Count);

                // notify DHS about download progress
                HelperProcessStatus status = new(bytesWritten, DownloadInfo.TotalSize, progress, previousSpeed, EHelperProcessStatus.Preparing, GetDownloadMsg(bytesWritten, previousSpeed))
                {
                    CanBePaused = true,
                    CanBeCanceled = true,
                    IsActive = true
                };
                OnProcessUpdate(status);

                // Kept on DownloadInfo so any save during or after the run stores the latest
                // totals.
                DownloadInfo.Progress = progress;
                DownloadInfo.BytesWritten = bytesWritten;

                if (AllThreadsFinished())
                {
                    _isRunning = false;
                    break;
                }

                if (ShouldPause)
                {
                    Logger.Log("Waiting for Threads to finish...");
                }

                // wait for threads to finish
                Thread.Sleep(100);
            }
        }

        private long CountBytesWritten()
        {
            // Counts whole FileSize values of finished entries, unlike CountBytesWrittenArray,
            // which sums the live per-thread counters.
            return FinishedFileStack.Sum(downloadFileInfo => downloadFileInfo.FileSize);
        }

        private long CountBytesWrittenArray()
        {
            return BytesWrittenArray.Sum();
        }

        private void DirectoryDownloadFinished(object sender, EventArgs e)
        {
            TaskFinished -= DirectoryDownloadFinished;

            Logger.Log("Directory download finished");

            // delete download_info
            DeleteFileIfExists(Path.Combine(_targetDir, "download_info.json"));

            OnProcessFinished(new HelperProcessStatus(true, EHelperProcessStatus.Preparing, "Download beendet"));
        }

        // Helper methods (In use)

        private string GetDownloadMsg(long downloadedSize, float speed)
        {
            long totalDownloadSize = DownloadInfo.TotalSize;

            // Shows the bytes not yet written and the speed to two decimals.
            return $"{BytesToString(totalDownloadSize - downloadedSize)} verbleiben  @ {speed:0.00} MB/s";
        }

        // Check if all threads are done
        private bool AllThreadsFinished()
        {
            for (int i = 0; i < ThreadsFinished.Length; ++i)
            {
                if (!ThreadsFinished[i]) return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the CompressedSize of the first manifest entry whose FileName matches exactly,
        /// or 0 if nothing matches or no manifest is loaded.
        /// </summary>
        public long GetFileSize(string fileName)
        {
            if (_manifest != null)
                foreach (var metaDataFile in _manifest.MetaDataList)
                {
                    if (metaDataFile.FileName.Equals(fileName))
                    {
                        return metaDataFile.CompressedSize;
                    }
                }

            return 0;
        }

        /// <summary>
        /// Saves progress only if no other thread is saving; a call that finds the lock taken skips
        /// its save instead of waiting.
        /// </summary>
        public void OnFileFinished()
        {
            // Save progress
            if (Monitor.TryEnter(_outputLock))
            {
                try
                {
                    SaveDownloadInfo(_targetDir);
                }
                finally
                {
                    Monitor.Exit(_outputLock);
                }
            }
        }

        private void SaveDownloadInfo(string path)
        {
            // Takes a snapshot of both stacks; an entry a worker has popped but not yet finished
            // is in neither stack, so it is not in the saved list.
            DownloadInfo.DownloadFileInfos = FileStack.ToList().Concat(FinishedFileStack.ToList()).ToArray();
            Directory.CreateDirectory(path);
            path = Path.Combine(path, "download_info.json");

            // Overwrites any earlier download_info.json.
            using (StreamWriter sw = new StreamWriter(path))
            {
                sw.Write(JsonConvert.SerializeObject(DownloadInfo));
            }
            Logger.Log("Saved Download Info: " + path);
        }

        /// <summary>
        /// Returns null when the file is missing; ContinueDownloadDirectory treats that as a failed
        /// resume.
        /// </summary>
        private static DownloadInfo LoadDownloadInfo(string path)
        {
            if (File.Exists(path))
            {
                using (StreamReader sr = new StreamReader(path))
                {
                    var data = JsonConvert.DeserializeObject<DownloadInfo>(sr.ReadToEnd());
                    Logger.Log("download info loaded");
                    return data;
                }
            }
            else
            {
                return null;
            }
        }

        private void DeleteFileIfExists(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        private void DeleteDownloadDir()
        {
            Logger.Log("Download: Delete download dir");

            if (Directory.Exists(_targetDir))
            {
                Directory.Delete(_targetDir, true);
            }
        }

        protected virtual void OnTaskFinished()
        {
            // Runs the currently subscribed stage handler, if any, synchronously on the calling
            // thread.
            TaskFinished?.Invoke(this, EventArgs.Empty);
        }

        public override bool Resume()
        {
            Logger.Log("Resume Download");
            base.Resume();
            return true;
        }

        public override bool CanBePaused()
        {
            return true;
        }

        public override bool Pause()
        {
            Logger.Log("Pause Download");
            base.Pause();
            return true;
        }

        public override bool CanBeCanceled()
        {
            return true;
        }

        public override bool Cancel()
        {
            Logger.Log("Cancel Download");
            base.Cancel();
            return true;
        }

        // Helper methods
        private long GetManifestSize(string manifestURI)
        {
            // Gives the same 50,000 for any manifestURI, with no request made.
            return 50_000;
        }
    }
}
