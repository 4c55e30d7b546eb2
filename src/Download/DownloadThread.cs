/*
 * Downloads files one at a time from the download manager's shared file stack and saves each under
 * a target directory, resuming from a byte offset saved earlier. ThreadProc takes an entry, checks
 * that the resolved path stays inside the target directory, and skips entries already fully
 * written. It then calls DownloadFile, which sends an authenticated ranged GET and buffers the
 * existing partial file plus the new bytes in memory. When the stream ends, WriteFileToDisk writes
 * the buffer, decompressing ".zs" files with Zstandard; if the manager stops without cancelling,
 * the raw buffer is saved as a partial file instead.
 */
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Authenticators;
using SharedLib.Data.WebHelper;
using System.IO.Compression;
using Util;
using Zstandard.Net;
using Directory = System.IO.Directory;
using Path = System.IO.Path;

namespace SolviLix.AppManagement.Download
{
	public class DownloadThread
	{
		/// <summary>
		/// Bytes of the current file held so far, including any part reloaded from disk; it sets
		/// the start of the Range header and goes back to 0 after each finished file.
		/// </summary>
		private long _bytesWritten;

		private int Id { get; set; }
		private ThreadStartInfo ThreadStartInfo { get; set; }
		private int LastFileIndex { get; set; }

		private DownloadFileInfo _fileInfo;
		/// <summary>
		/// Set only when the response stream reaches its end, so the pause branch can tell a
		/// complete download from an interrupted one.
		/// </summary>
		private bool _finishedFile;
		private readonly DownloadManager _downloadManager;


		public DownloadThread(int id, ThreadStartInfo threadStartInfo, DownloadManager downloadManager)
		{
			Id = id;
			ThreadStartInfo = threadStartInfo;
			_downloadManager = downloadManager;
			_bytesWritten = 0;
		}

		public void ThreadProc()
		{
			// The entry just handled is passed back with each request for the next one.
			while (!_downloadManager.FileStack.IsEmpty && _downloadManager.IsAllowedToRun)
			{
				(DownloadFileInfo? fileInfo, bool success) = _downloadManager.RequestFromFilestack(Id, _fileInfo);
				if (!success)
				{
					Logger.Log(Id + "No file found in stack");
					continue;
				}

				Logger.Log("Received fileinfo: " + fileInfo);
				_fileInfo = fileInfo;
				string currentFileName = _fileInfo.RelFilePath;
				// Backslashes become slashes so Windows-style relative paths form a URL path, e.g.
				// "a\b.zs" becomes SourceUrl + "/a/b.zs".
				string currentFileUrl = ThreadStartInfo.SourceUrl + "/" + currentFileName.Replace('\\', '/');


				Logger.Log(Id + ": Retrieved: " + _fileInfo?.ToString());

				_bytesWritten = _fileInfo.BytesWritten;


				Logger.Log(Id + ": Start at file " + _fileInfo.RelFilePath + " of size: " +
					_fileInfo.FileSize + " at byte: " + _bytesWritten);

				string targetFile = Path.Combine(ThreadStartInfo.TargetDir, currentFileName);

				// Entries whose relative path climbs out of TargetDir, for example through "..",
				// are logged and skipped.
				if (!IsInsideDirectory(ThreadStartInfo.TargetDir, targetFile))
				{
					Logger.LogError(Id + ": Target path is outside of the target directory: " + currentFileName);
					continue;
				}

				try
				{
					Directory.CreateDirectory(Path.GetDirectoryName(targetFile));
				}
				catch (Exception wException)
				{
					Logger.LogError(wException.Message);
					return;
				}

				if (_bytesWritten > 0)
				{
					Logger.Log(Id + ": written: " + _bytesWritten + " Size: " + _fileInfo.FileSize);

					// A saved offset that reaches the file size, e.g. 500 of 500 bytes, means the
					// file is complete, so it is not requested again.
					if (_bytesWritten >= _fileInfo.FileSize)
					{
						_bytesWritten = 0;
						Logger.Log(Id + ": File has already been downloaded. Move to next file!");
						continue;
					}
				}

				_finishedFile = false;

				try
				{
					DownloadFile(currentFileUrl, targetFile);
				}
				catch (Exception wException)
				{
					Logger.LogError("Download Exception: " + wException);
					Logger.LogError(Id + ": written: " + _bytesWritten + " " + wException.Message + " Link: " +
					                currentFileUrl);
					// A failed entry goes back on the stack with offset 0, so its next attempt
					// starts from the first byte.
					_fileInfo.BytesWritten = 0;
					_downloadManager.FileStack.Push(_fileInfo);
					continue;
				}

				// When stopped mid-file, the reached offset is stored in the entry before
				// FinishFile, so a later run can resume from it.
				if (!_downloadManager.IsAllowedToRun)
				{
					_fileInfo.BytesWritten = _bytesWritten;

					_downloadManager.FinishFile(_fileInfo);

					Logger.Log(Id + " : stopped at file " + fileInfo.RelFilePath + " at byte: " + _bytesWritten);
					break;
				}

				_fileInfo.BytesWritten = _bytesWritten;
				_downloadManager.FinishFile(_fileInfo);
				Logger.Log(Id + ": Finished: " + _fileInfo);
				_bytesWritten = 0;
				_downloadManager.OnFileFinished();
			}
			Logger.Log(Id + " : Thread quits");
			_downloadManager.ThreadsFinished[Id] = true;
		}


