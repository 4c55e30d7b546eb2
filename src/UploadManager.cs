/*
 * Uploads either a whole directory, one PDB-style file, or one file to an explicit server path. It
 * fills a shared stack of file paths and starts UploadThread workers that pop from that stack.
 * Each worker adds to its own slot in BytesWritten as it streams bytes, while the calling method
 * blocks and polls every 100 ms. On each poll, UpdateProgress turns those slots into progress,
 * size and speed reports. The endpoint and query parameters are built once into a RestRequest that
 * every worker shares. When all tasks end, a faulted task raises the failure event; otherwise the
 * finished event fires.
 */
using System.Collections.Concurrent;
using System.Net;
using SolviLix.Util;
using SharedLib.Data.WebHelper;
using RestSharp;
using RestSharp.Authenticators;
using Util;
namespace SolviLix.AppManagement
{
    public class UploadManager : SubProcessManager
    {
        /// <summary>
        /// Number of workers started per upload and the length of BytesWritten, giving one slot per
        /// worker id.
        /// </summary>
        private readonly int threadCount = 1;

        private string sourceDir;
        private bool isPatch;

        /// <summary>
        /// Files and bytes in the whole upload, used as the denominators for the status text and
        /// the progress fraction.
        /// </summary>
        private int totalCount;
        private long totalUploadSize;
        /// <summary>
        /// Bytes sent since the last status report, reset after each report to measure speed.
        /// </summary>
        private long intervalBytesWritten;
        /// <summary>
        /// The last summed value of BytesWritten, kept so each poll can take only the growth since
        /// the previous one.
        /// </summary>
        private long totalBytesWritten;
        private string sourcePath;
        private string destinationPath;

        private System.Diagnostics.Stopwatch stopWatch;
        
        /// <summary>
        /// One counter per worker, indexed by worker id, so each worker writes only its own slot
        /// while UpdateProgress reads and sums them all.
        /// </summary>
        public long[] BytesWritten;
        /// <summary>
        /// Paths still waiting to be popped by a worker; the workers loop until it is empty.
        /// </summary>
        public ConcurrentStack<string> FileStack;
        public string Token { get; private set; }

        public UploadManager(ProcessManager processManager, string token) : base(processManager)
        {
            threadCount = Environment.ProcessorCount;
            threadCount = 1;
            Token = token;
            
            BytesWritten = new long[threadCount];

            if (string.IsNullOrEmpty(Token))
            {
                Logger.LogError("Upload manager has no valid token!");
            }
        }

        public void UploadDirToServer(string sourceDir, bool bIsPatch, string version, bool isBuild = false, string fromVersion = null, string toVersion = null, bool isNightly = false, string downloadPath = null, bool isPdb = false)
        {
            this.sourceDir = sourceDir;
            this.isPatch = bIsPatch;
            
            Logger.Log("Upload to server. SourceDir: " + sourceDir + " isPatch: " + bIsPatch + " version: " + version + " isBuild: " + isBuild);

            // Fresh counters for each upload keep totals from an earlier upload out of this
            // upload's progress.
            BytesWritten = new long[threadCount];
            FileStack = new ConcurrentStack<string>(); // Files that are left to upload
            // For a PDB upload, sourceDir is a single file path: only that file is pushed, and the
            // size of its containing directory is used as the total.
            if (isPdb)
            {
                FileStack.Push(sourceDir);
                var dir = Path.GetFullPath(Path.GetDirectoryName(sourceDir));
                totalUploadSize = StaticLib.GetDirectorySize(dir);
            }
            else
            {
                var files = Directory.GetFiles(sourceDir, "*.*", SearchOption.AllDirectories);
                FileStack = new ConcurrentStack<string>(files);
                totalUploadSize = StaticLib.GetDirectorySize(sourceDir);
            }
            // Counted before the workers start; the status text subtracts the remaining stack size
            // from this to show how many files have been taken.
            totalCount = FileStack.Count;
            ServicePointManager.DefaultConnectionLimit = threadCount;
            stopWatch = System.Diagnostics.Stopwatch.StartNew();
            
            RestSharp.RestRequest request;
            // Nightly wins over everything; otherwise PDB comes next, then patch only when both
            // version bounds are given, else the general endpoint. For example, isPatch true with
            // toVersion null falls through to /api/upload with patch=True.
            if (isNightly == false)
            {
                if (isPdb)
                {
                    request = new RestRequest("/api/upload/pdb", Method.POST);
                    request.AddQueryParameter("version", version);
                }
                else if (isPatch && fromVersion != null && toVersion != null)
                {
                    request = new RestRequest("/api/upload/patch", Method.POST);
                    request.AddQueryParameter("fromVersion", fromVersion);
                    request.AddQueryParameter("toVersion", toVersion);
                }
                else
                {
                    request = new RestRequest("/api/upload", Method.POST);
                    request.AddQueryParameter("build", isBuild.ToString());
                    request.AddQueryParameter("patch", isPatch.ToString());
                    request.AddQueryParameter("version", version);
                }
            }
            else
            {
                request = new RestRequest("/api/upload/nightly", Method.POST);
                request.AddQueryParameter("DownloadPath", downloadPath);
            }

            var uploads = new List<Task>();
            for (int a = 0; a < threadCount; a++)
            {
                // All workers share this one request object, and each worker replaces its file
                // parameter before every send.
                UploadThread ut = new UploadThread(a, request, sourceDir, this, isPdb: isPdb);
                uploads.Add(ut.ThreadProc());
            }

            // Blocks the caller, refreshing progress while the tasks run. An exception in a worker
            // only ends that worker's task and is inspected afterwards.
            while (uploads.Any(upload => !upload.IsCompleted))
            {
                UpdateProgress();
                System.Threading.Thread.Sleep(100);
            }
            
            // Success is reported only when no task faulted.
            if (UploadFailed(uploads)) return;
            Logger.Log("Dir Upload complete");
            OnProcessFinished(new HelperProcessStatus(true, EHelperProcessStatus.Upload, "Dir Upload complete"));
        }

