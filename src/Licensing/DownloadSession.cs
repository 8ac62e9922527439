/*
 * Wraps an opened license session so that requests sent through the retrying sender carry
 * signatures made from the session and binding. When built with ownsResources, it also owns the
 * device key and the sender and releases them on Dispose; otherwise the caller keeps them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Feedback;

namespace Licensing {
internal sealed class DownloadSession : IDisposable
{
	private readonly RequestSender sender;
	private readonly LicenseSession session;
	internal readonly LicenseBinding Binding;
	private readonly DeviceKey deviceKey;
	private readonly bool ownsResources;

	internal DownloadSession(RequestSender sender, DeviceKey key, LicenseBinding binding, Dictionary<string, object> response, bool ownsResources = false)
	{
		if (sender == null || key == null || binding == null)
			throw new ArgumentException();
		this.sender = sender;
		this.Binding = binding;
		// The device key supplies the signer for opening the session. The key is stored only when
		// owned, so Dispose never disposes a key that belongs to the caller.
		this.session = LicenseSession.Open(response, binding, new Func<byte[], string>(key.SignData));
		this.ownsResources = ownsResources;
		if (ownsResources)
			this.deviceKey = key;
	}

	internal Task<Dictionary<string, object>> RequestJsonAsync(string method, string path, Dictionary<string, object> body, CancellationToken cancellationToken)
	{
		// A null body is sent as zero bytes; any other body is sent as serialized JSON in UTF-8.
		byte[] body1 = body == null ? new byte[0] : Encoding.UTF8.GetBytes(JsonHelper.SerializeJson(body));
		return this.RequestRawAsync(method, path, body1, cancellationToken);
	}

	internal Task<Dictionary<string, object>> RequestRawAsync(string method, string path, byte[] body, CancellationToken cancellationToken)
	{
		// Signing is handed to the sender as a callback over method, path and payload instead of
		// headers computed here.
		return this.sender.SendWithRetryAsync(method, path, body, new Func<byte[], Dictionary<string, string>>(delegate(byte[] payload) { return this.session.SignRequest(this.Binding, method, path, payload); }), cancellationToken);
	}

	internal long GetServerTime()
	{
		return this.session.GetServerTime();
	}

	public void Dispose()
	{
		this.session.Dispose();
		if (this.deviceKey != null)
			this.deviceKey.Dispose();
		if (!this.ownsResources)
			return;
		this.sender.Dispose();
	}
}
}
