/*
 * Plain data types for version paths and file metadata. A patch path names a target version, an
 * optional full version and a list of patches, each reached by a download path. FileMetadata
 * records one file's name, relative path and its uncompressed and compressed sizes.
 */
namespace FwesiLibrary.Model.Versions
{
    /// <summary>How to reach ToVersion: a full download of InitialVersion, or the Patches in order.</summary>
    public class FwesiPatchPath
    {
        public FwesiVersion? InitialVersion { get; set; }
        public string ToVersion { get; set; } = "";
        public List<FwesiPatch> Patches { get; set; } = new();
    }

    public class FwesiVersion
    {
        public string Version { get; set; } = "";
        public string DownloadPath { get; set; } = "";
    }

    public class FwesiPatch
    {
        public string DownloadPath { get; set; } = "";
    }
}

namespace FwesiLibrary.Data
{
    public class FileMetadata
    {
        public string FileName { get; set; } = "";
        public string RelativePath { get; set; } = "";
        public long UncompressedSize { get; set; }
        public string? RelativePathCompressed { get; set; }
        public long CompressedSize { get; set; }
    }
}
