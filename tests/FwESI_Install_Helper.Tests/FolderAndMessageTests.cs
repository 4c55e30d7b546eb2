/*
 * Tests ProcessManager.CopyDir and DeleteInstallation directly. It then runs a MessageHandler over
 * real HTTP on a free local port and drives it with HttpClient and a raw TCP client, ending with
 * the quit flag stopping Listen.
 */
using System.Net;
using System.Net.Sockets;
using SharedLib.Data;
using SharedLib.Data.WebHelper;
using SolviLix.AppManagement;
using SolviLix.Communication;
using Xunit;
using static FwESI_Install_Helper.Tests.TestUtil;

namespace FwESI_Install_Helper.Tests
{
    public class FolderAndMessageTests
    {
        [Fact]
        public void CopyDirCopiesSubfoldersAndFailsForMissingSource()
        {
            string source = MakeFiles(TempDir(), ("a.txt", "a"), ("sub/b.txt", "b"));
            string target = Path.Combine(TempDir(), "copy");
            var processManager = NewProcessManager();

            Assert.Equal(EStatusCode.Ok, processManager.CopyDir(new CopyRequest { SourceDir = source, TargetDir = target }).StatusCode);
            Assert.Equal(ReadFiles(source), ReadFiles(target));
            // The copy into the same target succeeds first; a missing source must then answer
            // Error.
            Assert.Equal(EStatusCode.Error, processManager.CopyDir(new CopyRequest { SourceDir = source + "-missing", TargetDir = target }).StatusCode);
        }

        [Fact]
        public void DeleteInstallationRemovesTheFolder()
        {
            string install = MakeFiles(TempDir(), ("game.exe", "x"), ("data/level.dat", "y"));

            Assert.True(ProcessManager.DeleteInstallation(new BuildInfo { LocalInstallDir = install }));
            Assert.False(Directory.Exists(install));
        }

        [Fact]
        public async Task MessagesReachTheProcessManagerAndQuitEndsTheHelper()
        {
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            // Port 0 lets the operating system pick a free port. The TcpListener is stopped again
            // so that the HttpListener can take the port.
            int portNumber = ((IPEndPoint)port.LocalEndpoint).Port;
            string prefix = $"http://localhost:{portNumber}/";
            port.Stop();
            var messageHandler = new MessageHandler(prefix);
            var processManager = new ProcessManager(messageHandler);
            // Listen blocks until the handler stops, so it runs as a task, and the task finishing
            // means Listen has returned.
            var listening = Task.Run(() => messageHandler.Listen(processManager));
            using var client = new HttpClient { BaseAddress = new Uri(prefix) };
            // Repeats the request until one gets an answer, that is, until the listener has
            // started.
            Until(() => client.GetAsync("ProcessStatus").ContinueWith(answer => answer.IsCompletedSuccessfully).Result);

            string source = MakeFiles(TempDir(), ("a.txt", "a"));
            string target = Path.Combine(TempDir(), "copy");
            var copied = await client.PostAsync("CopyDir", new StringContent($"{{\"SourceDir\":\"{source}\",\"TargetDir\":\"{target}\"}}"));
            Assert.Equal("{\"StatusCode\":\"Ok\"}", await copied.Content.ReadAsStringAsync());
            Assert.True(File.Exists(Path.Combine(target, "a.txt")));

            // Unparseable JSON still gets 200, with StatusCode Error in the body; only an unknown
            // name gives 404.
            var unreadable = await client.PostAsync("StartDownload", new StringContent("{not json"));
            Assert.Equal("{\"StatusCode\":\"Error\"}", await unreadable.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync("NoSuchMember", null)).StatusCode);

            // a caller that leaves before its body is sent, then a web page: the helper goes on answering
            using (var leaving = new TcpClient("localhost", portNumber))
                leaving.GetStream().Write("POST /ProcessStatus HTTP/1.1\r\nHost: localhost\r\nContent-Length: 100\r\n\r\n{"u8);
            var fromPage = new HttpRequestMessage(HttpMethod.Post, "CancelActiveProcess") { Headers = { { "Origin", "http://example.org" } } };
            // The Origin header gets 403, so CancelActiveProcess is never called.
            Assert.Equal(HttpStatusCode.Forbidden, (await client.SendAsync(fromPage)).StatusCode);

            // With the quit flag set, finishing the metadata process is expected to end Listen.
            await client.PostAsync("QuitAfterProcessFinished", new StringContent("true"));
            await client.PostAsync("StartMetadataCreation", new StringContent($"{{\"DirPath\":\"{source}\"}}"));
            // WhenAny returns the listening task only if Listen ends within 30 seconds.
            Assert.Same(listening, await Task.WhenAny(listening, Task.Delay(30000)));
            Assert.True(processManager.ProcessStatus.ProcessCompleted);
        }
    }
}
