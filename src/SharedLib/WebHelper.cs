/*
 * Status and response types that the helper sends as JSON. EHelperProcessStatus names each phase
 * and outcome of the helper's work: download, patching, metadata, compression, patch creation and
 * upload. HelperProcessStatus carries that phase together with completion flags, a message and
 * byte counts, progress and speed. Its constructors build on one another, so each overload sets
 * the status and the message first.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace SharedLib.Data.WebHelper
{
    /// <summary>
    /// StringEnumConverter writes the member name, such as "Download", instead of the number, so
    /// reordering members does not change the JSON.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum EHelperProcessStatus
    {
        Idle,
        Preparing,
        ProcessStarted,
        Download,
        DownloadingFailed,
        DownloadingCancelled,
        MissingDiskSpace,
        UpdateRunning,
        InstallDone,
        ApplyPatchFailed,
        GatherMetadata,
        Compress,
        CreatePatch,
        Upload,
        Canceled,
        Failed
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum EStatusCode
    {
        Ok,
        Error
    }

    /// <summary>The state of the helper's active process, as the launcher and the release tooling read it.</summary>
    public class HelperProcessStatus
    {
        public EHelperProcessStatus ActiveProcessStatus { get; set; }
        public bool ProcessCompleted { get; set; }
        public bool IsActive { get; set; }
        public bool CanBePaused { get; set; }
        public bool CanBeCanceled { get; set; }
        public string? Msg { get; set; }
        public string? Content { get; set; }
        public long BytesWritten { get; set; }
        public long TotalBytes { get; set; }
        public float Progress { get; set; }
        public float Speed { get; set; }

        public HelperProcessStatus()
        {
        }

        public HelperProcessStatus(EHelperProcessStatus status, string msg)
        {
            ActiveProcessStatus = status;
            Msg = msg;
        }

        /// <summary>
        /// A null message is passed on as is; the null-forgiving operator only silences the
        /// compiler warning.
        /// </summary>
        public HelperProcessStatus(bool processCompleted, EHelperProcessStatus status, string? msg) : this(status, msg!)
        {
            ProcessCompleted = processCompleted;
        }

        public HelperProcessStatus(long bytesWritten, long totalBytes, float progress, float speed,
            EHelperProcessStatus status, string msg) : this(status, msg)
        {
            BytesWritten = bytesWritten;
            TotalBytes = totalBytes;
            Progress = progress;
            Speed = speed;
        }

        /// <summary>A completed, failed process; the message names the reason.</summary>
        public static HelperProcessStatus Failed(EHelperProcessStatus reason)
        {
            // For example, Failed(MissingDiskSpace) gives Status Failed, ProcessCompleted true and
            // Msg "MissingDiskSpace".
            return new HelperProcessStatus(true, EHelperProcessStatus.Failed, reason.ToString());
        }
    }

    public class WebHelperResponse
    {
        public EStatusCode StatusCode { get; set; }
    }
}
