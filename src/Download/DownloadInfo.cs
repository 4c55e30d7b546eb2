namespace SolviLix.AppManagement.Download
{
    /// <summary>The state of a download, saved as download_info.json so that it can be continued.</summary>
    public class DownloadInfo
    {
        public bool IsPatch { get; set; }
        public string DownloadUrl { get; set; } = "";
        public bool DownloadedManifest { get; set; }
        public long TotalSize { get; set; }
        public long BytesWritten { get; set; }
        public float Progress { get; set; }
        public DownloadFileInfo[] DownloadFileInfos { get; set; } = Array.Empty<DownloadFileInfo>();

        /// <summary>Forgets the progress counted by the threads of the finished phase.</summary>
        public void ResetThreadData()
        {
            BytesWritten = 0;
            Progress = 0;
        }
    }

    public class DownloadFileInfo
    {
        public string RelFilePath { get; set; } = "";
        public long FileSize { get; set; }
        public long BytesWritten { get; set; }
        public bool CompressionFinished { get; set; }

        public override string ToString()
        {
            return $"{RelFilePath} ({BytesWritten}/{FileSize} bytes)";
        }
    }

    public class ThreadStartInfo
    {
        public int ChunkSize { get; set; }
        public string SourceUrl { get; set; } = "";
        public string TargetDir { get; set; } = "";
    }
}
