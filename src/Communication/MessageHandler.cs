/*
 * Serves the helper's HTTP interface on one thread. Listen takes requests from the HttpListener
 * one at a time, and Answer turns each path into a ProcessManager call through Dispatch, with the
 * JSON body as the argument. A request with browser headers gets 403 before anything is read. An
 * unknown name gets 404 with an empty body, and a body that can't be parsed or a call that throws
 * gets 200 with an Error response. Listen and Stop share the _answering lock, so stopping waits
 * for the answer in progress.
 */
using System.Net;
using System.Text;
using Newtonsoft.Json;
using SharedLib.Data;
using SharedLib.Data.WebHelper;
using SolviLix.AppManagement;
using Util;

namespace SolviLix.Communication
{
    /// <summary>
    /// Answers the messages of the launcher and the release tooling over HTTP: the path names the ProcessManager
    /// member to call, the body is its argument as JSON.
    /// </summary>
    public class MessageHandler
    {
        private readonly HttpListener _listener = new();
        /// <summary>
        /// Held by Listen for each whole answer and by Stop, so the listener is never stopped while
        /// a response is being written.
        /// </summary>
        private readonly object _answering = new();
        /// <summary>
        /// Set by Listen before the listener starts. Dispatch only runs from Listen's loop, which
        /// is why it can treat this as not null.
        /// </summary>
        private ProcessManager? _processManager;

        public MessageHandler(string prefix)
        {
            _listener.Prefixes.Add(prefix);
        }

        /// <summary>Answers messages until Stop() is called.</summary>
        public void Listen(ProcessManager processManager)
        {
            _processManager = processManager;
            _listener.Start();
            Logger.Log("Listening on " + string.Join(", ", _listener.Prefixes));

            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // Blocks until a request arrives. Once the listener has been stopped or closed
                    // this call throws, and the exceptions caught below end the loop.
                    context = _listener.GetContext();
                }
                catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException)
                {
                    break;
                }

                lock (_answering)
                {
                    try
                    {
                        Answer(context);
                    }
                    catch (HttpListenerException e)
                    {
                        // A connection error while answering, such as a caller that has gone,
                        // costs only that message; the loop goes on to the next request.
                        Logger.LogError("The caller left before its answer: " + e.Message);
                    }
                }
            }

            Logger.Log("Message handler stopped");
        }

        /// <summary>Ends Listen once the message being answered has its answer.</summary>
        public void Stop()
        {
            // The lock makes a Stop from another thread wait for the current answer. Monitor locks
            // are reentrant, so a Stop made on the answering thread itself goes straight through.
            lock (_answering)
                if (_listener.IsListening)
                    _listener.Stop();
        }

        private void Answer(HttpListenerContext context)
        {
            if (context.Request.Headers["Origin"] != null || context.Request.Headers["Sec-Fetch-Site"] != null)
            {
                // a browser sends these for the web page that makes the request; web pages may not control the helper
                context.Response.StatusCode = 403;
                // The request ends here, so its body is never read and nothing reaches the
                // ProcessManager.
                context.Response.Close();
                return;
            }

            // A path of /CopyDir/ gives CopyDir. The query string is not part of AbsolutePath, and
            // a nested path such as /a/b matches no case.
            string name = context.Request.Url!.AbsolutePath.Trim('/');
            // The body is read in full before dispatch, also for unknown names.
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            object? answer;
            try
            {
                answer = Dispatch(name, body);
            }
            catch (Exception e)
            {
                // Parse errors and failures of the ProcessManager call are only logged; the caller
                // sees a 200 with StatusCode Error, and only an unknown name gives 404.
                Logger.LogError(name + ": " + e.Message);
                answer = Response(false);
            }

            context.Response.StatusCode = answer == null ? 404 : 200;
            context.Response.ContentType = "application/json";
            // For an unknown name this writes an empty body. The second argument makes Close write
            // the bytes synchronously.
            context.Response.Close(Encoding.UTF8.GetBytes(answer == null ? "" : JsonConvert.SerializeObject(answer)), true);
        }

        private object? Dispatch(string name, string body)
        {
            var processManager = _processManager!;
            switch (name)
            {
                // The status object is returned as is, not wrapped in a WebHelperResponse.
                case "ProcessStatus": return processManager.ProcessStatus;
                case "StartDownload": return Response(processManager.StartDownload(Read<BuildInfo>(body)));
                case "ContinueDownload": return Response(processManager.ContinueDownload(Read<BuildInfo>(body)));
                // DeleteInstallation is static, so it does not use this ProcessManager instance.
                case "DeleteInstallation": return Response(ProcessManager.DeleteInstallation(Read<BuildInfo>(body)));
                case "StartPatchPathInstallation": return Response(processManager.StartPatchPathInstallation(Read<PatchPathBuildInfo>(body)));
                case "StartPatchCreation": return Response(processManager.StartPatchCreation(Read<PatchRequest>(body)));
                case "StartCompressDir": return Response(processManager.StartCompressDir(Read<CompressionRequest>(body)));
                case "StartMetadataCreation": return Response(processManager.StartMetadataCreation(Read<MetadataRequest>(body)));
                case "StartUpload": return Response(processManager.StartUpload(Read<UploadRequest>(body)));
                case "StartFileUpload": return Response(processManager.StartFileUpload(Read<UploadFileRequest>(body)));
                // CopyDir gives its own response, which is passed through unwrapped.
                case "CopyDir": return processManager.CopyDir(Read<CopyRequest>(body));
                case "PauseActiveProcess": return Response(processManager.PauseActiveProcess());
                case "CancelActiveProcess": return Response(processManager.CancelActiveProcess());
                case "CanBePaused": return Response(processManager.CanBePaused());
                case "CanBeCanceled": return Response(processManager.CanBeCanceled());
                case "QuitAfterProcessFinished":
                    // The flag is set and Ok is answered, whatever the ProcessManager later does
                    // with it.
                    processManager.QuitAfterProcessFinished = Read<bool>(body);
                    return Response(true);
                default: return null;
            }
        }

        private static T Read<T>(string body)
        {
            // A body of null, or an empty one, deserializes to null for reference types. That null
            // becomes a JsonException, which Answer reports as Error.
            return JsonConvert.DeserializeObject<T>(body) ?? throw new JsonException("The message has no body");
        }

        private static WebHelperResponse Response(bool ok)
        {
            return new WebHelperResponse { StatusCode = ok ? EStatusCode.Ok : EStatusCode.Error };
        }
    }
}
