/*
 * Reads a build folder into a manifest of file sizes and optional SHA-256 signatures, builds a
 * patch between two folders and applies a patch to a build folder. GatherMetadata is the shared
 * step: it lists, hashes and counts the files in parallel. CreatePatch needs the old folder's
 * signatures file, which CalculateMetaDataInParallel writes. It then keeps only the new or changed
 * files of the new folder, copies them into the patch folder and writes the manifest. ApplyPatch
 * reads that manifest back, copies the files over the build folder and deletes the removed ones.
 * Progress for each file goes through the base class's OnProcessUpdate.
 */
using System.Security.Cryptography;
using FwesiLibrary.Data;
using Newtonsoft.Json;
using SharedLib.Data;
using SharedLib.Data.WebHelper;
using SolviLix.Util;
using Util;

namespace SolviLix.AppManagement.Update
{
    /// <summary>Gathers the metadata of a build folder, creates a patch between two builds and applies it.</summary>
    public class PatchManager : SubProcessManager
    {
        private const string ManifestFileName = "fwesi_manifest.json";
        private const string SignaturesFileName = "fwesi_signatures.json";

        public PatchManager(ProcessManager processManager) : base(processManager)
        {
        }

        /// <summary>
        /// The manifest of every file under dirPath but the helper's own files and the module folders; with
        /// createSignatures, the SHA-256 of each file is written to fwesi_signatures.json in dirPath.
        /// </summary>
        public Manifest? CalculateMetaDataInParallel(string dirPath, string? version, int threadCount, List<string>? modules,
            bool createSignatures, bool isModule)
        {
            var gathered = GatherMetadata(dirPath, version, threadCount, modules, createSignatures);
            if (gathered == null) return null;

            gathered.Value.manifest.IsModule = isModule;
            // The signatures file goes into the scanned folder itself; GatherMetadata skips both
            // the signatures file and the manifest file, so a later scan does not count them.
            if (createSignatures)
                File.WriteAllText(Path.Combine(dirPath, SignaturesFileName), JsonConvert.SerializeObject(gathered.Value.signatures, Formatting.Indented));

            return gathered.Value.manifest;
        }

        /// <summary>
        /// Copies the files of toDir that are new or changed since fromDir into outputDir, with a manifest that lists
        /// them and the files that toDir no longer has. The old files are known by fromDir/fwesi_signatures.json.
        /// </summary>
        public Manifest? CreatePatch(string fromDir, string toDir, string outputDir, bool overwriteSignatures,
            string? fromVersion, string? toVersion, bool onlyCreateFromMetadata)
        {
            Logger.Log($"Create patch from {fromVersion} to {toVersion}");
            string fromSignaturesPath = Path.Combine(fromDir, SignaturesFileName);

            // The old folder is hashed again when overwriting is requested or no signatures file
            // exists, unless the caller wants only the stored metadata used.
            if (!onlyCreateFromMetadata && (overwriteSignatures || !File.Exists(fromSignaturesPath)))
                CalculateMetaDataInParallel(fromDir, fromVersion, Environment.ProcessorCount, null, true, false);

            // With onlyCreateFromMetadata and no stored signatures, there is nothing to compare
            // against, so no patch is made.
            if (!File.Exists(fromSignaturesPath))
            {
                Logger.LogError("No signatures of the old version: " + fromSignaturesPath);
                return null;
            }

            var fromSignatures = JsonConvert.DeserializeObject<SortedDictionary<string, string>>(File.ReadAllText(fromSignaturesPath))!;
            // The new folder is always hashed, but its signatures stay in memory and are not
            // written to toDir.
            var gathered = GatherMetadata(toDir, toVersion, Environment.ProcessorCount, null, true);
            if (gathered == null) return null;

            var (manifest, toSignatures) = gathered.Value;
            manifest.MetaDataList = manifest.MetaDataList
                .Where(m => !fromSignatures.TryGetValue(m.RelativePath, out var old) || old != toSignatures[m.RelativePath])
                .ToList();
            // The size is summed again from the kept files only, so it measures the patch and not
            // the whole build.
            manifest.UncompressedSize = manifest.MetaDataList.Sum(m => m.UncompressedSize);
            manifest.RemovedFiles = fromSignatures.Keys.Where(path => !toSignatures.ContainsKey(path)).ToList();

            CopyFiles(manifest, toDir, outputDir, EHelperProcessStatus.CreatePatch);
            // The manifest is written after the copies under the name ApplyPatch looks for, so the
            // patch folder is complete once this file exists.
            File.WriteAllText(Path.Combine(outputDir, ManifestFileName), JsonConvert.SerializeObject(manifest));

            return manifest;
        }

