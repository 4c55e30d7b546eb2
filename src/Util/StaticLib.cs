/*
 * Shared static helpers. Both backend URLs are read from environment variables on every access, so
 * changing a variable takes effect at once. The rest format byte counts, copy, delete and measure
 * directories, turn paths into URI form and load a manifest.
 */
using Newtonsoft.Json;
using SharedLib.Data;
using Util;

namespace SolviLix.Util
{
    public static class StaticLib
    {
        /// <summary>The backend that serves downloads; FWESI_BACKEND_URL points it elsewhere.</summary>
        public static string BackendUrl => Environment.GetEnvironmentVariable("FWESI_BACKEND_URL") ?? "https://backend.example";

        /// <summary>The backend that takes uploads; FWESI_UPLOAD_URL points it elsewhere.</summary>
        public static string UploadUrl => Environment.GetEnvironmentVariable("FWESI_UPLOAD_URL") ?? "https://backend.uploads.example";

        public static string BytesToString(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double value = bytes;
            int unit = 0;
            // 1536 bytes gives 1.5 KB. The loop stops at TB, so 2^50 bytes prints as 1024 TB.
            // Math.Abs lets negative values scale the same way.
            while (Math.Abs(value) >= 1024 && unit < units.Length - 1)
            {
                value /= 1024;
                unit++;
            }

            // Up to two decimals, formatted with the current culture's decimal separator.
            return $"{value:0.##} {units[unit]}";
        }

        public static void CopyDirectory(string sourceDir, string targetDir, bool recursive, bool overwrite)
        {
            var source = new DirectoryInfo(sourceDir);
            if (!source.Exists)
                throw new DirectoryNotFoundException("Source directory not found: " + sourceDir);

            Directory.CreateDirectory(targetDir);
            // With overwrite false, an existing target file makes CopyTo throw part way through
            // the copy.
            foreach (var file in source.GetFiles())
                file.CopyTo(Path.Combine(targetDir, file.Name), overwrite);

            if (!recursive) return;
            foreach (var dir in source.GetDirectories())
                CopyDirectory(dir.FullName, Path.Combine(targetDir, dir.Name), true, overwrite);
        }

        /// <summary>Deletes a directory, trying again after delay milliseconds while files are still in use.</summary>
        public static bool TryDeleteDirectory(string path, int tries, int delay)
        {
            // A tries value of 0 or less returns false without an attempt.
            for (int i = 0; i < tries; i++)
            {
                try
                {
                    // A path that doesn't exist counts as deleted.
                    if (Directory.Exists(path)) Directory.Delete(path, true);
                    return true;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    Logger.LogWarning("Could not delete " + path + ": " + e.Message);
                    // Also sleeps after the last failed try, before returning false.
                    Thread.Sleep(delay);
                }
            }

            return false;
        }

        public static long GetDirectorySize(string path)
        {
            // Counts the files of every subfolder. A missing directory makes the enumeration
            // throw.
            return new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }

        public static string ConvertPathToURI(string path)
        {
            // Only the separators are changed; nothing is escaped.
            return path.Replace('\\', '/');
        }

        public static Manifest? LoadManifest(string path)
        {
            // A missing file gives null. Read errors other than bad JSON are not caught.
            if (!File.Exists(path)) return null;
            try
            {
                return JsonConvert.DeserializeObject<Manifest>(File.ReadAllText(path));
            }
            catch (JsonException)
            {
                return null; // not a manifest
            }
        }
    }
}
