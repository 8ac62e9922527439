/*
 * Downloads every stream of a validated media plan into .part files in an output directory, then
 * produces a single mp4 by copying the one stream or by handing the video and audio parts to a
 * merge function. MediaPlan builds a plan from a lock object, checks its shape and roles, checks
 * that each stream's selection and identity equal the lock's, and derives planKey by hashing the
 * canonical lock text. The downloader prefixes each segment's cache key with that planKey. It
 * rejects any re-resolved plan whose key differs. Progress goes to one callback as (done, total)
 * pairs accumulated across the segments in plan order.
 */
namespace Feedback
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;

    static class OfflineDownloader
    {
        /// <summary>
        /// Supplies MediaMerger.MergeAsync as the merge step; the WithMerge variant takes the
        /// merger as a parameter so a different function can be passed in.
        /// </summary>
        internal static Task<string> DownloadMediaAsync(Func<bool, Task<MediaPlan>> resolveSource, MediaPlan plan, string outputDirectory, int parallelism, CancellationToken cancellation, Action<long, long> progress) => DownloadMediaWithMergeAsync(resolveSource, plan, outputDirectory, parallelism, cancellation, progress, MediaMerger.MergeAsync);
        /// <summary>
        /// Walks the plan's streams in order and skips any segment whose cache MediaDownloadGuard
        /// reports valid. It then copies or merges the resulting part files and returns the path of
        /// the finished mp4.
        /// </summary>
        internal static async Task<string> DownloadMediaWithMergeAsync(Func<bool, Task<MediaPlan>> resolveSource, MediaPlan plan, string outputDirectory, int parallelism, CancellationToken cancellation, Action<long, long> progress, Func<string, string, string, CancellationToken, Task<string>> mergeFunc)
        {
            cancellation.ThrowIfCancellationRequested();
            Directory.CreateDirectory(outputDirectory);
            // bytesCompleted grows by each segment's full Size, while totalProgressBase grows only
            // by totals reported during an actual download.
            long bytesCompleted = 0, totalProgressBase = 0;
            // Captured by every segment's resolver, so resolveSource runs at most once for the
            // whole download unless a resolver call asks for a refresh.
            MediaPlan resolvedPlan = null;
            foreach (CloudFileInfo segment in plan.streams)
            {
                // ParsePlan forces each FileId to equal its role, so the parts are named
                // media.part, or video.part and audio.part, which the copy and merge steps below
                // rely on. For example, FileId "video" gives video.part and video.part.chunks.
                string segmentKey = plan.planKey + ":" + segment.FileId, partFile = Path.Combine(outputDirectory, segment.FileId + ".part"), manifestPath = partFile + ".chunks";
                if (!MediaDownloadGuard.IsCacheValid(segment, segmentKey, partFile, manifestPath, cancellation))
                {
                    // Snapshots for the progress closure. If a 100-byte first segment reported
                    // total 100 and the second then reports done 20 of 50, the callback receives
                    // (120, 150).
                    long baseOffset = bytesCompleted, baseTotal = totalProgressBase, segmentTotal = 0;
                    await MediaStreamDownloader.DownloadStreamAsync(
                        async (refresh) =>
                        {
                            cancellation.ThrowIfCancellationRequested();
                            if (resolvedPlan == null || refresh)
                            {
                                resolvedPlan = await resolveSource(refresh);
                                // A refreshed plan must carry the same planKey, or
                                // ResourceChangedException stops the download rather than mixing
                                // parts from two different locks.
                                plan.VerifyMatchingPlan(resolvedPlan);
                            }
                            // Single throws if the resolved plan has no stream, or more than one
                            // stream, with this FileId.
                            return resolvedPlan.streams.Single((candidate) => candidate.FileId == segment.FileId);
                        },
                        segment, segmentKey, partFile, manifestPath, parallelism, cancellation,
                        (done, total) =>
                        {
                            // Only the latest total reported for this segment is kept; it is added
                            // to the running base after the download finishes.
                            segmentTotal = total;
                            progress(baseOffset + done, baseTotal + total);
                        },
                        (attempt) => { });
                    totalProgressBase += segmentTotal;
                }
                // Cached and downloaded segments both count their full size as done, while the
                // total base grows only by totals reported during a download.
                bytesCompleted += segment.Size;
                progress(bytesCompleted, totalProgressBase);
            }
            // Checked again so a cancellation that arrives after the last segment skips the copy
            // or merge.
            cancellation.ThrowIfCancellationRequested();
            if (plan.IsSingleStream)
            {
                // Even a single stream is copied to a fresh staging file rather than returned in
                // place, so the .part file stays where the cache check expects it.
                return CopyToStagingFile(Path.Combine(outputDirectory, "media.part"), outputDirectory, cancellation);
            }
            return await mergeFunc(Path.Combine(outputDirectory, "video.part"), Path.Combine(outputDirectory, "audio.part"), outputDirectory, cancellation);
        }
        /// <summary>
        /// Requires free space for the source length plus 64 MiB (64L &lt;&lt; 20 = 67,108,864
        /// bytes). The checked addition throws OverflowException instead of wrapping. It returns a
        /// new uniquely named merge-*.mp4 in the output directory.
        /// </summary>
        internal static string CopyToStagingFile(string sourceFile, string outputDirectory, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            long sourceLength = new FileInfo(sourceFile).Length;
            DiskSpaceGuard.VerifySaveDirectory(outputDirectory, checked(sourceLength + (64L << 20)));
            string targetFile = Path.Combine(outputDirectory, "merge-" + Guid.NewGuid().ToString("N") + ".mp4");
            // Set only once both streams are open. If CreateNew fails because the target already
            // exists, the catch then leaves alone a file this call did not create.
            bool created = false;
            try
            {
                using (FileStream input = File.OpenRead(sourceFile), output = new FileStream(targetFile, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    created = true;
                    var buffer = new byte[512 * 1024];
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        output.Write(buffer, 0, read);
                    }
                    cancellation.ThrowIfCancellationRequested();
                    // Flushes through to disk before the length check, so the file that is
                    // returned has been fully written.
                    output.Flush(true);
                    // Rejects the copy when the bytes written differ from the length measured
                    // before copying, for example when the source was truncated or grew meanwhile.
                    if (output.Length != sourceLength)
                    {
                        throw new IOException("媒体文件大小已变化");
                    }
                }
                return targetFile;
            }
            catch
            {
                // Removes only a partial target this call created; a failed delete is swallowed so
                // the original exception is the one rethrown.
                if (created)
                {
                    try { File.Delete(targetFile); }
                    catch (IOException) { }
                }
                throw;
            }
        }
    }

    /// <summary>
    /// Immutable result of ParsePlan: one or two stream descriptors, their summed size, and the
    /// canonical lock text with its hash.
    /// </summary>
    sealed class MediaPlan
    {
        /// <summary>
        /// secondStream is null when the plan has a single stream.
        /// </summary>
        internal readonly CloudFileInfo firstStream, secondStream;
        internal readonly CloudFileInfo[] streams;
        internal readonly long totalBytes;
        internal readonly string planKey;
        readonly string lockJson;

        internal bool IsSingleStream => this.streams.Length == 1;
        MediaPlan(CloudFileInfo[] parsedStreams, string canonicalLock)
        {
            this.streams = parsedStreams;
            this.firstStream = parsedStreams[0];
            this.secondStream = parsedStreams.Length == 2 ? parsedStreams[1] : null;
            this.totalBytes = parsedStreams.Sum((stream) => stream.Size);
            this.lockJson = canonicalLock;
            // The key depends only on the canonical lock text, so two plans compare equal in
            // VerifyMatchingPlan whenever their locks serialize identically, whatever their URLs
            // or headers.
            this.planKey = ChunkDownloader.Sha256Hex(Encoding.UTF8.GetBytes(canonicalLock));
        }
        /// <summary>
        /// Deserializes the stored lock text again on each call, so callers get their own
        /// dictionary.
        /// </summary>
        internal Dictionary<string, object> ParseLock() => JsonHelper.DeserializeJson(this.lockJson);
        /// <summary>
        /// Rebuilds a full plan dictionary from a lock alone, using a placeholder URL, and passes
        /// it through ParsePlan so offline plans get the same checks. Streams with transfer
        /// single_response get range_required false and no If-Match; all others send the locked
        /// etag as If-Match.
        /// </summary>
        internal static MediaPlan CreatePlan(Dictionary<string, object> lockData)
        {
            var reference = JsonHelper.GetObject(lockData, "reference");
            // The referer is built the same way as the reference URL in ParsePlan, which requires
            // each stream Referer to match it.
            string kind = JsonHelper.GetString(reference, "kind"), referer = "https://www.bilibili.com/" + (kind == "episode" ? "bangumi/play/ep" + ReadLong(reference, "ep_id") : "video/av" + ReadLong(reference, "aid"));
            var streamList = new List<Dictionary<string, object>>();
            long total = 0;
            foreach (object item in ReadArray(lockData, "streams"))
            {
                var entry = item as Dictionary<string, object>;
                if (entry == null)
                {
                    throw new IOException("媒体锁不合法");
                }
                var identity = JsonHelper.GetObject(entry, "identity");
                var selection = JsonHelper.GetObject(entry, "selection");
                // Overflow of the summed sizes throws OverflowException rather than an
                // IOException.
                total = checked(total + ReadLong(identity, "size"));
                bool single = JsonHelper.GetString(identity, "transfer") == "single_response";
                var headers = new Dictionary<string, object>
                {
                    { "User-Agent", "offline" },
                    { "Referer", referer }
                };
                if (!single)
                {
                    headers.Add("If-Match", JsonHelper.GetString(identity, "etag"));
                }
                streamList.Add(new Dictionary<string, object>
                {
                    { "role", JsonHelper.GetString(selection, "role") },
                    { "selection", selection },
                    { "identity", identity },
                    { "url", "https://local.bilivideo.com/offline-placeholder" },
                    { "headers", headers },
                    { "range_required", !single },
                    { "cookie_required", false }
                });
            }
            return ParsePlan(new Dictionary<string, object>
            {
                { "provider_id", "bilibili" },
                { "kind", "media" },
                { "container", "mp4" },
                { "merge", streamList.Count == 1 ? "copy" : "remux" },
                { "streams", streamList },
                { "total_bytes", total },
                { "lock", lockData }
            });
        }
        internal void VerifyMatchingPlan(MediaPlan other)
        {
            if (other == null || this.planKey != other.planKey)
            {
                throw new ResourceChangedException();
            }
        }
        /// <summary>
        /// Accepts only boxed int or long. A missing key, a string, or a double such as 5.0 all
        /// throw IOException.
        /// </summary>
        static long ReadLong(Dictionary<string, object> data, string key)
        {
            object value;
            if (!data.TryGetValue(key, out value) || !(value is int || value is long))
            {
                throw new IOException("媒体数字字段不合法");
            }
            return System.Convert.ToInt64(value);
        }
        static object[] ReadArray(Dictionary<string, object> data, string key)
        {
            object value;
            // Strings and dictionaries are also IEnumerable, so they are excluded explicitly to
            // accept only JSON arrays.
            if (!data.TryGetValue(key, out value) || !(value is System.Collections.IEnumerable) || value is string || value is System.Collections.IDictionary)
            {
                throw new IOException("媒体数组不合法");
            }
            return ((System.Collections.IEnumerable)value).Cast<object>().ToArray();
        }
        /// <summary>
        /// Sorts Dictionary keys ordinally at every level while keeping list order. For example,
        /// {"b":1,"a":[2,1]} becomes {"a":[2,1],"b":1}. Content that is equal but inserted in a
        /// different order therefore yields the same string for comparisons and for planKey.
        /// </summary>
        internal static string SerializeCanonical(object value)
        {
            var dictionary = value as Dictionary<string, object>;
            if (dictionary != null)
            {
                return "{" + string.Join(",", dictionary.Keys.OrderBy((key) => key, StringComparer.Ordinal).Select((key) => JsonHelper.SerializeJson(key) + ":" + SerializeCanonical(dictionary[key]))) + "}";
            }
            var items = value as System.Collections.IEnumerable;
            if (items != null && !(value is string))
            {
                return "[" + string.Join(",", items.Cast<object>().Select(SerializeCanonical)) + "]";
            }
            return JsonHelper.SerializeJson(value);
        }
        /// <summary>
        /// Rejects anything other than this provider, kind media, container mp4 and merge copy or
        /// remux. It then validates each stream against the lock entry at the same index, checks
        /// the content reference, and finally checks the Referer and size totals.
        /// </summary>
        internal static MediaPlan ParsePlan(Dictionary<string, object> planData)
        {
            if (JsonHelper.GetString(planData, "provider_id") != "bilibili" || JsonHelper.GetString(planData, "kind") != "media" || JsonHelper.GetString(planData, "container") != "mp4" || (JsonHelper.GetString(planData, "merge") != "remux" && JsonHelper.GetString(planData, "merge") != "copy"))
            {
                throw new IOException("媒体方案不支持");
            }
            var streamItems = ReadArray(planData, "streams");
            var lockData = JsonHelper.GetObject(planData, "lock");
            var lockItems = ReadArray(lockData, "streams");
            bool single = JsonHelper.GetString(planData, "merge") == "copy";
            int count = single ? 1 : 2;
            // The lock must hold exactly two keys, streams and reference, since reference is read
            // below; a third key of any kind is rejected.
            if (streamItems.Length != count || lockItems.Length != count || lockData.Count != 2)
            {
                throw new IOException("媒体方案锁不完整");
            }
            var result = new CloudFileInfo[count];
            for (int i = 0; i < count; i++)
            {
                var stream = streamItems[i] as Dictionary<string, object>;
                var locked = lockItems[i] as Dictionary<string, object>;
                // Each lock entry must hold exactly two keys, selection and identity, both read
                // further down.
                if (stream == null || locked == null || locked.Count != 2)
                {
                    throw new IOException("媒体流不合法");
                }
                result[i] = MediaDownloadGuard.CreateDescriptor(stream);
                // Roles are positional: the first of two streams must be video and the second
                // audio.
                string role = single ? "media" : i == 0 ? "video" : "audio";
                var selection = JsonHelper.GetObject(stream, "selection");
                var identity = JsonHelper.GetObject(stream, "identity");
                // The plan's range_required must equal the inverse of the descriptor's IsSingleResponse
                // and cookie_required must be exactly false, so a stream built with
                // "single_response" transfer (range_required false) passes only if its descriptor
                // reports IsSingleResponse.
                if (result[i].FileId != role || selection.Count != 4 || identity.Count != 3 || JsonHelper.GetString(selection, "role") != role || ReadLong(selection, "quality") <= 0 || ReadLong(selection, "codec_id") < 0 || !Regex.IsMatch(JsonHelper.GetString(selection, "codec"), @"\A[A-Za-z0-9.,_-]{1,128}\z") || !stream.TryGetValue("range_required", out object rangeRequired) || !(!result[i].IsSingleResponse).Equals(rangeRequired) || !stream.TryGetValue("cookie_required", out object cookieRequired) || !false.Equals(cookieRequired))
                {
                    throw new IOException("媒体表示不合法");
                }
                // Compared in canonical form, so key order inside selection or identity does not
                // matter but any differing value does.
                if (SerializeCanonical(selection) != SerializeCanonical(JsonHelper.GetObject(locked, "selection")) || SerializeCanonical(identity) != SerializeCanonical(JsonHelper.GetObject(locked, "identity")))
                {
                    throw new IOException("媒体锁与资源不符");
                }
            }
            var reference = JsonHelper.GetObject(lockData, "reference");
            string kind = JsonHelper.GetString(reference, "kind");
            if (kind != "video" && kind != "episode")
            {
                throw new IOException("媒体内容类型不合法");
            }
            // Only the listed keys may appear, and aid and cid must be positive for both videos
            // and episodes.
            if (reference.Keys.Any((key) => !new[] { "kind", "aid", "cid", "bvid", "ep_id", "season_id" }.Contains(key)) || ReadLong(reference, "aid") <= 0 || ReadLong(reference, "cid") <= 0)
            {
                throw new IOException("媒体内容身份不合法");
            }
            if (reference.ContainsKey("bvid") && !Regex.IsMatch(JsonHelper.GetString(reference, "bvid"), @"\ABV[A-Za-z0-9]{10}\z"))
            {
                throw new IOException("媒体编号不合法");
            }
            if (reference.ContainsKey("season_id") && ReadLong(reference, "season_id") <= 0)
            {
                throw new IOException("番剧编号不合法");
            }
            string referenceUrl = "https://www.bilibili.com/" + (kind == "episode" ? "bangumi/play/ep" + ReadLong(reference, "ep_id") : "video/av" + ReadLong(reference, "aid"));
            if (kind == "episode" && ReadLong(reference, "ep_id") <= 0)
            {
                throw new IOException("分集编号不合法");
            }
            // Every stream's Referer must equal the referer-style page URL, and the summed size must
            // equal total_bytes and stay at or below 549755813888 bytes (2^39, i.e. 512 GiB).
            if (result.Any((stream) => stream.Referer != referenceUrl) || ReadLong(planData, "total_bytes") != result.Sum((stream) => stream.Size) || result.Sum((stream) => stream.Size) > 549755813888L)
            {
                throw new IOException("媒体方案大小或内容不一致");
            }
            // The lock is stored canonicalized so that the planKey computed in the constructor is
            // stable for equal locks.
            return new MediaPlan(result, SerializeCanonical(lockData));
        }
    }
}
