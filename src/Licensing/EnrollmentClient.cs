/*
 * Drives a device's enrollment, discovery, activation, session and recovery calls against a single
 * licensing service instance. Each signed call first asks /v2/auth/challenge for a challenge,
 * running a service compatibility check before the first one. It then posts a JSON body through
 * PostSigned, which signs a message built from the challenge, the request line and the exact body
 * bytes and sends it in headers. Challenge, service-info and device-info dictionaries must carry
 * the instance id given at construction, or the call throws. The connectionVerified flag is the
 * only mutable state the calls share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Feedback;

namespace Licensing {
	internal sealed class EnrollmentClient {
		private readonly RequestSender api;
		private readonly string serviceInstanceId;
		private readonly Func<Dictionary<string, object>> info;
		/// <summary>
		/// Set only by EnsureServiceCompatible after both the version and instance checks pass;
		/// once true, RequestChallenge skips the /v2/info round trip. Nothing in this class resets
		/// it.
		/// </summary>
		private bool connectionVerified;

		internal EnrollmentClient(RequestSender sender, string serviceInstanceId) :
			this(sender, serviceInstanceId, DeviceInfo.CollectDeviceInfo) {}
		/// <summary>
		/// A null sender or null info callback throws ArgumentException; the two-argument
		/// constructor supplies DeviceInfo.CollectDeviceInfo as the callback.
		/// </summary>
		internal EnrollmentClient(RequestSender sender, string serviceInstanceId,
			Func<Dictionary<string, object>> information) {
			new LicenseBinding(serviceInstanceId, serviceInstanceId, serviceInstanceId, 1L);
			if (sender == null || information == null)
				throw new ArgumentException();
			api = sender;
			this.serviceInstanceId = serviceInstanceId;
			info = information;
		}
		/// <summary>
		/// Never throws: a callback that throws or returns null yields an empty dictionary, so
		/// every device_info sent in a request body is a dictionary.
		/// </summary>
		private Dictionary<string, object> Information() {
			try {
				return info() ?? new Dictionary<string, object>();
			} catch (Exception) {
				return new Dictionary<string, object>();
			}
		}
		/// <summary>
		/// The field must exist and hold a string. A null dictionary, a missing key or a non-string
		/// value (including null) all throw ArgumentException.
		/// </summary>
		private static string Required(Dictionary<string, object> r, string name) {
			object v;
			if (r == null || !r.TryGetValue(name, out v) || !(v is string))
				throw new ArgumentException("认证响应字段不合法");
			return (string)v;
		}
		internal async Task<Dictionary<string, object>> RequestChallenge(
			Dictionary<string, object> purpose, CancellationToken cancellation) {
			// The compatibility check runs before the first challenge of this client and again
			// only while it has not yet succeeded.
			if (!connectionVerified)
				await EnsureServiceCompatible(cancellation).ConfigureAwait(false);
			Dictionary<string, object> response = await api.SendWithRetryAsync("POST",
				"/v2/auth/challenge", Encoding.UTF8.GetBytes(JsonHelper.SerializeJson(purpose)), null,
				cancellation).ConfigureAwait(false);
			// A challenge issued by another instance is refused, so a challenge can only be signed
			// for the instance this client was built for.
			if (Required(response, "instance_id") != serviceInstanceId)
				throw new InvalidOperationException("服务实例已变化，请重新确认服务");
			ActivationProtocol.BuildChallengeMessage(serviceInstanceId, "enroll", Required(response, "challenge_id"),
				Required(response, "challenge"), new string('0', 64), "POST",
				"/v2/devices/enroll", new byte[0]);
			return response;
		}
		internal async Task EnsureServiceCompatible(CancellationToken cancellation) {
			Dictionary<string, object> serviceInfo = await api.SendWithRetryAsync("GET",
				"/v2/info", new byte[0], null, cancellation).ConfigureAwait(false);
			object major;
			object minor;
			// Both version numbers must arrive as boxed int values; a long or double fails this
			// test even when it is small.
			if (serviceInfo == null || !serviceInfo.TryGetValue("protocol_major", out major) ||
				!serviceInfo.TryGetValue("protocol_minor", out minor) ||
				!(major is int) || !(minor is int))
				throw new ArgumentException("服务协议版本字段不合法");
			VersionGuard.EnsureCompatible((int)major, (int)minor,
				Required(serviceInfo, "min_client_version"));
			// The version guard runs before the instance comparison, and the flag is set only
			// after both pass, so a failed check is retried on the next RequestChallenge.
			if (Required(serviceInfo, "instance_id") != serviceInstanceId)
				throw new InvalidOperationException("服务实例已变化，请重新确认服务");
			connectionVerified = true;
		}
		internal Task<Dictionary<string, object>> PostWithKey(DeviceKey key, string purpose,
			Dictionary<string, object> challenge, Dictionary<string, object> body,
			CancellationToken cancellation) {
			if (key == null) throw new ArgumentException();
			return PostSigned(key.Fingerprint, key.SignData, purpose, challenge, body,
				cancellation);
		}
		internal Task<Dictionary<string, object>> PostSigned(string fingerprint,
			Func<byte[], string> sign, string purpose, Dictionary<string, object> challenge,
			Dictionary<string, object> body, CancellationToken cancellation) {
			// Maps each challenge purpose to the one endpoint it may be used for; an unknown
			// purpose such as "renew" finds no path and throws below.
			Dictionary<string, string> paths = new Dictionary<string, string>();
			paths.Add("enroll", "/v2/devices/enroll");
			paths.Add("discover", "/v2/auth/discover");
			paths.Add("activate", "/v2/licenses/activate");
			paths.Add("session", "/v2/auth/session");
			paths.Add("capabilities", "/v2/capabilities");
			paths.Add("recovery", "/v2/recovery/requests");
			string path;
			if (sign == null || !paths.TryGetValue(purpose, out path))
				throw new ArgumentException("挑战用途不合法");
			// The challenge must belong to this instance, in addition to the check
			// RequestChallenge already made on it.
			if (Required(challenge, "instance_id") != serviceInstanceId)
				throw new InvalidOperationException("挑战实例不一致");
			string challengeId = Required(challenge, "challenge_id");
			string challengeValue = Required(challenge, "challenge");
			byte[] payload = Encoding.UTF8.GetBytes(JsonHelper.SerializeJson(body));
			// The header factory receives the content bytes that will be sent and signs them
			// together with the instance id, purpose, challenge id and value, fingerprint, method
			// and path. The signature is therefore tied to one challenge, one endpoint and that
			// exact body.
			return api.SendWithRetryAsync("POST", path, payload, content => {
				Dictionary<string, string> headers = new Dictionary<string, string>();
				headers.Add("X-WP-Challenge", challengeId);
				headers.Add("X-WP-Signature", sign(ActivationProtocol.BuildChallengeMessage(
					serviceInstanceId, purpose, challengeId, challengeValue, fingerprint,
					"POST", path, content)));
				return headers;
			}, cancellation);
		}
		internal async Task<string> ResolveDeviceId(string code, string recoveryHint,
			bool replaceExisting, Dictionary<string, object> deviceInfo,
			CancellationToken cancellation) {
			string codeDigest = ActivationProtocol.NormalizeActivationCode(code);
			// Order matters: the code is normalized first, so a malformed code fails before any
			// key is opened or created.
			cancellation.ThrowIfCancellationRequested();
			if (Required(deviceInfo, "instance_id") != serviceInstanceId) {
				throw new InvalidOperationException("服务实例已变化");
			}
			bool hadOriginalKey = DeviceKey.Exists(serviceInstanceId);
			// Replacing a registration needs the existing key; without one the caller is told to
			// request recovery instead.
			if (!hadOriginalKey && replaceExisting)
				throw new InvalidOperationException("无法读取原设备信息，请申请恢复");
			// A device with no key gets a new one only when TpmKeyManager accepts the device info;
			// otherwise a 503 with compatibility_enrollment_unavailable is thrown.
			if (!hadOriginalKey && !TpmKeyManager.IsFirstActivationCompatible(deviceInfo))
				throw new ApiException(503, "compatibility_enrollment_unavailable", 0);
			cancellation.ThrowIfCancellationRequested();
			// The key is disposed when this block ends, whether the method returns or throws.
			using (DeviceKey key = hadOriginalKey ?
				DeviceKey.OpenExisting(serviceInstanceId) :
				DeviceKey.CreateNew(serviceInstanceId, false)) {
				// An existing key goes through discovery first and may be enrolled from there,
				// while a new key is enrolled directly.
				Dictionary<string, object> registration = hadOriginalKey ?
					await EnsureEnrolled(key, codeDigest, recoveryHint, replaceExisting,
						cancellation).ConfigureAwait(false) :
					await Enroll(key, codeDigest, recoveryHint, true, cancellation)
						.ConfigureAwait(false);
				object confirmed;
				// Only a boolean true counts as confirmation; a missing value, a non-bool or false
				// throws, and no device id is returned.
				if (!registration.TryGetValue("registered", out confirmed) ||
					!(confirmed is bool) || !(bool)confirmed)
					throw new InvalidOperationException("原设备信息登记未确认，不创建新的设备信息");
				string deviceId = Required(registration, "device_id");
				new LicenseBinding(serviceInstanceId, serviceInstanceId, deviceId, 1L);
				return deviceId;
			}
		}
		internal async Task<Dictionary<string, object>> Discover(DeviceKey key,
			string cursor, CancellationToken cancellation) {
			Dictionary<string, object> body = new Dictionary<string, object>();
			body.Add("spki", key.Spki);
			// The cursor is sent only when it is non-empty, so both null and "" start from the
			// beginning.
			if (!string.IsNullOrEmpty(cursor)) {
				new LicenseBinding(cursor, cursor, cursor, 1L);
				body.Add("cursor", cursor);
			}
			Dictionary<string, object> purpose = new Dictionary<string, object>();
			purpose.Add("purpose", "discover");
			purpose.Add("spki", key.Spki);
			// The discover challenge is requested with the key's SPKI in its purpose, and the same
			// SPKI is sent in the signed body.
			Dictionary<string, object> discoveryConnection =
				await RequestChallenge(purpose, cancellation).ConfigureAwait(false);
			return await PostWithKey(key, "discover", discoveryConnection,
				body, cancellation).ConfigureAwait(false);
		}
		/// <summary>
		/// Accepts the challenge's server_time only as an int or long between 1 and 999999999999.
		/// For example, 1700000000 passes, while 0, a negative value or 1000000000000 throws
		/// ArgumentException.
		/// </summary>
		private static long ServerTime(Dictionary<string, object> challenge) {
			object value;
			if (!challenge.TryGetValue("server_time", out value) ||
				!(value is int) && !(value is long))
				throw new ArgumentException("认证时间字段不合法");
			long time = Convert.ToInt64(value);
			if (time <= 0L || time > 999999999999L)
				throw new ArgumentException("认证时间字段不合法");
			return time;
		}
		internal async Task<Dictionary<string, object>> OpenSession(
			DeviceKey key, string deviceId, string licenseId,
			CancellationToken cancellation) {
			if (key == null) throw new ArgumentException();
			return await CreateSession(key.Fingerprint, key.SignData, deviceId,
				licenseId, cancellation).ConfigureAwait(false);
		}
		internal async Task<Dictionary<string, object>> CreateSession(string fingerprint,
			Func<byte[], string> sign, string deviceId, string licenseId,
			CancellationToken cancellation) {
			if (sign == null) throw new ArgumentException();
			new LicenseBinding(serviceInstanceId, licenseId, deviceId, 1L);
			Dictionary<string, object> purpose = new Dictionary<string, object>();
			purpose.Add("purpose", "session");
			purpose.Add("device_id", deviceId);
			purpose.Add("license_id", licenseId);
			Dictionary<string, object> challenge = await RequestChallenge(purpose, cancellation).ConfigureAwait(false);
			Dictionary<string, object> body = new Dictionary<string, object>();
			body.Add("device_id", deviceId);
			body.Add("license_id", licenseId);
			// The risk report is built from the challenge's server time, so a challenge without a
			// valid server_time fails here before anything is posted.
			body.Add("risk_report", RiskReportBuilder.BuildRiskReport(ServerTime(challenge)));
			return await PostSigned(fingerprint, sign, "session", challenge, body, cancellation)
				.ConfigureAwait(false);
		}
		internal async Task<Dictionary<string, object>> ActivateByFingerprint(DeviceKey key,
			string deviceId, string codeValue, CancellationToken cancellation) {
			if (key == null) throw new ArgumentException();
			return await ActivateDevice(key.Fingerprint, key.SignData, deviceId, codeValue,
				cancellation).ConfigureAwait(false);
		}
		internal Task<Dictionary<string, object>> ActivateWithFallback(DeviceKey key,
			string deviceId, string codeValue, CancellationToken cancellation,
			Action<Exception> onError) {
			if (key == null) throw new ArgumentException();
			string code = ActivationProtocol.NormalizeActivationCode(codeValue);
			// The one-element array is shared by both primary attempts. The first ActivateDevice
			// call stores its body in results[0], and the retry after the fallback reuses that
			// same body with its risk report and device info, while requesting a fresh challenge.
			Dictionary<string, object>[] results = new Dictionary<string, object>[1];
			return ActivateWithFallback(
				() => ActivateDevice(key.Fingerprint, key.SignData, deviceId, code, results,
					cancellation),
				() => Discover(key, null, cancellation),
				deviceId, cancellation, onError);
		}
		/// <summary>
		/// Runs primary once. After a retryable failure, it runs fallback to confirm that deviceId
		/// is still registered, then runs primary a second time and lets any failure of that
		/// attempt propagate.
		/// </summary>
		internal static async Task<Dictionary<string, object>> ActivateWithFallback(
			Func<Task<Dictionary<string, object>>> primary,
			Func<Task<Dictionary<string, object>>> fallback, string deviceId,
			CancellationToken cancellation, Action<Exception> onError) {
			try {
				return await primary().ConfigureAwait(false);
			} catch (Exception caught) {
				if (onError != null) {
					// Exceptions thrown by the error callback are swallowed so that they cannot
					// replace the original failure.
					try {
						onError(caught);
					} catch (Exception) {
					}
				}
				// Once the token is cancelled, an OperationCanceledException is thrown here
				// instead of the caught error.
				cancellation.ThrowIfCancellationRequested();
				ApiException apiError = caught as ApiException;
				// An ApiException is retryable only for status 408, 429 or 500 and above; other
				// failures are retryable only as HttpRequestException, IOException or
				// TaskCanceledException. For example, a 404 is rethrown, and a 503 goes to the
				// fallback unless IsLicenseError marks it.
				bool retryable = apiError != null ?
					apiError.StatusCode == 408 || apiError.StatusCode == 429 ||
						apiError.StatusCode >= 500 :
					caught is HttpRequestException || caught is IOException ||
						caught is TaskCanceledException;
				if (!retryable || ApiException.IsLicenseError(caught)) throw;
			}
			Dictionary<string, object> registration = await fallback().ConfigureAwait(false);
			object registered;
			// The fallback must report registered as true for the same device id. Anything else
			// becomes a 503 with activation_result_unknown instead of a second attempt.
			if (!registration.TryGetValue("registered", out registered) ||
				!(registered is bool) || !(bool)registered ||
				Required(registration, "device_id") != deviceId)
				throw new ApiException(503, "activation_result_unknown", 0);
			cancellation.ThrowIfCancellationRequested();
			return await primary().ConfigureAwait(false);
		}
		internal Task<Dictionary<string, object>> RecoverDevice(
			DeviceKey key, string deviceId, string codeValue,
			string operationId, string explanation, CancellationToken cancellation) {
			if (key == null) throw new ArgumentException();
			return RecoverDevice(key.Spki, key.SignData, deviceId, codeValue,
				operationId, explanation, cancellation);
		}
		internal async Task<Dictionary<string, object>> RecoverDevice(
			string spki, Func<byte[], string> sign, string deviceId,
			string codeValue, string operationId, string explanation,
			CancellationToken cancellation) {
			if (sign == null) throw new ArgumentException();
			new LicenseBinding(serviceInstanceId, operationId, deviceId, 1L);
			// The explanation must contain a non-whitespace character and be at most 1000
			// characters long.
			if (string.IsNullOrWhiteSpace(explanation) || explanation.Length > 1000) {
				throw new ArgumentException("请填写恢复原因（最多1000字）");
			}
			byte[] publicKey = Convert.FromBase64String(spki);
			// The decoded key must be 256 to 4096 bytes long and must re-encode to the identical
			// string, so a base64 form with different padding or whitespace is rejected. Invalid
			// base64 makes FromBase64String throw a FormatException.
			if (publicKey.Length < 256 || publicKey.Length > 4096 ||
				Convert.ToBase64String(publicKey) != spki)
				throw new ArgumentException("恢复公钥编码不合法");
			string codeDigest = ActivationProtocol.NormalizeActivationCode(codeValue);
			Dictionary<string, object> purpose = new Dictionary<string, object>();
			purpose.Add("purpose", "recovery");
			purpose.Add("new_device_id", deviceId);
			// The challenge purpose carries HashSha256Hex of the ASCII normalized code, while the
			// signed body carries the normalized code itself.
			purpose.Add("code_digest", ActivationProtocol.HashSha256Hex(Encoding.ASCII.GetBytes(codeDigest)));
			Dictionary<string, object> challenge = await RequestChallenge(purpose, cancellation).ConfigureAwait(false);
			Dictionary<string, object> body = new Dictionary<string, object>();
			body.Add("code", codeDigest);
			body.Add("new_device_id", deviceId);
			body.Add("spki", spki);
			body.Add("operation_id", operationId);
			body.Add("risk_report", RiskReportBuilder.BuildRiskReport(ServerTime(challenge)));
			body.Add("explanation", explanation);
			// The fingerprint used in the signed message is HashSha256Hex of the decoded public
			// key bytes, not a value supplied by the caller.
			Dictionary<string, object> candidate = await PostSigned(
				ActivationProtocol.HashSha256Hex(publicKey), sign,
				"recovery", challenge, body, cancellation).ConfigureAwait(false);
			// The response is returned only after RecoveryClient.ValidateRecoveryResponse accepts
			// it.
			RecoveryClient.ValidateRecoveryResponse(candidate);
			return candidate;
		}
		internal Task<Dictionary<string, object>> ActivateDevice(string fingerprint,
			Func<byte[], string> sign, string deviceId, string codeValue,
			CancellationToken cancellation) {
			// A fresh one-element array means each call of this overload builds its own body.
			return ActivateDevice(fingerprint, sign, deviceId, codeValue,
				new Dictionary<string, object>[1], cancellation);
		}
		private async Task<Dictionary<string, object>> ActivateDevice(string fingerprint,
			Func<byte[], string> sign, string deviceId, string codeValue,
			Dictionary<string, object>[] results, CancellationToken cancellation) {
			if (sign == null) throw new ArgumentException();
			new LicenseBinding(serviceInstanceId, serviceInstanceId, deviceId, 1L);
			string codeDigest = ActivationProtocol.NormalizeActivationCode(codeValue);
			Dictionary<string, object> purpose = new Dictionary<string, object>();
			purpose.Add("purpose", "activate");
			purpose.Add("device_id", deviceId);
			purpose.Add("code_digest", ActivationProtocol.HashSha256Hex(Encoding.ASCII.GetBytes(codeDigest)));
			Dictionary<string, object> challenge = await RequestChallenge(purpose, cancellation).ConfigureAwait(false);
			// The body is built only on the first attempt through a shared array; later attempts
			// sign the stored body against their new challenge.
			if (results[0] == null) {
				Dictionary<string, object> body = new Dictionary<string, object>();
				body.Add("device_id", deviceId);
				body.Add("code", codeDigest);
				body.Add("risk_report", RiskReportBuilder.BuildRiskReport(ServerTime(challenge)));
				body.Add("device_info", Information());
				results[0] = body;
			}
			return await PostSigned(fingerprint, sign, "activate", challenge, results[0],
				cancellation).ConfigureAwait(false);
		}
		internal async Task<Dictionary<string, object>> EnsureEnrolled(DeviceKey key,
			string code, string recoveryHint, bool replaceExisting,
			CancellationToken cancellation) {
			Dictionary<string, object> registration = await Discover(key, null,
				cancellation).ConfigureAwait(false);
			object registered;
			// Enrollment happens here only when discovery explicitly reports registered as false,
			// no replacement was asked for, and the key uses the software storage provider. In
			// every other case the discovery response is returned unchanged for the caller to
			// check.
			if (registration.TryGetValue("registered", out registered) &&
				registered is bool && !(bool)registered && !replaceExisting &&
				key.Provider == "Microsoft Software Key Storage Provider")
				return await Enroll(key, code, recoveryHint, true, cancellation)
					.ConfigureAwait(false);
			return registration;
		}
		internal async Task<Dictionary<string, object>> Enroll(DeviceKey key, string code,
			string recoveryHint, bool confirmed, CancellationToken cancellation) {
			if (key == null || !confirmed)
				throw new InvalidOperationException("设备登记需要明确确认");
			// Hardware-backed keys are never enrolled through this path, which matches the
			// provider check in EnsureEnrolled.
			if (key.Provider != "Microsoft Software Key Storage Provider")
				throw new InvalidOperationException("不能将原硬件密钥自动改为软件设备登记");
			return await EnrollDevice(key.Spki, key.SignData, code, recoveryHint, confirmed,
				cancellation).ConfigureAwait(false);
		}
		internal async Task<Dictionary<string, object>> EnrollDevice(string spki,
			Func<byte[], string> sign, string code, string recoveryHint, bool confirmed,
			CancellationToken cancellation) {
			if (!confirmed || sign == null)
				throw new InvalidOperationException("设备登记需要明确确认");
			string codeDigest = ActivationProtocol.NormalizeActivationCode(code);
			byte[] publicKey = Convert.FromBase64String(spki);
			if (publicKey.Length < 256 || publicKey.Length > 4096 ||
				Convert.ToBase64String(publicKey) != spki)
				throw new ArgumentException("登记公钥编码不合法");
			// A recovery hint is either absent or exactly 64 lowercase hex characters; the \A and
			// \z anchors also reject a trailing newline.
			if (recoveryHint != null && !Regex.IsMatch(recoveryHint, "\\A[0-9a-f]{64}\\z"))
				throw new ArgumentException("恢复线索格式不合法");
			// Device information is collected before the challenge is requested, so a slow
			// callback does not use up the challenge's time.
			Dictionary<string, object> deviceInfo = Information();
			Dictionary<string, object> purpose = new Dictionary<string, object>();
			purpose.Add("purpose", "enroll");
			purpose.Add("platform", "windows");
			Dictionary<string, object> challenge = await RequestChallenge(purpose, cancellation).ConfigureAwait(false);
			Dictionary<string, object> body = new Dictionary<string, object>();
			body.Add("code", codeDigest);
			body.Add("platform", "windows");
			body.Add("spki", spki);
			body.Add("risk_report", RiskReportBuilder.BuildRiskReport(ServerTime(challenge)));
			body.Add("device_info", deviceInfo);
			if (recoveryHint != null) body.Add("recovery_hint", recoveryHint);
			return await PostSigned(ActivationProtocol.HashSha256Hex(publicKey), sign,
				"enroll", challenge, body, cancellation).ConfigureAwait(false);
		}
	}
}
