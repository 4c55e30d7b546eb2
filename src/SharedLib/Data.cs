/*
 * Data carried between the helper and its callers: the build a caller wants installed, the
 * manifest of a build or patch folder, and one request type for each job: metadata, compression,
 * patch, upload, file upload and copy. The manifest is the file that PatchManager writes into a
 * patch folder and reads back when applying it. Its MetaDataList holds only the files to copy, and
 * RemovedFiles holds the files to delete. The request types carry directories, versions and flags
 * for each job; PatchManager takes the same values as plain arguments.
 */
using FwesiLibrary.Data;
using FwesiLibrary.Model.Versions;

namespace SharedLib.Data
{
    public class BuildInfo
    {
        public string? Version { get; set; }
        public string? WebUrl { get; set; }
        public string? LocalInstallDir { get; set; }
        public string Token { get; set; } = "";
        public int? ThreadAmount { get; set; }
        public long? FreeDiskSpace { get; set; }
    }

    public class PatchPathBuildInfo : BuildInfo
    {
        public FwesiPatchPath? PatchPath { get; set; }
    }

    /// <summary>Describes a build or patch folder: its files and their sizes (fwesi_manifest.json).</summary>
    public class Manifest
    {
        public string? Version { get; set; }
        public bool IsModule { get; set; }
        public long UncompressedSize { get; set; }
        public long CompressedSize { get; set; }
        public List<FileMetadata> MetaDataList { get; set; } = new();
        /// <summary>
        /// Relative paths, in the same form as FileMetadata.RelativePath, of files that the older
        /// build had and the newer one lacks; ApplyPatch deletes each of them from the build
        /// folder.
        /// </summary>
        public List<string> RemovedFiles { get; set; } = new();
    }

    public class MetadataRequest
    {
        public string DirPath { get; set; } = "";
        public string? Version { get; set; }
        /// <summary>
        /// Module folders whose files are left out of the gathered manifest, matched as a prefix
        /// that ends in a slash.
        /// </summary>
        public List<string>? Modules { get; set; }
        /// <summary>
        /// When set, the SHA-256 of each file is stored in the folder's fwesi_signatures.json,
        /// which CreatePatch later compares against.
        /// </summary>
        public bool CreateSignatures { get; set; }
        public bool IsModule { get; set; }
    }

    public class CompressionRequest
    {
        public string SourceDir { get; set; } = "";
        public string TargetDir { get; set; } = "";
        public Manifest Manifest { get; set; } = new();
        public bool CopySignatures { get; set; }
        public string? Version { get; set; }
    }

    public class PatchRequest
    {
        public string FromVersionDir { get; set; } = "";
        public string ToVersionDir { get; set; } = "";
        public string OutputDir { get; set; } = "";
        public bool OverwriteSignatures { get; set; }
        public string? FromVersion { get; set; }
        public string? ToVersion { get; set; }
        /// <summary>
        /// When set, CreatePatch does not hash the old folder again and relies on the signatures
        /// file already there.
        /// </summary>
        public bool OnlyCreateFromMetadata { get; set; }
    }

    public class UploadRequest
    {
        public string Token { get; set; } = "";
        public string SourceDir { get; set; } = "";
        public bool IsPatch { get; set; }
        public string Version { get; set; } = "";
        public bool IsBuild { get; set; }
        public string? FromVersion { get; set; }
        public string? ToVersion { get; set; }
        public bool IsNightly { get; set; }
        public string? DownloadPath { get; set; }
        public bool IsPdb { get; set; }
    }

    public class UploadFileRequest
    {
        public string Token { get; set; } = "";
        public string SourcePath { get; set; } = "";
        public string DestinationPath { get; set; } = "";
    }

    public class CopyRequest
    {
        public string SourceDir { get; set; } = "";
        public string TargetDir { get; set; } = "";
    }
}
