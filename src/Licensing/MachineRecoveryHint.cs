/*
 * Derives two pieces of machine context for licensing. The first is a SHA-256 hex recovery hint
 * built from the current user's SID and the registry machine GUID. The second is a risk report
 * that classifies the BIOS manufacturer and model strings as a known virtual-machine guest or not.
 * Each class lazily stores its live registry reader in a static delegate, and its entry point
 * passes that delegate to a From method that accepts any reader, so the same logic can run on
 * supplied values. Caught read failures become a null hint or an "unavailable" guest observation
 * instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Feedback;

namespace Licensing
{
    internal static class MachineRecoveryHint
    {
        /// <summary>
        /// Assigned on the first ComputeHint call; an unsynchronized race would only store the same
        /// LiveRead method twice.
        /// </summary>
        private static Func<Tuple<string, string>> liveRead;

        internal static string ComputeHint(string accessTokenHandle)
        {
            if (liveRead == null) liveRead = LiveRead;
            return ComputeHintFromReader(accessTokenHandle, liveRead);
        }

        /// <summary>
        /// Returns null for any rejected or unreadable input, otherwise the hash of a
        /// newline-joined string of a fixed tag, the token handle, the canonical SID and the GUID
        /// in "D" form.
        /// </summary>
        internal static string ComputeHintFromReader(string accessTokenHandle, Func<Tuple<string, string>> read)
        {
            new LicenseBinding(accessTokenHandle, accessTokenHandle, accessTokenHandle, 1L);
            // A null reader throws instead of returning null, unlike the read failures caught
            // below.
            if (read == null) throw new ArgumentNullException("read");
            Tuple<string, string> values;
            Guid machineGuid;
            SecurityIdentifier sid;
            try
            {
                values = read();
                // Item1 is the SID text and Item2 the machine GUID, which must be in the
                // hyphenated 36-character "D" form; an all-zero GUID is rejected as well.
                if (values == null || String.IsNullOrWhiteSpace(values.Item1) ||
                    !Guid.TryParseExact(values.Item2, "D", out machineGuid) ||
                    machineGuid == Guid.Empty)
                    return null;
                sid = new SecurityIdentifier(values.Item1);
                // Rejects a SID that parses but does not re-render as the same text, so the hash
                // input is exactly what was read.
                if (sid.Value != values.Item1) return null;
                // Use an unambiguous bounded encoding; this is a restoration
                // locator with a 256-bit capacity, never an authenticator.
                return ActivationProtocol.HashSha256Hex(
                    Encoding.UTF8.GetBytes("Wangpan.WindowsRecoveryHint.1\n" +
                                   accessTokenHandle + "\n" + sid.Value + "\n" +
                                   machineGuid.ToString("D")));
            }
            catch (System.Security.SecurityException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (IOException) { return null; }
            catch (ArgumentException) { return null; }
            // Mono has no Windows identity (WindowsIdentity.User is not implemented there).
            catch (NotImplementedException) { return null; }
        }

        private static Tuple<string, string> LiveRead()
        {
            // On 64-bit Windows the 64-bit view is opened, so a 32-bit process reads the native
            // SOFTWARE key rather than the WOW64-redirected one. A missing Cryptography key or a
            // null User gives a null tuple item, which ComputeHintFromReader turns into a null
            // hint.
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine,
                Environment.Is64BitOperatingSystem
                    ? RegistryView.Registry64 : RegistryView.Registry32))
            using (RegistryKey cryptography = baseKey.OpenSubKey(
                @"SOFTWARE\Microsoft\Cryptography", false))
                return Tuple.Create(identity.User == null ? null : identity.User.Value,
                    cryptography == null ? null : cryptography.GetValue("MachineGuid") as string);
        }
    }

    internal static class RiskReportBuilder
    {
        private static Func<Tuple<string, string>> liveRead;

        /// <summary>
        /// Returns null when the BIOS key is missing; a missing or non-string value becomes null
        /// through the as cast, and ValidIdentity then rejects it.
        /// </summary>
        private static Tuple<string, string> LiveRead()
        {
            // Only stable platform descriptors are collected. Machine names, usernames,
            // MAC addresses, UUIDs, watermarks and credentials are never part of the report.
            using (RegistryKey bios = Registry.LocalMachine.OpenSubKey(
                @"HARDWARE\DESCRIPTION\System\BIOS", false))
                return bios == null ? null : Tuple.Create(
                    bios.GetValue("SystemManufacturer") as string,
                    bios.GetValue("SystemProductName") as string);
        }

        internal static Dictionary<string, object> BuildRiskReport(long observed)
        {
            return BuildRiskReportFrom(observed, liveRead ?? (liveRead = LiveRead));
        }

        internal static Dictionary<string, object> BuildRiskReportFrom(long observed, Func<Tuple<string, string>> read)
        {
            // observed must lie in 1..999,999,999,999, so 0 or a negative value throws; a null
            // reader throws the same ArgumentException with the same message.
            if (observed <= 0L || observed > 999999999999L || read == null)
                throw new ArgumentException("风险报告时间不合法");

            // These defaults stay when the read fails or either string is invalid, giving empty
            // identity fields and guest "unavailable".
            string manufacturer = String.Empty;
            string model = String.Empty;
            string guest = "unavailable";
            try
            {
                Tuple<string, string> identity = read();
                if (identity != null && ValidIdentity(identity.Item1) &&
                    ValidIdentity(identity.Item2))
                {
                    manufacturer = identity.Item1;
                    model = identity.Item2;
                    // Matching uses normalized copies while the report keeps the raw strings, e.g.
                    // "VMware, Inc." becomes "vmware,inc." for the comparison only.
                    string normalizedManufacturer = Normalize(manufacturer);
                    string normalizedModel = Normalize(model);
                    // "Microsoft Corporation" with "Virtual Machine" normalizes to the first pair
                    // and gives "positive"; any valid pair not listed gives "negative".
                    guest = ((normalizedManufacturer == "microsoftcorporation" &&
                              normalizedModel == "virtualmachine") ||
                             (normalizedManufacturer == "vmware,inc." &&
                              normalizedModel == "vmwarevirtualplatform") ||
                             ((normalizedManufacturer == "innotekgmbh" ||
                               normalizedManufacturer == "oraclecorporation") &&
                              normalizedModel == "virtualbox") ||
                             ((normalizedManufacturer == "qemu" ||
                               normalizedManufacturer == "redhat" ||
                               normalizedManufacturer == "redhat,inc.") &&
                              (normalizedModel == "kvm" || normalizedModel == "standardpc")))
                        ? "positive" : "negative";
                }
            }
            catch (System.Security.SecurityException) {} catch (UnauthorizedAccessException) {}
            catch (IOException) {}
            // Built after the try block, so a caught read failure still yields a complete report;
            // exceptions other than the three caught types propagate to the caller.
            Dictionary<string, object> report = new Dictionary<string, object>();
            report.Add("policy", "risk_policy_v1");
            report.Add("observed_at", observed);
            // Fields the Windows client has not collected must be explicit instead of omitted.
            report.Add("observations", new Dictionary<string, object> {
                {"guest_identity", guest}, {"hypervisor_present", "unavailable"},
                {"virtual_nic", "unavailable"}, {"host_vm_software", "unavailable"}});
            report.Add("identity", new Dictionary<string, object> {
                {"manufacturer", manufacturer}, {"model", model}});
            return report;
        }

        private static bool ValidIdentity(string value)
        {
            // Accepts 1 to 256 characters that are not all whitespace and contain no control
            // character below 0x20, so a tab or newline fails.
            if (String.IsNullOrWhiteSpace(value) || value.Length > 256) return false;
            foreach (char c in value) if (c < 0x20) return false;
            return true;
        }
        private static string Normalize(string value)
        {
            // Removes every whitespace run, including inner ones, before lowercasing, e.g.
            // "Standard PC" becomes "standardpc".
            return Regex.Replace(value, @"\s+", "").ToLowerInvariant();
        }
    }
}
