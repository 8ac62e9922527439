using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Feedback;
using Licensing;
using Xunit;

public class LicenseSessionTests
{
    const string Instance = "00000000000000000000000000000001";
    const string License = "00000000000000000000000000000002";
    const string Device = "00000000000000000000000000000003";

    static Dictionary<string, object> Reply(string token, string licenseId)
    {
        return new Dictionary<string, object> {
            { "permission", "normal" },
            { "session_token", token },
            { "server_time", 1700000000 },
            { "authorization", new Dictionary<string, object> {
                { "id", licenseId }, { "device_id", Device }, { "binding_version", 1 }, { "package", "single" },
                { "state", "active" }, { "limit", 1 }, { "used", 0 }, { "reserved", 0 }, { "remaining", 1 },
                { "quota_revision", 1 }, { "period_key", "lifetime" } } }
        };
    }

    /// <summary>
    /// 32 random bytes in base64url without padding: 44 characters less the one '=' leaves 43.
    /// </summary>
    static string NewToken()
    {
        byte[] bytes = new byte[32];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    [Fact]
    public void EachRequestIsSignedWithTheDeviceKeyOverTheSessionSecret()
    {
        // A software RSA key stands in for the device key, which needs Windows CNG.
        using (RSA deviceKey = RSA.Create())
        {
            deviceKey.KeySize = 2048;
            string token = NewToken();
            var binding = new LicenseBinding(Instance, License, Device, 1);
            // The signer returns a base64 RSA PKCS#1 signature over SHA-256.
            var session = LicenseSession.Open(Reply(token, License), binding, data => Convert.ToBase64String(deviceKey.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
            byte[] body = Encoding.UTF8.GetBytes("{\"share_ref\":\"x\"}");

            Dictionary<string, string> headers = session.SignRequest(binding, "POST", "/v2/licenses/preflight", body);

            // Exactly these five headers, compared in ordinal order.
            Assert.Equal(new[] { "Authorization", "X-WP-Device", "X-WP-Nonce", "X-WP-Signature", "X-WP-Time" }, headers.Keys.OrderBy(key => key, StringComparer.Ordinal));
            Assert.Equal("Session " + token, headers["Authorization"]);
            Assert.Equal(Device, headers["X-WP-Device"]);
            // The time is the server's, not this machine's clock.
            Assert.InRange(long.Parse(headers["X-WP-Time"]), 1700000000L, 1700000005L);
            Assert.InRange(session.GetServerTime(), long.Parse(headers["X-WP-Time"]), long.Parse(headers["X-WP-Time"]) + 1);
            // The message is rebuilt from the sent headers so the signature is checked
            // independently of the session.
            byte[] message = ActivationProtocol.BuildRequestMessage(token, Device, "POST", "/v2/licenses/preflight", headers["X-WP-Time"], headers["X-WP-Nonce"], body, false);
            Assert.True(deviceKey.VerifyData(message, Convert.FromBase64String(headers["X-WP-Signature"]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            // A retry gets a fresh nonce.
            Assert.NotEqual(headers["X-WP-Nonce"], session.SignRequest(binding, "POST", "/v2/licenses/preflight", body)["X-WP-Nonce"]);

            // A disposed session refuses to sign.
            session.Dispose();
            Assert.Throws<ObjectDisposedException>(() => session.SignRequest(binding, "GET", "/v2/licenses/current", new byte[0]));
        }
    }

    [Fact]
    public void ReplyForAnotherLicenceOrWithABadSecretIsRefused()
    {
        var binding = new LicenseBinding(Instance, License, Device, 1);
        Func<byte[], string> sign = data => "";
        // A reply for a different license id is refused.
        Assert.Throws<IOException>(() => LicenseSession.Open(Reply(NewToken(), "00000000000000000000000000000009"), binding, sign));
        // A token as short as "short" is rejected as an argument.
        Assert.Throws<ArgumentException>(() => LicenseSession.Open(Reply("short", License), binding, sign));
        // A reply without server_time is refused.
        var noTime = Reply(NewToken(), License);
        noTime.Remove("server_time");
        Assert.Throws<IOException>(() => LicenseSession.Open(noTime, binding, sign));
    }
}
