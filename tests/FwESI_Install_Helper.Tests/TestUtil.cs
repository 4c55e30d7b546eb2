/*
 * Shared helpers for the helper's tests. All test folders live under one temporary root, which is
 * wiped once when the class is first used. Each TempDir call creates a fresh GUID-named subfolder,
 * so tests never share a folder. A job on a ProcessManager is started and then awaited by polling
 * until its background worker is no longer busy; Metadata and Compress chain those steps.
 * BackendFixture starts the backend server on a loopback port and exposes its URL through
 * environment variables, and one instance is shared across the "Backend" collection.
 */
using System.Diagnostics;
using Backend;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json;
using SharedLib.Data;
using SolviLix.AppManagement;
using SolviLix.Communication;
using Xunit;

namespace FwESI_Install_Helper.Tests
{
    public static class TestUtil
    {
        public const string Token = "test-token";

        public static ProcessManager NewProcessManager() => new(new MessageHandler("http://localhost:5005/"));

        private static readonly string TestRoot = Path.Combine(Path.GetTempPath(), "fwesi-tests");

        /// <summary>
        /// Runs once per process, before the first TempDir call, so it never deletes folders
        /// created during the current run.
        /// </summary>
        static TestUtil()
        {
            // what the last run left behind
            if (Directory.Exists(TestRoot)) Directory.Delete(TestRoot, true);
        }

        public static string TempDir()
        {
            // The "N" format gives 32 hex digits without hyphens.
            string dir = Path.Combine(TestRoot, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string MakeFiles(string dir, params (string path, string content)[] files)
        {
            foreach (var (path, content) in files)
            {
                string full = Path.Combine(dir, path);
                // Creates the parent folders first, so nested paths such as "sub/deep/b.txt" can
                // be written.
                Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                File.WriteAllText(full, content);
            }

            return dir;
        }

        /// <summary>Files of random bytes, large enough that a download can be paused or cancelled midway.</summary>
        public static string MakeLargeFiles(string dir, int count)
        {
            // Seeding with count makes the bytes the same on every run for a given count.
            var random = new Random(count);
            for (int i = 0; i < count; i++)
            {
                // 1 << 20 is 1 MiB per file, so 40 files add up to 40 MiB.
                var data = new byte[1 << 20];
                random.NextBytes(data);
                // Files are spread over data0 to data2 by i % 3; for example, part4 goes into
                // data1.
                Directory.CreateDirectory(Path.Combine(dir, "data" + i % 3));
                File.WriteAllBytes(Path.Combine(dir, "data" + i % 3, $"part{i}.bin"), data);
            }

            return dir;
        }

        /// <summary>The files under dir by relative path, the helper's own manifest and signatures left out.</summary>
        public static Dictionary<string, string> ReadFiles(string dir)
        {
            // Paths are turned to forward slashes to match the manifest's relative paths, and
            // contents are stored as base64 so that comparing two dictionaries compares bytes.
            return Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
                .Select(file => Path.GetRelativePath(dir, file).Replace('\\', '/'))
                .Where(path => path is not ("fwesi_manifest.json" or "fwesi_signatures.json"))
                .ToDictionary(path => path, path => Convert.ToBase64String(File.ReadAllBytes(Path.Combine(dir, path))));
        }

        /// <summary>
        /// Checks the condition every 10 ms and throws TimeoutException once more than the given
        /// number of seconds (60 by default) have passed.
        /// </summary>
        public static void Until(Func<bool> condition, int seconds = 60)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds) throw new TimeoutException("Condition not met in time");
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// The pattern also matches a null backgroundWorker, so a manager that never started a job
        /// counts as finished.
        /// </summary>
        public static void WaitFor(ProcessManager processManager) => Until(() => processManager.backgroundWorker is not { IsBusy: true });

        public static Manifest Metadata(ProcessManager processManager, MetadataRequest request)
        {
            Assert.True(processManager.StartMetadataCreation(request));
            WaitFor(processManager);
            // Reads Content without checking the status, so a failed run shows up as a
            // deserialization error or a null manifest.
            return JsonConvert.DeserializeObject<Manifest>(processManager.ProcessStatus.Content!)!;
        }

        /// <summary>Compresses dir through the helper into targetDir, by its own metadata where no manifest is given, as the release tooling does.</summary>
        public static void Compress(ProcessManager processManager, string dir, string targetDir, string? version, Manifest? manifest = null)
        {
            // Metadata is created only when no manifest is given; the same version goes into both
            // the metadata and the compression request.
            manifest ??= Metadata(processManager, new MetadataRequest { DirPath = dir, Version = version });
            Assert.True(processManager.StartCompressDir(new CompressionRequest { SourceDir = dir, TargetDir = targetDir, Manifest = manifest, Version = version }));
            WaitFor(processManager);
        }
    }

    /// <summary>The backend stand-in on a free loopback port, with the helper pointed at it.</summary>
    public sealed class BackendFixture : IDisposable
    {
        public string Root { get; } = TestUtil.TempDir();
        private readonly WebApplication _app;

        public BackendFixture()
        {
            // Port 0 lets the operating system pick a free port, and the actual address is read
            // back from the running app.
            _app = BackendServer.Start(Root, "http://127.0.0.1:0");
            string url = BackendServer.Addresses(_app).First();
            // The variables are process-wide and point both the backend URL and the upload URL at
            // the same server.
            Environment.SetEnvironmentVariable("FWESI_BACKEND_URL", url);
            Environment.SetEnvironmentVariable("FWESI_UPLOAD_URL", url);
        }

        /// <summary>Compresses dir into the stand-in's root at relativePath, where a download finds it.</summary>
        public void Publish(ProcessManager processManager, string dir, string relativePath, string version = "1.0.0")
        {
            // The output goes under Root at relativePath, which is the path a download later asks
            // the server for.
            TestUtil.Compress(processManager, dir, Path.Combine(Root, relativePath), version);
        }

        /// <summary>
        /// Blocks until the server has stopped.
        /// </summary>
        public void Dispose() => _app.StopAsync().Wait();
    }

    /// <summary>
    /// Binds the name "Backend" to BackendFixture, so every class marked with that collection
    /// shares one server, and xUnit runs those tests one at a time.
    /// </summary>
    [CollectionDefinition("Backend")]
    public class BackendCollection : ICollectionFixture<BackendFixture>
    {
    }
}