        public void UploadFileToServer(string newSourcePath, string newDestinationPath)
        {
            sourcePath = newSourcePath;
            destinationPath = newDestinationPath;
            Logger.Log("Upload file to server. sourcePath: " + newSourcePath + " | destinationPath: " + newDestinationPath);

            BytesWritten = new long[threadCount];
            FileStack = new ConcurrentStack<string>(); // Files that are left to upload
            FileStack.Push(newSourcePath);

            var dir = Path.GetFullPath(Path.GetDirectoryName(newSourcePath));
            totalUploadSize = StaticLib.GetDirectorySize(dir);

            totalCount = FileStack.Count;
            ServicePointManager.DefaultConnectionLimit = 1;
            stopWatch = System.Diagnostics.Stopwatch.StartNew();

            RestRequest request = new RestRequest("/api/upload/file", Method.POST);
            request.AddQueryParameter("path", newDestinationPath);

            // This constructor uses id 0 and single-file mode, so the uploaded name is the file
            // name relative to its own directory, while the server location comes from the path
            // query parameter.
            UploadThread ut = new UploadThread(newSourcePath, request, this);
            Task upload = ut.ThreadProc();

            while (!upload.IsCompleted)
            {
                UpdateProgress();
                System.Threading.Thread.Sleep(100);
            }
            
            if (UploadFailed(new[] { upload })) return;
            Logger.Log("File Upload complete");
            OnProcessFinished(new HelperProcessStatus(true, EHelperProcessStatus.Upload, "File Upload complete"));
        }

        /// <summary>Raises ProcessFailed where one of the finished uploads failed.</summary>
        private bool UploadFailed(IEnumerable<Task> uploads)
        {
            // Only the first faulted task is reported. Task.Exception wraps the thrown exception
            // in an AggregateException, so InnerException holds the worker's own error.
            var failed = uploads.FirstOrDefault(upload => upload.IsFaulted);
            if (failed == null) return false;

            Logger.LogError("Upload failed: " + failed.Exception!.InnerException!.Message);
            OnProcessFailed(HelperProcessStatus.Failed(EHelperProcessStatus.Upload));
            return true;
        }

        private void UpdateProgress()
        {
            // update bytesWritten
            long bytesWritten = 0;
            // Sums all worker slots, takes the growth since the previous call and adds it to the
            // interval total. This counts each byte once even though calls come every 100 ms.
            for (int a = 0; a < BytesWritten.Length; a++) bytesWritten += BytesWritten[a];
            long intervalBytesWritten = bytesWritten - this.totalBytesWritten;
            this.totalBytesWritten = bytesWritten;
            this.intervalBytesWritten += intervalBytesWritten;

            // check progress
            if (stopWatch.ElapsedMilliseconds > 500)
            {
                float progress = (float)totalBytesWritten / totalUploadSize;

                string bytesDone = "";
                string bytesTotal = "";
                // Units are decimal: above 10^9 total bytes both values are shown in Gb, so
                // 2,500,000,000 gives 2.50 Gb; otherwise both are shown in Mb.
                if (totalUploadSize > 1000000000)
                {
                    double bytesDoneD = totalBytesWritten * 0.000000001;
                    double bytesTotalD = totalUploadSize * 0.000000001;
                    bytesDone = bytesDoneD.ToString("0.00") + " Gb";
                    bytesTotal = bytesTotalD.ToString("0.00") + " Gb";
                }
                else
                {
                    double bytesDoneD = totalBytesWritten * 0.000001;
                    double bytesTotalD = totalUploadSize * 0.000001;
                    bytesDone = bytesDoneD.ToString("0.00") + " Mb";
                    bytesTotal = bytesTotalD.ToString("0.00") + " Mb";
                }

                // Megabytes sent in this interval divided by the seconds elapsed; 3,000,000 bytes
                // over 600 ms gives 3.0 / 600 * 1000 = 5.0 Mb/s.
                float speed = (float)(this.intervalBytesWritten * 0.000001) / stopWatch.ElapsedMilliseconds * 1000;
                // The count of files done includes every popped path, even one still being sent.
                string statusText = "Uploading file: " + (totalCount - FileStack.Count) + " from " + totalCount + " files, " + bytesDone + "/" + bytesTotal + ", Speed: " + speed.ToString("0.0") + " Mb/s";
                OnProcessUpdate(new HelperProcessStatus(totalBytesWritten, totalUploadSize, progress, speed, EHelperProcessStatus.Upload, statusText));

                // Restarting the stopwatch and clearing the interval total begins the next speed
                // window.
                stopWatch.Restart();
                this.intervalBytesWritten = 0;
            }
        }
    }
}
