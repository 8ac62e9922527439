/*
 * Downloads one media file as a single full HTTP response into a staging file, hashing it with
 * SHA-256 while writing, and keeps a small JSON record so a later run can reuse the finished file
 * instead of downloading it again. DownloadMediaAsync first asks TryReuseCompleteFile for a
 * verified earlier result, then makes up to four attempts, each fetching a descriptor, streaming
 * the body through DownloadSingleResponseAsync into partPath + ".whole", writing partPath +
 * ".whole.json" atomically and renaming the data to partPath. Because the steps run in that order
 * (data, then record, then rename), a run that stopped between the last two can still be
 * recognised and finished. Staging paths and their parent directories are checked for reparse
 * points before use. Integrity failures end the download at once, while transient, IO and HTTP
 * errors are retried after a delay.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using App.Sharing;

namespace App.Media
{
    internal static class MediaDownloader
    {
        /// <summary>
        /// Walks from the path's parent directory up to the root and rejects any existing directory
        /// that is a reparse point, then rejects the path itself if it exists and is one;
        /// directories that do not exist yet are skipped.
        /// </summary>
        private static void EnsureNotRedirected(string path)
        {
            for (DirectoryInfo directory = new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(path))); directory != null; directory = directory.Parent)
            {
                if (directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("媒体暂存目录不可重定向");
            }
            if ((File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("媒体暂存文件不可重定向");
        }
        /// <summary>
        /// Covers the part file, the sidecar and the three names built from partPath for the
        /// response data, its JSON record and the temporary record file.
        /// </summary>
        private static void EnsureNoRedirectedPaths(string partPath, string sidecarPath) { foreach (string path in new[] { partPath, sidecarPath, partPath + ".whole", partPath + ".whole.json", partPath + ".whole.json.tmp" }) EnsureNotRedirected(path); }
        /// <summary>
        /// Returns true only when an earlier single-response download is complete and its hash
        /// matches, leaving the data at partPath; returns false when there is nothing to reuse.
        /// Inconsistent leftovers throw MediaIntegrityException instead of being deleted.
        /// </summary>
        internal static bool TryReuseCompleteFile(MediaDescriptor descriptor, string targetPath, string partPath, string sidecarPath, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            EnsureNoRedirectedPaths(partPath, sidecarPath);
            // This scheme never writes the sidecar, so an existing one is treated as a conflicting
            // state.
            if (File.Exists(sidecarPath)) throw new MediaIntegrityException();
            var wholePath = partPath + ".whole";
            var metadataPath = partPath + ".whole.json";
            if (!File.Exists(metadataPath))
            {
                // A part file without a record cannot be verified, so it is rejected; neither file
                // existing is the only case that means start fresh.
                if (File.Exists(partPath)) throw new MediaIntegrityException();
                return false;
            }
            var record = JsonHelper.DeserializeJson(File.ReadAllText(metadataPath));
            // The record must hold exactly the four keys that DownloadMediaAsync writes, match the
            // current resume key and size, and carry a 64-character lowercase hex digest.
            if (record.Count != 4 || JsonHelper.GetString(record, "transfer") != "single_response" || JsonHelper.GetString(record, "identity") != MediaIdentityHelper.BuildResumeKey(descriptor, targetPath) || JsonHelper.GetLong(record, "size") != descriptor.Size || !new Regex("\\A[0-9a-f]{64}\\z").IsMatch(JsonHelper.GetString(record, "sha256"))) throw new MediaIntegrityException();
            // Data must sit in exactly one place: partPath after the rename, or the .whole file
            // before it.
            if (File.Exists(partPath) && File.Exists(wholePath)) throw new MediaIntegrityException();
            var sourcePath = File.Exists(partPath) ? partPath : wholePath;
            if (!File.Exists(sourcePath) || new FileInfo(sourcePath).Length != descriptor.Size) throw new MediaIntegrityException();
            using (var stream = File.OpenRead(sourcePath))
            using (var hasher = SHA256.Create())
            {
                // The header is the first min(1024, Size) bytes: all 300 bytes of a 300-byte file,
                // or 1024 for anything larger. The loop repeats because Read may return fewer
                // bytes than asked.
                var header = new byte[(int)Math.Min(1024L, descriptor.Size)];
                var filled = 0;
                int read;
                while (filled < header.Length && (read = stream.Read(header, filled, header.Length - filled)) > 0) filled += read;
                if (filled != header.Length) throw new MediaIntegrityException();
                MediaIdentityHelper.VerifyFirstChunk(descriptor, 0L, header);
                // Rewinds so the hash covers the whole file, header included.
                stream.Position = 0L;
                var buffer = new byte[524288];
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cancellation.ThrowIfCancellationRequested();
                    hasher.TransformBlock(buffer, 0, read, buffer, 0);
                }
                hasher.TransformFinalBlock(new byte[0], 0, 0);
                if (ToHex(hasher.Hash) != JsonHelper.GetString(record, "sha256")) throw new MediaIntegrityException();
            }
            cancellation.ThrowIfCancellationRequested();
            // The interrupted rename is completed only after the hash matched, so partPath only
            // ever holds verified data.
            if (sourcePath == wholePath) File.Move(wholePath, partPath);
            return true;
        }
        /// <summary>
        /// Lowercase hex without separators, e.g. bytes 0xAB 0x01 give "ab01", the form the
        /// record's regex expects.
        /// </summary>
        private static string ToHex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant(); }
        /// <summary>
        /// fetchDescriptor receives a flag asking for a refreshed descriptor; onProgress gets
        /// (position, total received) and onRetry the number of the next attempt.
        /// </summary>
        internal static async Task DownloadMediaAsync(Func<bool, Task<MediaDescriptor>> fetchDescriptor, MediaDescriptor descriptor, string targetPath, string partPath, string sidecarPath, CancellationToken cancellation, Action<long, long> onProgress, Action<int> onRetry)
        {
            DownloadLimits.EnsureWithinLimit(descriptor.Size, true);
            // Only single-response descriptors without an ETag are handled here.
            if (!descriptor.IsSingleResponse || descriptor.ETag != null) throw new IOException("完整响应媒体方案不合法");
            if (TryReuseCompleteFile(descriptor, targetPath, partPath, sidecarPath, cancellation))
            {
                // Reports the full size as the position with zero bytes transferred.
                onProgress(descriptor.Size, 0L);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(partPath));
            // checked makes Size plus the 16 MiB headroom throw OverflowException instead of
            // wrapping for sizes near long.MaxValue.
            SaveDirectoryValidator.VerifySaveDirectory(Path.GetDirectoryName(partPath), checked(descriptor.Size + 16777216L));

            var identity = MediaIdentityHelper.BuildResumeKey(descriptor, targetPath);
            // received is never reset, so it also counts bytes from attempts that later failed.
            var received = 0L;
            var refetch = false;
            // Attempts 0 to 3 give four tries in all.
            for (var attempt = 0; attempt <= 3; attempt++)
            {
                try
                {
                    cancellation.ThrowIfCancellationRequested();
                    // refetch is false on the first attempt and after IO or HTTP errors, true only
                    // after a TransientMediaException.
                    var freshDescriptor = await fetchDescriptor(refetch);
                    cancellation.ThrowIfCancellationRequested();
                    // The fresh descriptor must describe the same file and yield the same resume
                    // key, or the record written below would not match it on reuse.
                    if (!freshDescriptor.IsSingleResponse || freshDescriptor.ETag != null || freshDescriptor.FileId != descriptor.FileId || MediaIdentityHelper.BuildResumeKey(freshDescriptor, targetPath) != identity) throw new MediaIntegrityException();
                    EnsureNoRedirectedPaths(partPath, sidecarPath);
                    // A retry after the metadata was written (the rename failed) verifies the
                    // written file and renames it, as a reuse does.
                    if (attempt > 0 && TryReuseCompleteFile(descriptor, targetPath, partPath, sidecarPath, cancellation))
                    {
                        onProgress(descriptor.Size, received);
                        return;
                    }
                    // A leftover .whole file without a record is not checked here; the download
                    // below opens it with FileMode.Create and overwrites it.
                    if (File.Exists(partPath) || File.Exists(sidecarPath) || File.Exists(partPath + ".whole.json")) throw new MediaIntegrityException();
                    // Resets the shown position to zero while keeping the running total.
                    onProgress(0L, received);
                    string sha256;
                    using (var handler = new HttpClientHandler())
                    {
                        // With automatic redirects, cookies, proxy and decompression turned off,
                        // every redirect response reaches ResolveRedirect and the bytes hashed are
                        // the raw body.
                        handler.AllowAutoRedirect = false;
                        handler.UseCookies = false;
                        handler.UseProxy = false;
                        handler.AutomaticDecompression = DecompressionMethods.None;
                        using (var httpClient = new HttpClient(handler))
                        {
                            // No client timeout, because DownloadSingleResponseAsync applies its
                            // own 40-second wait limit through CancelAfter.
                            httpClient.Timeout = Timeout.InfiniteTimeSpan;
                            sha256 = await DownloadSingleResponseAsync(httpClient, freshDescriptor, partPath + ".whole", cancellation, (position, count) =>
                            {
                                // The inner callback fires twice per chunk, first with the chunk
                                // size and then with 0, so received grows by each chunk once.
                                received += count;
                                onProgress(position, received);
                            });
                        }
                    }
                    cancellation.ThrowIfCancellationRequested();
                    // The record is written only after the data has been flushed and hashed, with
                    // the keys TryReuseCompleteFile checks.
                    JsonHelper.WriteAllTextAtomic(partPath + ".whole.json", JsonHelper.SerializeJson(new { transfer = "single_response", identity = identity, size = freshDescriptor.Size, sha256 = sha256 }));
                    cancellation.ThrowIfCancellationRequested();
                    // File.Move throws if partPath already exists, which the check above rules
                    // out.
                    File.Move(partPath + ".whole", partPath);
                    return;
                }
                catch (MediaIntegrityException)
                {
                    // Integrity failures are rethrown without retry and leave files in place for
                    // inspection.
                    throw;
                }
                catch (TransientMediaException)
                {
                    // Cancellation takes precedence over a retry; on the last attempt the original
                    // exception propagates.
                    cancellation.ThrowIfCancellationRequested();
                    if (attempt == 3) throw;
                    refetch = true;
                    onRetry(attempt + 1);
                }
                catch (OperationCanceledException)
                {
                    // Wait timeouts do not arrive here, because DownloadSingleResponseAsync turns
                    // them into IOException and they are retried.
                    throw;
                }
                catch (IOException)
                {
                    cancellation.ThrowIfCancellationRequested();
                    if (attempt == 3) throw;
                    refetch = false;
                }
                catch (HttpRequestException)
                {
                    cancellation.ThrowIfCancellationRequested();
                    if (attempt == 3) throw;
                    refetch = false;
                }
                // The wait grows with the attempt index via RetryDelay; cancelling during the wait
                // throws.
                await Task.Delay(RetryDelay.RetryDelayMs(attempt), cancellation);
            }
        }
        /// <summary>
        /// Lets the cancellation callback dispose the response stream, so a stalled read is not
        /// left waiting on an open stream.
        /// </summary>
        private sealed class StreamHolder
        {
            public Stream stream;
            /// <summary>
            /// Errors from Dispose are swallowed so the cancellation callback itself never throws.
            /// </summary>
            public void Close()
            {
                try { stream.Dispose(); }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            }
        }
        /// <summary>
        /// Follows redirects by hand and returns the lowercase hex SHA-256 of exactly
        /// descriptor.Size bytes written to destinationPath.
        /// </summary>
        internal static async Task<string> DownloadSingleResponseAsync(HttpClient client, MediaDescriptor descriptor, string destinationPath, CancellationToken cancellation, Action<long, int> onProgress)
        {
            using (var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                try
                {
                    var requestUri = new Uri(descriptor.DownloadUrl);
                    for (var redirectCount = 0; ; redirectCount++)
                    {
                        // CancelAfter restarts the timer on each call, so 40 seconds bound each
                        // wait rather than the whole transfer.
                        linkedCts.CancelAfter(40000);
                        using (var request = new HttpRequestMessage(HttpMethod.Get, requestUri))
                        {
                            request.Headers.TryAddWithoutValidation("User-Agent", descriptor.UserAgent);
                            MediaIdentityHelper.AddConditionalHeaders(descriptor, request);
                            // Asks for the whole file: Size 1000 gives bytes=0-999.
                            request.Headers.Range = new RangeHeaderValue(0L, descriptor.Size - 1L);
                            request.Headers.TryAddWithoutValidation("Accept-Encoding", "identity");
                            using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linkedCts.Token))
                            {
                                var statusCode = (int)response.StatusCode;
                                // These statuses become TransientMediaException, so the outer loop
                                // fetches a refreshed descriptor.
                                if (statusCode == 401 || statusCode == 403 || statusCode == 404 || statusCode == 410) throw new TransientMediaException();
                                // The redirect count is handed to ResolveRedirect; this loop has
                                // no limit of its own and follows while it returns a target.
                                var redirectTarget = MediaIdentityHelper.ResolveRedirect(descriptor, requestUri, response, redirectCount);
                                if (redirectTarget != null)
                                {
                                    requestUri = redirectTarget;
                                    continue;
                                }
                                ValidateFullResponse(response, descriptor.Size);
                                // Checked again right before the destination file is created.
                                EnsureNotRedirected(destinationPath);
                                var holder = new StreamHolder();
                                using (var responseStream = await response.Content.ReadAsStreamAsync())
                                {
                                    holder.stream = responseStream;
                                    // The registration is disposed in finally, so the callback
                                    // cannot run after the stream is gone.
                                    var cancelRegistration = linkedCts.Token.Register(holder.Close);
                                    try
                                    {
                                        using (var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None))
                                        using (var hasher = SHA256.Create())
                                        {
                                            var written = 0L;
                                            var readBuffer = new byte[524288];
                                            // Collects the first min(1024, Size) bytes across
                                            // reads for the first-chunk check.
                                            var verifyBuffer = new byte[(int)Math.Min(1024L, descriptor.Size)];
                                            var verifyFilled = 0;
                                            while (true)
                                            {
                                                linkedCts.CancelAfter(40000);
                                                linkedCts.Token.ThrowIfCancellationRequested();
                                                // Asks for at most one byte more than descriptor.Size
                                                // still allows, so any overrun shows up as a single
                                                // extra byte and fails below without reading a large
                                                // excess. With Size = 1000 and 1000 bytes written,
                                                // only 1 byte is requested.
                                                var readCount = await holder.stream.ReadAsync(readBuffer, 0, (int)Math.Min(readBuffer.Length, descriptor.Size - written + 1L), linkedCts.Token);
                                                if (readCount != 0)
                                                {
                                                    // The first call carries the chunk size before the
                                                    // overrun check; the second reports the new position
                                                    // with 0.
                                                    onProgress(written, readCount);
                                                    // With Size 1000 and 1000 bytes written, a 1-byte
                                                    // read gives 1 > 0 and throws.
                                                    if (readCount > descriptor.Size - written) throw new IOException("媒体响应过长");
                                                    if (verifyFilled < verifyBuffer.Length)
                                                    {
                                                        var copyCount = Math.Min(readCount, verifyBuffer.Length - verifyFilled);
                                                        Buffer.BlockCopy(readBuffer, 0, verifyBuffer, verifyFilled, copyCount);
                                                        verifyFilled += copyCount;
                                                        // Runs once, when the buffer first fills; a single
                                                        // large read usually fills it.
                                                        if (verifyFilled == verifyBuffer.Length) MediaIdentityHelper.VerifyFirstChunk(descriptor, 0L, verifyBuffer);
                                                    }
                                                    hasher.TransformBlock(readBuffer, 0, readCount, readBuffer, 0);
                                                    fileStream.Write(readBuffer, 0, readCount);
                                                    written += readCount;
                                                    onProgress(written, 0);
                                                }
                                                else
                                                {
                                                    linkedCts.Token.ThrowIfCancellationRequested();
                                                    // A zero-byte read ends the body; a short body
                                                    // throws EndOfStreamException, an IOException, so
                                                    // the caller retries it.
                                                    if (written != descriptor.Size) throw new EndOfStreamException("媒体响应不完整");
                                                    // Flushing to disk before returning means the record
                                                    // written afterwards refers to data already on disk.
                                                    fileStream.Flush(true);
                                                    hasher.TransformFinalBlock(new byte[0], 0, 0);
                                                    return ToHex(hasher.Hash);
                                                }
                                            }
                                        }
                                    }
                                    finally
                                    {
                                        cancelRegistration.Dispose();
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Caller cancellation stays a cancellation; a cancel from the linked 40-second
                    // timer becomes an IOException, and other exceptions pass through unchanged.
                    cancellation.ThrowIfCancellationRequested();
                    if (linkedCts.IsCancellationRequested || ex is OperationCanceledException) throw new IOException("媒体响应等待超时", ex);
                    throw;
                }
            }
        }
        /// <summary>
        /// Accepts only a 200 or 206 response whose headers describe exactly the whole file.
        /// </summary>
        private static void ValidateFullResponse(HttpResponseMessage response, long expectedLength)
        {
            var statusCode = (int)response.StatusCode;
            var contentRange = response.Content.Headers.ContentRange;
            switch (statusCode)
            {
                case 200:
                case 206:
                    if (response.Content.Headers.ContentEncoding.Any(IsNotIdentityEncoding)) throw new IOException("媒体响应编码无效");
                    IEnumerable<string> values;
                    foreach (var headerName in new[] { "Content-Range", "Content-Length", "Content-Encoding" })
                    {
                        // Each of these headers may appear at most once.
                        if (response.Content.Headers.TryGetValues(headerName, out values) && System.Linq.Enumerable.Count(values) != 1) throw new IOException("媒体响应头重复");
                    }
                    // Transfer-Encoding is allowed only as a single chunked value with no
                    // Content-Length.
                    if (response.Headers.TransferEncoding.Count > 0 && (response.Headers.TransferEncoding.Count != 1 || (response.Headers.TransferEncodingChunked != true || response.Content.Headers.ContentLength != null))) throw new IOException("媒体响应传输编码无效");
                    // For Size 1000 the range must read bytes 0-999/1000.
                    if (statusCode == 206 && (contentRange == null || contentRange.Unit != "bytes" || contentRange.From != 0L || contentRange.To != expectedLength - 1L || contentRange.Length != expectedLength)) throw new IOException("媒体完整范围不符");
                    // A 200 needs an exact Content-Length, so a chunked 200 fails here while a
                    // chunked 206 can pass.
                    if (statusCode == 200 && (contentRange != null || response.Content.Headers.ContentLength != expectedLength)) throw new IOException("媒体完整长度不符");
                    if (response.Content.Headers.ContentLength != null && response.Content.Headers.ContentLength.Value != expectedLength) throw new IOException("媒体响应长度不符");
                    return;
            }
            throw new IOException("媒体响应无效");
        }
        /// <summary>
        /// Compared case-insensitively, so "Identity" counts as identity.
        /// </summary>
        private static bool IsNotIdentityEncoding(string encoding) { return !encoding.Equals("identity", StringComparison.OrdinalIgnoreCase); }
    }
}