		/// <summary>
		/// Both paths are made absolute and the relative result must be a real descendant. "." (the
		/// directory itself), "..", a rooted result or anything starting with "../" fails. Example:
		/// base "/t" and path "/t/../x" give "../x", which returns false.
		/// </summary>
		private static bool IsInsideDirectory(string baseDir, string path)
		{
			string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
			string relative = Path.GetRelativePath(fullBase, Path.GetFullPath(path));
			return relative != "." && relative != ".." && !Path.IsPathRooted(relative)
				&& !relative.StartsWith(".." + Path.DirectorySeparatorChar)
				&& !relative.StartsWith(".." + Path.AltDirectorySeparatorChar);
		}

		private void DownloadFile(string relFileUrl, string filePath)
		{
			Logger.Log(Id + ": Download file from " + relFileUrl + " and save to: " + filePath + " | with _bytesWritten: " + _bytesWritten);

            var client = new RestClient(SolviLix.Util.StaticLib.BackendUrl);
            var request = new RestRequest("/api/download/fwesi", Method.GET);
            request.AddParameter("relativePath", relFileUrl);

            // An open-ended range asks only for the bytes after those already stored.
            request.AddHeader("Range", "bytes=" + _bytesWritten + "-");
			var token = _downloadManager.Token;

			client.Authenticator = new JwtAuthenticator(token);

			request.ResponseWriter = responseStream =>
			{
				Logger.Log(Id + ": Receiving stream 1... and save to: " + filePath);

				using (responseStream)
				{
					Logger.Log(Id + ": Receiving stream 2... and save to: " + filePath);

					using (MemoryStream memoryStream = new MemoryStream())
					{
						if (_bytesWritten > 0) // resumed: the part saved when the download was paused comes first
							memoryStream.Write(File.ReadAllBytes(filePath));

                        Logger.Log(Id + ": Receiving stream 3... and save to: " + filePath);
                        while (_downloadManager.IsAllowedToRun)
						{
							byte[] buffer = new byte[ThreadStartInfo.ChunkSize];
							int bytesRead = responseStream.Read(buffer, 0, buffer.Length);

							if (bytesRead == 0)
							{
								WriteFileToDisk(memoryStream, filePath);

								_finishedFile = true;
								break;
							}

							memoryStream.Write(buffer, 0, bytesRead);

							// Progress is kept in three places: this thread's slot in the manager,
							// the local counter and the entry itself.
							_downloadManager.BytesWrittenArray[Id] += bytesRead;
							_bytesWritten += bytesRead;
							_fileInfo.BytesWritten = _bytesWritten;
						}


						// A pause without cancel writes the buffer as received, still compressed
						// for ".zs" files, so a resumed run reloads it as the head of the buffer.
						if (!_finishedFile && !_downloadManager.IsAllowedToRun && !_downloadManager.ShouldCancel)
						{
							var data = memoryStream.ToArray();
							Logger.Log(Id + ": Pause download. Writing to file: " + filePath + ", Size: " + data.Length);
							using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
							{
								fs.Write(data, 0, data.Length);
								fs.Flush();
							}
						}
					}
				}
			};

			var answer = client.Execute(request);
			// Throwing here lets ThreadProc's catch requeue the entry.
			if (!answer.IsSuccessful)
				throw new HttpRequestException("Download failed: " + (answer.ErrorMessage ?? answer.StatusCode.ToString()));
		}

        private void WriteFileToDisk(MemoryStream memoryStream, string filePath)
		{
			Logger.Log(Id + ": Writing file to disk: " + filePath + ", Size: " + _bytesWritten);

			// The ".zs" suffix is dropped for the output, e.g. "data.pak.zs" is decompressed into
			// "data.pak".
			if (filePath.EndsWith(".zs"))
			{
				filePath = filePath.Substring(0, filePath.Length - ".zs".Length);

				Logger.Log(Id + ": Decompressing data");

				// The buffer's position is at its end after the writes, so it must be rewound
				// before decompression reads it.
				memoryStream.Seek(0, SeekOrigin.Begin);
				try
				{
                    using (ZstandardStream stream = new ZstandardStream(memoryStream, CompressionMode.Decompress))
                    {
						using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
						{
							stream.CopyTo(fs);
							fs.Flush();
						}
					}
				}
				catch (Exception wException)
				{
					Logger.LogError("Decompression of file failed: " + wException.Message);
					throw;
				}

				File.Delete(filePath + ".zs"); // the part saved when the download was paused
				_fileInfo.CompressionFinished = true;
				return;
			}

			// The whole file is overwritten, because the buffer already starts with any part
			// reloaded on resume.
			var data = memoryStream.ToArray();

			Logger.Log(Id + ": Writing to file: " + filePath + ", Size: " + data.Length);

			using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
			{
				fs.Write(data, 0, data.Length);
				fs.Flush();
			}
		}
	}
}