        /// <summary>Copies the files of the patch in patchDir over buildDir and deletes the files that it removes.</summary>
        public void ApplyPatch(string buildDir, string patchDir)
        {
            var manifest = StaticLib.LoadManifest(Path.Combine(patchDir, ManifestFileName))
                           ?? throw new FileNotFoundException("The patch has no manifest: " + patchDir);

            OnProcessStarted(new HelperProcessStatus(EHelperProcessStatus.UpdateRunning, "Patch wird angewendet"));
            // Files are copied before the removed ones are deleted, so a path that appears in both
            // lists ends up deleted.
            CopyFiles(manifest, patchDir, buildDir, EHelperProcessStatus.UpdateRunning);

            foreach (var removed in manifest.RemovedFiles)
                File.Delete(Path.Combine(buildDir, removed));

            OnProcessFinished(new HelperProcessStatus(EHelperProcessStatus.UpdateRunning, "Patch angewendet"));
        }

        private (Manifest manifest, SortedDictionary<string, string> signatures)? GatherMetadata(string dirPath, string? version,
            int threadCount, List<string>? modules, bool sign)
        {
            if (!Directory.Exists(dirPath))
            {
                Logger.LogError("Directory not found: " + dirPath);
                return null;
            }

            // Each module name is made into a prefix that ends in a slash, so a module "Mods"
            // excludes "Mods/x" but not "ModsExtra/x".
            var excluded = (modules ?? new List<string>()).Select(m => StaticLib.ConvertPathToURI(m).Trim('/') + "/").ToList();
            // Paths are made relative and converted by StaticLib.ConvertPathToURI, then sorted
            // ordinally, so the manifest list and the signature keys come out in the same stable
            // order on each run.
            var files = Directory.EnumerateFiles(dirPath, "*", SearchOption.AllDirectories)
                .Select(file => StaticLib.ConvertPathToURI(Path.GetRelativePath(dirPath, file)))
                .Where(path => path != ManifestFileName && path != SignaturesFileName && !excluded.Any(path.StartsWith))
                .OrderBy(path => path, StringComparer.Ordinal)
                .ToList();

            // Each parallel iteration writes only its own index of these arrays, so they need no
            // lock; the shared counter uses Interlocked instead.
            var metadata = new FileMetadata[files.Count];
            var hashes = new string[files.Count];
            int done = 0;
            Parallel.For(0, files.Count, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, threadCount) }, i =>
            {
                var file = new FileInfo(Path.Combine(dirPath, files[i]));
                metadata[i] = new FileMetadata { FileName = file.Name, RelativePath = files[i], UncompressedSize = file.Length };
                if (sign)
                {
                    using var stream = file.OpenRead();
                    hashes[i] = Convert.ToHexString(SHA256.HashData(stream));
                }

                // The counts stay correct, but because the iterations run in parallel the reports
                // can arrive out of order, so a lower count may follow a higher one.
                ReportProgress(Interlocked.Increment(ref done), files.Count, EHelperProcessStatus.GatherMetadata, files[i]);
            });

            var manifest = new Manifest
            {
                Version = version,
                MetaDataList = metadata.ToList(),
                UncompressedSize = metadata.Sum(m => m.UncompressedSize)
            };
            var signatures = new SortedDictionary<string, string>(StringComparer.Ordinal);
            // The hashes are filled only when signing, so without signing the returned dictionary
            // is empty.
            if (sign)
                for (int i = 0; i < files.Count; i++) signatures[files[i]] = hashes[i];

            return (manifest, signatures);
        }

        private void CopyFiles(Manifest manifest, string sourceDir, string targetDir, EHelperProcessStatus status)
        {
            int done = 0;
            foreach (var metadata in manifest.MetaDataList)
            {
                string target = Path.Combine(targetDir, metadata.RelativePath);
                // Creates any missing subfolders of the target; the copy then overwrites an
                // existing file.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(Path.Combine(sourceDir, metadata.RelativePath), target, true);
                ReportProgress(++done, manifest.MetaDataList.Count, status, metadata.RelativePath);
            }
        }

        private void ReportProgress(int done, int total, EHelperProcessStatus status, string file)
        {
            // Progress is the share of files done, for example 3 of 12 gives 0.25. Speed is always
            // 0. An empty list never reaches this method, because no iteration runs, so total is
            // never zero here.
            OnProcessUpdate(new HelperProcessStatus(done, total, (float)done / total, 0, status, $"{done}/{total}: {file}") { IsActive = true });
        }
    }
}
