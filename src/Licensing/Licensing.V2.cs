/*
 * Checks cloud download-address responses against the file identities a caller expected, builds
 * licensing-service request URIs that cannot leave one fixed base address, turns service error
 * codes into user messages and classifications, and runs a submit-then-poll remote job.
 * ResolveFiles indexes the response's file entries by id, requires exactly one entry per expected
 * identity, and passes each to ResolveFile, which throws IOException on any mismatch and so aborts
 * the whole batch. ApiException normalizes a raw code once for its message and again for its
 * fields. RemoteJob routes both submitting and polling through one single-slot semaphore, so its
 * job id and poll deadline are never updated by two calls at once; it persists the job id through
 * a callback and, when built from a journal, records terminal statuses there.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Feedback;

namespace Licensing
{
    internal static class DownloadUrlResolver
    {
        /// <summary>
        /// Returns the value only when the key exists and holds a string. A missing key, a null
        /// value and a non-string value all raise the same IOException, so callers cannot tell an
        /// absent field from a wrongly typed one.
        /// </summary>
        private static string GetRequiredString(Dictionary<string, object> values, string key)
        {
            object value;
            if (!values.TryGetValue(key, out value) || !(value is string))
            {
                throw new IOException("获取下载地址字段类型不合法");
            }
            return (string)value;
        }

        /// <summary>
        /// Size may arrive boxed as int or long and is widened with Convert.ToInt64. An entry
        /// flagged as a directory, or one with a missing or non-bool is_dir, is rejected before any
        /// other field is read.
        /// </summary>
        internal static CloudFileInfo ResolveFile(Dictionary<string, object> response, FileIdentity expected)
        {
            object size, isDirectory;
            if (response == null || expected == null || !response.TryGetValue("size", out size)
                || (!(size is long) && !(size is int))
                || !response.TryGetValue("is_dir", out isDirectory) || !(isDirectory is bool) || (bool)isDirectory)
            {
                throw new IOException("获取下载地址文件类型不合法");
            }
            // md5 and md5_source are optional, but each must be a string when present. md5Source
            // is only carried into the FileIdentity and is not compared here.
            string md5 = response.ContainsKey("md5") ? GetRequiredString(response, "md5") : null;
            string md5Source = response.ContainsKey("md5_source") ? GetRequiredString(response, "md5_source") : null;
            FileIdentity actual = new FileIdentity(GetRequiredString(response, "id"), Convert.ToInt64(size), md5, md5Source);
            // Both id and size must match exactly, and the id comparison is ordinal, so an id
            // differing only in case counts as another file.
            if (actual.FileId != expected.FileId || actual.Size != expected.Size)
            {
                throw new IOException("获取下载地址返回其他文件");
            }
            // MD5 is enforced only when the caller expected one, and the comparison ignores case.
            // If the caller has no MD5, a missing or different response MD5 is accepted.
            if (expected.Md5 != null)
            {
                if (actual.Md5 == null || !expected.Md5.Equals(actual.Md5, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException("文件内容版本发生变化");
                }
            }
            object flag;
            // A missing cookie_required is accepted and so is an explicit false; true or any
            // non-bool value rejects the file.
            if (response.TryGetValue("cookie_required", out flag))
            {
                if (!(flag is bool) || (bool)flag)
                {
                    throw new IOException("下载需要不支持的 Cookie");
                }
            }
            object headersValue;
            Dictionary<string, object> headers = null;
            // A headers key that is present but not a JSON object rejects the file. An absent key
            // leaves headers null, which only the zero-size branch below allows.
            if (response.TryGetValue("headers", out headersValue))
            {
                headers = headersValue as Dictionary<string, object>;
                if (headers == null)
                {
                    throw new IOException("下载请求头不合法");
                }
            }
            // A zero-size file needs no transfer. If "empty" is present it must be true, and
            // headers must be absent or empty. The url must be absent or "". The result has an
            // empty URL and user agent and does not go through CreateFromResponse.
            if (actual.Size == 0)
            {
                if (response.TryGetValue("empty", out flag))
                {
                    if (!(flag is bool) || !(bool)flag)
                    {
                        throw new IOException("空文件标记不合法");
                    }
                }
                if ((headers != null && headers.Count != 0)
                    || (response.ContainsKey("url") && GetRequiredString(response, "url") != ""))
                {
                    throw new IOException("空文件传输字段不合法");
                }
                return new CloudFileInfo
                {
                    FileId = actual.FileId,
                    Size = 0,
                    Md5 = actual.Md5,
                    DownloadUrl = "",
                    UserAgent = ""
                };
            }
            // For non-empty files range_required may be absent or true; false or a non-bool value
            // means segmented download is not offered, so the file is rejected.
            if (response.TryGetValue("range_required", out flag))
            {
                if (!(flag is bool) || !(bool)flag)
                {
                    throw new IOException("获取下载地址不支持分段下载");
                }
            }
            // Exactly one header is allowed, and the next line requires it to be User-Agent. For
            // example, {"User-Agent":"x","Accept":"y"} fails on the count, while {"Accept":"y"}
            // fails inside GetRequiredString.
            if (headers == null || headers.Count != 1)
            {
                throw new IOException("下载请求头不合法");
            }
            string userAgent = GetRequiredString(headers, "User-Agent");
            // Allows 1 to 2048 printable ASCII characters, space through tilde only, so CR, LF,
            // tabs and non-ASCII text can never reach the request header.
            if (userAgent.Length < 1 || userAgent.Length > 2048
                || !Regex.IsMatch(userAgent, @"\A[\x20-\x7e]+\z"))
            {
                throw new IOException("下载 User-Agent 不合法");
            }
            // Builds a fresh dictionary from the values already checked instead of handing over
            // the raw response, so CreateFromResponse sees only these five keys. The url is read
            // from the raw response here and throws if it is missing or not a string.
            CloudFileInfo info = CloudFileInfo.CreateFromResponse(new Dictionary<string, object>
            {
                { "id", actual.FileId },
                { "size", actual.Size },
                { "url", GetRequiredString(response, "url") },
                { "md5", actual.Md5 },
                { "headers", headers }
            });
            // The Uri constructor throws UriFormatException for a relative or malformed address. A
            // URL that parses but carries a #fragment is rejected as well.
            Uri url = new Uri(info.DownloadUrl);
            if (!string.IsNullOrEmpty(url.Fragment))
            {
                throw new IOException("下载地址已下载内容不合法");
            }
            return info;
        }

        /// <summary>
        /// Accepts a batch of 1 to 100 identities. The response must hold exactly one entry per
        /// expected id, in any order, and the results come back in the order of expected.
        /// </summary>
        internal static CloudFileInfo[] ResolveFiles(
            Dictionary<string, object> response,
            FileIdentity[] expected)
        {
            if (expected == null || expected.Length < 1 || expected.Length > 100)
            {
                throw new ArgumentException("获取下载地址批量大小不合法");
            }
            Dictionary<string, Dictionary<string, object>> filesById =
                new Dictionary<string, Dictionary<string, object>>();
            // Indexes the entries by id and rejects a duplicate id outright, so a later entry can
            // never silently replace an earlier one.
            foreach (Dictionary<string, object> file in JsonHelper.GetObjectList(response, "files"))
            {
                string id = GetRequiredString(file, "id");
                if (filesById.ContainsKey(id))
                {
                    throw new IOException("获取下载地址编号重复");
                }
                filesById.Add(id, file);
            }
            // Equal counts, together with the per-id lookup below, make the two id sets identical.
            // For example, expected [A,B] against files [A,C] passes this check but fails when B
            // is looked up.
            if (filesById.Count != expected.Length)
            {
                throw new IOException("获取下载地址结果不完整");
            }
            HashSet<string> seen = new HashSet<string>();
            CloudFileInfo[] results = new CloudFileInfo[expected.Length];
            for (int i = 0; i < expected.Length; i++)
            {
                Dictionary<string, object> file;
                // seen rejects an expected id that appears twice. Without it, expected [A,A]
                // against files [A,B] would pass the count check, resolve A twice and leave B
                // unmatched.
                if (expected[i] == null || !seen.Add(expected[i].FileId)
                    || !filesById.TryGetValue(expected[i].FileId, out file))
                {
                    throw new IOException("获取下载地址文件集合不符");
                }
                // Any file that fails validation throws out of the loop, so the caller gets either
                // every result or none.
                results[i] = ResolveFile(file, expected[i]);
            }
            return results;
        }
    }

    /// <summary>
    /// Holds the licensing service base address: absolute, with a host, no user info, query or
    /// fragment, a path of exactly "/", and HTTPS unless local HTTP is explicitly allowed for a
    /// private host.
    /// </summary>
    internal sealed class ServiceEndpoint
    {
        internal readonly Uri ServiceUri;

        internal ServiceEndpoint(string address, bool allowLocalHttp)
        {
            Uri uri;
            if (address == null || !Uri.TryCreate(
                address.Trim(), UriKind.Absolute, out uri) || string.IsNullOrEmpty(uri.Host)
                || !string.IsNullOrEmpty(uri.UserInfo)
                || !string.IsNullOrEmpty(uri.Query)
                || !string.IsNullOrEmpty(uri.Fragment)
                || uri.AbsolutePath != "/" || uri.Port < 1 || uri.Port > 65535)
            {
                throw new ArgumentException("服务地址格式不正确");
            }
            if (uri.Scheme != Uri.UriSchemeHttps &&
                (!allowLocalHttp || uri.Scheme != Uri.UriSchemeHttp || !IsPrivateHost(uri.Host)))
            {
                throw new ArgumentException("授权服务必须使用 HTTPS");
            }
            ServiceUri = uri;
        }

        /// <summary>
        /// Returns true for the literal "localhost", or for a dotted-quad IPv4 address in 10/8,
        /// 127/8, 192.168/16 or 172.16–172.31. Names with any other number of labels, or with
        /// letters in a four-label name, return false.
        /// </summary>
        private static bool IsPrivateHost(string host)
        {
            if (host == "localhost")
            {
                return true;
            }
            string[] parts = host.Split('.');
            if (parts.Length != 4)
            {
                return false;
            }
            int[] octets = new int[4];
            for (int i = 0; i < 4; i++)
            {
                // Rejects leading zeros and more than three digits, so "010" and "0001" fail;
                // TryParse with the range check then turns away values such as 300.
                if (!Regex.IsMatch(parts[i], @"\A(0|[1-9][0-9]{0,2})\z"))
                {
                    return false;
                }
                if (!int.TryParse(parts[i], out octets[i]) || octets[i] > 255)
                {
                    return false;
                }
            }
            return octets[0] == 10 || octets[0] == 127 ||
                (octets[0] == 192 && octets[1] == 168) ||
                (octets[0] == 172 && octets[1] >= 16 && octets[1] <= 31);
        }

        /// <summary>
        /// The path must start with "/v2/" and contain only letters, digits, underscore, hyphen and
        /// slash. "//" is checked separately because the character class alone allows consecutive
        /// slashes.
        /// </summary>
        internal Uri CreateRequestUri(string path)
        {
            if (path == null || !Regex.IsMatch(path, @"\A/v2/[A-Za-z0-9_/-]+\z")
                || path.Contains("//") || path.Contains("/../") || path.Contains("/./"))
            {
                throw new ArgumentException("服务请求路径不合法");
            }
            // Because the base path is "/" and the request path is absolute, combining them
            // replaces the path. The comparison that follows confirms the result still points at
            // the same scheme, host and port.
            Uri uri = new Uri(ServiceUri, path);
            if (uri.Scheme != ServiceUri.Scheme || uri.Host != ServiceUri.Host
                || uri.Port != ServiceUri.Port)
            {
                throw new ArgumentException("服务请求不可跨地址");
            }
            return uri;
        }
    }

    /// <summary>
    /// Error raised for service-reported failures. ErrorCode always holds a code that has a user
    /// message, while ErrorCategory keeps protocol-level codes as well, for classification.
    /// </summary>
    internal class ApiException : IOException
    {
        /// <summary>
        /// Protocol codes have no user message of their own. They survive as ErrorCategory, but
        /// ErrorCode and the message fall back to request_failed.
        /// </summary>
        private static readonly HashSet<string> ProtocolCodes = new HashSet<string>
        {
            "invalid_host", "invalid_header", "duplicate_header",
            "invalid_request_line", "invalid_request", "invalid_json",
            "invalid_request_fields", "invalid_content_length",
            "unsupported_transfer_encoding", "get_body_not_allowed",
            "internal_error", "duplicate_authentication_header",
            "challenge_context_mismatch", "challenge_invalid",
            "signature_invalid"
        };

        /// <summary>
        /// Maps each known error code to its user-facing message; a key here is what IsKnownCode
        /// reports and what ErrorCode may hold. request_failed must stay in the map because
        /// GetMessage indexes it directly as the fallback.
        /// </summary>
        private static readonly Dictionary<string, string> Messages =
            new Dictionary<string, string>
        {
            { "compatibility_enrollment_unavailable", "暂时无法登记这台设备，请联系授权提供方；原授权不变。" },
            { "quota_exhausted", "可用下载次数不足，请到“授权管理”查看。" },
            { "license_expired", "授权已到期，请到授权管理激活有效授权；原下载任务已保留。" },
            { "license_revoked", "授权已被撤销，请联系授权提供方核对。" },
            { "license_code_invalid", "授权码无效或已停用，请核对输入或联系授权提供方；原授权和任务保持。" },
            { "binding_changed", "授权状态已变化，请到授权管理重新核对。" },
            { "license_not_found", "此设备没有这份授权，请查看原授权或联系授权提供方核对恢复结果。" },
            { "single_file_mismatch", "此授权只能下载首次选定的文件，不能用于当前文件。" },
            { "file_changed", "原文件已发生变化，无法继续上次下载。请重新读取文件列表；此前的下载内容已保留。" },
            { "share_ref_expired", "文件列表已过期，请重新读取目录后核对原任务。" },
            { "restore_hold", "服务暂不可用，请稍后重试；持续失败请联系授权提供方。" },
            { "clock_hold", "服务暂不可用，请稍后重试；持续失败请联系授权提供方。" },
            { "license_restore_unverified", "此授权的恢复记录尚未核对，请联系授权提供方。" },
            { "engine_unavailable", "服务正在恢复，请稍后重试。" },
            { "api_transport_error", "该平台暂时无法提供下载地址，请稍后重试；原下载任务已保留。" },
            { "media_resource_version_unavailable", "平台未提供可验证的媒体版本，暂时无法安全下载；原任务已保留。" },
            { "api_rejected", "平台未接受本次请求，请核对链接及提取码后重试；仍失败请联系授权提供方。" },
            { "snapshot_capacity", "内容查询繁忙，请稍后重试；原下载任务已保留。" },
            { "share_query_failed", "分享目录查询失败，任务已保留。请稍后重新读取文件；已有下载任务可点击继续。" },
            { "engine_queue_full", "下载服务繁忙，请稍后重试。" },
            { "resolve_in_progress", "正在准备此文件的下载，请稍后再试。" },
            { "proof_status_unavailable", "设备验证服务暂不可用，请稍后重试；原授权和任务已保留。" },
            { "proof_required", "此授权暂不支持这台设备，请联系授权提供方。" },
            { "hardware_preparation_failed", "硬件验证暂未完成，请稍后重试；原设备信息和授权已保留。" },
            { "windows_proof_verifier_unavailable", "当前服务的硬件验证尚不可用，请联系授权提供方；原设备信息和授权已保留。" },
            { "hardware_client_update_required", "此设备需要新版硬件验证支持，请联系授权提供方获取更新；原设备信息和授权已保留。" },
            { "hardware_verification_required", "此授权暂不支持这台设备，请联系授权提供方。" },
            { "protection_policy_unavailable", "暂时无法验证授权，请稍后重试；原授权保持不变。" },
            { "device_risk_rejected", "设备风险检查未通过，请查看授权说明或联系授权提供方。" },
            { "rate_limited", "请求过于频繁，请稍后继续原任务。" },
            { "session_expired", "授权验证已过期，请重试原操作；原授权和任务已保留。" },
            { "status_permission_only", "当前授权暂不能下载，请到“我的”查看授权状态；原任务已保留。" },
            { "server_clock_untrusted", "服务暂不可用，请稍后重试；持续失败请联系授权提供方。" },
            { "server_restore_pending", "服务暂不可用，请稍后重试；持续失败请联系授权提供方。" },
            { "recovery_unavailable", "原授权暂不支持恢复，请核对原码及授权状态，或联系授权提供方。" },
            { "recovery_device_mismatch", "恢复设备不符合要求。原设备信息仍在时，请尝试输入原码；仅支持同一操作系统内恢复。" },
            { "device_not_enrolled", "恢复设备登记尚未完成，请重新点击申请核对原请求；原登记信息会保留。" },
            { "risk_report_stale", "设备检查已过期，请输入原授权码并点击申请重新提交，沿用原申请更新检查。" },
            { "recovery_not_found", "恢复申请不可查询或记录已清理，请联系授权提供方核对原申请。" },
            { "recovery_not_pending", "恢复申请已处理或到期，请先查询最新审核状态。" },
            { "recovery_identity_unverified", "请通过原发码渠道联系授权提供方，确认授权归属。" },
            { "upstream_rejected", "暂时无法获取下载地址，请稍后重试；持续失败请联系授权提供方。原任务已保留。" },
            { "request_failed", "操作未完成，原任务已保留；请检查网络和授权状态。" },
            { "client_update_required", "当前版本已停止支持，请升级后继续使用。原授权和任务已保留。" }
        };

        /// <summary>
        /// ErrorCategory, ErrorCode, StatusCode and RetryAfterSeconds are fixed by the constructor.
        /// Route and ResponseKind are writable fields that nothing shown here assigns.
        /// </summary>
        internal readonly string ErrorCategory;
        internal string Route;
        internal string ResponseKind;
        internal readonly string ErrorCode;
        internal readonly int StatusCode;
        internal readonly int RetryAfterSeconds;

        internal static bool IsKnownCode(string code)
        {
            return code != null && Messages.ContainsKey(code);
        }

        /// <summary>
        /// A permission of "normal" passes. "status" always throws a 403 ApiException carrying
        /// blocked_reason when that is a string, or status_permission_only otherwise; an unknown
        /// blocked_reason still ends up as request_failed. A missing, non-string or other
        /// permission throws IOException.
        /// </summary>
        internal static void CheckSessionPermission(
            Dictionary<string, object> session)
        {
            object permission;
            if (!session.TryGetValue("permission", out permission) ||
                !(permission is string))
            {
                throw new IOException("激活会话类型不合法");
            }
            if ((string)permission == "normal")
            {
                return;
            }
            if ((string)permission != "status")
            {
                throw new IOException("激活会话类型不合法");
            }
            object reason;
            if (session.TryGetValue("blocked_reason", out reason) &&
                reason is string)
            {
                throw new ApiException(403, (string)reason);
            }
            throw new ApiException(403, "status_permission_only");
        }

        /// <summary>
        /// True only for the listed code with its matching status. For example, 404 with
        /// license_revoked is false, and so is 403 with license_not_found.
        /// </summary>
        internal static bool IsLicenseError(Exception exception)
        {
            ApiException apiException = exception as ApiException;
            return apiException != null && (
                apiException.StatusCode == 403 && (
                    apiException.ErrorCode == "license_revoked"
                    || apiException.ErrorCode == "license_expired"
                    || apiException.ErrorCode == "license_code_invalid"
                    || apiException.ErrorCode == "hardware_verification_required") ||
                apiException.StatusCode == 404 && apiException.ErrorCode == "license_not_found");
        }

        /// <summary>
        /// Codes such as "api_rejected:-123", with an optional minus and 1 to 12 digits, collapse
        /// to upstream_rejected. A bare "api_rejected" is left unchanged and keeps its own message.
        /// </summary>
        private static string NormalizeCode(string code)
        {
            if (code == null || !Regex.IsMatch(
                    code, @"\Aapi_rejected:-?[0-9]{1,12}\z"))
            {
                return code;
            }
            return "upstream_rejected";
        }

        /// <summary>
        /// The base message is computed from the raw code before the constructor body runs, so
        /// GetMessage has to normalize on its own. A status outside 100–599 becomes 500, and a
        /// retry delay outside 1–60 seconds, such as 120, becomes 0.
        /// </summary>
        internal ApiException(int statusCode, string code, int retryAfterSeconds = 0) : base(GetMessage(code))
        {
            code = NormalizeCode(code);
            ErrorCategory = code != null && (Messages.ContainsKey(code) || ProtocolCodes.Contains(code))
                ? code : "unclassified";
            ErrorCode = code != null && Messages.ContainsKey(code) ? code : "request_failed";
            StatusCode = statusCode >= 100 && statusCode <= 599 ? statusCode : 500;
            RetryAfterSeconds = retryAfterSeconds >= 1 && retryAfterSeconds <= 60 ? retryAfterSeconds : 0;
        }

        private static string GetMessage(string code)
        {
            code = NormalizeCode(code);
            string message;
            return code == null || !Messages.TryGetValue(code, out message)
                ? Messages["request_failed"] : message;
        }
    }

    /// <summary>
    /// Shortcut for a 503 ApiException carrying the given code.
    /// </summary>
    internal sealed class ServiceUnavailableException : ApiException
    {
        internal ServiceUnavailableException(string code) : base(503, code)
        {
        }
    }

    /// <summary>
    /// Sends one list or resolve request as a POST, then polls /v2/jobs/{id}. The single-slot
    /// semaphore makes submit and query mutually exclusive on the same instance.
    /// </summary>
    internal sealed class RemoteJob
    {
        private readonly SemaphoreSlim gate =
            new SemaphoreSlim(1, 1);

        /// <summary>
        /// Called with method, route, request body and cancellation token, and returns the parsed
        /// JSON response.
        /// </summary>
        private readonly Func<
            string, string, byte[], CancellationToken,
            Task<Dictionary<string, object>>> requester;

        private readonly string route;
        private readonly byte[] body;
        private readonly Action<string> saveJobId;

        /// <summary>
        /// An empty jobId means no submission has been confirmed. nextPollTicks is a Stopwatch
        /// timestamp before which polling is refused. journal and operationId stay null when the
        /// public constructor is used directly, and then no terminal status is recorded.
        /// </summary>
        private string jobId;
        private long nextPollTicks;
        private OperationJournal journal;
        private string operationId;

        /// <summary>
        /// The constructor validates the record before SaveOperation runs, so a record that fails
        /// validation is never saved. Each job id the service returns is bound to the record's
        /// operation id.
        /// </summary>
        internal static RemoteJob Start(
            DownloadSession session, OperationJournal journal, OperationJournal.OperationRecord record)
        {
            RemoteJob job = new RemoteJob(session, record.Identity, record.Route, record.Body, null,
                id => journal.BindJob(record.OperationId, id));
            journal.SaveOperation(record);
            job.journal = journal;
            job.operationId = record.OperationId;
            return job;
        }

        /// <summary>
        /// Restores the saved request and any job id already bound to it; with a bound id,
        /// SubmitAsync polls instead of posting again. nextPollTicks starts at zero, so the first
        /// poll is allowed at once.
        /// </summary>
        internal static RemoteJob Resume(
            DownloadSession session, OperationJournal journal, string operationId)
        {
            OperationJournal.OperationRecord record = journal.LoadOperation(operationId);
            RemoteJob job = new RemoteJob(session, record.Identity, record.Route, record.Body,
                journal.GetBoundJob(operationId), id => journal.BindJob(operationId, id));
            job.journal = journal;
            job.operationId = operationId;
            return job;
        }

        /// <summary>
        /// After the shared validation, the session's binding is checked against the binding stored
        /// with the operation through EnsureSameBinding.
        /// </summary>
        internal RemoteJob(
            DownloadSession session,
            LicenseBinding binding,
            string path,
            byte[] payload,
            string existingJobId,
            Action<string> onJobId)
            : this(session.RequestRawAsync, path, payload, existingJobId, onJobId)
        {
            session.Binding.EnsureSameBinding(binding);
        }

        internal RemoteJob(
            Func<
                string, string, byte[], CancellationToken,
                Task<Dictionary<string, object>>> request,
            string path,
            byte[] payload,
            string existingJobId,
            Action<string> onJobId)
        {
            // Only the two share routes are accepted, and the payload must be 1 to 32768 bytes.
            if (request == null || onJobId == null || (
                path != "/v2/shares/list" && path != "/v2/shares/resolve") ||
                payload == null || payload.Length == 0 || payload.Length > 32768)
            {
                throw new ArgumentException("作业记录不合法");
            }
            // The UTF8Encoding is built to throw on invalid bytes rather than substitute
            // characters. The body must be JSON whose operation_id passes IsValidId; a supplied
            // job id must pass it too, while null or "" means none.
            Dictionary<string, object> document =
                JsonHelper.DeserializeJson(new UTF8Encoding(false, true).GetString(payload));
            if (!IsValidId(JsonHelper.GetString(document, "operation_id")) ||
                (!string.IsNullOrEmpty(existingJobId) && !IsValidId(existingJobId)))
            {
                throw new ArgumentException("作业编号不合法");
            }
            requester = request;
            route = path;
            // Keeps a private copy, so later changes to the caller's array cannot alter what is
            // sent.
            body = (byte[])payload.Clone();
            jobId = existingJobId ?? "";
            saveJobId = onJobId;
        }

        private static bool IsValidId(string id)
        {
            // Exactly 32 lowercase hex characters; uppercase hex is rejected.
            return id != null && Regex.IsMatch(id, @"\A[0-9a-f]{32}\z");
        }

        internal string JobId
        {
            get
            {
                return jobId;
            }
        }

        internal byte[] OriginalBody
        {
            get
            {
                // Hands out a copy, so callers cannot change the stored request body.
                return (byte[])body.Clone();
            }
        }

        /// <summary>
        /// Once a job id exists, this call only polls and never posts again. After a POST, job_id
        /// must be valid and poll_url must equal "/v2/jobs/" plus that id. The job id is saved
        /// before any terminal status is recorded. If waiting for the semaphore is cancelled, the
        /// throw happens outside try, so nothing is released.
        /// </summary>
        internal async Task<Dictionary<string, object>> SubmitAsync(
            CancellationToken cancellationToken)
        {
            await gate.WaitAsync(cancellationToken);
            try
            {
                if (jobId.Length != 0)
                {
                    return await PollAsync(cancellationToken);
                }
                Dictionary<string, object> response = await requester(
                    "POST", route, (byte[])body.Clone(), cancellationToken);
                string newJobId = JsonHelper.GetString(response, "job_id");
                if (!IsValidId(newJobId) || JsonHelper.GetString(response, "poll_url") != "/v2/jobs/" + newJobId)
                {
                    throw new IOException("服务作业地址不一致");
                }
                jobId = newJobId;
                // Stopwatch.Frequency is ticks per second, so the first poll is allowed one second
                // after submission.
                nextPollTicks = Stopwatch.GetTimestamp() + Stopwatch.Frequency;
                saveJobId(jobId);
                string status = JsonHelper.GetString(response, "status");
                if (journal != null &&
                    (status == "succeeded" || status == "failed"))
                {
                    journal.MarkTerminal(operationId, jobId, status);
                }
                return response;
            }
            finally
            {
                gate.Release();
            }
        }

        internal async Task<Dictionary<string, object>> QueryAsync(
            CancellationToken cancellationToken)
        {
            await gate.WaitAsync(cancellationToken);
            try
            {
                return await PollAsync(cancellationToken);
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>
        /// Callers must hold the semaphore. An early call throws instead of waiting. The next
        /// deadline is set before the request, so a failed request still uses up the interval; with
        /// a Frequency of 10,000,000 the gap is 11,000,000 ticks, which is 1.1 seconds.
        /// </summary>
        private async Task<Dictionary<string, object>> PollAsync(
            CancellationToken cancellationToken)
        {
            if (jobId.Length == 0)
            {
                throw new InvalidOperationException("作业尚未确认提交，请用原操作编号核对");
            }
            if (Stopwatch.GetTimestamp() < nextPollTicks)
            {
                throw new InvalidOperationException("请稍后查询作业状态");
            }
            nextPollTicks = Stopwatch.GetTimestamp() +
                Stopwatch.Frequency * 11 / 10;
            Dictionary<string, object> response = await requester(
                "GET", "/v2/jobs/" + jobId, new byte[0], cancellationToken);
            string status = JsonHelper.GetString(response, "status");
            // The response must echo this job's id and report one of the four known states.
            if (JsonHelper.GetString(response, "job_id") != jobId ||
                (status != "queued" && status != "running" && status != "succeeded" && status != "failed"))
            {
                throw new IOException("服务作业响应不一致");
            }
            // Each poll that sees a terminal state records it again; queued and running are not
            // written to the journal.
            if (journal != null &&
                (status == "succeeded" || status == "failed"))
            {
                journal.MarkTerminal(operationId, jobId, status);
            }
            return response;
        }
    }
}
