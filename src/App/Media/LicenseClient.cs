/*
 * Runs a license server's challenge–response protocol for this device. Each signed operation first
 * fetches a one-time challenge from /v2/auth/challenge, after a single /v2/info check. It then
 * posts a JSON body to a path fixed by its purpose, signing over the challenge, instance, key
 * fingerprint, method, path and body bytes. The enroll, discover, session, activate and recovery
 * flows each build a body, most with a risk report derived from the challenge's server_time. The
 * two bool fields are shared state: serverVerified gates the info check, and
 * supportsCustomPackages is refreshed by every info or challenge response and adds a body flag.
 * Registration and activation handle transient failures by confirming registration through
 * discover before any second attempt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.Sharing;

namespace App.Media {
internal sealed class LicenseClient {
 private readonly ApiClient api;
 private readonly string instanceId;
 private readonly Func<Dictionary<string,object>> deviceInfoProvider;
 /// <summary>
 /// Refreshed by every VerifyServerAsync and EnrollWithChallengeAsync call; when true, discover,
 /// session and activate bodies add supports_custom_packages.
 /// </summary>
 private bool supportsCustomPackages;
 /// <summary>
 /// Set only at the very end of a successful VerifyServerAsync and never cleared, so /v2/info is
 /// fetched before the first challenge and again only while earlier checks kept throwing.
 /// </summary>
 private bool serverVerified;
 /// <summary>
 /// Uses SystemInfo.CollectSystemInfo as the device info source.
 /// </summary>
 internal LicenseClient(ApiClient client, string instance) : this(client, instance, new Func<Dictionary<string,object>>(SystemInfo.CollectSystemInfo)) {}
 /// <summary>
 /// Throws ArgumentException for a null client or provider; instance itself is not null-checked
 /// here.
 /// </summary>
 internal LicenseClient(ApiClient client, string instance, Func<Dictionary<string,object>> infoProvider) {
  new AccessCredential(instance, instance, instance, 1L);
        if (client == null || infoProvider == null) { throw new ArgumentException(); }
  api = client;
  instanceId = instance;
  deviceInfoProvider = infoProvider;
 }
 /// <summary>
 /// Device info is optional: a null result or any exception from the provider yields an empty
 /// dictionary, so bodies always carry a device_info object.
 /// </summary>
 private Dictionary<string,object> GetDeviceInfo() {
  try { return deviceInfoProvider() ?? new Dictionary<string,object>(); }
  catch (Exception) { return new Dictionary<string,object>(); }
 }
        /// <summary>
        /// A null response, a missing key and a non-string value all raise the same
        /// ArgumentException, so callers treat every malformed field alike.
        /// </summary>
        private static string RequireString(Dictionary<string, object> response, string key) {
            object value;
            if (response == null || !response.TryGetValue(key, out value) || !(value is string)) { throw new ArgumentException("认证响应字段不合法"); }
  return (string)value;
        }
        /// <summary>
        /// Posts the serialized parameters with a null header callback, so the challenge request
        /// itself is unsigned. The returned dictionary is the challenge that SendSignedRequestAsync
        /// later reads for instance_id, challenge_id and challenge.
        /// </summary>
        internal async Task<Dictionary<string, object>> EnrollWithChallengeAsync(Dictionary<string, object> parameters, CancellationToken cancellationToken) {
            if (!serverVerified) { await VerifyServerAsync(cancellationToken).ConfigureAwait(false); }
   Dictionary<string,object> response = await api.A("POST", "/v2/auth/challenge", Encoding.UTF8.GetBytes(JsonHelper.A(parameters)), null, cancellationToken).ConfigureAwait(false);
   // A different instance_id means the endpoint now answers for another service instance, so every
   // flow stops here before signing anything.
   if (RequireString(response, "instance_id") != instanceId) { throw new InvalidOperationException("服务实例已变化，请重新确认服务"); }
   object customPackages;
   // Only a boolean true enables the flag; a missing key or any other type resets it to false.
   supportsCustomPackages = response.TryGetValue("custom_packages", out customPackages) && customPackages is bool && (bool)customPackages;
   Protocol.BuildChallengeSignature(instanceId, "enroll", RequireString(response, "challenge_id"), RequireString(response, "challenge"), new string('0', 64), "POST", "/v2/devices/enroll", new byte[0]);
   return response;
        }
        internal async Task VerifyServerAsync(CancellationToken cancellationToken) {
   Dictionary<string,object> info = await api.A("GET", "/v2/info", new byte[0], null, cancellationToken).ConfigureAwait(false);
            object protocolMajor;
            object protocolMinor;
            // Both versions must be boxed int; any other numeric type fails this check and throws.
            if (info == null || !info.TryGetValue("protocol_major", out protocolMajor) || !info.TryGetValue("protocol_minor", out protocolMinor) || !(protocolMajor is int) || !(protocolMinor is int)) {
                throw new ArgumentException("服务协议版本字段不合法");
            }
            ProtocolChecker.A((int)protocolMajor, (int)protocolMinor, RequireString(info, "min_client_version"));
            if (RequireString(info, "instance_id") != instanceId) { throw new InvalidOperationException("服务实例已变化，请重新确认服务"); }
            object customPackages;
            supportsCustomPackages = info.TryGetValue("custom_packages", out customPackages) && customPackages is bool && (bool)customPackages;
            // Set last, so an exception from any check above leaves it false and the next
            // challenge request verifies again.
            serverVerified = true;
        }
        /// <summary>
        /// Adapts a DeviceKey to the fingerprint-and-signer form by passing its Fingerprint and
        /// SignSha256.
        /// </summary>
        internal Task<Dictionary<string, object>> SendSignedAsync(DeviceKey key, string purpose, Dictionary<string, object> challenge, Dictionary<string, object> body, CancellationToken cancellationToken) {
            if (key == null) { throw new ArgumentException(); }
            return SendSignedRequestAsync(key.Fingerprint, new Func<byte[], string>(key.SignSha256), purpose, challenge, body, cancellationToken);
        }
        /// <summary>
        /// Purpose selects the request path from a fixed table, and any purpose outside it throws.
        /// For "session" the signature input is built from instanceId, "session", the challenge id
        /// and value, the fingerprint, "POST", "/v2/auth/session" and the content bytes api.A hands
        /// to the header callback.
        /// </summary>
        internal Task<Dictionary<string, object>> SendSignedRequestAsync(string keyFingerprint, Func<byte[], string> signer, string purpose, Dictionary<string, object> challenge, Dictionary<string, object> body, CancellationToken cancellationToken) {
            Dictionary<string, string> paths = new Dictionary<string, string> { { "enroll", "/v2/devices/enroll" }, { "discover", "/v2/auth/discover" }, { "activate", "/v2/licenses/activate" }, { "session", "/v2/auth/session" }, { "capabilities", "/v2/capabilities" }, { "recovery", "/v2/recovery/requests" }, { "client_trial", "/v2/trial/claim" } };
            string requestPath;
            if (signer == null || !paths.TryGetValue(purpose, out requestPath)) { throw new ArgumentException("挑战用途不合法"); }
            // The challenge must come from the same instance this client is bound to.
            if (RequireString(challenge, "instance_id") != instanceId) { throw new InvalidOperationException("挑战实例不一致"); }
            string challengeId = RequireString(challenge, "challenge_id");
            string challengeValue = RequireString(challenge, "challenge");
            byte[] payload = Encoding.UTF8.GetBytes(JsonHelper.A(body));
            // Headers are produced inside the callback, so the signature is computed from the
            // content bytes api.A supplies rather than from the payload variable directly.
            return api.A("POST", requestPath, payload, delegate(byte[] content) {
                Dictionary<string, string> headers = new Dictionary<string, string>();
                headers.Add("X-WP-Challenge", challengeId);
                headers.Add("X-WP-Signature", signer(Protocol.BuildChallengeSignature(instanceId, purpose, challengeId, challengeValue, keyFingerprint, "POST", requestPath, content)));
                return headers; }, cancellationToken);
        }
        internal Task<string> RequestSignatureAsync(string code, string recoveryHint, bool isRecovery, Dictionary<string, object> serverInfo, CancellationToken cancellationToken) {
            return RequestSignatureWithCheckAsync(code, recoveryHint, isRecovery, serverInfo, cancellationToken, null);
        }
        /// <summary>
        /// An existing key goes through CheckRegistrationAsync, which discovers and may enroll a
        /// software key. With no key, a new one is created and enrolled. Recovery requires an
        /// existing key. For example, with isRecovery false, no stored key and a compatible server,
        /// a key is created with the compatible flag and enrolled. The result is accepted only if
        /// the server reports registered as true.
        /// </summary>
        internal async Task<string> RequestSignatureWithCheckAsync(string code, string recoveryHint, bool isRecovery, Dictionary<string, object> serverInfo, CancellationToken cancellationToken, Func<bool, bool> confirm) {
            string normalizedCode = Protocol.NormalizeActivationCode(code);
            cancellationToken.ThrowIfCancellationRequested();
            if (RequireString(serverInfo, "instance_id") != instanceId) { throw new InvalidOperationException("服务实例已变化"); }
   // Compatibility is never considered during recovery, so recovery only loads or looks for keys
   // without it.
   bool isCompatible = !isRecovery && TpmKeyProvisioner.IsFirstActivationCompatible(serverInfo);
   bool keyFound = DeviceKey.ExistsWithFallback(instanceId, isCompatible, confirm);
            if (!keyFound && isRecovery) { throw new InvalidOperationException("无法读取原设备信息，请申请恢复"); }
   // With no key, a server that fails the compatibility check gets a 503
   // compatibility_enrollment_unavailable instead of a new key.
   if (!keyFound && !TpmKeyProvisioner.IsFirstActivationCompatible(serverInfo)) { throw new ServiceException(503, "compatibility_enrollment_unavailable", 0, null); }
   cancellationToken.ThrowIfCancellationRequested();
   // The key is disposed when the using block ends, whichever path created it.
   using (DeviceKey key = keyFound ? DeviceKey.LoadDevice(instanceId, confirm) : DeviceKey.CreateKeyInternal(instanceId, false, isCompatible, confirm)) {
                Dictionary<string, object> registration = null;
                bool recoveryFailed = false;
                try { registration = keyFound ? await CheckRegistrationAsync(key, normalizedCode, recoveryHint, isRecovery, cancellationToken).ConfigureAwait(false) : await EnrollDeviceAsync(key, normalizedCode, recoveryHint, true, cancellationToken).ConfigureAwait(false); }
                catch (Exception error) {
                    // A cancelled token replaces the caught error with OperationCanceledException.
                    cancellationToken.ThrowIfCancellationRequested();
                    // Non-transient errors and revoked access propagate. Transient ones fall
                    // through to a registration check, because the first request may have reached
                    // the server.
                    if (!IsTransient(error) || ServiceException.IsAccessRevoked(error)) { throw; }
                    recoveryFailed = true;
                }
                if (recoveryFailed) { registration = await CheckRegistrationAsync(key, normalizedCode, recoveryHint, isRecovery, cancellationToken).ConfigureAwait(false); }
                object registeredValue;
                // Only a boolean true for registered is accepted; anything else throws instead of
                // returning a device id.
                if (!registration.TryGetValue("registered", out registeredValue) || !(registeredValue is bool) || !(bool)registeredValue) { throw new InvalidOperationException("原设备信息登记未确认，不创建新的设备信息"); }
                string deviceId = RequireString(registration, "device_id");
                new AccessCredential(instanceId, instanceId, deviceId, 1L);
                return deviceId; }
        }
        /// <summary>
        /// Requests a discover challenge for the key's SPKI, then posts a signed body with the
        /// SPKI, the optional cursor and the custom-packages flag.
        /// </summary>
        internal async Task<Dictionary<string, object>> DiscoverDevicesAsync(DeviceKey key, string cursor, CancellationToken cancellationToken) {
            var discoverBody = new Dictionary<string, object> { { "spki", key.Spki } };
            if (!string.IsNullOrEmpty(cursor)) {
                new AccessCredential(cursor, cursor, cursor, 1L);
                discoverBody.Add("cursor", cursor);
            }
            var discoveryInfo = await EnrollWithChallengeAsync(new Dictionary<string, object> { { "purpose", "discover" }, { "spki", key.Spki } }, cancellationToken).ConfigureAwait(false);
            // Read after the challenge call, so the flag reflects the latest server response.
            if (supportsCustomPackages) { discoverBody.Add("supports_custom_packages", true); }
            return await SendSignedAsync(key, "discover", discoveryInfo, discoverBody, cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Accepts a boxed int or long within 1 to 999999999999 inclusive. For example, 1700000000
        /// passes, while 0, negatives and 1700000000000 throw.
        /// </summary>
        private static long ReadServerTime(Dictionary<string,object> challenge) {
            object value;
            // && binds tighter than ||, so this reads as a missing key, or a value that is neither
            // int nor long.
            if (!challenge.TryGetValue("server_time", out value) || !(value is int) && !(value is long)) { throw new ArgumentException("认证时间字段不合法"); }
            long serverTime = Convert.ToInt64(value);
            if (serverTime <= 0L || serverTime > 999999999999L) { throw new ArgumentException("认证时间字段不合法"); }
            return serverTime;
        }
        internal async Task<Dictionary<string, object>> SendFingerprintRequestAsync(DeviceKey key, string deviceId, string licenseId, CancellationToken cancellationToken) {
            if (key == null) { throw new ArgumentException(); }
            return await OpenSessionAsync(key.Fingerprint, new Func<byte[], string>(key.SignSha256), deviceId, licenseId, cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Fetches a session challenge for the device and license, then sends a signed body whose
        /// risk report uses that challenge's server_time.
        /// </summary>
        internal async Task<Dictionary<string, object>> OpenSessionAsync(string fingerprint, Func<byte[], string> signer, string deviceId, string licenseId, CancellationToken cancellationToken) {
            if (signer == null) { throw new ArgumentException(); }
            new AccessCredential(instanceId, licenseId, deviceId, 1L);
            Dictionary<string, object> challengeInfo = await EnrollWithChallengeAsync(new Dictionary<string, object> { { "purpose", "session" }, { "device_id", deviceId }, { "license_id", licenseId } }, cancellationToken).ConfigureAwait(false);
            var sessionBody = new Dictionary<string, object> { { "device_id", deviceId }, { "license_id", licenseId }, { "risk_report", VirtualMachineRiskReport.BuildRiskReport(ReadServerTime(challengeInfo)) } };
            if (supportsCustomPackages) { sessionBody.Add("supports_custom_packages", true); }
            return await SendSignedRequestAsync(fingerprint, signer, "session", challengeInfo, sessionBody, cancellationToken).ConfigureAwait(false);
        }
        internal async Task<Dictionary<string, object>> CheckDeviceAsync(DeviceKey key, string deviceId, string code, CancellationToken cancellationToken) {
            if (key == null) { throw new ArgumentException(); }
            return await ActivateDeviceAsync(key.Fingerprint, new Func<byte[], string>(key.SignSha256), deviceId, code, cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Validates before contacting the server. The SPKI must decode to 256–4096 bytes and
        /// re-encode to the identical string, so non-canonical base64 is rejected, and invalid
        /// base64 throws from Convert. A recovery hint, if given, must be exactly 64 lowercase hex
        /// characters. The signing fingerprint is the SHA-256 hex of the decoded SPKI, and device
        /// info is collected before the challenge is requested.
        /// </summary>
        internal async Task<Dictionary<string, object>> EnrollDeviceCoreAsync(string spki, Func<byte[], string> signer, string code, string recoveryHint, bool confirmed, CancellationToken cancellationToken) {
            if (!confirmed || signer == null) { throw new InvalidOperationException("设备登记需要明确确认"); }
   string codeDigest = Protocol.NormalizeActivationCode(code);
   byte[] publicKeyBytes = Convert.FromBase64String(spki);
   if (publicKeyBytes.Length < 256 || publicKeyBytes.Length > 4096 || Convert.ToBase64String(publicKeyBytes) != spki) { throw new ArgumentException("登记公钥编码不合法"); }
   if (recoveryHint != null && !System.Text.RegularExpressions.Regex.IsMatch(recoveryHint, "\\A[0-9a-f]{64}\\z")) { throw new ArgumentException("恢复线索格式不合法"); }
   var deviceInfo = GetDeviceInfo();
   var enrollInfo = await EnrollWithChallengeAsync(new Dictionary<string, object> { { "purpose", "enroll" }, { "platform", "windows" } }, cancellationToken).ConfigureAwait(false);
   var enrollBody = new Dictionary<string, object> { { "code", codeDigest }, { "platform", "windows" }, { "spki", spki }, { "risk_report", VirtualMachineRiskReport.BuildRiskReport(ReadServerTime(enrollInfo)) }, { "device_info", deviceInfo } };
   if (recoveryHint != null) { enrollBody.Add("recovery_hint", recoveryHint); }
   return await SendSignedRequestAsync(Protocol.Sha256Hex(publicKeyBytes), signer, "enroll", enrollInfo, enrollBody, cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Enrolls only when the server explicitly returns registered false, this is not a recovery
        /// and the key is in the Microsoft Software Key Storage Provider. Every other response,
        /// including one without registered, is returned unchanged for the caller to judge.
        /// </summary>
        internal async Task<Dictionary<string, object>> CheckRegistrationAsync(DeviceKey key, string code, string recoveryHint, bool isRecovery, CancellationToken cancellationToken) {
   var registrationInfo = await DiscoverDevicesAsync(key, null, cancellationToken).ConfigureAwait(false);
            object registeredValue;
            if (registrationInfo.TryGetValue("registered", out registeredValue) && registeredValue is bool && (bool)registeredValue == false && !isRecovery && key.Provider == "Microsoft Software Key Storage Provider") {
                return await EnrollDeviceAsync(key, code, recoveryHint, true, cancellationToken).ConfigureAwait(false);
            }
            return registrationInfo;
        }
        internal Task<Dictionary<string, object>> RecoverDeviceAsync(DeviceKey key, string newDeviceId, string code, string operationId, string explanation, CancellationToken cancellationToken) {
            if (key == null) { throw new ArgumentException(); }
            return RecoverDeviceCoreAsync(key.Spki, new Func<byte[], string>(key.SignSha256), newDeviceId, code, operationId, explanation, cancellationToken);
        }
        /// <summary>
        /// The explanation must be non-blank and at most 1000 characters. The SPKI passes the same
        /// round-trip and size check as enrollment. The challenge request carries only the SHA-256
        /// hex of the ASCII normalized code, while the signed body carries the normalized code
        /// itself. The result goes to ApplicationClient.A before it is returned.
        /// </summary>
        internal async Task<Dictionary<string, object>> RecoverDeviceCoreAsync(string spki, Func<byte[], string> signer, string newDeviceId, string code, string operationId, string explanation, CancellationToken cancellationToken) {
            if (signer == null) { throw new ArgumentException(); }
            new AccessCredential(instanceId, operationId, newDeviceId, 1L);
            if (string.IsNullOrWhiteSpace(explanation) || explanation.Length > 1000) { throw new ArgumentException("请填写恢复原因（最多1000字）"); }
            byte[] publicKeyBytes = Convert.FromBase64String(spki);
            if (publicKeyBytes.Length < 256 || publicKeyBytes.Length > 4096 || Convert.ToBase64String(publicKeyBytes) != spki) { throw new ArgumentException("恢复公钥编码不合法"); }
            string codeDigest = Protocol.NormalizeActivationCode(code);
            Dictionary<string, object> recoveryInfo = await EnrollWithChallengeAsync(new Dictionary<string, object> { { "purpose", "recovery" }, { "new_device_id", newDeviceId }, { "code_digest", Protocol.Sha256Hex(Encoding.ASCII.GetBytes(codeDigest)) } }, cancellationToken).ConfigureAwait(false);
            var submitBody = new Dictionary<string, object> { { "code", codeDigest }, { "new_device_id", newDeviceId }, { "spki", spki }, { "operation_id", operationId }, { "risk_report", VirtualMachineRiskReport.BuildRiskReport(ReadServerTime(recoveryInfo)) }, { "explanation", explanation } };
            Dictionary<string, object> recoveryResult = await SendSignedRequestAsync(Protocol.Sha256Hex(publicKeyBytes), signer, "recovery", recoveryInfo, submitBody, cancellationToken).ConfigureAwait(false);
            ApplicationClient.A(recoveryResult);
            return recoveryResult;
        }
        internal Task<Dictionary<string, object>> ActivateDeviceAsync(string fingerprint, Func<byte[], string> signer, string deviceId, string code, CancellationToken cancellationToken) {
            // A fresh one-element slot means the body is built once for this single attempt.
            return ActivateCoreAsync(fingerprint, signer, deviceId, code, new Dictionary<string, object>[] { null }, cancellationToken);
        }
        /// <summary>
        /// Each call requests a new challenge, but the body is built only when the slot is empty.
        /// With a shared slot, a retry reuses the first attempt's device_info and risk report, the
        /// latter tied to the first challenge's server time, under a new challenge id and
        /// signature.
        /// </summary>
        private async Task<Dictionary<string, object>> ActivateCoreAsync(string fingerprint, Func<byte[], string> signer, string deviceId, string code, Dictionary<string, object>[] resultSlot, CancellationToken cancellationToken) {
            if (signer == null) { throw new ArgumentException(); }
   new AccessCredential(instanceId, instanceId, deviceId, 1L);
   string codeDigest = Protocol.NormalizeActivationCode(code);
   Dictionary<string,object> activationInfo = await EnrollWithChallengeAsync(new Dictionary<string, object> { { "purpose", "activate" }, { "device_id", deviceId }, { "code_digest", Protocol.Sha256Hex(Encoding.ASCII.GetBytes(codeDigest)) } }, cancellationToken).ConfigureAwait(false);
   if (resultSlot[0] == null) {
    resultSlot[0] = new Dictionary<string,object> { { "device_id", deviceId }, { "code", codeDigest }, { "risk_report", VirtualMachineRiskReport.BuildRiskReport(ReadServerTime(activationInfo)) }, { "device_info", this.GetDeviceInfo() } };
    if (supportsCustomPackages) { resultSlot[0].Add("supports_custom_packages", true); }
   }
   return await SendSignedRequestAsync(fingerprint, signer, "activate", activationInfo, resultSlot[0], cancellationToken).ConfigureAwait(false);
        }
        internal async Task<Dictionary<string, object>> EnrollDeviceAsync(DeviceKey key, string code, string recoveryHint, bool confirmed, CancellationToken cancellationToken) {
            if (key == null || !confirmed) { throw new InvalidOperationException("设备登记需要明确确认"); }
            // Only software-provider keys may be enrolled this way; any other provider throws
            // rather than re-enrolling as a software device.
            if (key.Provider != "Microsoft Software Key Storage Provider") { throw new InvalidOperationException("不能将原硬件密钥自动改为软件设备登记"); }
            return await EnrollDeviceCoreAsync(key.Spki, new Func<byte[], string>(key.SignSha256), code, recoveryHint, confirmed, cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Normalizes the code once and shares one result slot, so the first activation and any
        /// retry send the same body.
        /// </summary>
        internal Task<Dictionary<string, object>> ExecuteWithRetryAsync(DeviceKey key, string deviceId, string code, CancellationToken cancellationToken, Action<Exception> onError) {
            if (key == null) { throw new ArgumentException(); }
            string codeDigest = Protocol.NormalizeActivationCode(code);
            var resultSlot = new Dictionary<string, object>[] { null };
            // The fallback is an unpaged discover with the same key, used to confirm registration
            // before retrying activation.
            return ExecuteWithRetryCoreAsync(() => ActivateCoreAsync(key.Fingerprint, new Func<byte[], string>(key.SignSha256), deviceId, codeDigest, resultSlot, cancellationToken), () => DiscoverDevicesAsync(key, null, cancellationToken), deviceId, cancellationToken, onError);
        }
        /// <summary>
        /// Counts HttpRequestException, IOException and TaskCanceledException as transient, plus
        /// ServiceException status 408, 429 or any status of 500 and above. For example, 503 is
        /// retried and 404 is not.
        /// </summary>
        private static bool IsTransient(Exception error) {
            ServiceException serviceError = error as ServiceException;
            if (serviceError == null) { return error is HttpRequestException || error is IOException || error is TaskCanceledException; }
            return serviceError.HttpStatus == 408 || serviceError.HttpStatus == 429 || serviceError.HttpStatus >= 500;
        }
        /// <summary>
        /// Runs the primary action at most twice. After a transient failure, the fallback must
        /// report registered as true with the same device_id, or a 503 activation_result_unknown is
        /// thrown. A failure of the second attempt propagates with no further retry.
        /// </summary>
        internal static async Task<Dictionary<string,object>> ExecuteWithRetryCoreAsync(Func<Task<Dictionary<string,object>>> primaryAction, Func<Task<Dictionary<string,object>>> fallbackAction, string deviceId, CancellationToken cancellationToken, Action<Exception> onError) {
            try { return await primaryAction().ConfigureAwait(false); }
            catch (Exception error) {
                if (onError != null) {
                    // The callback only observes; its own exceptions are swallowed so they cannot
                    // replace the original error.
                    try { onError(error); }
                    catch (Exception) {}
                }
                cancellationToken.ThrowIfCancellationRequested();
                // A bare throw keeps the original exception and stack for non-transient errors and
                // revoked access.
                if (!IsTransient(error) || ServiceException.IsAccessRevoked(error)) { throw; }
            }
            Dictionary<string,object> registrationInfo = await fallbackAction().ConfigureAwait(false);
            object registeredValue;
            if (!registrationInfo.TryGetValue("registered", out registeredValue) || !(registeredValue is bool) || !(bool)registeredValue || RequireString(registrationInfo, "device_id") != deviceId) { throw new ServiceException(503, "activation_result_unknown", 0, null); }
            cancellationToken.ThrowIfCancellationRequested();
            return await primaryAction().ConfigureAwait(false);
        }
 }
}
