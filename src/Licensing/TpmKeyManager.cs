/*
 * Creates a persisted RSA key, named after a binding identifier, in the TPM platform CNG provider
 * through direct ncrypt calls, and checks server policy and ticket dictionaries for Windows TPM
 * support. CreateDeviceKey opens the provider, creates the key, sets two properties and finalizes
 * it, freeing every native handle it obtained. It reports the stage of a failure to
 * HardwarePreparationDiagnostics. BuildKeyName accepts only a 32-character lowercase hex
 * identifier.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using Feedback;

namespace Licensing
{
    internal static class TpmKeyManager
    {
        /// <summary>
        /// Its Provider string is the name passed to NCryptOpenStorageProvider, and the same object
        /// is used for the CngKey.Exists checks.
        /// </summary>
        private static readonly CngProvider Provider =
            new CngProvider("Microsoft Platform Crypto Provider");

        /// <summary>
        /// These ncrypt functions return 0 for success; the code treats every nonzero status as
        /// failure.
        /// </summary>
        [DllImport("ncrypt.dll", EntryPoint = "NCryptOpenStorageProvider", CharSet = CharSet.Unicode)]
        private static extern int OpenProvider(out IntPtr provider, string alg, int flags);

        [DllImport("ncrypt.dll", EntryPoint = "NCryptCreatePersistedKey", CharSet = CharSet.Unicode)]
        private static extern int CreateKey(IntPtr prov, out IntPtr key, string alg, string name, int spec, int flags);

        [DllImport("ncrypt.dll", EntryPoint = "NCryptSetProperty", CharSet = CharSet.Unicode)]
        private static extern int SetProperty(IntPtr obj, string name, byte[] value, int size, int flags);

        [DllImport("ncrypt.dll", EntryPoint = "NCryptFinalizeKey")]
        private static extern int FinalizeKey(IntPtr key, int flags);

        [DllImport("ncrypt.dll", EntryPoint = "NCryptFreeObject")]
        private static extern int FreeObject(IntPtr obj);

        internal static string BuildKeyName(string bindingId)
        {
            // The key name is derived from the binding identifier alone.
            if (!Regex.IsMatch(bindingId ?? "", @"\A[0-9a-f]{32}\z"))
                throw new ArgumentException();
            return "Wangpan.Protocol2." + bindingId + ".aik";
        }

        internal static bool CreateDeviceKey(string bindingId, bool replaceExisting,
                                             CancellationToken cancellationToken)
        {
            // Reject a cancelled caller before any TPM object is created. Once a
            // native handle exists it is always freed.
            cancellationToken.ThrowIfCancellationRequested();
            string keyName = BuildKeyName(bindingId);
            // Throws when replaceExisting is set or a DeviceKey already exists for this binding;
            // an existing CNG key with the derived name then returns false without creating
            // anything.
            if (replaceExisting || DeviceKey.Exists(bindingId))
                throw new InvalidOperationException("原设备信息或绑定已经存在，不能创建新的设备信息");
            if (CngKey.Exists(keyName, Provider))
                return false;

            IntPtr provider = IntPtr.Zero, key = IntPtr.Zero;
            // Each native call runs only when the previous one returned 0, so status ends as
            // either 0 or the code of the first failing call.
            int status = 0;
            // Track which operation failed even if a later cleanup returns
            // status 0 after the native call that failed. Cleanup success is
            // recorded separately.
            HardwarePreparationDiagnostics.HardwarePreparationDiagnosticStage stage =
                HardwarePreparationDiagnostics.HardwarePreparationDiagnosticStage.OpenTpmStorageProvider;
            bool cleanupClean = true;
            try
            {
                status = OpenProvider(out provider, Provider.Provider, 0);
                if (status == 0)
                {
                    stage = HardwarePreparationDiagnostics.HardwarePreparationDiagnosticStage.CreatePlatformKey;
                    status = CreateKey(provider, out key, "RSA", keyName, 0, 0);
                    if (status == 0)
                    {
                        stage = HardwarePreparationDiagnostics.HardwarePreparationDiagnosticStage.OpenTpmStorageProvider;
                        // Property values are native CNG constants stored as
                        // 32-bit integers.
                        byte[] policy = BitConverter.GetBytes(8);
                        status = SetProperty(key, "PCP_KEY_USAGE_POLICY", policy,
                                             policy.Length, 0);
                        if (status == 0)
                        {
                            byte[] rsaSchemeHash = BitConverter.GetBytes(11u);
                            status = SetProperty(key, "PCP_RSA_SCHEME_HASH_ALG", rsaSchemeHash,
                                                 rsaSchemeHash.Length, 0);
                        }
                        if (status == 0)
                        {
                            stage = HardwarePreparationDiagnostics.HardwarePreparationDiagnosticStage.PersistPlatformKey;
                            status = FinalizeKey(key, 0);
                        }
                    }
                }
            }
            finally
            {
                // The key handle is released before the provider handle it was created from, and
                // any nonzero FreeObject result clears cleanupClean.
                if (key != IntPtr.Zero) cleanupClean &= FreeObject(key) == 0;
                if (provider != IntPtr.Zero) cleanupClean &= FreeObject(provider) == 0;
            }

            // Cancellation is checked again only after the handles are freed, so it never leaves a
            // native handle open, though a finalized key may remain.
            cancellationToken.ThrowIfCancellationRequested();
            bool persistedKeyRemains = DeviceKey.Exists(bindingId) ||
                                       CngKey.Exists(keyName, Provider);
            if (status == 0)
            {
                // Full success returns false only when cleanup succeeded and the key can be found
                // again; otherwise it throws a 503.
                if (!cleanupClean || !persistedKeyRemains)
                    throw new ApiException(503, "hardware_preparation_failed", 0);
                return false;
            }
            // On failure, returns true only if the diagnostics recorder accepts the stage, status
            // and cleanup outcome; otherwise it throws a 503.
            if (HardwarePreparationDiagnostics.Record(stage, status,
                                           cleanupClean, persistedKeyRemains,
                                           replaceExisting))
                return true;
            throw new ApiException(503, "hardware_preparation_failed", 0);
        }

        /// <summary>
        /// Every path throws: a 503 if the policy lacks a device_proof_profiles dictionary whose
        /// windows_tpm value is true, and otherwise a 409.
        /// </summary>
        internal static void VerifyWindowsProof(Dictionary<string, object> policy)
        {
            object supported;
            if (!policy.TryGetValue("device_proof_profiles", out supported) ||
                !(supported is Dictionary<string, object>) ||
                !((Dictionary<string, object>)supported).TryGetValue("windows_tpm", out supported) ||
                !(supported is bool) || !(bool)supported)
                throw new ApiException(503, "windows_proof_verifier_unavailable", 0);
            throw new ApiException(409, "hardware_client_update_required", 0);
        }

        /// <summary>
        /// A null ticket, a missing key, a non-bool value or false each give false.
        /// </summary>
        internal static bool IsFirstActivationCompatible(Dictionary<string, object> ticket)
        {
            object supported;
            return ticket != null &&
                   ticket.TryGetValue("first_activation_compatibility", out supported) &&
                   supported is bool && (bool)supported;
        }
    }
}
