/*
 * Collects a small report of machine and Windows details as strings under fixed names, sized for
 * JSON. CollectDeviceInfo queries RtlGetVersion once and passes a reader closure to
 * BuildDeviceInfo. BuildDeviceInfo asks for each name in Names order, cleans the value with
 * SanitizeValue and stores it through Bounded, which keeps the serialized report within 4096 UTF-8
 * bytes. A field whose reader throws or returns nothing is left out, and device_name falls back to
 * manufacturer plus model. Because BuildDeviceInfo accepts any reader, other value sources can be
 * passed in.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace Feedback
{
    internal static class DeviceInfo
    {
        private const string NTVersion = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion";
        [DllImport("ntdll.dll", CharSet = CharSet.Unicode)] private static extern int RtlGetVersion(ref OsVersionInfo version);
        [DllImport("kernel32.dll")] private static extern void GetNativeSystemInfo(out NativeSystemInfo information);
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OsVersionInfo
        {
            internal int Size, MajorVersion, MinorVersion, BuildNumber, PlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] internal string ServicePack;
            internal ushort ServicePackMajor, ServicePackMinor, SuiteMask;
            internal byte ProductType, Reserved;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeSystemInfo
        {
            internal ushort ProcessorArchitecture, Reserved;
            internal uint PageSize;
            internal IntPtr MinimumApplicationAddress, MaximumApplicationAddress;
            internal IntPtr ActiveProcessorMask;
            internal uint NumberOfProcessors, ProcessorType;
            internal uint AllocationGranularity;
            internal ushort ProcessorLevel, ProcessorRevision;
        }
        private static object Registry(string key, string value)
        {
            // Uses the 64-bit registry view on 64-bit Windows, so a 32-bit process reads the real
            // keys rather than redirected ones. A missing subkey or missing value yields null.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
            using (RegistryKey item = baseKey.OpenSubKey(key, false)) return item == null ? null : item.GetValue(value);
        }
        private static string StringRegistry(string key, string value) { return Registry(key, value) as string; }
        private static OsVersionInfo? Windows()
        {
            // RtlGetVersion needs Size set before the call. A nonzero status or any exception
            // yields null, and callers then fall back to registry values.
            try { OsVersionInfo v = new OsVersionInfo(); v.Size = Marshal.SizeOf(typeof(OsVersionInfo));
                return RtlGetVersion(ref v) == 0 ? (OsVersionInfo?)v : null; } catch (Exception) { return null; }
        }
        private static string Value(string name, OsVersionInfo? version)
        {
            switch (name)
            {
                case "device_name": try { return Environment.MachineName; } catch (Exception) { return Environment.GetEnvironmentVariable("COMPUTERNAME"); }
                case "manufacturer": return StringRegistry("HARDWARE\\DESCRIPTION\\System\\BIOS", "SystemManufacturer");
                case "model": return StringRegistry("HARDWARE\\DESCRIPTION\\System\\BIOS", "SystemProductName");
                case "os_name":
                    // ProductType 1 marks a workstation edition. Windows 11 still reports major
                    // version 10, so the build number separates the two: build 22631 gives
                    // "Windows 11" and 19045 gives "Windows 10". Server editions and failed
                    // version lookups use the registry ProductName instead.
                    return version.HasValue && version.Value.ProductType == 1 && version.Value.MajorVersion == 10
                        ? (version.Value.BuildNumber >= 22000 ? "Windows 11" : "Windows 10")
                        : StringRegistry(NTVersion, "ProductName");
                case "os_version":
                    // Tries DisplayVersion first, then ReleaseId, then major.minor from
                    // RtlGetVersion, and finally the registry CurrentVersion string.
                    string release = StringRegistry(NTVersion, "DisplayVersion") ?? StringRegistry(NTVersion, "ReleaseId");
                    if (!string.IsNullOrWhiteSpace(release)) return release;
                    return version.HasValue ? version.Value.MajorVersion.ToString(System.Globalization.CultureInfo.InvariantCulture) + "." + version.Value.MinorVersion.ToString(System.Globalization.CultureInfo.InvariantCulture) : StringRegistry(NTVersion, "CurrentVersion");
                case "os_build":
                    string build = version.HasValue ? version.Value.BuildNumber.ToString(System.Globalization.CultureInfo.InvariantCulture) : StringRegistry(NTVersion, "CurrentBuildNumber");
                    // UBR is appended only when it reads as a non-negative int and a build exists.
                    // For example, 19045 with UBR 3803 gives "19045.3803". A failed read keeps the
                    // plain build.
                    try { object ubr = Registry(NTVersion, "UBR"); if (ubr is int && (int)ubr >= 0 && !string.IsNullOrEmpty(build)) build += "." + ((int)ubr).ToString(System.Globalization.CultureInfo.InvariantCulture); } catch (Exception) { }
                    return build;
                case "architecture":
                    // GetNativeSystemInfo reports the machine's own architecture even when the
                    // process runs under emulation. Codes not listed return null, so the field is
                    // dropped.
                    NativeSystemInfo information; GetNativeSystemInfo(out information);
                    switch (information.ProcessorArchitecture)
                    {
                        case 0: return "x86";
                        case 5: return "ARM";
                        case 6: return "IA64";
                        case 9: return "x64";
                        case 12: return "ARM64";
                        default: return null;
                    }
                case "client_version": return UpdateManager.Installed;
                default: return null;
            }
        }
        /// <summary>
        /// The version is read once and shared by every field lookup, so RtlGetVersion is not
        /// called per name.
        /// </summary>
        internal static Dictionary<string, object> CollectDeviceInfo() { OsVersionInfo? version = Windows(); return BuildDeviceInfo(name => Value(name, version)); }
        internal static Dictionary<string, object> BuildDeviceInfo(Func<string, string> read)
        {
            Dictionary<string, object> report = new Dictionary<string, object>();
            // A null reader gives an empty report instead of throwing.
            if (read == null) return report;
            foreach (string name in Names)
            {
                // Each field is isolated, so one failing source does not lose the others. A null
                // value makes Bounded remove a key that was never added, so nothing is stored.
                try { Bounded(report, name, SanitizeValue(read(name))); } catch (Exception) { }
            }
            object manufacturer, model;
            // If manufacturer and model are both missing, null + " " + null gives " ". That trims
            // to "", SanitizeValue turns it into null, and no device_name is stored.
            if (!report.ContainsKey("device_name"))
            {
                report.TryGetValue("manufacturer", out manufacturer); report.TryGetValue("model", out model);
                Bounded(report, "device_name", SanitizeValue(((string)manufacturer + " " + (string)model).Trim()));
            }
            return report;
        }
        private static void Bounded(Dictionary<string, object> report, string name, string value)
        {
            // Stores the value, serializes the whole report and, while it is over 4096 bytes,
            // drops one character from the end and tries again. If the value shrinks to empty, the
            // key is removed. Fields stored earlier keep their full text, so later names in Names
            // are the ones that get shortened or dropped.
            while (!string.IsNullOrEmpty(value))
            {
                report[name] = value;
                if (System.Text.Encoding.UTF8.GetByteCount(JsonHelper.SerializeJson(report)) <= 4096) return;
                int index = value.Length - 1;
                // If the value ends with a surrogate pair, index first points at the low half;
                // stepping back one more cuts the pair as a unit, so no lone surrogate is left.
                if (index > 0 && char.IsHighSurrogate(value[index - 1])) index--;
                value = value.Substring(0, index);
            }
            report.Remove(name);
        }
        internal static string SanitizeValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            System.Text.StringBuilder trimmed = new System.Text.StringBuilder(); int count = 0;
            // count counts code points, with a surrogate pair counting as one, so at most 160 are
            // kept no matter how long the input is.
            for (int index = 0; index < value.Length && count < 160; index++)
            {
                char current = value[index];
                // Control characters are dropped rather than replaced, so "A\tB" becomes "AB".
                if (char.IsControl(current)) continue;
                if (char.IsHighSurrogate(current))
                {
                    // A high surrogate without a following low surrogate is skipped; a valid pair
                    // is copied and both chars are consumed.
                    if (index + 1 >= value.Length || !char.IsLowSurrogate(value[index + 1])) continue;
                    trimmed.Append(current); trimmed.Append(value[++index]); count++; continue;
                }
                if (char.IsLowSurrogate(current)) continue;
                trimmed.Append(current); count++;
            }
            // Whitespace is trimmed after filtering, so an input of only spaces and controls gives
            // null.
            string result = trimmed.ToString().Trim(); return result.Length > 0 ? result : null;
        }
        /// <summary>
        /// The order matters: Bounded gives earlier names first claim on the 4096-byte budget.
        /// </summary>
        private static readonly string[] Names = {"device_name","os_name","os_version","os_build","architecture","client_version","manufacturer","model"};
    }
}
