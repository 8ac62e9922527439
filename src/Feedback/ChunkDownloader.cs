/*
 * Downloads a remote file in fixed-size byte ranges into a preallocated target file, using a JSON
 * manifest of per-chunk SHA-256 hashes so an interrupted download can resume. DownloadAsync first
 * re-hashes the chunks the manifest lists, keeps the ones that still match, then starts up to 16
 * workers that take chunk indexes from a shared counter. Each worker fetches its chunk through
 * FetchChunkAsync, writes it at its offset, and rewrites the manifest under one lock. The first
 * worker error cancels the rest and is rethrown once all workers finish.
 */
using System;
using System.Net.Http;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Net;

// 缺失分片也会自动补
namespace Feedback {
    /// <summary>
    /// Holds no per-instance state; everything a download needs is local to one DownloadAsync call.
    /// </summary>
    internal sealed class ChunkDownloader {
        internal const int ChunkSize = 512 * 1024;
        /// <summary>
        /// Gives about 1, 2 or 4 seconds plus 0–250 ms of jitter for attempts 0–2. The lock is
        /// there because Random is shared by concurrent workers and is not thread-safe.
        /// </summary>
        internal static int RetryDelayMs(int attempt) {
            if (attempt < 0 || attempt > 2) throw new ArgumentOutOfRangeException("attempt");
            lock (RetryJitter) return (1000 << attempt) + RetryJitter.Next(251);
        }
        internal static string Sha256Hex(byte[] data) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Hashes the file as a stream rather than loading it into memory.
        /// </summary>
        internal static string Sha256FileHex(string path) { using (SHA256 sha = SHA256.Create()) using (FileStream file = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant(); }
        private static readonly Random RetryJitter = new Random();
        internal async Task DownloadAsync(CloudFileInfo source, string resourceId, string targetPath, string manifestPath, int parallelism, CancellationToken cancellationToken, Action<long, long> progress) {
            // A response that can only be fetched whole cannot be requested by byte range, so
            // resuming is refused.
            if (source.IsSingleResponse) throw new IOException("完整响应媒体不能分段续传");
            resourceId = MediaDownloadGuard.BuildResumeKey(source, resourceId);
            // When an ETag is known, a non-empty target with no manifest cannot be checked against
            // the remote resource, so it counts as changed.
            if (source.ETag != null && File.Exists(targetPath) && new FileInfo(targetPath).Length > 0 && !File.Exists(manifestPath)) throw new ResourceChangedException();
            if (source.ETag != null && File.Exists(manifestPath) && JsonHelper.GetString(JsonHelper.DeserializeJson(File.ReadAllText(manifestPath)), "identity") != resourceId) throw new ResourceChangedException();
            if (source.Size < 0 || source.Size > 549755813888L) throw new IOException("文件大小不支持");
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
            Dictionary<string, string> hashes = new Dictionary<string, string>();
            if (File.Exists(targetPath) && File.Exists(manifestPath)) {
                Dictionary<string, object> manifest = JsonHelper.DeserializeJson(File.ReadAllText(manifestPath));
                // Saved hashes are reused only if identity, total size and chunk size all match;
                // otherwise the map stays empty and every chunk is fetched again.
                if (JsonHelper.GetString(manifest, "identity") == resourceId && JsonHelper.GetLong(manifest, "size") == source.Size && JsonHelper.GetLong(manifest, "chunk") == ChunkSize)
                    foreach (var entry in JsonHelper.GetObject(manifest, "hashes")) hashes[entry.Key] = Convert.ToString(entry.Value);
            }
            long downloaded = 0, reported = 0;
            // Rounds up. A size of 1,048,577 gives (1,048,577 + 524,287) / 524,288 = 3 chunks. A
            // size of 0 gives no chunks, so no worker does any work.
            int chunkCount = (int)((source.Size + ChunkSize - 1) / ChunkSize);
            object syncRoot = new object();
            // OpenOrCreate keeps bytes from an earlier run so they can be re-verified.
            // FileShare.Read lets other readers open the file while it is being written.
            using (FileStream output = new FileStream(targetPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read)) {
                for (int index = 0; index < chunkCount; index++) {
                    cancellationToken.ThrowIfCancellationRequested();
                    string key = index.ToString();
                    string expected;
                    // Chunks with no recorded hash are left for the workers; only recorded ones
                    // are verified here.
                    if (!hashes.TryGetValue(key, out expected)) continue;
                    // Only the last chunk can be short. With size 1,048,577, index 2 has 1,048,577
                    // − 1,048,576 = 1 byte.
                    int length = (int)Math.Min(ChunkSize, source.Size - index * (long)ChunkSize);
                    byte[] buffer = new byte[length];
                    output.Position = index * (long)ChunkSize;
                    int read = 0;
                    for (int count; read < length && (count = output.Read(buffer, read, length - read)) > 0; read += count) ;
                    // A chunk that is short or has a mismatched hash loses its entry, so a worker
                    // downloads it again.
                    if (read == length && Sha256Hex(buffer) == expected) downloaded += length; else hashes.Remove(key);
                }
                // Requires space for the bytes still missing plus a 16 MiB margin.
                if (new DriveInfo(Path.GetPathRoot(Path.GetFullPath(targetPath))).AvailableFreeSpace < source.Size - downloaded + 16 * 1024 * 1024L) throw new IOException("磁盘空间不足");
                // Preallocating lets workers write at any offset in any order. It also truncates a
                // longer leftover file.
                output.SetLength(source.Size);
                // Saved before any network work so the manifest no longer lists hashes that failed
                // verification.
                SaveManifest(manifestPath, resourceId, source.Size, hashes);
                // The first argument is bytes verified on disk; the second is bytes received from
                // the network during this run.
                progress(downloaded, 0);
                using (CancellationTokenSource cancel = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                using (HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = false, AutomaticDecompression = DecompressionMethods.None })
                using (HttpClient http = new HttpClient(handler)) {
                    http.Timeout = TimeSpan.FromSeconds(40);
                    // Starts at −1 so the first Interlocked.Increment hands out index 0; each
                    // index goes to exactly one worker.
                    int nextIndex = -1;
                    Exception failure = null;
                    // Catches every exception itself, keeps only the first one in failure, and
                    // cancels the linked source so the other workers stop.
                    Func<Task> worker = async () => {
                        try {
                            while (true) {
                                cancel.Token.ThrowIfCancellationRequested();
                                int index = Interlocked.Increment(ref nextIndex);
                                if (index >= chunkCount) break;
                                string key = index.ToString();
                                // Skips chunks that were verified from the earlier run.
                                lock (syncRoot) if (hashes.ContainsKey(key)) continue;
                                long offset = index * (long)ChunkSize;
                                long end = Math.Min(source.Size - 1, offset + ChunkSize - 1);
                                byte[] data = null;
                                for (int attempt = 0; attempt < 4; attempt++) {
                                    // Service, resource-changed and cancellation errors end the
                                    // download at once. Any other error is retried, for at most
                                    // four attempts.
                                    try { data = await FetchChunkAsync(http, source, offset, end, cancel.Token, delegate (int count) { Interlocked.Add(ref reported, count); }); break; } catch (ServiceException) { throw; } catch (ResourceChangedException) { throw; } catch (OperationCanceledException) { throw; } catch { if (attempt == 3) throw; }
                                    await Task.Delay(RetryDelayMs(attempt), cancel.Token);
                                }
                                cancel.Token.ThrowIfCancellationRequested();
                                // One lock serialises the shared stream position, the hash map,
                                // the manifest file and the downloaded counter. Flushing before
                                // the hash is recorded means the manifest never lists a chunk that
                                // is not on disk.
                                lock (syncRoot) {
                                    output.Position = offset;
                                    output.Write(data, 0, data.Length);
                                    output.Flush(true);
                                    hashes[key] = Sha256Hex(data);
                                    SaveManifest(manifestPath, resourceId, source.Size, hashes);
                                    downloaded += data.Length;
                                    progress(downloaded, Interlocked.Read(ref reported));
                                }
                            }
                        } catch (Exception ex) { lock (syncRoot) if (failure == null) failure = ex; cancel.Cancel(); }
                    };
                    List<Task> tasks = new List<Task>();
                    // Clamps parallelism to 1–16: 0 becomes 1 and 40 becomes 16.
                    for (int i = 0; i < Math.Max(1, Math.Min(16, parallelism)); i++) {
                        tasks.Add(Task.Run(worker, cancel.Token));
                    }
                    // Workers handle their own exceptions, so a cancellation seen here comes only
                    // from tasks that were cancelled before they started.
                    try { await Task.WhenAll(tasks); } catch (OperationCanceledException) { }
                    // A caller cancellation is reported as cancellation, ahead of any worker
                    // failure it caused.
                    cancellationToken.ThrowIfCancellationRequested();
                    if (failure != null) throw failure;
                    // Catches chunks that never completed even though no error was recorded.
                    if (downloaded != source.Size) throw new IOException("下载尚未完整");
                }
            }
        }
        private static async Task<byte[]> FetchChunkAsync(HttpClient http, CloudFileInfo source, long start, long end, CancellationToken cancellationToken, Action<int> onRead) {
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // The 40-second limit covers the whole chunk, including redirects and reading the
                // body.
                linked.CancelAfter(40000);
                // In the catch, a caller cancellation propagates unchanged. A timeout or other
                // cancellation becomes an IOException, which the retry loop in DownloadAsync
                // treats as retriable.
                try
                {
                    var uri = new Uri(source.DownloadUrl);
                    for (int redirects = 0; ; redirects++)
                    {
                        using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
                        {
                            // The range is inclusive at both ends. Asking for the identity
                            // encoding keeps the body bytes equal to the file bytes at those
                            // offsets.
                            request.Headers.TryAddWithoutValidation("User-Agent", source.UserAgent); MediaDownloadGuard.AddConditionalHeaders(source, request); request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(start, end); request.Headers.TryAddWithoutValidation("Accept-Encoding", "identity");
                            using (HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token))
                            {
                                // These statuses become ServiceException, which DownloadAsync does
                                // not retry.
                                int statusCode = (int)response.StatusCode; if (statusCode == 401 || statusCode == 403 || statusCode == 404 || statusCode == 410) throw new ServiceException();
                                Uri redirectUri = MediaDownloadGuard.ResolveRedirect(source, uri, response, redirects); if (redirectUri != null) { uri = redirectUri; continue; }
                                MediaDownloadGuard.CheckResponseEtag(source, response);
                                var contentRange = response.Content.Headers.ContentRange;
                                // The response must be a 206 whose byte range exactly matches the
                                // request and whose total length equals the known file size.
                                if (statusCode != 206 || contentRange == null || contentRange.Unit != "bytes" || contentRange.From != start || contentRange.To != end || contentRange.Length != source.Size || response.Content.Headers.ContentEncoding.Any(IsNotIdentityEncoding)) throw new IOException("CDN 分段响应无效");
                                // For start 0 and end 524,287 this is 524,288 bytes.
                                int expectedLength = (int)(end - start + 1); var contentLength = response.Content.Headers.ContentLength; if (contentLength.HasValue && contentLength.Value != expectedLength) throw new IOException("分段长度不符");
                                byte[] buffer = new byte[expectedLength];
                                var holder = new StreamHolder();
                                using (Stream stream = await response.Content.ReadAsStreamAsync())
                                {
                                    holder.Stream = stream;
                                    // Disposing the stream on cancellation also unblocks a read
                                    // that does not respond to the token.
                                    using (linked.Token.Register(holder.CloseStream))
                                    {
                                        int received = 0;
                                        for (int count; received < expectedLength; received += count)
                                        {
                                            linked.Token.ThrowIfCancellationRequested();
                                            count = await stream.ReadAsync(buffer, received, expectedLength - received, linked.Token);
                                            if (count == 0) throw new EndOfStreamException(); onRead(count);
                                        }
                                        // A successful one-byte read after the full length means
                                        // the server sent more than it declared.
                                        byte[] oneByte = new byte[1]; if (await stream.ReadAsync(oneByte, 0, 1, linked.Token) != 0) throw new IOException("分段过长");
                                    }
                                }
                                MediaDownloadGuard.VerifyFirstChunk(source, start, buffer); return buffer;
                            }
                        }
                    }
                }
                catch (Exception ex) { cancellationToken.ThrowIfCancellationRequested(); if (linked.IsCancellationRequested || ex is OperationCanceledException) throw new IOException("分段请求超时", ex); throw; }
            }
        }
        /// <summary>
        /// Gives the cancellation callback access to the stream created after it is registered.
        /// Dispose errors are ignored because the callback runs on the thread that cancels.
        /// </summary>
        private sealed class StreamHolder {
            public Stream Stream;
            public void CloseStream()
            {
                try { Stream.Dispose(); } catch (IOException) { } catch (ObjectDisposedException) { }
            }
        }
        private static void SaveManifest(string manifestPath, string resourceId, long size, Dictionary<string, string> hashes) { JsonHelper.WriteAllTextAtomic(manifestPath, JsonHelper.SerializeJson(new { identity = resourceId, size = size, chunk = ChunkSize, hashes = hashes })); }
        /// <summary>
        /// Any declared encoding other than identity, compared case-insensitively, makes the
        /// response invalid.
        /// </summary>
        private static bool IsNotIdentityEncoding(string encoding) { return !encoding.Equals("identity", StringComparison.OrdinalIgnoreCase); }
    }
}
