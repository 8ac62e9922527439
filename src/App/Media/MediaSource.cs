/*
 * Turns user-supplied share text into canonical video links and validated catalog entries, and
 * gathers device facts for hardware binding and risk reporting. ClassifySourceUrl decides which
 * branch a link takes. ResolveVideoLink and ResolveCatalogItem normalise links, and
 * BuildCatalogEntries turns a checked catalog into selectable media rows. The device classes
 * create a TPM-backed key through CNG, derive SHA-256 identity hashes from the Windows machine
 * GUID and account SID, and report BIOS vendor and model. The two identity classes cache their
 * reader delegates in static fields on first use, and the testable variants take the reader as a
 * parameter.
 */
using System;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Globalization;
using System.Threading;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using App.Sharing;

namespace App.Media
{
    internal static class MediaSource
    {
        /// <summary>
        /// Regex alternation of the short-link hosts, escaped for use inside a pattern.
        /// </summary>
        private const string ShortLinkHosts = "b23\\.tv|bili2233\\.cn|bili22\\.cn|bili23\\.cn|bili33\\.cn";
        internal static string ClassifySourceUrl(string url)
        {
            Uri uri;
            if (!(Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.Scheme == "https" && uri.UserInfo == "" && uri.IsDefaultPort) ||
                (!(uri.Host == "www.bilibili.com") && !System.Text.RegularExpressions.Regex.IsMatch(uri.Host, "\\A(?:b23\\.tv|bili2233\\.cn|bili22\\.cn|bili23\\.cn|bili33\\.cn)\\z")))
                return "baidu";
            return "bilibili";
        }
        internal static string FormatDuration(long milliseconds)
        {
            // Negative input is clamped to zero and sub-second remainders are dropped. For
            // example, 125000 ms gives 125 s, shown as "02:05", and 3725000 ms gives 3725 s, shown
            // as "1:02:05" with unpadded hours.
            long seconds = Math.Max(0L, milliseconds) / 1000L;
            if (seconds < 3600L)
                return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}", seconds / 60L, seconds % 60L);
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", seconds / 3600L, (seconds / 60L) % 60L, seconds % 60L);
        }
        internal static Dictionary<string, object> ResolveCatalogItem(Dictionary<string, object> item, Dictionary<string, object> response)
        {
            string url = JsonHelper.GetString(item, "url");
            // Items that are not bilibili links, or that already use the full www host, pass
            // through unchanged, so only short links go on to the catalog's source URL.
            if (ClassifySourceUrl(url) != "bilibili" || new Uri(url).Host == "www.bilibili.com")
                return item;
            Dictionary<string, object> catalog = JsonHelper.GetObject(response, "catalog");
            string sourceUrl = JsonHelper.GetString(catalog, "source_url");
            Dictionary<string, object> resolved = ResolveVideoLink(sourceUrl, "");
            // The catalog must name bilibili as provider, and its source_url must already be in
            // canonical form: re-normalising it through ResolveVideoLink must give back the same
            // string, so any extra query, trailing slash or short host fails.
            if (!(JsonHelper.GetString(catalog, "provider_id") == "bilibili" && sourceUrl.StartsWith("https://www.bilibili.com/", StringComparison.Ordinal) && JsonHelper.GetString(resolved, "url") == sourceUrl))
                throw new IOException("媒体来源不合法");
            return resolved;
        }
        internal static Dictionary<string, object> ResolveVideoLink(string text, string accessCode)
        {
            // Finds the first bilibili video, bangumi or short link inside free text. After the
            // path, the lookahead requires end of text, '?', whitespace or one of the listed ASCII
            // or full-width closing punctuation marks. The optional query then runs up to the next
            // such character, so trailing prose is not captured.
            Match match = System.Text.RegularExpressions.Regex.Match(text ?? "", "https://(?:www\\.bilibili\\.com/(?:video/(?:BV[A-Za-z0-9]{10}|av[1-9][0-9]*)|bangumi/play/(?:ep|ss)[1-9][0-9]*)/?|(?:b23\\.tv|bili2233\\.cn|bili22\\.cn|bili23\\.cn|bili33\\.cn)/[A-Za-z0-9]{1,32})(?=$|[?\\s，。！？；、）】》,;!\\)\\]])(?:\\?[^\\s，。！？；、）】》,;!\\)\\]]*)?");
            if (!match.Success)
                return FallbackUrlResolver.Resolve(text, accessCode);
            Uri uri = new Uri(match.Value);
            string page = null;
            // The query pattern can take in a '#', so a fragment survives the match and is
            // rejected here.
            if (uri.Fragment != "")
                throw new IOException("视频分集参数不合法");
            // Only the "p" parameter is kept and every other query parameter is dropped. An empty
            // query splits to a single empty pair, which is skipped.
            foreach (string pair in uri.Query.TrimStart('?').Split('&'))
            {
                string[] parts = pair.Split(new[] { '=' }, 2);
                if (Uri.UnescapeDataString(parts[0]) != "p")
                    continue;
                string value = parts.Length == 2 ? Uri.UnescapeDataString(parts[1]) : "";
                int parsed;
                // p must be 1 to 6 digits with no leading zero, and a second p throws. For example
                // "?p=03" or "?p=1&p=2" fail, while "?p=3" is accepted.
                if (page != null || !System.Text.RegularExpressions.Regex.IsMatch(value, "\\A[1-9][0-9]{0,5}\\z") ||
                    !int.TryParse(value, out parsed))
                    throw new IOException("视频分集参数不合法");
                page = value;
            }
            bool isShortLink = uri.Host != "www.bilibili.com";
            // A page number is refused on bangumi paths and on short links of the /ep or /ss form,
            // since those do not take a p parameter.
            if (page != null && (uri.AbsolutePath.StartsWith("/bangumi/", StringComparison.Ordinal) ||
                (isShortLink && System.Text.RegularExpressions.Regex.IsMatch(uri.AbsolutePath, "\\A/(?:ep|ss)[1-9][0-9]*\\z"))))
                throw new IOException("视频分集参数不合法");
            return new Dictionary<string, object>
            {
                { "url", "https://" + uri.Host + uri.AbsolutePath.TrimEnd('/') + (page == null ? "" : "?p=" + page) }
            };
        }
        internal static Dictionary<string, object>[] BuildCatalogEntries(Dictionary<string, object> catalog)
        {
            if (!(JsonHelper.GetString(catalog, "provider_id") == "bilibili" && JsonHelper.GetString(catalog, "provider_type") == "video"))
                throw new IOException("视频目录平台不符");
            HashSet<string> seenIds = new HashSet<string>();
            List<Dictionary<string, object>> entries = new List<Dictionary<string, object>>();
            foreach (Dictionary<string, object> item in JsonHelper.GetObjectArray(catalog, "items"))
            {
                // The serialise-and-parse round trip gives each entry its own copy, so the fields
                // added below do not change the caller's catalog items.
                Dictionary<string, object> entry = JsonHelper.ParseObject(JsonHelper.Serialize(item));
                string id = JsonHelper.GetString(entry, "id"), title = JsonHelper.GetString(entry, "title");
                object duration;
                // Each id must match the allowed character set, be at most 128 characters long and
                // be unique. Each title must not be blank. duration_ms must be a boxed int or long
                // that is zero or more, so strings and fractional values are rejected.
                if (!System.Text.RegularExpressions.Regex.IsMatch(id, "\\A[A-Za-z0-9:_-]{1,128}\\z") || !seenIds.Add(id) ||
                    string.IsNullOrWhiteSpace(title) || !entry.TryGetValue("duration_ms", out duration) ||
                    !(duration is int || duration is long) || Convert.ToInt64(duration) < 0)
                    throw new IOException("视频目录条目不合法");
                if (JsonHelper.GetObject(entry, "media_reference").Count == 0)
                    throw new IOException("缺少媒体内容引用");
                entry["kind"] = "media";
                entry["name"] = title;
                // Colons are not allowed in paths, so an id such as "ep:12" becomes the path
                // "ep_12".
                entry["path"] = id.Replace(':', '_');
                entry["size_known"] = false;
                entries.Add(entry);
            }
            // The default selection is checked only after every entry has been read, because each
            // selected id must already be in seenIds. It must be a list, and a string or object in
            // its place is refused.
            object selection;
            if (!catalog.TryGetValue("default_selected_ids", out selection) || !(selection is IEnumerable) || selection is string || selection is IDictionary)
                throw new IOException("视频默认选择不合法");
            HashSet<string> selectedIds = new HashSet<string>();
            foreach (object element in (IEnumerable)selection)
            {
                string selectedId = element as string;
                // Each selected id must be a string, must name a known entry and may appear only
                // once. An empty list is valid and leaves every entry unselected.
                if (selectedId == null || !seenIds.Contains(selectedId) || !selectedIds.Add(selectedId))
                    throw new IOException("视频默认选择不合法");
            }
            foreach (Dictionary<string, object> each in entries)
                each["default_selected"] = selectedIds.Contains(JsonHelper.GetString(each, "id"));
            return entries.ToArray();
        }
    }
    internal static class TpmKeyProvisioner
    {
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        private static extern int NCryptOpenStorageProvider(out IntPtr provider, string providerName, int flags);
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        private static extern int NCryptCreatePersistedKey(IntPtr provider, out IntPtr key, string algorithm, string keyName, int legacyKeySpec, int flags);
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        private static extern int NCryptSetProperty(IntPtr handle, string property, byte[] value, int size, int flags);
        [DllImport("ncrypt.dll")]
        private static extern int NCryptFinalizeKey(IntPtr key, int flags);
        [DllImport("ncrypt.dll")]
        private static extern int NCryptFreeObject(IntPtr handle);
        internal static string KeyFileName(string deviceId)
        {
            // Device ids must be exactly 32 lowercase hex characters, which also keeps the key
            // name free of separators.
            if (!System.Text.RegularExpressions.Regex.IsMatch(deviceId ?? "", "\\A[0-9a-f]{32}\\z"))
                throw new ArgumentException();
            return "Wangpan.Protocol2." + deviceId + ".aik";
        }
        /// <summary>
        /// Returns false when a key under this name already exists, or when a new key was created,
        /// released and then found present. Returns true only when creation failed in a way
        /// TpmKeyGuard tolerates. An existing binding or device key throws before any native call
        /// is made.
        /// </summary>
        internal static bool EnsureHardwareKey(string deviceId, bool hasExistingBinding, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            string keyName = KeyFileName(deviceId);
            if (hasExistingBinding || DeviceKey.Exists(deviceId))
                throw new InvalidOperationException("原设备信息或绑定已经存在，不能创建新的设备信息");
            if (CngKey.Exists(keyName, PlatformProvider))
                return false;
            IntPtr provider = IntPtr.Zero, key = IntPtr.Zero;
            int status = 0;
            bool freed = true;
            // stage records which native step was running when status last changed, so a failure
            // can be judged by where it happened: Create only during key creation, General during
            // provider opening and property setting, and Complete during finalisation.
            TpmKeyGuard.TpmKeyStage stage = TpmKeyGuard.TpmKeyStage.General;
            try
            {
                status = NCryptOpenStorageProvider(out provider, PlatformProvider.Provider, 0);
                if (status == 0)
                {
                    stage = TpmKeyGuard.TpmKeyStage.Create;
                    status = NCryptCreatePersistedKey(provider, out key, "RSA", keyName, 0, 0);
                    if (status == 0)
                    {
                        stage = TpmKeyGuard.TpmKeyStage.General;
                        byte[] usagePolicy = BitConverter.GetBytes(8);
                        status = NCryptSetProperty(key, "PCP_KEY_USAGE_POLICY", usagePolicy, usagePolicy.Length, 0);
                        if (status == 0)
                        {
                            byte[] hashAlgorithm = BitConverter.GetBytes(11u);
                            status = NCryptSetProperty(key, "PCP_RSA_SCHEME_HASH_ALG", hashAlgorithm, hashAlgorithm.Length, 0);
                        }
                        if (status == 0)
                        {
                            stage = TpmKeyGuard.TpmKeyStage.Complete;
                            status = NCryptFinalizeKey(key, 0);
                        }
                    }
                }
            }
            finally
            {
                // Handles are released even when a step fails, the key before its provider. freed
                // turns false if any release reports a non-zero status.
                if (key != IntPtr.Zero)
                    freed &= NCryptFreeObject(key) == 0;
                if (provider != IntPtr.Zero)
                    freed &= NCryptFreeObject(provider) == 0;
            }
            // The native calls cannot be interrupted, so cancellation is checked again only after
            // the handles are released.
            token.ThrowIfCancellationRequested();
            // Presence is looked up afresh because a failed call may still have left a key behind.
            bool present = DeviceKey.Exists(deviceId) || CngKey.Exists(keyName, PlatformProvider);
            if (status == 0)
            {
                // A reported success still fails if a handle could not be released or if no key
                // can be found afterwards.
                if (!freed || !present)
                    throw new ServiceException(503, "hardware_preparation_failed", 0, null);
                return false;
            }
            if (!TpmKeyGuard.IsTolerated(stage, status, freed, present, hasExistingBinding))
                throw new ServiceException(503, "hardware_preparation_failed", 0, null);
            return true;
        }
        /// <summary>
        /// Always throws. The error is 503 when the capabilities do not list windows_tpm as a
        /// boolean true, and 409 asking for a client update when they do.
        /// </summary>
        internal static void RequireWindowsTpmProfile(Dictionary<string, object> capabilities)
        {
            object profiles, windowsTpm;
            var profileMap = capabilities.TryGetValue("device_proof_profiles", out profiles) ?
                profiles as Dictionary<string, object> : null;
            if (profileMap == null || !profileMap.TryGetValue("windows_tpm", out windowsTpm) || !(windowsTpm is bool) || !(bool)windowsTpm)
                throw new ServiceException(503, "windows_proof_verifier_unavailable", 0, null);
            throw new ServiceException(409, "hardware_client_update_required", 0, null);
        }
        internal static bool IsFirstActivationCompatible(Dictionary<string, object> capabilities)
        {
            object value;
            // Null capabilities, a missing flag and non-boolean values all count as not
            // compatible.
            return capabilities != null && capabilities.TryGetValue("first_activation_compatibility", out value) && value is bool && (bool)value;
        }
        private static readonly CngProvider PlatformProvider = new CngProvider("Microsoft Platform Crypto Provider");
    }
    internal static class WindowsDeviceIdentity
    {
        /// <summary>
        /// Lazily cached reader for the account SID and machine GUID, filled by
        /// ComputeCachedRecoveryHint on first use.
        /// </summary>
        private static Func<Tuple<string,string>> identityReader;
        internal static string ComputeTrialDeviceHash(string userId)
        {
            // Builds and discards an AccessCredential from userId, so any exception its
            // constructor throws stops the method before the registry is read.
            new AccessCredential(userId, userId, userId, 1L);
            // Opens the registry view that matches the operating system's bitness, so a 32-bit
            // process on 64-bit Windows still reads the 64-bit MachineGuid.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
            using (RegistryKey cryptography = baseKey.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography", false))
            {
                Guid machineGuid;
                // The GUID must be in the hyphenated "D" form and must not be empty. Unlike the
                // recovery hint, a failure here throws rather than returning null.
                if (cryptography == null || !Guid.TryParseExact(cryptography.GetValue("MachineGuid") as string, "D", out machineGuid) ||
                    machineGuid == Guid.Empty)
                    throw new IOException("无法核对试用设备");
                // Hashes a fixed label, the user id and the canonical GUID, joined by newlines, so
                // the same user on the same machine always gives the same digest.
                return Protocol.Sha256Hex(Encoding.UTF8.GetBytes("Ixrabex.WindowsTrial.1\n" + userId + "\n" + machineGuid.ToString("D")));
            }
        }
        internal static string ComputeCachedRecoveryHint(string userId)
        {
            return ComputeRecoveryHint(userId, identityReader ?? (identityReader = ReadIdentity));
        }
        internal static string ComputeRecoveryHint(string userId, Func<Tuple<string,string>> read)
        {
            // The argument checks run outside the try, so their exceptions reach the caller
            // instead of becoming a null result.
            new AccessCredential(userId, userId, userId, 1L);
            if (read == null)
                throw new ArgumentNullException("read");
            try
            {
                Tuple<string,string> identity = read();
                Guid machineGuid;
                SecurityIdentifier sid;
                if (identity == null || string.IsNullOrWhiteSpace(identity.Item1) ||
                    !Guid.TryParseExact(identity.Item2, "D", out machineGuid) || machineGuid == Guid.Empty)
                    return null;
                sid = new SecurityIdentifier(identity.Item1);
                // The parsed SID must render back to exactly the string that was read, which
                // rejects input that parses but is not in canonical form.
                if (sid.Value != identity.Item1) return null;
                return Protocol.Sha256Hex(Encoding.UTF8.GetBytes(
                    "Wangpan.WindowsRecoveryHint.1\n" + userId + "\n" + sid.Value + "\n" + machineGuid.ToString("D")));
            }
            catch (Exception exception)
            {
                // Malformed SIDs (ArgumentException), registry access errors and I/O errors give
                // null, meaning no hint. Any other exception type is rethrown.
                if (exception is System.Security.SecurityException ||
                    exception is UnauthorizedAccessException || exception is IOException ||
                    exception is ArgumentException)
                    return null;
                throw;
            }
        }
        private static Tuple<string,string> ReadIdentity()
        {
            using (WindowsIdentity current = WindowsIdentity.GetCurrent())
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
            using (RegistryKey cryptography = baseKey.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography", false))
            {
                // A missing user SID or Cryptography key is passed on as a null component rather
                // than thrown, and the caller then treats it as unavailable.
                return Tuple.Create(current.User == null ? null : current.User.Value,
                    cryptography == null ? null : cryptography.GetValue("MachineGuid") as string);
            }
        }
    }
    internal static class VirtualMachineRiskReport
    {
        /// <summary>
        /// Lazily cached BIOS reader, filled by BuildRiskReport on first use.
        /// </summary>
        private static Func<Tuple<string,string>> biosReader;
        internal static Dictionary<string, object> BuildRiskReport(long observedAt)
        {
            return BuildRiskReportWith(observedAt, biosReader ?? (biosReader = ReadBiosIdentity));
        }
        internal static Dictionary<string, object> BuildRiskReportWith(long observedAt, Func<Tuple<string,string>> read)
        {
            // observedAt must lie between 1 and 999999999999 inclusive. A null reader is rejected
            // with the same exception.
            if (observedAt <= 0L || observedAt > 999999999999L || read == null)
                throw new ArgumentException("风险报告时间不合法");
            string manufacturer = "", model = "";
            string guestIdentity = "unavailable";
            try
            {
                Tuple<string,string> identity = read();
                // Both values must be printable before either is used. Otherwise manufacturer and
                // model stay empty and guest_identity stays "unavailable".
                if (identity != null && IsPrintable(identity.Item1) && IsPrintable(identity.Item2))
                {
                    manufacturer = identity.Item1;
                    model = identity.Item2;
                    // Matching runs on whitespace-free lowercase forms. For example "VMware, Inc."
                    // becomes "vmware,inc." and "VMware Virtual Platform" becomes
                    // "vmwarevirtualplatform", which together are flagged as virtual.
                    string vendor = Normalize(manufacturer), product = Normalize(model);
                    bool isVirtual = false;
                    if (vendor == "microsoftcorporation" && product == "virtualmachine")
                        isVirtual = true;
                    else if (vendor == "vmware,inc." && product == "vmwarevirtualplatform")
                        isVirtual = true;
                    else if ((vendor == "innotekgmbh" || vendor == "oraclecorporation") && product == "virtualbox")
                        isVirtual = true;
                    else if ((vendor == "qemu" || vendor == "redhat" || vendor == "redhat,inc.") &&
                        (product == "kvm" || product == "standardpc"))
                        isVirtual = true;
                    // Any printable vendor and model pair not in the list is reported as
                    // "negative".
                    guestIdentity = isVirtual ? "positive" : "negative";
                }
            }
            catch (System.Security.SecurityException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (IOException)
            {
            }
            // Only guest_identity is ever measured. The other three observations are always
            // reported as "unavailable", and the raw identity strings are included as they were
            // read.
            return new Dictionary<string, object>
            {
                { "policy", "risk_policy_v1" }, { "observed_at", observedAt },
                { "observations", new Dictionary<string, object> {
                    { "guest_identity", guestIdentity }, { "hypervisor_present", "unavailable" },
                    { "virtual_nic", "unavailable" }, { "host_vm_software", "unavailable" }
                } },
                { "identity", new Dictionary<string, object> { { "manufacturer", manufacturer }, { "model", model } } }
            };
        }
        private static bool IsPrintable(string value)
        {
            // Rejects blank values, values over 256 characters and any character below space, such
            // as tabs or newlines.
            if (string.IsNullOrWhiteSpace(value) || value.Length > 256) return false;
            foreach (char character in value)
                if (character < ' ')
                    return false;
            return true;
        }
        private static string Normalize(string value)
        {
            return System.Text.RegularExpressions.Regex.Replace(value, "\\s+", "").ToLowerInvariant();
        }
        private static Tuple<string,string> ReadBiosIdentity()
        {
            // Reads the BIOS manufacturer and product name. A missing key gives null, and a
            // missing or non-string value gives a null component, which IsPrintable then rejects.
            using (RegistryKey bios = Registry.LocalMachine.OpenSubKey(
                "HARDWARE\\DESCRIPTION\\System\\BIOS", false))
                return bios == null ? null : Tuple.Create(
                    bios.GetValue("SystemManufacturer") as string, bios.GetValue("SystemProductName") as string);
        }
    }
}
