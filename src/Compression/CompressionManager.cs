/*
 * Compresses each file listed in a manifest with Zstandard into a target folder, reporting
 * progress after every file through the inherited OnProcessUpdate. The passed manifest is changed
 * in place: each entry gets its compressed path and size. Afterwards the totals are summed and the
 * manifest is written next to the compressed files.
 */
using System.IO.Compression;
using Newtonsoft.Json;
using SharedLib.Data;
using SharedLib.Data.WebHelper;
using SolviLix.AppManagement;

namespace Zstandard.Net
{
    /// <summary>Compresses the files of a build or patch folder with Zstandard, as the download expects them.</summary>
    public class CompressionManager : SubProcessManager
    {
        public CompressionManager(ProcessManager processManager) : base(processManager)
        {
        }

        /// <summary>
        /// Writes each file of the manifest as RelativePath.zs into targetDir, and the manifest, with its compressed
        /// fields and totals filled, as fwesi_manifest.json.
        /// </summary>
        public void CompressBuild(string sourceDir, string targetDir, Manifest manifest, bool copySignatures, string? version)
        {
            Directory.CreateDirectory(targetDir);
            int done = 0;

            foreach (var metadata in manifest.MetaDataList)
            {
                // Changes the caller's manifest entry: sub/b.txt becomes sub/b.txt.zs, and the
                // same relative path is used under targetDir.
                metadata.RelativePathCompressed = metadata.RelativePath + ".zs";
                string target = Path.Combine(targetDir, metadata.RelativePathCompressed);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);

                using (var input = File.OpenRead(Path.Combine(sourceDir, metadata.RelativePath)))
                using (var compressor = new ZstandardStream(File.Create(target), CompressionMode.Compress))
                    input.CopyTo(compressor);

                // The size is read only after the using block has disposed the compressor.
                metadata.CompressedSize = new FileInfo(target).Length;
                done++;
                // After the 3rd of 4 files the progress is 3/4 = 0.75. An empty list never enters
                // the loop, so there is no division by zero.
                OnProcessUpdate(new HelperProcessStatus(done, manifest.MetaDataList.Count, (float)done / manifest.MetaDataList.Count, 0,
                    EHelperProcessStatus.Compress, "Compressed " + metadata.RelativePath) { IsActive = true });
            }

            // A null version keeps the version the manifest already has.
            manifest.Version = version ?? manifest.Version;
            manifest.UncompressedSize = manifest.MetaDataList.Sum(m => m.UncompressedSize);
            manifest.CompressedSize = manifest.MetaDataList.Sum(m => m.CompressedSize);
            File.WriteAllText(Path.Combine(targetDir, "fwesi_manifest.json"), JsonConvert.SerializeObject(manifest));

            if (copySignatures)
                File.Copy(Path.Combine(sourceDir, "fwesi_signatures.json"), Path.Combine(targetDir, "fwesi_signatures.json"), true);
        }
    }
}
