/*
 * Turns a JSON stream descriptor into a checked CloudFileInfo, then guards its download by
 * deriving resume keys, re-verifying cached chunks against a manifest, adding conditional headers,
 * following allowed redirects and raising ResourceChangedException when the remote resource
 * differs. ETag and IsSingleResponse select three modes: ETag-conditional, single-response, and
 * unconditional (ETag null, not single-response). Several guard methods return early in the
 * unconditional mode. MediaMerger runs an MP4 merge of a video and an audio file on a worker task.
 * MediaTaskFactory checks item metadata and a media reference before building a paused download
 * task.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Script.Serialization;
using Licensing;

namespace Feedback {
    /// <summary>
    /// Derives from IOException, so handlers for IOException also catch it, while a handler for
    /// this type alone can tell a changed resource from other I/O failures.
    /// </summary>
    internal sealed class ResourceChangedException : IOException {
        internal ResourceChangedException() : base("媒体资源版本已变化，已保留原下载已下载内容") { }
    }

    internal static class MediaDownloadGuard {
        /// <summary>
        /// Checks run in order: role and URL, then the shape of identity and headers, then header
        /// values, then size. The first failed check throws IOException.
        /// </summary>
        internal static CloudFileInfo CreateDescriptor(Dictionary<string, object> stream) {
            Dictionary<string, object> identity = JsonHelper.GetObject(stream, "identity"), headers = JsonHelper.GetObject(stream, "headers");
            string role = JsonHelper.GetString(stream, "role"), url = JsonHelper.GetString(stream, "url");
            string etag = JsonHelper.GetString(identity, "etag"), prefixHash = JsonHelper.GetString(identity, "prefix_sha256"), userAgent = JsonHelper.GetString(headers, "User-Agent"), referer = JsonHelper.GetString(headers, "Referer");
            bool singleResponse = JsonHelper.GetString(identity, "transfer") == "single_response";
            Uri cdnUri, refererUri;
            // The URL must be https on port 443 with no user info or fragment, and its host must
            // end with the fixed CDN suffix. A query string is allowed.
            if ((role != "video" && role != "audio" && role != "media") || !Uri.TryCreate(url, UriKind.Absolute, out cdnUri) || cdnUri.Scheme != "https" || cdnUri.Port != 443 || !string.IsNullOrEmpty(cdnUri.UserInfo) || !string.IsNullOrEmpty(cdnUri.Fragment) || !cdnUri.Host.EndsWith(".bilivideo.com", StringComparison.OrdinalIgnoreCase)) throw new IOException("媒体CDN地址不合法");
            // Identity always has exactly three keys, including size and prefix_sha256. In
            // single-response mode the third is transfer, headers has two entries and no If-Match.
            // Otherwise transfer must be absent, headers has three entries, and If-Match must
            // equal a quoted strong ETag of 1 to 256 printable characters without inner quotes:
            // "\"abc\"" passes, "W/\"abc\"" fails.
            if (identity.Count != 3 || !identity.ContainsKey("size") || !identity.ContainsKey("prefix_sha256") || !Regex.IsMatch(prefixHash, @"\A[0-9a-f]{64}\z") || (singleResponse ? (headers.Count != 2 || !identity.ContainsKey("transfer") || headers.ContainsKey("If-Match")) : (identity.ContainsKey("transfer") || headers.Count != 3 || JsonHelper.GetString(headers, "If-Match") != etag || !Regex.IsMatch(etag, "\\A\"[\\x21\\x23-\\x7e]{1,256}\"\\z")))) throw new IOException("媒体资源检查字段不合法");
            // The Referer path must be /video/av or /bangumi/play/ep followed by a number without
            // a leading zero: /video/av10 passes, /video/av0 and any query string fail.
            if (!Regex.IsMatch(userAgent, "\\A[\\x20-\\x7e]{1,2048}\\z") || !Uri.TryCreate(referer, UriKind.Absolute, out refererUri) || refererUri.Scheme != "https" || refererUri.Host != "www.bilibili.com" || refererUri.Port != 443 || !string.IsNullOrEmpty(refererUri.UserInfo) || !string.IsNullOrEmpty(refererUri.Query) || !string.IsNullOrEmpty(refererUri.Fragment) || !Regex.IsMatch(refererUri.AbsolutePath, "\\A(?:/video/av[1-9][0-9]*|/bangumi/play/ep[1-9][0-9]*)\\z")) throw new IOException("媒体请求头不合法");
            object size;
            // Only a boxed int or long is accepted, so a fractional JSON number fails. The value
            // must lie between 1 and 549755813888.
            if (!identity.TryGetValue("size", out size) || (!(size is int) && !(size is long) || Convert.ToInt64(size) <= 0 || Convert.ToInt64(size) > 549755813888L)) throw new IOException("媒体大小不合法");
            // FileId holds the role, and ETag is null in single-response mode.
            return new CloudFileInfo { FileId = role, DownloadUrl = url, UserAgent = userAgent, Size = Convert.ToInt64(size), ETag = singleResponse ? null : etag, PrefixSha256 = prefixHash, Referer = referer, IsSingleResponse = singleResponse };
        }

        /// <summary>
        /// The derived key changes whenever size, ETag or prefix hash changes. For example, size
        /// 100, ETag "\"x\"" and hash h give cacheKey plus ":" plus the SHA-256 of "100\n\"x\"\nh".
        /// A manifest written for an older resource then stops matching in IsCacheValid. The
        /// unconditional mode returns cacheKey unchanged.
        /// </summary>
        internal static string BuildResumeKey(CloudFileInfo source, string cacheKey) {
            if (source.IsSingleResponse) return cacheKey + ":single-response:" + ChunkDownloader.Sha256Hex(Encoding.UTF8.GetBytes(source.Size + "\n" + source.PrefixSha256));
            return source.ETag == null ? cacheKey : cacheKey + ":" + ChunkDownloader.Sha256Hex(Encoding.UTF8.GetBytes(source.Size + "\n" + source.ETag + "\n" + source.PrefixSha256));
        }

        /// <summary>
        /// Returns true only when the part file has exactly the expected length and the manifest's
        /// identity, size and chunk size match. Each chunk's SHA-256 must also equal the manifest
        /// entry keyed by its decimal index. Cancellation throws rather than returning false.
        /// </summary>
        internal static bool IsCacheValid(CloudFileInfo source, string cacheKey, string partPath, string manifestPath, CancellationToken cancellation) {
            if (source.IsSingleResponse) {
                return MediaDownloader.TryResumeWholeDownload(source, cacheKey, partPath, manifestPath, cancellation);
            }
            cancellation.ThrowIfCancellationRequested();
            if (!File.Exists(partPath) || !File.Exists(manifestPath) || new FileInfo(partPath).Length != source.Size) return false;
            Dictionary<string, object> manifest = JsonHelper.DeserializeJson(File.ReadAllText(manifestPath));
            // A manifest written with a different chunk size would map its hashes to the wrong
            // byte ranges, so it is rejected.
            if (JsonHelper.GetString(manifest, "identity") != BuildResumeKey(source, cacheKey) || JsonHelper.GetLong(manifest, "size") != source.Size || JsonHelper.GetLong(manifest, "chunk") != ChunkDownloader.ChunkSize) return false;
            Dictionary<string, object> hashes = JsonHelper.GetObject(manifest, "hashes");
            int chunkIndex;
            long offset;
            using (FileStream input = File.OpenRead(partPath)) {
                chunkIndex = 0;
                // With a size of two and a half chunks, the loop reads two full chunks and one
                // half chunk, looking up hash keys "0", "1" and "2".
                for (offset = 0; offset < source.Size; offset += ChunkDownloader.ChunkSize) {
                    cancellation.ThrowIfCancellationRequested();
                    object expectedHash;
                    if (!hashes.TryGetValue(chunkIndex++.ToString(), out expectedHash)) {
                        return false;
                    }
                    byte[] chunk = new byte[(int)Math.Min(ChunkDownloader.ChunkSize, source.Size - offset)];
                    int filled = 0, read;
                    // Read can return fewer bytes than requested, so this loop keeps reading until
                    // the buffer is full or the stream ends. A short fill makes the cache invalid.
                    while (filled < chunk.Length && (read = input.Read(chunk, filled, chunk.Length - filled)) > 0) {
                        filled += read;
                    }
                    if (filled != chunk.Length || ChunkDownloader.Sha256Hex(chunk) != Convert.ToString(expectedHash)) {
                        return false;
                    }

                    // Unlike a hash mismatch, a wrong prefix on chunk 0 throws
                    // ResourceChangedException when ETag is set, instead of returning false.
                    if (offset == 0) {
                        VerifyFirstChunk(source, 0, chunk);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// The unconditional mode adds nothing. The other modes add Referer, and If-Match is added
        /// only in ETag mode. TryAddWithoutValidation stores the values without running the header
        /// parser on them.
        /// </summary>
        internal static void AddConditionalHeaders(CloudFileInfo source, HttpRequestMessage request) {
            if (source.ETag == null && !source.IsSingleResponse) {
                return;
            }
            request.Headers.TryAddWithoutValidation("Referer", source.Referer);
            if (!source.IsSingleResponse) {
                request.Headers.TryAddWithoutValidation("If-Match", source.ETag);
            }
        }

        /// <summary>
        /// Returns null when the status is not a redirect or the mode is unconditional, leaving the
        /// response to the caller. Otherwise it returns the Location resolved against requestUri,
        /// so a relative Location keeps the request's host.
        /// </summary>
        internal static Uri ResolveRedirect(CloudFileInfo source, Uri requestUri, HttpResponseMessage response, int redirects) {
            int statusCode = (int)response.StatusCode;
            if ((source.ETag == null && !source.IsSingleResponse) || (statusCode != 301 && statusCode != 302 && statusCode != 303 && statusCode != 307 && statusCode != 308)) {
                return null;
            }
            // redirects counts the redirects already followed. Once it reaches 3, the download stops.
            if (redirects >= 3) {
                throw new IOException("下载地址多次跳转，请稍后继续");
            }
            Uri location = response.Headers.Location, target;
            // The second host pattern allows one DNS label of 1 to 63 letters, digits or hyphens,
            // starting and ending with a letter or digit, under the fixed second suffix.
            if (location == null || !Uri.TryCreate(requestUri, location, out target) || target.Scheme != "https" || target.Port != 443 || !string.IsNullOrEmpty(target.UserInfo) || !string.IsNullOrEmpty(target.Fragment) || (!target.Host.EndsWith(".bilivideo.com", StringComparison.OrdinalIgnoreCase) && !Regex.IsMatch(target.Host, @"\A[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.v\.smtcdns\.com\z", RegexOptions.IgnoreCase))) {
                throw new IOException("下载地址暂时不可用，请稍后继续");
            }
            return target;
        }

        /// <summary>
        /// Runs only when ETag is set, so single-response downloads skip it. A 412 means the
        /// If-Match precondition failed. Other non-206 statuses pass unchecked, but a 206 must
        /// carry a strong ETag matching the stored one.
        /// </summary>
        internal static void CheckResponseEtag(CloudFileInfo source, HttpResponseMessage response) {
            if (source.ETag == null) {
                return;
            }
            if (response.StatusCode == HttpStatusCode.PreconditionFailed) {
                throw new ResourceChangedException();
            }
            if (response.StatusCode != HttpStatusCode.PartialContent) {
                return;
            }
            // EntityTagHeaderValue.ToString includes the surrounding quotes. Stored ETags are
            // quoted as well, so the two strings are compared directly.
            System.Net.Http.Headers.EntityTagHeaderValue etag = response.Headers.ETag;
            if (etag == null || etag.IsWeak || etag.ToString() != source.ETag) {
                throw new ResourceChangedException();
            }
        }

        /// <summary>
        /// Applies in ETag and single-response modes. IsCacheValid calls it with offset 0.
        /// </summary>
        internal static void VerifyFirstChunk(CloudFileInfo source, long offset, byte[] data) {
            // Only the first 1024 bytes of the chunk at offset 0 are hashed against PrefixSha256. Chunks at
            // other offsets are never checked here.
            if ((source.ETag != null || source.IsSingleResponse) && offset == 0 && ChunkDownloader.Sha256Hex(data.Take(Math.Min(1024, data.Length)).ToArray()) != source.PrefixSha256) {
                throw new ResourceChangedException();
            }
        }
    }

    internal static class MediaMerger {
        /// <summary>
        /// Returns the full path of a new merge-&lt;guid&gt;.mp4 in outputDirectory. Because the
        /// token is also passed to Task.Run, the task is cancelled if the token fires before it
        /// starts.
        /// </summary>
        internal static Task<string> MergeAsync(string videoPath, string audioPath, string outputDirectory, CancellationToken cancellation) {
            return Task.Run(delegate {
                cancellation.ThrowIfCancellationRequested();
                foreach (string path in new[] { videoPath, audioPath }) if (!File.Exists(path)) throw new IOException("缺少音视频源文件");
                outputDirectory = Path.GetFullPath(outputDirectory);
                Directory.CreateDirectory(outputDirectory);
                // Requires both source sizes plus a 64 MiB margin on the output drive. The checked
                // block makes an overflowing sum throw OverflowException instead of wrapping.
                long requiredBytes = checked(new FileInfo(videoPath).Length + new FileInfo(audioPath).Length + 64L * 1024 * 1024);
                if (new DriveInfo(Path.GetPathRoot(outputDirectory)).AvailableFreeSpace < requiredBytes) throw new IOException("合并所需空间不足");
                string outputPath = Path.Combine(outputDirectory, "merge-" + Guid.NewGuid().ToString("N") + ".mp4");
                bool mergeReturned = false, verified = false;
                try {
                    // The cancellation check is passed as a callback, so MergeFiles can stop
                    // partway through the merge.
                    Mp4Boxes.MergeFiles(videoPath, audioPath, outputPath, cancellation.ThrowIfCancellationRequested);
                    mergeReturned = true;
                    if (!File.Exists(outputPath) || new FileInfo(outputPath).Length < 32) {
                        throw new IOException("合并未生成有效文件");
                    }
                    cancellation.ThrowIfCancellationRequested();
                    verified = true;
                    return outputPath;
                } finally {
                    // If MergeFiles itself throws, mergeReturned stays false and this block leaves
                    // outputPath alone. Only a too-small output or a late cancellation deletes it.
                    if (mergeReturned && !verified && File.Exists(outputPath)) File.Delete(outputPath);
                }
            }, cancellation);
        }
    }

    internal static class MediaTaskFactory {
        /// <summary>
        /// The id must agree with the media reference. For an episode it must equal ep_id,
        /// otherwise cid: kind "video" with cid 123 needs id "123". The returned task starts paused
        /// with 16 workers and a fresh 32-character key.
        /// </summary>
        internal static WangpanClient.DownloadTask CreateTask(Dictionary<string, object> item, Dictionary<string, object> shareData, string endpoint, string instanceId, string outputDirectory) {
            string id = JsonHelper.GetString(item, "id"), title = JsonHelper.GetString(item, "title"), url = JsonHelper.GetString(shareData, "url");
            // instanceId must be 32 lowercase hex characters, the same form Guid "N" produces.
            if (!Regex.IsMatch(id, @"\A[A-Za-z0-9:_-]{1,128}\z") || string.IsNullOrWhiteSpace(title) || !Regex.IsMatch(instanceId ?? "", @"\A[0-9a-f]{32}\z")) {
                throw new IOException("媒体任务元数据不合法");
            }
            // The link must come back from ParseVideoLink unchanged and start with the fixed https
            // prefix, so only links already in that form pass.
            Dictionary<string, object> parsed = MediaLinks.ParseVideoLink(url, "");
            if (JsonHelper.GetString(parsed, "url") != url || !url.StartsWith("https://www.bilibili.com/", StringComparison.Ordinal)) throw new IOException("媒体来源不合法");
            Uri endpointUri;
            // Any absolute URI without user info, query or fragment is accepted. The scheme is not
            // restricted.
            if (!Uri.TryCreate(endpoint, UriKind.Absolute, out endpointUri) || !string.IsNullOrEmpty(endpointUri.UserInfo) || !string.IsNullOrEmpty(endpointUri.Query) || !string.IsNullOrEmpty(endpointUri.Fragment)) throw new IOException("媒体服务地址不合法");
            Dictionary<string, object> reference = JsonHelper.GetObject(item, "media_reference");
            string kind = JsonHelper.GetString(reference, "kind");
            object aid, cid;
            // Both aid and cid must be positive boxed int or long values.
            if ((kind != "video" && kind != "episode") || !reference.TryGetValue("aid", out aid) || (!(aid is int) && !(aid is long) || Convert.ToInt64(aid) <= 0 || !reference.TryGetValue("cid", out cid) || (!(cid is int) && !(cid is long) || Convert.ToInt64(cid) <= 0))) throw new IOException("媒体内容引用不合法");
            object episodeId;
            if (kind == "episode") {
                if (!reference.TryGetValue("ep_id", out episodeId) || (!(episodeId is int) && !(episodeId is long) || Convert.ToInt64(episodeId) <= 0 || id != Convert.ToString(episodeId))) throw new IOException("媒体分集编号不一致");
            } else if (id != Convert.ToString(cid)) throw new IOException("媒体视频编号不一致");
            string fileName = DownloadManager.SanitizeFileName(title);
            // Truncation happens before ".mp4" is appended, so the name is at most 104 characters.
            if (fileName.Length > 100) {
                fileName = fileName.Substring(0, 100);
            }
            fileName += ".mp4";
            return new WangpanClient.DownloadTask {
                Key = Guid.NewGuid().ToString("N"), Id = id, Name = fileName, Path = id, Share = url, Output = DownloadManager.BuildSafePath(outputDirectory, fileName),
                State = "暂停", Workers = 16, V2Endpoint = endpoint, V2Instance = instanceId, ProviderId = "bilibili", ProviderType = "video",
                Kind = "media", MediaReference = MediaPlan.SerializeCanonical(reference)
            };
        }
    }
}
