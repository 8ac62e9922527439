/*
 * Downloads a media file as one full-range HTTP response into a staging file, hashing it on the
 * way, then records a journal and moves the file into place. DownloadWholeAsync first tries
 * TryResumeWholeDownload, then makes up to four attempts. Each attempt re-resolves the source,
 * checks the staging state and calls DownloadSingleResponseAsync, which follows redirects, checks
 * headers with ValidateResponse and streams the body to the ".whole" file. The journal is written
 * after a complete transfer and before the move, so the resume path can finish a transfer that
 * stopped between those two steps. EnsureNotRedirected guards staging paths before they are read
 * or written.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Feedback {
	internal static class MediaDownloader {
		/// <summary>
		/// Walks from the file's containing directory up to the root and throws if any existing
		/// ancestor is a reparse point. It then checks the path itself, if it exists as a file or
		/// directory.
		/// </summary>
		static void EnsureNotRedirected(string path) {
			var directory = new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(path)));
			for(; directory != null; directory = directory.Parent) if(directory.Exists && directory.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException("媒体暂存目录不可重定向");
			if((File.Exists(path) || Directory.Exists(path)) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("媒体暂存文件不可重定向");
		}
		/// <summary>
		/// The final file, manifest, partial file, journal and journal temp file are all checked,
		/// because each of them is written or read in this directory.
		/// </summary>
		static void EnsureStagingNotRedirected(string filePath, string manifestPath) {
			foreach(var path in new[] { filePath, manifestPath, filePath + ".whole", filePath + ".whole.json", filePath + ".whole.json.tmp" }) EnsureNotRedirected(path);
		}
		/// <summary>
		/// Returns true when a finished transfer can be completed from disk and false when nothing
		/// is staged. Any inconsistent mix of manifest, journal, partial and final files throws
		/// ResourceChangedException instead.
		/// </summary>
		internal static bool TryResumeWholeDownload(CloudFileInfo source, string cacheKey, string filePath, string manifestPath, CancellationToken cancellation) {
			cancellation.ThrowIfCancellationRequested();
			EnsureStagingNotRedirected(filePath, manifestPath);
			// A manifest beside this single-response staging is treated as conflicting state.
			if(File.Exists(manifestPath)) throw new ResourceChangedException();
			var partialPath = filePath + ".whole";
			var journalPath = filePath + ".whole.json";
			if(!File.Exists(journalPath)) {
				if(File.Exists(filePath)) throw new ResourceChangedException();
				return false;
			}
			var journal = JsonHelper.DeserializeJson(File.ReadAllText(journalPath));
			// The journal must hold exactly the four keys DownloadWholeAsync writes, the same
			// resume key and size, and a lowercase 64-character hex hash.
			if(journal.Count != 4 || JsonHelper.GetString(journal, "transfer") != "single_response" || JsonHelper.GetString(journal, "identity") != MediaDownloadGuard.BuildResumeKey(source, cacheKey) ||
				JsonHelper.GetLong(journal, "size") != source.Size || !Regex.IsMatch(JsonHelper.GetString(journal, "sha256"), "\\A[0-9a-f]{64}\\z"))
				throw new ResourceChangedException();
			// A journal followed by a move leaves only one of the two files, so finding both is
			// ambiguous.
			if(File.Exists(filePath) && File.Exists(partialPath)) throw new ResourceChangedException();
			var existingPath = File.Exists(filePath) ? filePath : partialPath;
			if(!File.Exists(existingPath) || new FileInfo(existingPath).Length != source.Size) throw new ResourceChangedException();
			using(var input = File.OpenRead(existingPath)) using(var sha = SHA256.Create()) {
				// The head is min(1024, Size) bytes, so a 300-byte file yields a 300-byte head and
				// a 5000-byte file yields 1024.
				var head = new byte[(int) Math.Min(1024L, source.Size)];
				var filled = 0;
				int read;
				for(; filled < head.Length && (read = input.Read(head, filled, head.Length - filled)) > 0; ) filled += read;
				if(filled != head.Length) throw new ResourceChangedException();
				MediaDownloadGuard.VerifyFirstChunk(source, 0L, head);
				// Rewinds so that the hash covers the whole file, including the head bytes already
				// read.
				input.Position = 0L;
				var buffer = new byte[512 * 1024];
				while((read = input.Read(buffer, 0, buffer.Length)) > 0) {
					cancellation.ThrowIfCancellationRequested();
					sha.TransformBlock(buffer, 0, read, buffer, 0);
				}
				sha.TransformFinalBlock(new byte[0], 0, 0);
				if(ToHex(sha.Hash) != JsonHelper.GetString(journal, "sha256")) throw new ResourceChangedException();
			}
			cancellation.ThrowIfCancellationRequested();
			// Only a partial file is renamed; an already moved final file is accepted as it is.
			if(existingPath == partialPath) File.Move(partialPath, filePath);
			return true;
		}
		/// <summary>
		/// BitConverter yields forms like "AB-CD". Stripping dashes and lowercasing gives the
		/// format the journal regex expects.
		/// </summary>
		static string ToHex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
		internal static async Task DownloadWholeAsync(Func<bool, Task<CloudFileInfo>> getSourceAsync, CloudFileInfo source, string cacheKey, string filePath, string manifestPath, CancellationToken cancellation, Action<long, long> progressCallback, Action<int> retryCallback) {
			var progress = new ProgressReporter {
				OnProgress = progressCallback
			};
			// This path accepts only single-response sources without an ETag. Each re-resolved
			// source is checked the same way.
			if(!source.IsSingleResponse || source.ETag != null) throw new IOException("完整响应媒体方案不合法");
			if(TryResumeWholeDownload(source, cacheKey, filePath, manifestPath, cancellation)) {
				// A resume reports the full size with zero bytes transferred in this run.
				progress.OnProgress(source.Size, 0L);
				return;
			}
			Directory.CreateDirectory(Path.GetDirectoryName(filePath));
			// Requires free space for the file plus 16 MiB (16777216 bytes). The checked addition
			// throws OverflowException for sizes near long.MaxValue.
			DiskSpaceGuard.VerifySaveDirectory(Path.GetDirectoryName(filePath), checked(source.Size + 16777216L));
			var identity = MediaDownloadGuard.BuildResumeKey(source, cacheKey);
			progress.BytesDownloaded = 0L;
			var retryAfterFailure = false;
			for(var attempt = 0; attempt <= 3; attempt++) {
				cancellation.ThrowIfCancellationRequested();
				var resolved = await getSourceAsync(retryAfterFailure);
				cancellation.ThrowIfCancellationRequested();
				// The freshly resolved source must keep the original file id and resume key, so
				// bytes from a different resource are never staged.
				if(!resolved.IsSingleResponse || resolved.ETag != null || resolved.FileId != source.FileId || MediaDownloadGuard.BuildResumeKey(resolved, cacheKey) != identity) throw new ResourceChangedException();
				EnsureStagingNotRedirected(filePath, manifestPath);
				// A retry after the journal was written (the move failed) checks the written file
				// and moves it, as a resume does.
				if(attempt > 0 && TryResumeWholeDownload(source, cacheKey, filePath, manifestPath, cancellation)) {
					progress.OnProgress(source.Size, progress.BytesDownloaded);
					return;
				}
				// A final file, manifest or journal present here means the staging state changed since
				// the resume check, so the download stops instead of overwriting it.
				if(File.Exists(filePath) || File.Exists(manifestPath) || File.Exists(filePath + ".whole.json")) throw new ResourceChangedException();
				// Reports position 0 at the start of each attempt. BytesDownloaded is never reset
				// between attempts, so the total includes bytes from failed attempts.
				progress.OnProgress(0L, progress.BytesDownloaded);
				try {
					string contentHash;
					// Redirects are followed by hand in DownloadSingleResponseAsync, and
					// decompression is off, so the counted and hashed bytes are the raw body
					// checked against Size.
					using(var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = false, AutomaticDecompression = DecompressionMethods.None })
					using(var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan }) {
						contentHash = await DownloadSingleResponseAsync(client, resolved, filePath + ".whole", cancellation, progress.ReportProgress);
					}
					cancellation.ThrowIfCancellationRequested();
					// The journal is written atomically before the move. If the move fails, the
					// next attempt, or a later run, verifies the partial file against it and moves
					// it.
					JsonHelper.WriteAllTextAtomic(filePath + ".whole.json", JsonHelper.SerializeJson(new {
						transfer = "single_response", identity, size = resolved.Size, sha256 = contentHash
					}));
					cancellation.ThrowIfCancellationRequested();
					File.Move(filePath + ".whole", filePath);
					return;
				} catch(ResourceChangedException) {
					throw;
				} catch(ServiceException) {
					cancellation.ThrowIfCancellationRequested();
					if(attempt == 3) throw;
					retryAfterFailure = true;
					retryCallback(attempt + 1);
				} catch(OperationCanceledException) {
					throw;
				} catch(IOException) {
					cancellation.ThrowIfCancellationRequested();
					if(attempt == 3) throw;
					// IO and HTTP failures retry with an ordinary source lookup rather than a
					// refresh.
					retryAfterFailure = false;
				} catch(HttpRequestException) {
					cancellation.ThrowIfCancellationRequested();
					if(attempt == 3) throw;
					retryAfterFailure = false;
				}
				await Task.Delay(ChunkDownloader.RetryDelayMs(attempt), cancellation);
			}
		}
		/// <summary>
		/// Returns the lowercase hex SHA-256 of exactly Size bytes written to destinationPath.
		/// CancelAfter(40000) is re-armed before each request and each read, so the 40-second limit
		/// bounds each wait, not the whole transfer.
		/// </summary>
		internal static async Task<string> DownloadSingleResponseAsync(HttpClient client, CloudFileInfo source, string destinationPath, CancellationToken cancellation, Action<long, int> progressCallback) {
			using(var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
				try {
					var requestUri = new Uri(source.DownloadUrl);
					for(var redirects = 0; ; redirects++) {
						linkedCts.CancelAfter(40000);
						using(var request = new HttpRequestMessage(HttpMethod.Get, requestUri)) {
							request.Headers.TryAddWithoutValidation("User-Agent", source.UserAgent);
							MediaDownloadGuard.AddConditionalHeaders(source, request);
							// Asks for the whole file as a range; a Size of 1000 gives bytes
							// 0-999.
							request.Headers.Range = new RangeHeaderValue(0L, source.Size - 1L);
							request.Headers.TryAddWithoutValidation("Accept-Encoding", "identity");
							using(var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linkedCts.Token)) {
								var statusCode = (int) response.StatusCode;
								if(statusCode == 401 || statusCode == 403 || statusCode == 404 || statusCode == 410) throw new ServiceException();
								// When a redirect target is returned, the loop repeats the request
								// there with the same headers, passing the running redirect count.
								var nextUri = MediaDownloadGuard.ResolveRedirect(source, requestUri, response, redirects);
								if(nextUri != null) {
									requestUri = nextUri;
									continue;
								}
								ValidateResponse(response, source.Size);
								EnsureNotRedirected(destinationPath);
								// Disposing the body stream from the cancellation callback
								// unblocks a pending read that might not observe the token.
								var body = new StreamCloser();
								using(body.Stream = await response.Content.ReadAsStreamAsync())
								using(linkedCts.Token.Register(body.Close))
								using(var fileOut = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None))
								using(var sha = SHA256.Create()) {
									var written = 0L;
									var buffer = new byte[512 * 1024];
									var headBuffer = new byte[(int) Math.Min(1024L, source.Size)];
									var headFilled = 0;
									for(; ; ) {
										linkedCts.CancelAfter(40000);
										linkedCts.Token.ThrowIfCancellationRequested();
										// Requests at most one byte beyond what remains, so an
										// overlong body shows up at once. With Size 1000 and 1000
										// written, it asks for 1 byte, and any byte returned fails
										// the length check below.
										var readCount = await body.Stream.ReadAsync(buffer, 0, (int) Math.Min(buffer.Length, source.Size - written + 1L), linkedCts.Token);
										if(readCount == 0) break;
										// The first call adds readCount to the running total, and
										// the second reports the new position with a zero count.
										progressCallback(written, readCount);
										if(readCount > source.Size - written) throw new IOException("媒体响应过长");
										// Head bytes are gathered across reads and verified once
										// min(1024, Size) are collected, before that read's bytes
										// are hashed or written.
										if(headFilled < headBuffer.Length) {
											var count = Math.Min(readCount, headBuffer.Length - headFilled);
											Buffer.BlockCopy(buffer, 0, headBuffer, headFilled, count);
											headFilled += count;
											if(headFilled == headBuffer.Length) MediaDownloadGuard.VerifyFirstChunk(source, 0L, headBuffer);
										}
										sha.TransformBlock(buffer, 0, readCount, buffer, 0);
										fileOut.Write(buffer, 0, readCount);
										written += readCount;
										progressCallback(written, 0);
									}
									linkedCts.Token.ThrowIfCancellationRequested();
									if(written != source.Size) throw new EndOfStreamException("媒体响应不完整");
									// Forces the data to disk before the hash is returned and
									// recorded in the journal.
									fileOut.Flush(true);
									sha.TransformFinalBlock(new byte[0], 0, 0);
									return ToHex(sha.Hash);
								}
							}
						}
					}
				} catch(Exception ex) {
					// Caller cancellation propagates unchanged. A fired timer or other
					// cancellation becomes IOException, which DownloadWholeAsync treats as
					// retryable.
					cancellation.ThrowIfCancellationRequested();
					if(linkedCts.IsCancellationRequested || ex is OperationCanceledException) throw new IOException("媒体响应等待超时", ex);
					throw;
				}
			}
		}
		/// <summary>
		/// Only 200 and 206 pass. A 206 must state bytes 0 to size-1 of size, and a 200 must have
		/// no Content-Range and a Content-Length equal to size. A lone chunked transfer coding is
		/// allowed only without Content-Length, and duplicated range, length or encoding headers
		/// are rejected.
		/// </summary>
		static void ValidateResponse(HttpResponseMessage response, long size) {
			var statusCode = (int) response.StatusCode;
			var contentRange = response.Content.Headers.ContentRange;
			switch(statusCode) {
				case 200:
				case 206:
					if(response.Content.Headers.ContentEncoding.Any(IsNonIdentityEncoding)) throw new IOException("媒体响应编码无效");
					foreach(var header in new[] { "Content-Range", "Content-Length", "Content-Encoding" })
						if(response.Content.Headers.TryGetValues(header, out var values) && values.Count() != 1) throw new IOException("媒体响应头重复");
					if(response.Headers.TransferEncoding.Count > 0 && (response.Headers.TransferEncoding.Count != 1 || response.Headers.TransferEncodingChunked != true ||
						response.Content.Headers.ContentLength != null)) throw new IOException("媒体响应传输编码无效");
					if(statusCode == 206 && (contentRange == null || contentRange.Unit != "bytes" || contentRange.From != 0L || contentRange.To != size - 1L || contentRange.Length != size))
						throw new IOException("媒体完整范围不符");
					if(statusCode == 200 && (contentRange != null || response.Content.Headers.ContentLength != size)) throw new IOException("媒体完整长度不符");
					if(response.Content.Headers.ContentLength != null && response.Content.Headers.ContentLength.Value != size) throw new IOException("媒体响应长度不符");
					break;
				default:
					throw new IOException("媒体响应无效");
			}
		}
		static bool IsNonIdentityEncoding(string encoding) { return !encoding.Equals("identity", StringComparison.OrdinalIgnoreCase); }
		/// <summary>
		/// Keeps one cumulative byte count across all attempts, and passes the current position
		/// with that total to OnProgress.
		/// </summary>
		sealed class ProgressReporter {
			public long BytesDownloaded;
			public Action<long, long> OnProgress;
			public void ReportProgress(long position, int count) {
				BytesDownloaded += count;
				OnProgress(position, BytesDownloaded);
			}
		}
		/// <summary>
		/// Close swallows IO and disposal errors, so a failed dispose does not escape from the
		/// cancellation callback that calls it.
		/// </summary>
		sealed class StreamCloser {
			public Stream Stream;
			public void Close() {
				try {
					Stream.Dispose();
				} catch(IOException) {
				} catch(ObjectDisposedException) {
				}
			}
		}
	}
}
