/*
 * Holds instance, license and device ids, each exactly 32 lowercase hex characters, and a binding
 * version of at least 1; other code also builds it only to validate such ids. Two bindings count
 * as the same only when all four fields match.
 */
using System;
using System.Text.RegularExpressions;

namespace Licensing {
internal sealed class LicenseBinding
{
	internal readonly string InstanceId;
	internal readonly string LicenseId;
	internal readonly string DeviceId;
	internal readonly long BindingVersion;

	internal LicenseBinding(string instance_id, string license_id, string device_id, long epoch)
	{
		string[] ids = new string[3] {
			instance_id,
			license_id,
			device_id
		};
		foreach (string str in ids)
		{
			if (str == null || !Regex.IsMatch(str, "\\A[0-9a-f]{32}\\z"))
				throw new ArgumentException("授权绑定不合法");
		}
		if (epoch < 1L)
			throw new ArgumentException("授权绑定版本不合法");
		this.InstanceId = instance_id;
		this.LicenseId = license_id;
		this.DeviceId = device_id;
		this.BindingVersion = epoch;
	}

	internal void EnsureSameBinding(LicenseBinding expected)
	{
		if (expected == null || this.InstanceId != expected.InstanceId || this.LicenseId != expected.LicenseId || this.DeviceId != expected.DeviceId || this.BindingVersion != expected.BindingVersion)
			throw new InvalidOperationException("任务授权绑定已变化，请恢复原授权或明确重新分配任务");
	}

	internal string ChooseEndpoint(string requested, string selected, LicenseBinding expected)
	{
		// E.g. a saved selection whose binding is equal yields its endpoint, while a null or
		// different binding falls back to the requested endpoint.
		if (expected != null && this.InstanceId == expected.InstanceId && this.LicenseId == expected.LicenseId && this.DeviceId == expected.DeviceId && this.BindingVersion == expected.BindingVersion)
			return selected;
		return requested;
	}
}
}
