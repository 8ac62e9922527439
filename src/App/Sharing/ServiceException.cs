/*
 * Enforces a per-file download size ceiling, turns server error reasons into classified exceptions
 * that carry Chinese user messages, picks save paths that do not collide, keeps per-task speed
 * statistics, and gathers the identity and signed headers sent with feedback. DownloadLimits
 * throws a ServiceException subclass, so size failures reach callers through the same Reason,
 * ErrorCode and Message channel as server errors. ServiceException normalizes a reason before
 * classifying it, but its message is chosen from a sanitized detail or the message table.
 * FeedbackContext.Load gathers the device token, account and binding code that later decide
 * whether BuildSignedHeaders signs anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace App.Sharing
{
    internal static class DownloadLimits
    {
        /// <summary>
        /// Decimal 100 GB (10^11 bytes), matching the "100GB" wording in the messages. The checks
        /// use strictly greater, so a size exactly equal to this value passes.
        /// </summary>
        internal const long MaxFileBytes = 100000000000;
        internal const long MaxArchiveBytes = 549755813888;
        internal const string FileTooLargeMessage = "单个文件不能超过100GB，无法下载；原任务和下载进度已保留。";
        internal const string MediaTooLargeMessage = "该视频超过100GB，无法下载；原任务和下载进度已保留。";

        /// <summary>
        /// Throws the private FileTooLargeException with status 422 and reason file_too_large.
        /// isMedia only changes the Message text, not the reason or status.
        /// </summary>
        internal static void EnsureWithinLimit(long size, bool isMedia = false)
        {
            if (size > MaxFileBytes)
            {
                throw new FileTooLargeException(isMedia);
            }
        }

        internal static void EnsureDownloadAllowed(WangpanClient.DownloadTask task)
        {
            // The declared size is checked first. For a media task that has a lock, the resolved
            // plan's totalBytes is also checked, so a task whose declared size is small still
            // fails when its plan exceeds the limit.
            EnsureWithinLimit(task.Size, task.Kind == "media");
            if (task.Kind == "media" && !string.IsNullOrEmpty(task.MediaLock))
            {
                // Any exception thrown while parsing the lock or building the plan propagates to
                // the caller unchanged.
                EnsureWithinLimit(MediaResolver.CreatePlan(JsonHelper.DeserializeJson(task.MediaLock)).totalBytes, true);
            }
        }

        internal static string BuildOversizedWarning(IEnumerable<Dictionary<string, object>> entries)
        {
            // Media entries are skipped here and only non-media entries larger than the limit are
            // collected. Returning null when there are none lets callers test the result for null.
            Dictionary<string, object>[] oversized = entries.Where(entry => JsonHelper.GetString(entry, "kind") != "media" && JsonHelper.GetLong(entry, "size") > MaxFileBytes).ToArray();
            if (oversized.Length == 0) return null;
            // Lists at most five entries, using the path and falling back to the name when the
            // path is null or empty. For example, seven oversized entries give five lines followed
            // by a line counting the remaining two.
            IEnumerable<string> names = oversized.Take(5).Select(entry =>
            {
                string path = JsonHelper.GetString(entry, "path");
                return string.IsNullOrEmpty(path) ? JsonHelper.GetString(entry, "name") : path;
            });
            return "以下文件超过100GB，请取消勾选后重试。\n\n" + string.Join("\n", names) + (oversized.Length > 5 ? "\n另有" + (oversized.Length - 5) + "个超限文件。" : "");
        }

        /// <summary>
        /// The base constructor gets a null detail, so the base message is the table text for
        /// file_too_large, which is FileTooLargeMessage.
        /// </summary>
        private sealed class FileTooLargeException : ServiceException
        {
            private readonly bool isMedia;

            internal FileTooLargeException(bool isMedia)
                : base(422, "file_too_large")
            {
                this.isMedia = isMedia;
            }

            public override string Message
            {
                get
                {
                    // Only the media case replaces the text. Otherwise the message given to the
                    // IOException base constructor is returned.
                    return isMedia ? MediaTooLargeMessage : base.Message;
                }
            }
        }
    }
    /// <summary>
    /// Derives from IOException, so code that catches IOException also handles these errors.
    /// ErrorCode keeps protocol codes, while Reason keeps only codes that have a table message.
    /// </summary>
    internal class ServiceException : IOException
    {
        internal readonly string ErrorCode;
        internal readonly string Reason;
        internal readonly int HttpStatus;
        /// <summary>
        /// Holds 1 to 60 seconds; any value outside that range becomes 0.
        /// </summary>
        internal readonly int RetryAfterSeconds;
        /// <summary>
        /// These two fields are mutable and the constructor does not set them.
        /// </summary>
        internal string UserMessage;
        internal string Detail;
        /// <summary>
        /// These codes are accepted as ErrorCode but have no table message, so their Reason becomes
        /// request_failed and their text falls back to the request_failed message.
        /// </summary>
        private static readonly HashSet<string> KnownProtocolCodes = new HashSet<string>
        {
            "invalid_host",
            "invalid_header",
            "duplicate_header",
            "invalid_request_line",
            "invalid_request",
            "invalid_json",
            "invalid_request_fields",
            "invalid_content_length",
            "unsupported_transfer_encoding",
            "get_body_not_allowed",
            "internal_error",
            "duplicate_authentication_header",
            "challenge_context_mismatch",
            "challenge_invalid",
            "signature_invalid"
        };
        /// <summary>
        /// The key set decides which reasons survive into Reason. The request_failed entry is the
        /// fallback that DescribeReason indexes directly, so it must remain in the table.
        /// </summary>
        private static readonly Dictionary<string, string> Messages = new Dictionary<string, string>
        {
            { "checkout_disabled", "新订单入口暂未开放。" },
            { "checkout_entry_expired", "付款入口已过期，请继续本单。" },
            { "native_trial_disabled", "客户端直接试用暂未开放。" },
            { "native_trial_already_used", "此设备已领取过免费试用。" },
            { "route_not_found", "当前服务暂不支持此操作。" },
            { "session_required", "请先核对当前会话。" },
            { "unsupported_provider", "暂未支持该平台" },
            { "universal_license_required", "请使用通用授权码。" },
            { "query_expired", "查询结果已过期，请重新查询。" },
            { "query_not_found", "查询记录不存在，请重新查询。" },
            { "query_credential_required", "查询凭据无效，请重新查询。" },
            { "query_not_ready", "查询尚未完成，请稍候。" },
            { "query_capacity", "查询服务繁忙，请稍后重试。" },
            { "invalid_content_url", "请检查分享链接或分享文本。" },
            { "invalid_share_url", "分享链接格式不正确，请核对后重试。" },
            { "invalid_extraction_code", "请检查提取码。" },
            { "extraction_code_conflict", "链接和输入的提取码不一致，请核对。" },
            { "ambiguous_content_urls", "一次请只查询一个分享链接。" },
            { "queue_timeout", "查询排队超时，请稍后重试。" },
            { "upstream_timeout", "平台响应超时，请稍后重试。" },
            { "short_link_unavailable", "短链解析失败，请检查链接或稍后重试。" },
            { "short_link_target_unsupported", "该短链指向的内容暂不支持下载，请使用视频或番剧链接。" },
            { "media_page_conflict", "链接中的分集参数冲突，请核对链接后重试。" },
            { "invalid_media_page", "视频分集参数不合法，请核对链接中的 p 参数后重试。" },
            { "file_too_large", DownloadLimits.FileTooLargeMessage },
            { "compatibility_enrollment_unavailable", "暂时无法登记这台设备，请联系授权提供方；原授权不变。" },
            { "quota_exhausted", "可用下载次数不足，请到“授权管理”查看。" },
            { "license_expired", "授权已到期，请到授权管理激活有效授权；原下载任务已保留。" },
            { "license_revoked", "授权已被撤销，请联系授权提供方核对。" },
            { "device_blacklisted", "该设备已被加入黑名单，无法使用授权，请联系授权提供方。" },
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
        /// Returns false for null and for protocol-only codes, because only the message table is
        /// consulted.
        /// </summary>
        internal static bool IsKnownCode(string code)
        {
            return code != null && Messages.ContainsKey(code);
        }

        /// <summary>
        /// Only "normal" passes. A "status" session always throws 403, using blocked_reason when it
        /// is a string and status_permission_only otherwise. A missing, non-string or any other
        /// permission throws a plain IOException. A blocked_reason that is not in the table ends up
        /// as Reason request_failed.
        /// </summary>
        internal static void ValidateSession(Dictionary<string, object> session)
        {
            object permission;
            if (!session.TryGetValue("permission", out permission) || !(permission is string))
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
            object blockedReason;
            if (session.TryGetValue("blocked_reason", out blockedReason) && blockedReason is string)
            {
                throw new ServiceException(403, (string)blockedReason);
            }
            throw new ServiceException(403, "status_permission_only");
        }

        internal static bool IsAccessRevoked(Exception error)
        {
            ServiceException serviceError = error as ServiceException;
            // True for the five listed 403 reasons or for 404 license_not_found. It compares the
            // already-classified Reason, so unknown reasons, which have been turned into
            // request_failed, never match.
            return serviceError != null && ((serviceError.HttpStatus == 403 && (serviceError.Reason == "license_revoked" || serviceError.Reason == "device_blacklisted" || serviceError.Reason == "license_expired" || serviceError.Reason == "license_code_invalid" || serviceError.Reason == "hardware_verification_required")) || (serviceError.HttpStatus == 404 && serviceError.Reason == "license_not_found"));
        }

        /// <summary>
        /// "api_rejected:-12345" becomes "upstream_rejected". Bare "api_rejected" is left as is
        /// because it has its own table entry. More than twelve digits or any trailing text also
        /// leaves the reason unchanged, so it is later classified as request_failed.
        /// </summary>
        private static string NormalizeReason(string reason)
        {
            return reason != null && Regex.IsMatch(reason, @"\Aapi_rejected:-?[0-9]{1,12}\z") ? "upstream_rejected" : reason;
        }

        /// <summary>
        /// The base(...) call runs before the body, so the message is computed from the raw reason;
        /// DescribeReason normalizes the reason itself for that reason.
        /// </summary>
        internal ServiceException(int status, string reason, int retryAfter = 0, string detail = null)
            : base(SanitizeDetail(detail) ?? DescribeReason(reason))
        {
            reason = NormalizeReason(reason);
            // For example, "invalid_json" gives ErrorCode invalid_json and Reason request_failed,
            // and "foo" gives ErrorCode unclassified and Reason request_failed.
            ErrorCode = reason != null && (Messages.ContainsKey(reason) || KnownProtocolCodes.Contains(reason)) ? reason : "unclassified";
            Reason = reason != null && Messages.ContainsKey(reason) ? reason : "request_failed";
            // Out-of-range statuses such as 0 or 600 become 500.
            HttpStatus = status >= 100 && status <= 599 ? status : 500;
            RetryAfterSeconds = retryAfter >= 1 && retryAfter <= 60 ? retryAfter : 0;
        }

        /// <summary>
        /// A detail replaces the table message only when it is non-blank, at most 200 characters
        /// long and free of control characters, including newlines and tabs. Otherwise null is
        /// returned and the table text is used.
        /// </summary>
        private static string SanitizeDetail(string detail)
        {
            if (string.IsNullOrWhiteSpace(detail) || detail.Length > 200)
            {
                return null;
            }
            foreach (char ch in detail)
            {
                if (char.IsControl(ch))
                {
                    return null;
                }
            }
            return detail;
        }

        private static string DescribeReason(string reason)
        {
            reason = NormalizeReason(reason);
            string message;
            return reason != null && Messages.TryGetValue(reason, out message) ? message : Messages["request_failed"];
        }
    }
    internal static class UniqueFileNamer
    {
        /// <summary>
        /// Returns the path unchanged when it is free. Otherwise " (n)" is inserted before the last
        /// dot, so "report.tar.gz" becomes "report.tar (1).gz", and ".env" (dot at index 0) becomes
        /// ".env (1)". The result is not added to reserved; callers must do that themselves.
        /// </summary>
        internal static string GetUniquePath(string path, HashSet<string> reserved)
        {
            if (!IsTaken(path, reserved))
            {
                return path;
            }
            string directory = Path.GetDirectoryName(path);
            string fileName = Path.GetFileName(path);
            int dot = fileName.LastIndexOf('.');
            string stem = dot > 0 ? fileName.Substring(0, dot) : fileName, extension = dot > 0 ? fileName.Substring(dot) : "";
            for (int index = 1; index <= 10000; index++)
            {
                string candidate = Path.Combine(directory, stem + " (" + index + ")" + extension);
                // Only candidates are length-checked, not the original path, and the check repeats
                // as the index grows longer.
                if (candidate.Length > 235)
                {
                    throw new IOException("保存路径过长，请选择较短目录");
                }
                if (!IsTaken(candidate, reserved))
                {
                    return candidate;
                }
            }
            // Reached after 10000 candidates are all taken.
            throw new IOException("同名文件过多，请选择其他目录");
        }

        private static bool IsTaken(string path, HashSet<string> reserved)
        {
            // An existing file or an existing directory with that name counts as taken, as does
            // any entry in reserved, matched with the set's own comparer.
            return File.Exists(path) || Directory.Exists(path) || reserved.Contains(path);
        }
    }
    internal static class DownloadStatistics
    {
        internal static void RecordDownloadStatistics(WangpanClient.DownloadTask task, long networkBytes, long milliseconds)
        {
            // Negative inputs throw instead of being clamped.
            if (networkBytes < 0 || milliseconds < 0) throw new IOException("下载统计不合法");
            // When a non-empty task reports zero network bytes, the stored statistics are left
            // exactly as they were.
            if (networkBytes == 0 && task.Size > 0) return;
            task.DownloadNetworkBytes = networkBytes;
            task.DownloadMilliseconds = milliseconds;
            // Statistics are available for a zero-byte transfer or for any positive time. Bytes
            // greater than 0 with 0 ms are marked unavailable because no speed can be derived.
            task.DownloadStatisticsAvailable = networkBytes == 0 || milliseconds > 0;
        }

        internal static string FormatAverageSpeed(WangpanClient.DownloadTask task)
        {
            // Rejects the same cases as the recorder, plus negative stored values that bypassed
            // it.
            if (!task.DownloadStatisticsAvailable || task.DownloadNetworkBytes < 0 || task.DownloadMilliseconds < 0 || (task.DownloadNetworkBytes > 0 && task.DownloadMilliseconds == 0)) return "统计不可用";
            // Gives MiB per second: 10485760 bytes over 2000 ms is 10 × 1000 / 2000 = 5, printed
            // as "5.00" in the invariant culture, with no unit added.
            double speed = task.DownloadNetworkBytes == 0 ? 0 : task.DownloadNetworkBytes / 1048576.0 * 1000 / task.DownloadMilliseconds;
            return "平均 " + speed.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the task to its unrecorded state, so FormatAverageSpeed reports unavailable
        /// until new statistics are recorded.
        /// </summary>
        internal static void ResetDownloadStatistics(WangpanClient.DownloadTask task)
        {
            task.DownloadStatisticsAvailable = false;
            task.DownloadNetworkBytes = 0;
            task.DownloadMilliseconds = 0;
        }
    }
    internal sealed class FeedbackContext
    {
        /// <summary>
        /// BindingCode is an empty string when no stored code is found. DeviceToken is 64 lowercase
        /// hex characters.
        /// </summary>
        internal readonly string BindingCode, DeviceToken;
        private readonly App.Media.AccountIdentity account;
        private FeedbackContext(string bindingCode, string deviceToken, App.Media.AccountIdentity account)
        {
            BindingCode = bindingCode;
            DeviceToken = deviceToken;
            this.account = account;
        }

        /// <summary>
        /// Errors while reading the grants or the cards are swallowed, which leaves account null or
        /// the code empty. Errors from loading the device token propagate.
        /// </summary>
        internal static FeedbackContext Load(string directory)
        {
            string deviceToken = LoadDeviceToken(directory), bindingCode = "";
            App.Media.AccountIdentity account = null;
            try
            {
                App.Media.AuthorizationStore.PlatformGrant[] grants = new App.Media.AuthorizationStore(Path.Combine(directory, "universal-authorizations.json")).GetGrants();
                // SingleOrDefault throws when there is more than one universal grant; the empty
                // catch then leaves account null.
                App.Media.AuthorizationStore.PlatformGrant grant = grants.SingleOrDefault(IsUniversal);
                if (grant != null)
                {
                    // If the server-origin guard throws, account is never assigned, so feedback is
                    // sent unsigned.
                    App.Media.ServerOriginGuard.EnsureOfficialServer(grant.Binding.wz);
                    account = grant.Binding.XA;
                }
            }
            catch (Exception)
            {
            }
            // The card lookup is skipped without an account because the key comes from the
            // account.
            if (account != null)
            {
                try
                {
                    Dictionary<string, object> cards = JsonHelper.B(new OrderRecoveryStore(directory).Load(), "cards");
                    object card;
                    if (cards.TryGetValue(account.ei, out card)) bindingCode = Protocol.NormalizeActivationCode(JsonHelper.A((Dictionary<string, object>)card, "code"));
                }
                catch (Exception)
                {
                }
            }
            return new FeedbackContext(bindingCode, deviceToken, account);
        }

        private static string LoadDeviceToken(string directory)
        {
            string path = Path.GetFullPath(Path.Combine(directory, "feedback-device.private.json"));
            // The mutex name is derived from the SHA-256 of the upper-cased full path, so callers
            // that differ only in letter case share one lock per file.
            using (System.Threading.Mutex mutex = new System.Threading.Mutex(false, @"Local\Wangpan.Feedback." + ActivationProtocol.HashSha256Hex(System.Text.Encoding.UTF8.GetBytes(path.ToUpperInvariant()))))
            {
                bool acquired = false;
                try
                {
                    acquired = mutex.WaitOne(TimeSpan.FromSeconds(5));
                }
                catch (System.Threading.AbandonedMutexException)
                {
                    // An abandoned mutex is still owned by this thread, so it is treated as
                    // acquired.
                    acquired = true;
                }
                // Gives up after 5 seconds rather than blocking indefinitely.
                if (!acquired) throw new IOException("暂时无法读取反馈信息，请稍后重试。");
                try
                {
                    if (File.Exists(path))
                    {
                        FileInfo info = new FileInfo(path);
                        // Reparse points and files larger than 1024 bytes are rejected before the
                        // file is read.
                        if ((info.Attributes & FileAttributes.ReparsePoint) != 0 || info.Length > 1024) throw new IOException("反馈信息无法读取。");
                        string token = JsonHelper.GetString(JsonHelper.DeserializeJson(File.ReadAllText(path, System.Text.Encoding.UTF8)), "token");
                        // A malformed stored token throws instead of being regenerated, so an
                        // existing file is never silently replaced.
                        if (!System.Text.RegularExpressions.Regex.IsMatch(token, @"\A[0-9a-f]{64}\z")) throw new IOException("反馈信息无法读取。");
                        return token;
                    }
                    // 32 random bytes give the 64 lowercase hex characters the check above
                    // requires. The token is written while the mutex is still held, so concurrent
                    // first callers cannot create two different tokens.
                    byte[] randomBytes = new byte[32];
                    using (System.Security.Cryptography.RandomNumberGenerator rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(randomBytes);
                    string newToken = BitConverter.ToString(randomBytes).Replace("-", "").ToLowerInvariant();
                    JsonHelper.WriteAllTextAtomic(path, JsonHelper.SerializeJson(new Dictionary<string, object> { { "token", newToken } }));
                    return newToken;
                }
                finally
                {
                    // The mutex is released only when it was obtained, because releasing an
                    // unowned mutex throws.
                    if (acquired) mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Returns no headers when there is no account or when a binding code exists. Otherwise it
        /// signs a newline-terminated ASCII payload of instance, license, device, binding revision
        /// and body hash. Any failure clears the headers, so the result is always all headers or
        /// none.
        /// </summary>
        internal Dictionary<string, string> BuildSignedHeaders(byte[] body)
        {
            Dictionary<string, string> headers = new Dictionary<string, string>();
            if (account == null || BindingCode.Length != 0) return headers;
            try
            {
                long bindingRevision = account.BindingVersion;
                string binding = bindingRevision.ToString(System.Globalization.CultureInfo.InvariantCulture);
                byte[] payload = System.Text.Encoding.ASCII.GetBytes("WANGPAN-FEEDBACK-1\n" + account.InstanceId + "\n" + account.LicenseId + "\n" + account.DeviceId + "\n" + binding + "\n" + ActivationProtocol.HashSha256Hex(body) + "\n");
                using (DeviceKey key = DeviceKey.LoadExistingDevice(account.InstanceId))
                {
                    // The signature is computed before the plain headers are added, so a failure
                    // to load the key leaves nothing to clear.
                    headers.Add("X-WP-Feedback-Signature", key.SignSha256(payload));
                }
                headers.Add("X-WP-Feedback-Instance", account.InstanceId);
                headers.Add("X-WP-Feedback-License", account.LicenseId);
                headers.Add("X-WP-Feedback-Device", account.DeviceId);
                headers.Add("X-WP-Feedback-Binding", binding);
            }
            catch (Exception)
            {
                headers.Clear();
            }
            return headers;
        }

        /// <summary>
        /// Selects the grant whose provider id is exactly "universal", the same provider Load reads
        /// from universal-authorizations.json.
        /// </summary>
        private static bool IsUniversal(App.Media.AuthorizationStore.PlatformGrant grant)
        {
            return grant.ProviderId == "universal";
        }
    }
}
