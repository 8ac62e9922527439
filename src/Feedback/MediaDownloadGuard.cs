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
    internal sealed class ResourceChangedException : IOException {
        internal ResourceChangedException() : base("媒体资源版本已变化，已保留原下载已下载内容") { }
    }

    internal static class MediaDownloadGuard {
        internal static CloudFileInfo CreateDescriptor(Dictionary<string, object> aa) {
            Dictionary<string, object> ab = JsonHelper.GetObject(aa, "identity"), ac = JsonHelper.GetObject(aa, "headers");
            string ad = JsonHelper.GetString(aa, "role"), ae = JsonHelper.GetString(aa, "url");
            string af = JsonHelper.GetString(ab, "etag"), ag = JsonHelper.GetString(ab, "prefix_sha256"), aj = JsonHelper.GetString(ac, "User-Agent"), ak = JsonHelper.GetString(ac, "Referer");
            bool al = JsonHelper.GetString(ab, "transfer") == "single_response";
            Uri ah, ai;
            // Only HTTPS on port 443, with no user info or fragment, to a host ending in
            // ".bilivideo.com", and only the roles video, audio or media, are accepted.
            if ((ad != "video" && ad != "audio" && ad != "media") || !Uri.TryCreate(ae, UriKind.Absolute, out ah) || ah.Scheme != "https" || ah.Port != 443 || !string.IsNullOrEmpty(ah.UserInfo) || !string.IsNullOrEmpty(ah.Fragment) || !ah.Host.EndsWith(".bilivideo.com", StringComparison.OrdinalIgnoreCase)) throw new IOException("媒体CDN地址不合法");
            // There are two exact field shapes. In single_response mode, identity holds size,
            // prefix_sha256 and transfer, and headers hold only User-Agent and Referer. Otherwise
            // identity holds size, prefix_sha256 and etag, and headers add an If-Match equal to
            // that strong, quoted etag.
            if (ab.Count != 3 || !ab.ContainsKey("size") || !ab.ContainsKey("prefix_sha256") || !Regex.IsMatch(ag, @"\A[0-9a-f]{64}\z") || (al ? (ac.Count != 2 || !ab.ContainsKey("transfer") || ac.ContainsKey("If-Match")) : (ab.ContainsKey("transfer") || ac.Count != 3 || JsonHelper.GetString(ac, "If-Match") != af || !Regex.IsMatch(af, "\\A\"[\\x21\\x23-\\x7e]{1,256}\"\\z")))) throw new IOException("媒体资源检查字段不合法");
            if (!Regex.IsMatch(aj, "\\A[\\x20-\\x7e]{1,2048}\\z") || !Uri.TryCreate(ak, UriKind.Absolute, out ai) || ai.Scheme != "https" || ai.Host != "www.bilibili.com" || ai.Port != 443 || !string.IsNullOrEmpty(ai.UserInfo) || !string.IsNullOrEmpty(ai.Query) || !string.IsNullOrEmpty(ai.Fragment) || !Regex.IsMatch(ai.AbsolutePath, "\\A(?:/video/av[1-9][0-9]*|/bangumi/play/ep[1-9][0-9]*)\\z")) throw new IOException("媒体请求头不合法");
            object am;
            // Size must be a whole int or long from 1 up to 549755813888 bytes, which is 512 GiB.
            // Fractional or string numbers are rejected.
            if (!ab.TryGetValue("size", out am) || (!(am is int) && !(am is long) || Convert.ToInt64(am) <= 0 || Convert.ToInt64(am) > 549755813888L)) throw new IOException("媒体大小不合法");
            // FileId holds the role, and ETag is null in single-response mode.
            return new CloudFileInfo { FileId = ad, DownloadUrl = ae, UserAgent = aj, Size = Convert.ToInt64(am), ETag = al ? null : af, PrefixSha256 = ag, Referer = ak, IsSingleResponse = al };
        }

        internal static string BuildResumeKey(CloudFileInfo aa, string ab) {
            // Size and prefix hash are mixed into the key, so a resource with a different identity
            // never resumes from old data.
            if (aa.IsSingleResponse) return ab + ":single-response:" + ChunkDownloader.Sha256Hex(Encoding.UTF8.GetBytes(aa.Size + "\n" + aa.PrefixSha256));
            return aa.ETag == null ? ab : ab + ":" + ChunkDownloader.Sha256Hex(Encoding.UTF8.GetBytes(aa.Size + "\n" + aa.ETag + "\n" + aa.PrefixSha256));
        }

        internal static bool IsCacheValid(CloudFileInfo aa, string ab, string ac, string ad, CancellationToken ae) {
            if (aa.IsSingleResponse) {
                return MediaDownloader.TryResumeWholeDownload(aa, ab, ac, ad, ae);
            }
            ae.ThrowIfCancellationRequested();
            // If the file is missing or not yet full length, the cache is treated as not valid
            // rather than as an error.
            if (!File.Exists(ac) || !File.Exists(ad) || new FileInfo(ac).Length != aa.Size) return false;
            Dictionary<string, object> ah = JsonHelper.DeserializeJson(File.ReadAllText(ad));
            // The sidecar must match this exact key, the size, and a 524288-byte (512 KiB) chunk
            // size, or all hashes are ignored.
            if (JsonHelper.GetString(ah, "identity") != BuildResumeKey(aa, ab) || JsonHelper.GetLong(ah, "size") != aa.Size || JsonHelper.GetLong(ah, "chunk") != 524288) return false;
            Dictionary<string, object> ag = JsonHelper.GetObject(ah, "hashes");
            int ai;
            long aj;
            using (FileStream ac2 = File.OpenRead(ac)) {
                ai = 0;
                // Chunks are numbered from 0 as strings. For example, a size of 1200000 gives
                // chunks "0", "1" and "2", and the last one is 151424 bytes.
                for (aj = 0; aj < aa.Size; aj += 524288) {
                    ae.ThrowIfCancellationRequested();
                    object ap;
                    if (!ag.TryGetValue(ai++.ToString(), out ap)) {
                        return false;
                    }
                    byte[] ak = new byte[(int)Math.Min(524288L, aa.Size - aj)];
                    int al = 0, am;
                    // Read can return fewer bytes than asked for, so it loops until the buffer is
                    // full or the stream ends.
                    while (al < ak.Length && (am = ac2.Read(ak, al, ak.Length - al)) > 0) {
                        al += am;
                    }
                    if (al != ak.Length || ChunkDownloader.Sha256Hex(ak) != Convert.ToString(ap)) {
                        return false;
                    }

                    // A wrong prefix throws ResourceChangedException instead of returning false,
                    // so a changed remote file is reported rather than quietly downloaded again.
                    if (aj == 0) {
                        VerifyFirstChunk(aa, 0, ak);
                    }
                }
            }

            return true;
        }

        internal static void AddConditionalHeaders(CloudFileInfo aa, HttpRequestMessage ab) {
            // Requests that have neither an etag nor single-response mode get no extra headers.
            if (aa.ETag == null && !aa.IsSingleResponse) {
                return;
            }
            ab.Headers.TryAddWithoutValidation("Referer", aa.Referer);
            if (!aa.IsSingleResponse) {
                // If-Match carries the quoted etag so the server answers 412 when the file has
                // changed.
                ab.Headers.TryAddWithoutValidation("If-Match", aa.ETag);
            }
        }

        internal static Uri ResolveRedirect(CloudFileInfo aa, Uri ab, HttpResponseMessage ac, int ad) {
            int ae = (int)ac.StatusCode;
            // Redirects are followed here only for guarded descriptors. Any other status returns
            // null.
            if ((aa.ETag == null && !aa.IsSingleResponse) || (ae != 301 && ae != 302 && ae != 303 && ae != 307 && ae != 308)) {
                return null;
            }
            // ad counts redirects already followed. Once it reaches 3, the download stops.
            if (ad >= 3) {
                throw new IOException("下载地址多次跳转，请稍后继续");
            }
            Uri af = ac.Headers.Location, ag;
            // A relative Location is resolved against the current URI. The target must be HTTPS on
            // port 443, under bilivideo.com or a single-label host under v.smtcdns.com.
            if (af == null || !Uri.TryCreate(ab, af, out ag) || ag.Scheme != "https" || ag.Port != 443 || !string.IsNullOrEmpty(ag.UserInfo) || !string.IsNullOrEmpty(ag.Fragment) || (!ag.Host.EndsWith(".bilivideo.com", StringComparison.OrdinalIgnoreCase) && !Regex.IsMatch(ag.Host, @"\A[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.v\.smtcdns\.com\z", RegexOptions.IgnoreCase))) {
                throw new IOException("下载地址暂时不可用，请稍后继续");
            }
            return ag;
        }

        internal static void CheckResponseEtag(CloudFileInfo aa, HttpResponseMessage ab) {
            if (aa.ETag == null) {
                return;
            }
            // A 412 means the If-Match precondition failed, so the resource changed.
            if (ab.StatusCode == HttpStatusCode.PreconditionFailed) {
                throw new ResourceChangedException();
            }
            if (ab.StatusCode != HttpStatusCode.PartialContent) {
                return;
            }
            System.Net.Http.Headers.EntityTagHeaderValue ac = ab.Headers.ETag;
            // A 206 response must carry a strong ETag whose text, quotes included, equals the
            // stored one.
            if (ac == null || ac.IsWeak || ac.ToString() != aa.ETag) {
                throw new ResourceChangedException();
            }
        }

        internal static void VerifyFirstChunk(CloudFileInfo aa, long ab, byte[] ac) {
            // Only the first 1024 bytes of the chunk at offset 0 are hashed against PrefixSha256. Chunks at
            // other offsets are never checked here.
            if ((aa.ETag != null || aa.IsSingleResponse) && ab == 0 && ChunkDownloader.Sha256Hex(ac.Take(Math.Min(1024, ac.Length)).ToArray()) != aa.PrefixSha256) {
                throw new ResourceChangedException();
            }
        }
    }

    internal static class MediaMerger {
        internal static Task<string> MergeAsync(string aa, string ab, string ac, CancellationToken ad) {
            return Task.Run(delegate {
                ad.ThrowIfCancellationRequested();
                foreach (string ae in new[] { aa, ab }) if (!File.Exists(ae)) throw new IOException("缺少音视频源文件");
                ac = Path.GetFullPath(ac);
                Directory.CreateDirectory(ac);
                // The check is checked arithmetic, so an overflow throws. The sum covers both
                // inputs plus 64 MiB of headroom.
                long af = checked(new FileInfo(aa).Length + new FileInfo(ab).Length + 64L * 1024 * 1024);
                if (new DriveInfo(Path.GetPathRoot(ac)).AvailableFreeSpace < af) throw new IOException("合并所需空间不足");
                // A random name avoids clashing with earlier or concurrent merges in the same
                // folder.
                string ag = Path.Combine(ac, "merge-" + Guid.NewGuid().ToString("N") + ".mp4");
                bool ah = false, ak = false;
                try {
                    Mp4Boxes.MergeFiles(aa, ab, ag, ad.ThrowIfCancellationRequested);
                    ah = true;
                    if (!File.Exists(ag) || new FileInfo(ag).Length < 32) {
                        throw new IOException("合并未生成有效文件");
                    }
                    ad.ThrowIfCancellationRequested();
                    ak = true;
                    return ag;
                } finally {
                    // Cleanup happens only when MergeFiles returned but a later check or
                    // cancellation failed. Callers get the path only after every check passes.
                    if (ah && !ak && File.Exists(ag)) File.Delete(ag);
                }
            }, ad);
        }
    }

    internal static class MediaTaskFactory {
        internal static WangpanClient.DownloadTask CreateTask(Dictionary<string, object> aa, Dictionary<string, object> ab, string ac, string ad, string ae) {
            string af = JsonHelper.GetString(aa, "id"), ag = JsonHelper.GetString(aa, "title"), ah = JsonHelper.GetString(ab, "url");
            // ad must be 32 lowercase hex characters, the same form Guid "N" produces.
            if (!Regex.IsMatch(af, @"\A[A-Za-z0-9:_-]{1,128}\z") || string.IsNullOrWhiteSpace(ag) || !Regex.IsMatch(ad ?? "", @"\A[0-9a-f]{32}\z")) {
                throw new IOException("媒体任务元数据不合法");
            }
            Dictionary<string, object> ai = MediaLinks.ParseVideoLink(ah, "");
            // The link must come back from parsing unchanged, so only canonical bilibili URLs are
            // stored.
            if (JsonHelper.GetString(ai, "url") != ah || !ah.StartsWith("https://www.bilibili.com/", StringComparison.Ordinal)) throw new IOException("媒体来源不合法");
            Uri aj;
            if (!Uri.TryCreate(ac, UriKind.Absolute, out aj) || !string.IsNullOrEmpty(aj.UserInfo) || !string.IsNullOrEmpty(aj.Query) || !string.IsNullOrEmpty(aj.Fragment)) throw new IOException("媒体服务地址不合法");
            Dictionary<string, object> ak = JsonHelper.GetObject(aa, "media_reference");
            string an = JsonHelper.GetString(ak, "kind");
            object al, am;
            if ((an != "video" && an != "episode") || !ak.TryGetValue("aid", out al) || (!(al is int) && !(al is long) || Convert.ToInt64(al) <= 0 || !ak.TryGetValue("cid", out am) || (!(am is int) && !(am is long) || Convert.ToInt64(am) <= 0))) throw new IOException("媒体内容引用不合法");
            object ao;
            if (an == "episode") {
                // For an episode, the task id must equal ep_id. For a video, it must equal cid.
                if (!ak.TryGetValue("ep_id", out ao) || (!(ao is int) && !(ao is long) || Convert.ToInt64(ao) <= 0 || af != Convert.ToString(ao))) throw new IOException("媒体分集编号不一致");
            } else if (af != Convert.ToString(am)) throw new IOException("媒体视频编号不一致");
            string ap = DownloadManager.SanitizeFileName(ag);
            // The name is cut to 100 characters before ".mp4" is added, so the final name is at
            // most 104 characters.
            if (ap.Length > 100) {
                ap = ap.Substring(0, 100);
            }
            ap += ".mp4";
            return new WangpanClient.DownloadTask {
                Key = Guid.NewGuid().ToString("N"), Id = af, Name = ap, Path = af, Share = ah, Output = DownloadManager.BuildSafePath(ae, ap),
                State = "暂停", Workers = 16, V2Endpoint = ac, V2Instance = ad, ProviderId = "bilibili", ProviderType = "video",
                Kind = "media", MediaReference = MediaPlan.SerializeCanonical(ak)
            };
        }
    }
}
