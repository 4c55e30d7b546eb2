/*
 * A worker that drains the manager's shared FileStack, reading each popped file fully into memory.
 * It posts the file as multipart content through the shared RestRequest, authenticating with a JWT
 * built from the manager's token. The bytes are streamed in chunks so its own BytesWritten slot
 * grows during the send. A failed response throws, which faults the task returned by ThreadProc
 * and lets the manager report failure.
 */
using SolviLix.Util;
using RestSharp;
using RestSharp.Authenticators;

namespace SolviLix.AppManagement {
    public class UploadThread
    {
        private readonly int _id;
        private string _filePath;
        private readonly string _sourceDir;
        private readonly string _sourcePath;

        private readonly UploadManager _uploadManager;
        private readonly RestSharp.RestRequest _restRequest;

        /// <summary>
        /// True for PDB and single-file uploads; the name sent is then relative to the directory
        /// containing _sourceDir rather than to _sourceDir itself.
        /// </summary>
        private readonly bool _singleFile;
        
        public UploadThread(int id, RestSharp.RestRequest restRequest, string sourceDir, UploadManager uploadManager, bool isPdb = false)
        {
            _id = id;
            _sourceDir = sourceDir;
            _uploadManager = uploadManager;
            _singleFile = isPdb;
            _restRequest = restRequest;
        }
        public UploadThread(string sourcePath, RestSharp.RestRequest restRequest, UploadManager uploadManager)
        {
            _id = 0;
            _restRequest = restRequest;
            _sourceDir = sourcePath;
            _uploadManager = uploadManager;
            _singleFile = true;
        }

        public async Task ThreadProc()
        {
            // IsEmpty and TryPop are separate steps, so another worker can empty the stack between
            // them; a failed pop just loops back, and the check then ends the loop.
            while (!_uploadManager.FileStack.IsEmpty)
            {
                if (_uploadManager.FileStack.TryPop(out _filePath))
                {
                    Console.WriteLine("Try to upload file: " + _filePath);
                    var file = new FileInfo(_filePath);
                    var fileBytes = await File.ReadAllBytesAsync(_filePath);
                    var fileSize = fileBytes.Length;

                    RestClient client = new RestClient(StaticLib.UploadUrl);
                    client.Authenticator = new JwtAuthenticator(_uploadManager.Token);

                    // In directory mode, a sourceDir of C:\out and a file at C:\out\data\a.bin
                    // give data/a.bin.
                    string relativePath = Path.GetRelativePath(_sourceDir, _filePath);
                    relativePath = StaticLib.ConvertPathToURI(relativePath); // Convert backward slash to forward slash

                    // Here _sourceDir is the file itself, so the result is just the file name,
                    // such as a.pdb.
                    if (_singleFile)
                    {
                        string path = Path.GetFullPath(Path.GetDirectoryName(_sourceDir));
                        relativePath = Path.GetRelativePath(path, _filePath);
                        relativePath = StaticLib.ConvertPathToURI(relativePath);
                    }
                    
                    var uploadFileRequest = new RestSharp.FileParameter()
                    {
                        Name = "file",
                        ContentLength = fileSize,
                        FileName = relativePath,
                        ContentType = file.Extension,
                        Writer = stream =>
                        {
                            // Writes in 32768-byte chunks so the counter rises during the send; a
                            // 70,000-byte file goes as 32768, 32768 and a final 4464.
                            int chunkSize = 32768;
                            int pos = 0;
                            while (pos < fileSize)
                            {
                                if (fileSize - pos < chunkSize)
                                {
                                    chunkSize = fileBytes.Length - pos;
                                }

                                stream.Write(fileBytes, pos, chunkSize);
                                pos += chunkSize;
                                _uploadManager.BytesWritten[_id] += chunkSize;
                            }
                        }
                    };

                    // Clearing first leaves only this file on a request that is reused across
                    // files.
                    _restRequest.Files.Clear();
                    _restRequest.Files.Add(uploadFileRequest);

                    var response = await client.ExecuteAsync(_restRequest);
                    // A non-success response ends the loop with an exception, leaving any
                    // remaining paths on the stack.
                    if (!response.IsSuccessful)
                        throw new HttpRequestException("Upload of " + _filePath + " failed: " + (response.ErrorMessage ?? response.StatusCode.ToString()));
                }
            }
        }
    }
}
