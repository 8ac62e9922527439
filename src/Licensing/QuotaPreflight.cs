/*
 * Checks a download selection against the license quota before downloading, and reads the state of
 * a recovery request with signed headers. PreflightAsync removes duplicate file ids, posts them to
 * the preflight endpoint in batches of 100 and feeds each response into one PreflightChecker. The
 * checker matches each authorization against the owner binding, requires the quota snapshot to
 * stay the same across batches and sums the newly counted files. A quota change seen partway
 * through restarts the run once with a new checker. RecoveryClient first reads the service info to
 * confirm the instance, protocol and server time, then signs the status request with that server
 * time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Feedback;

namespace Licensing
{
    internal sealed class PreflightChecker
    {
        private readonly LicenseBinding Owner;
        /// <summary>
        /// Shallow copy of the first accepted authorization. It stays null until RegisterFileCount
        /// succeeds once, and every later batch is compared against it.
        /// </summary>
        private Dictionary<string, object> FirstState;
        /// <summary>
        /// Running sum of newly_counted over the accepted batches, capped at 20000.
        /// </summary>
        private int TotalNew;

        internal PreflightChecker(LicenseBinding owner)
        {
            if (owner == null)
            {
                throw new ArgumentException();
            }
            Owner = owner;
        }

        /// <summary>
        /// Accepts only a boxed int or long that is zero or more. A double, a numeric string, a
        /// missing key or a negative value throws IOException.
        /// </summary>
        private static long NonNegativeInteger(Dictionary<string, object> body, string key)
        {
            object value;
            if (!body.TryGetValue(key, out value) || !(value is int || value is long) || Convert.ToInt64(value) < 0)
            {
                throw new IOException("下载前检查查计费字段不合法");
            }
            return Convert.ToInt64(value);
        }

        private static string Text(Dictionary<string, object> body, string key)
        {
            object value;
            if (!body.TryGetValue(key, out value) || !(value is string))
            {
                throw new IOException("下载前检查查计费字段不合法");
            }
            return (string)value;
        }

        /// <summary>
        /// Validation runs in a fixed order: count, binding, field types, remaining arithmetic,
        /// then comparison with the first snapshot. So a malformed later batch fails before it is
        /// compared.
        /// </summary>
        internal void RegisterFileCount(Dictionary<string, object> body, int batchSize)
        {
            if (batchSize < 1 || batchSize > 100)
            {
                throw new ArgumentException();
            }
            long newly = NonNegativeInteger(body, "newly_counted");
            // A batch cannot report more new files than it sent; batchSize is the number of ids
            // actually posted.
            if (newly > batchSize)
            {
                throw new IOException("下载前检查查计数不合法");
            }
            object authorizationObject;
            if (!body.TryGetValue("authorization", out authorizationObject) || !(authorizationObject is Dictionary<string, object>))
            {
                throw new IOException("下载前检查查授权缺失");
            }
            Dictionary<string, object> authorization = (Dictionary<string, object>)authorizationObject;
            if (Text(authorization, "id") != Owner.LicenseId ||
                Text(authorization, "device_id") != Owner.DeviceId ||
                NonNegativeInteger(authorization, "binding_version") != Owner.BindingVersion)
            {
                throw new IOException("下载前检查查授权绑定不一致");
            }
            long limit = NonNegativeInteger(authorization, "limit");
            long used = NonNegativeInteger(authorization, "used");
            long reserved = NonNegativeInteger(authorization, "reserved");
            long remaining = NonNegativeInteger(authorization, "remaining");
            // The results of these three calls are discarded. They only require the fields to be
            // present and well typed, so the comparison loop below can index every checked key.
            NonNegativeInteger(authorization, "quota_revision");
            Text(authorization, "period_key");
            Text(authorization, "package");
            object boundObject;
            // bound_file must be present but may be null or a string.
            if (!authorization.TryGetValue("bound_file", out boundObject) || (boundObject != null && !(boundObject is string)))
            {
                throw new IOException("下载前检查查绑定文件不合法");
            }
            // Remaining is limit minus used minus reserved, floored at zero at each step. For
            // example, limit 100, used 30 and reserved 20 give 70 and then 50. Used 120 gives 0
            // whatever reserved is.
            long expected = used >= limit ? 0 : limit - used;
            expected = reserved >= expected ? 0 : expected - reserved;
            if (remaining != expected)
            {
                throw new IOException("下载前检查查剩余额度不一致");
            }
            string[] checkedKeys = {
                "quota_revision",
                "used",
                "reserved",
                "remaining",
                "limit",
                "period_key",
                "package",
                "bound_file"
            };
            // The null-ness and the string form of every checked key must match the first batch.
            // Any difference, including one in bound_file or quota_revision, throws
            // QuotaChangedException.
            if (FirstState != null)
            {
                foreach (string key in checkedKeys)
                {
                    if (FirstState[key] == null != (authorization[key] == null) || Convert.ToString(FirstState[key]) != Convert.ToString(authorization[key]))
                    {
                        throw new QuotaChangedException();
                    }
                }
            }
            else
            {
                // The first batch only records its state; it is not compared.
                FirstState = new Dictionary<string, object>(authorization);
            }
            // Written as a subtraction so the sum never exceeds 20000. With TotalNew at 19950, a
            // batch reporting 60 gives 60 > 50 and throws.
            if (newly > 20000 - TotalNew)
            {
                throw new IOException("下载前检查查文件过多");
            }
            // The cast cannot lose data because newly is at most 100 here.
            TotalNew += (int)newly;
        }

        /// <summary>
        /// Call only after at least one RegisterFileCount. The total is checked against the
        /// remaining value from the first batch, which later batches were required to match.
        /// </summary>
        internal int GetCountedTotal()
        {
            if (FirstState == null)
            {
                throw new IOException("下载前检查查未完成");
            }
            if (TotalNew > NonNegativeInteger(FirstState, "remaining"))
            {
                throw new ApiException(429, "quota_exhausted", 0);
            }
            return TotalNew;
        }

        internal static async Task<int> PreflightAsync(DownloadSession api, string shareRef, IEnumerable<string> fileIds, CancellationToken cancellation)
        {
            if (!Regex.IsMatch(shareRef ?? "", "\\A[0-9a-f]{32}\\z"))
            {
                throw new ArgumentException("分享快照不合法");
            }
            // Duplicates are removed first, so the 20000 limit and the batch counts apply to
            // distinct ids.
            string[] ids = fileIds.Distinct().ToArray();
            // Each id must be "0" or a decimal of up to 30 digits without a leading zero. A null
            // id becomes an empty string and fails.
            if (ids.Length < 1 || ids.Length > 20000 || ids.Any(id => !Regex.IsMatch(id ?? "", "\\A(?:0|[1-9][0-9]{0,29})\\z")))
            {
                throw new ArgumentException("下载前检查查选择不合法");
            }
            // Two passes at most. The first QuotaChangedException starts the second pass with a
            // new checker, and a second one is rethrown.
            for (int pass = 0; pass < 2; pass += 1)
            {
                PreflightChecker preflight = new PreflightChecker(api.Binding);
                bool mismatch = false;
                try
                {
                    for (int offset = 0; offset < ids.Length; offset += 100)
                    {
                        // Waits 1100 ms before every request except the very first one of the run,
                        // including before the first batch of the retry pass. The wait observes
                        // the cancellation token.
                        if (offset > 0 || pass > 0)
                        {
                            await Task.Delay(1100, cancellation);
                        }
                        cancellation.ThrowIfCancellationRequested();
                        Dictionary<string, object> response = await api.RequestJsonAsync("POST", "/v2/licenses/preflight", new Dictionary<string, object>()
                        {
                            { "share_ref", shareRef },
                            { "file_ids", ids.Skip(offset).Take(100).ToArray() }
                        }, cancellation);
                        // The last batch may be short. For example, 250 ids are sent as 100, 100
                        // and 50, and the 50 is passed as the batch size.
                        preflight.RegisterFileCount(response, Math.Min(100, ids.Length - offset));
                    }
                    return preflight.GetCountedTotal();
                }
                catch (QuotaChangedException)
                {
                    mismatch = true;
                }
                // Exceptions other than QuotaChangedException bypass this check and leave the loop
                // directly.
                if (mismatch && pass == 1)
                {
                    throw new QuotaChangedException();
                }
            }
            throw new IOException("下载前检查查未完成");
        }
    }

    internal sealed class RecoveryClient
    {
        private readonly RequestSender Owner;
        private readonly string ExpectedInstance;
        private readonly string ExpectedDevice;
        private readonly Func<byte[], string> Signer;

        /// <summary>
        /// Missing owner or signer throws ArgumentException before anything else is checked.
        /// </summary>
        internal RecoveryClient(RequestSender owner, string instanceId, string deviceId, Func<byte[], string> sign)
        {
            if (owner == null || sign == null)
            {
                throw new ArgumentException();
            }
            // The objects built on these two lines are discarded. They only matter through any
            // exception those constructors or builders throw for instanceId or deviceId.
            new LicenseBinding(instanceId, instanceId, instanceId, 1L);
            ActivationProtocol.BuildRequestMessage(new string('A', 43), deviceId, "GET", "/v2/info", "1", new string('0', 32), new byte[0], true);
            Owner = owner;
            ExpectedInstance = instanceId;
            ExpectedDevice = deviceId;
            Signer = sign;
        }

        private static string Text(Dictionary<string, object> body, string key)
        {
            object value;
            if (body == null || !body.TryGetValue(key, out value) || !(value is string))
            {
                throw new IOException("恢复响应字段不合法");
            }
            return (string)value;
        }

        /// <summary>
        /// Requires application_id, query_token and status to be strings. It then passes them
        /// through the same discarded builders and limits status to the five known values.
        /// </summary>
        internal static void ValidateRecoveryResponse(Dictionary<string, object> body)
        {
            string application = Text(body, "application_id");
            new LicenseBinding(application, application, application, 1L);
            ActivationProtocol.BuildRequestMessage(Text(body, "query_token"), new string('0', 64), "GET", "/v2/recovery/requests/" + application, "1", new string('0', 32), new byte[0], true);
            ValidateStatus(Text(body, "status"));
        }

        private static void ValidateStatus(string status)
        {
            if (Array.IndexOf(new[] { "pending", "approved", "rejected", "expired", "superseded" }, status) < 0)
            {
                throw new IOException("恢复状态不合法");
            }
        }

        internal async Task<Dictionary<string, object>> QueryRecoveryStatusAsync(string applicationId, string queryToken, CancellationToken cancellation)
        {
            // As in the constructor, the binding and the message built here are discarded before
            // any network call is made.
            new LicenseBinding(ExpectedInstance, applicationId, ExpectedInstance, 1L);
            string path = "/v2/recovery/requests/" + applicationId;
            ActivationProtocol.BuildRequestMessage(queryToken, ExpectedDevice, "GET", path, "1", new string('0', 32), new byte[0], true);
            // The info request is sent without the extra header delegate. Its instance, protocol
            // version and clock are checked before the signed request is built.
            Dictionary<string, object> info = await Owner.SendWithRetryAsync("GET", "/v2/info", new byte[0], null, cancellation).ConfigureAwait(false);
            if (Text(info, "instance_id") != ExpectedInstance)
            {
                throw new IOException("恢复服务实例已变化");
            }
            object major;
            object minor;
            if (!info.TryGetValue("protocol_major", out major) || !(major is int) || !info.TryGetValue("protocol_minor", out minor) || !(minor is int))
            {
                throw new IOException("服务协议字段不合法");
            }
            VersionGuard.EnsureCompatible((int)major, (int)minor, Text(info, "min_client_version"));
            object serverTime;
            // server_time must be between 1 and 999999999999. Its text form becomes X-WP-Time, so
            // the signature uses the server clock, not the local one.
            if (!info.TryGetValue("server_time", out serverTime) || !(serverTime is int || serverTime is long) || Convert.ToInt64(serverTime) <= 0 || Convert.ToInt64(serverTime) > 999999999999L)
            {
                throw new IOException("恢复查询时间不合法");
            }
            string timestamp = Convert.ToInt64(serverTime).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Each call of this delegate draws a new 16-byte nonce, written as 32 lowercase hex
            // characters. It signs token, device, method, path, timestamp, nonce and the raw body
            // it is given.
            Func<byte[], Dictionary<string, string>> headers = delegate (byte[] rawBody)
            {
                byte[] random = new byte[16];
                using (System.Security.Cryptography.RandomNumberGenerator generator = System.Security.Cryptography.RandomNumberGenerator.Create())
                {
                    generator.GetBytes(random);
                }
                string nonce = BitConverter.ToString(random).Replace("-", "").ToLowerInvariant();
                return new Dictionary<string, string>()
                {
                    { "Authorization", "Recovery " + queryToken },
                    { "X-WP-Device", ExpectedDevice },
                    { "X-WP-Time", timestamp },
                    { "X-WP-Nonce", nonce },
                    { "X-WP-Signature", Signer(ActivationProtocol.BuildRequestMessage(queryToken, ExpectedDevice, "GET", path, timestamp, nonce, rawBody, true)) }
                };
            };
            Dictionary<string, object> body = await Owner.SendWithRetryAsync("GET", path, new byte[0], headers, cancellation).ConfigureAwait(false);
            // The response must name the same application that was asked for.
            if (Text(body, "application_id") != applicationId)
            {
                throw new IOException("恢复申请不一致");
            }
            ValidateStatus(Text(body, "status"));
            object decision;
            // decision must be present but may be null. The response's own server_time gets the
            // same range check as the info response.
            if (!body.TryGetValue("decision", out decision) || (decision != null && !(decision is string)) ||
                !body.TryGetValue("server_time", out serverTime) || !(serverTime is int || serverTime is long) || Convert.ToInt64(serverTime) <= 0 || Convert.ToInt64(serverTime) > 999999999999L)
            {
                throw new IOException("恢复查询结果不合法");
            }
            return body;
        }
    }
}
