using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using Feedback;

namespace Licensing {
/// <summary>
/// Holds the secret and the clock of one /v2/auth/session reply. Every request of the session is
/// signed with the device key over the secret, the device id, the server time and a fresh nonce.
/// </summary>
internal sealed class LicenseSession : IDisposable
{
	private readonly LicenseBinding binding;
	private readonly Func<byte[], string> sign;
	private readonly long serverTime;
	private readonly Stopwatch elapsed;
	private char[] secret;

	private LicenseSession(LicenseBinding binding, string secret, long serverTime, Func<byte[], string> sign)
	{
		this.binding = binding;
		this.secret = secret.ToCharArray();
		this.serverTime = serverTime;
		this.sign = sign;
		this.elapsed = Stopwatch.StartNew();
	}

	/// <summary>
	/// The reply's authorization must be the binding the session was opened for; its secret is a
	/// 43-character base64url token and its server_time a positive count of at most 12 digits.
	/// </summary>
	internal static LicenseSession Open(Dictionary<string, object> response, LicenseBinding binding, Func<byte[], string> sign)
	{
		if (response == null || binding == null || sign == null)
			throw new ArgumentException();
		object authorization;
		if (!response.TryGetValue("authorization", out authorization) || !(authorization is Dictionary<string, object>))
			throw new IOException("激活会话授权缺失");
		LicenseBinding granted = new QuotaSummary(binding.InstanceId, (Dictionary<string, object>)authorization).Binding;
		if (granted.LicenseId != binding.LicenseId || granted.DeviceId != binding.DeviceId || granted.BindingVersion != binding.BindingVersion)
			throw new IOException("激活会话授权不一致");
		object token;
		object time;
		if (!response.TryGetValue("session_token", out token) || !(token is string) ||
			!response.TryGetValue("server_time", out time) || !(time is int || time is long) || Convert.ToInt64(time) <= 0L || Convert.ToInt64(time) > 999999999999L)
			throw new IOException("激活会话字段不合法");
		// Built once with placeholder time and nonce only for the checks it makes on the token.
		ActivationProtocol.BuildRequestMessage((string)token, binding.DeviceId, "GET", "/v2/info", "1", new string('0', 32), new byte[0], false);
		return new LicenseSession(binding, (string)token, Convert.ToInt64(time), sign);
	}

	/// <summary>
	/// Builds fresh headers for each call, so a retried request gets a new time and nonce.
	/// </summary>
	internal Dictionary<string, string> SignRequest(LicenseBinding binding, string method, string path, byte[] body)
	{
		char[] current = this.secret;
		if (current == null)
			throw new ObjectDisposedException("LicenseSession");
		this.binding.EnsureSameBinding(binding);
		string token = new string(current);
		string timestamp = this.GetServerTime().ToString(CultureInfo.InvariantCulture);
		byte[] random = new byte[16];
		using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
		{
			generator.GetBytes(random);
		}
		string nonce = BitConverter.ToString(random).Replace("-", "").ToLowerInvariant();
		return new Dictionary<string, string>()
		{
			{ "Authorization", "Session " + token },
			{ "X-WP-Device", binding.DeviceId },
			{ "X-WP-Time", timestamp },
			{ "X-WP-Nonce", nonce },
			{ "X-WP-Signature", this.sign(ActivationProtocol.BuildRequestMessage(token, binding.DeviceId, method, path, timestamp, nonce, body, false)) }
		};
	}

	/// <summary>
	/// The server's time in Unix seconds: the reply's server_time plus the time elapsed since, so
	/// the local clock plays no part.
	/// </summary>
	internal long GetServerTime()
	{
		return this.serverTime + (long)this.elapsed.Elapsed.TotalSeconds;
	}

	public void Dispose()
	{
		char[] current = this.secret;
		this.secret = null;
		if (current != null)
			Array.Clear(current, 0, current.Length);
	}
}
}
