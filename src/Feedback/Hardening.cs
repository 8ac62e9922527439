/*
 * Supports fetching a file through a remote helper service and checking it once it is on disk. A
 * share link and optional four-character code become a request body, and an authenticated client
 * posts it, polls the returned job until it ends, and hands back the result object. CloudFileInfo
 * turns that object into a download description and rejects unexpected hosts or header values.
 * FileVerifier compares MD5 text against stored or computed hashes, and JsonHelper does all JSON
 * parsing and atomic saving with an 8 MiB limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Feedback
{
    /// <summary>
    /// Has no message of its own, so callers tell a hash-format or missing-hash failure apart by
    /// catching this type instead of reading text.
    /// </summary>
    sealed class IntegrityException : IOException
    {
        public IntegrityException() { }
    }

    static class FileVerifier
    {
        /// <summary>
        /// The \A and \z anchors reject a trailing newline that $ would let through; case is
        /// ignored, so both "ab12…" and "AB12…" pass.
        /// </summary>
        internal static bool IsMd5Text(string value)
        {
            return !string.IsNullOrEmpty(value) && Regex.IsMatch(value, @"\A[a-fA-F0-9]{32}\z");
        }

        /// <summary>
        /// Checks run in order, and the first failing one decides the exception. Both empty with
        /// requireActual false passes; with requireActual true it throws IntegrityException. If
        /// expected is valid but actual is a different valid hash, it throws the "content changed"
        /// IOException.
        /// </summary>
        internal static void ValidateHashConsistency(string expected, string actual, bool requireActual)
        {
            if (!string.IsNullOrEmpty(expected) && !IsMd5Text(expected)) throw new IntegrityException();
            if (!string.IsNullOrEmpty(actual) && !IsMd5Text(actual)) throw new IOException("原文件信息格式无效");
            if (IsMd5Text(expected) && !IsMd5Text(actual)) throw new IntegrityException();
            // Runs only once actual is known to be valid MD5 text, so the comparison never sees a
            // null actual.
            if (IsMd5Text(expected) && !expected.Equals(actual, StringComparison.OrdinalIgnoreCase))
                throw new IOException("文件内容版本变化");
            if (requireActual && (!IsMd5Text(expected) || !IsMd5Text(actual))) throw new IntegrityException();
        }

        /// <summary>
        /// An empty expected hash skips the check entirely and leaves the file unread.
        /// </summary>
        internal static void VerifyFileHash(string path, string expected)
        {
            if (string.IsNullOrEmpty(expected)) return;
            if (!IsMd5Text(expected)) throw new IOException("原文件信息格式无效");
            using (MD5 md5 = MD5.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                // BitConverter gives uppercase pairs such as "9E-10-7D…", so the dashes are
                // stripped and the comparison below ignores case.
                string actual = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "");
                if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("文件检查失败");
            }
        }
    }

    static class JsonHelper
    {
        internal static string SerializeJson(object value)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // 8 * 1024 * 1024 = 8,388,608 characters; longer JSON makes the serializer throw.
            serializer.MaxJsonLength = 8 * 1024 * 1024;
            return serializer.Serialize(value);
        }

        internal static Dictionary<string, object> DeserializeJson(string text)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = 8 * 1024 * 1024;
            return serializer.Deserialize<Dictionary<string, object>>(text);
        }

        internal static string GetString(Dictionary<string, object> item, string key)
        {
            object value;
            // A missing key or a null value both give "" rather than null, so callers can run
            // Regex or comparisons on the result directly.
            return item.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : "";
        }

        internal static long GetLong(Dictionary<string, object> item, string key)
        {
            // Unlike GetString, a missing key throws KeyNotFoundException and a non-numeric value
            // throws from Convert.
            return Convert.ToInt64(item[key]);
        }

        internal static Dictionary<string, object> GetObject(Dictionary<string, object> item, string key)
        {
            return (Dictionary<string, object>)item[key];
        }

        internal static IEnumerable<Dictionary<string, object>> GetObjectList(Dictionary<string, object> item, string key)
        {
            // Every element must be a JSON object, because Cast throws InvalidCastException on the
            // first one that is not.
            return ((System.Collections.IEnumerable)item[key]).Cast<Dictionary<string, object>>();
        }

        /// <summary>
        /// Writes to a ".tmp" sibling, flushes it through to disk, then swaps it in, so a crash
        /// mid-write leaves the old file intact. A leftover temp file is overwritten because of
        /// FileMode.Create.
        /// </summary>
        internal static void WriteAllTextAtomic(string path, string json)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp";
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(json);
            using (FileStream stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            // File.Replace needs the destination to exist, so a first save uses Move instead.
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
    }

    /// <summary>
    /// Holds a validated service root and access token. Instances do no I/O until
    /// RequestDownloadUrlAsync is called.
    /// </summary>
    sealed class RemoteDownloadClient
    {
        internal readonly string BaseUrl;
        internal readonly string AccessToken;

        internal RemoteDownloadClient(string address, string token)
        {
            Uri uri;
            if (!Uri.TryCreate(address.Trim(), UriKind.Absolute, out uri) ||
                !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) ||
                !string.IsNullOrEmpty(uri.Fragment) || uri.AbsolutePath != "/" ||
                (uri.Scheme != "https" && (uri.Scheme != "http" || !IsPrivateHost(uri.Host))))
            {
                throw new Exception("公网服务使用 HTTPS，HTTP 仅允许本机或私网地址");
            }
            // Length is counted after trimming, so padding with spaces cannot reach the
            // 32-character minimum.
            if (token.Trim().Length < 32) throw new Exception("请填写完整访问口令");
            BaseUrl = address.Trim().TrimEnd('/');
            AccessToken = token.Trim();
        }

        static bool IsPrivateHost(string value)
        {
            if (value == "localhost") return true;
            IPAddress address;
            if (!IPAddress.TryParse(value, out address) ||
                address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return false;
            byte[] octets = address.GetAddressBytes();
            return octets[0] == 127 || octets[0] == 10 || (octets[0] == 192 && octets[1] == 168) ||
                   (octets[0] == 172 && octets[1] >= 16 && octets[1] <= 31);
        }

        internal static Dictionary<string, object> BuildShareRequest(string text, string password)
        {
            // Takes the first link in pasted text; its query part stops at whitespace or a
            // full-width comma or period.
            Match link = Regex.Match(text, @"https://pan\.baidu\.com/s/[A-Za-z0-9_-]+(?:\?[^\s，。]*)?");
            if (!link.Success) throw new ArgumentException("请填写网盘分享链接");
            Dictionary<string, object> result = new Dictionary<string, object>();
            result.Add("url", link.Value);
            string pass = password;
            // A code passed in explicitly wins; otherwise a label followed by a half- or
            // full-width colon and four alphanumerics is pulled from the text.
            if (string.IsNullOrWhiteSpace(pass))
            {
                Match codeMatch = Regex.Match(text, @"(?:提取码|密码)\s*[:：]\s*([A-Za-z0-9]{4})");
                if (codeMatch.Success) pass = codeMatch.Groups[1].Value;
            }
            if (!string.IsNullOrWhiteSpace(pass))
            {
                if (!Regex.IsMatch(pass.Trim(), "^[A-Za-z0-9]{4}$"))
                    throw new ArgumentException("提取码为四位字母或数字");
                result["pwd"] = pass.Trim();
            }
            return result;
        }

        internal async Task<Dictionary<string, object>> RequestDownloadUrlAsync(string path, Dictionary<string, object> body, CancellationToken cancellation)
        {
            // A fresh client per call with redirects, cookies and proxy disabled, so every request
            // goes straight to the validated BaseUrl.
            using (HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = false })
            using (HttpClient client = new HttpClient(handler))
            {
                client.BaseAddress = new Uri(BaseUrl + "/");
                client.Timeout = TimeSpan.FromSeconds(25);
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", AccessToken);
                Dictionary<string, object> job = await SendRequestAsync(client, path, body, cancellation);
                string pollPath = JsonHelper.GetString(job, "poll_url");
                // The poll path must be exactly "/v1/jobs/" plus 32 lowercase hex digits; anything
                // else from the service is refused before it is requested.
                if (!Regex.IsMatch(pollPath, @"^/v1/jobs/[0-9a-f]{32}$")) throw new IOException("服务任务地址无效");
                DateTime waitStop = DateTime.UtcNow.AddMinutes(3);
                // Polls about every 800 ms plus request time for up to three minutes. Any status
                // other than succeeded or failed keeps waiting.
                while (DateTime.UtcNow < waitStop)
                {
                    cancellation.ThrowIfCancellationRequested();
                    Dictionary<string, object> statusItem = await SendRequestAsync(client, pollPath, null, cancellation);
                    string status = JsonHelper.GetString(statusItem, "status");
                    if (status == "succeeded") return JsonHelper.GetObject(statusItem, "result");
                    if (status == "failed") throw new IOException("获取下载地址失败，请检查提取码、服务和电脑客户端登录状态");
                    await Task.Delay(800, cancellation);
                }
                throw new IOException("获取下载地址等待超时，请稍后继续");
            }
        }

        static async Task<Dictionary<string, object>> SendRequestAsync(HttpClient client, string path, Dictionary<string, object> body, CancellationToken cancellation)
        {
            // Each request gets its own 25-second limit linked to the caller's token.
            // HttpClient.Timeout stops at headers under ResponseHeadersRead, so this limit also
            // covers reading the body.
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                timeout.CancelAfter(25000);
                // A path beginning with "/" resolves against the host root, which is the same as
                // the base because BaseUrl has no path.
                using (HttpRequestMessage request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, new Uri(client.BaseAddress, path)))
                {
                    if (body != null) request.Content = new StringContent(JsonHelper.SerializeJson(body), System.Text.Encoding.UTF8, "application/json");
                    using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token))
                    {
                        // 401 gets its own message so a wrong token is told apart from other HTTP
                        // failures.
                        if (!response.IsSuccessStatusCode)
                            throw new IOException(response.StatusCode == HttpStatusCode.Unauthorized ? "访问口令不正确" : "服务请求失败（HTTP " + (int)response.StatusCode + "）");
                        using (Stream stream = await response.Content.ReadAsStreamAsync())
                        using (MemoryStream memory = new MemoryStream())
                        {
                            byte[] buffer = new byte[8192];
                            int read;
                            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, timeout.Token)) > 0)
                            {
                                memory.Write(buffer, 0, read);
                                // Checked after each chunk, so at most 8 MiB plus one 8192-byte
                                // buffer is held before the request is abandoned.
                                if (memory.Length > 8L * 1024 * 1024) throw new IOException("响应过大");
                            }
                            return JsonHelper.DeserializeJson(System.Text.Encoding.UTF8.GetString(memory.ToArray()));
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Only FileId, Size, DownloadUrl, Md5 and UserAgent are filled by CreateFromResponse; the
    /// other fields keep their defaults here.
    /// </summary>
    sealed class CloudFileInfo
    {
        internal string FileId;
        internal string DownloadUrl;
        internal string UserAgent;
        internal string Md5;
        internal string ETag;
        internal string PrefixSha256;
        internal string Referer;
        internal long Size;
        internal bool IsSingleResponse;

        /// <summary>
        /// "size" is required, and a missing key throws. A zero size skips URL and header checks,
        /// so an empty file needs no download address.
        /// </summary>
        internal static CloudFileInfo CreateFromResponse(Dictionary<string, object> item)
        {
            CloudFileInfo result = new CloudFileInfo();
            result.FileId = JsonHelper.GetString(item, "id");
            result.Size = JsonHelper.GetLong(item, "size");
            result.DownloadUrl = JsonHelper.GetString(item, "url");
            result.Md5 = JsonHelper.GetString(item, "md5");
            if (result.Size > 0)
            {
                Uri cdn;
                // Requires HTTPS on port 443 and a host that is either the exact listed name or
                // ends with the listed suffix; the suffix test ignores case, but the exact name
                // does not.
                if (!Uri.TryCreate(result.DownloadUrl, UriKind.Absolute, out cdn) || cdn.Scheme != "https" ||
                    !string.IsNullOrEmpty(cdn.UserInfo) || cdn.Port != 443 ||
                    (cdn.Host != "d.pcs.baidu.com" && !cdn.Host.EndsWith(".baidupcs.com", StringComparison.OrdinalIgnoreCase)))
                    throw new IOException("返回的地址不是官方 HTTPS CDN");
                result.UserAgent = JsonHelper.GetString(JsonHelper.GetObject(item, "headers"), "User-Agent");
                // Rejecting CR and LF keeps the value from adding extra lines when it is later
                // sent as a header.
                if (string.IsNullOrEmpty(result.UserAgent) || result.UserAgent.Contains("\r") || result.UserAgent.Contains("\n"))
                    throw new IOException("请求头无效");
            }
            return result;
        }
    }

    /// <summary>
    /// Carries no message; the type itself signals a service-side failure to catch blocks.
    /// </summary>
    sealed class ServiceException : IOException
    {
        public ServiceException() { }
    }
}
