using System;
using Feedback;

namespace Licensing
{
    /// <summary>
    /// Records where platform key creation failed, and judges whether the failure only means this
    /// machine has no usable TPM.
    /// </summary>
    internal static class HardwarePreparationDiagnostics
    {
        internal enum HardwarePreparationDiagnosticStage
        {
            OpenTpmStorageProvider,
            CreatePlatformKey,
            PersistPlatformKey
        }

        // NTE_NOT_SUPPORTED, NTE_DEVICE_NOT_READY, NTE_DEVICE_NOT_FOUND, TBS_E_SERVICE_NOT_RUNNING,
        // TBS_E_TPM_NOT_FOUND and TBS_E_SERVICE_DISABLED: the TPM is missing, off or unsupported.
        private static readonly int[] NoTpmStatuses =
        {
            unchecked((int)0x80090029), unchecked((int)0x80090030), unchecked((int)0x80090035),
            unchecked((int)0x80284008), unchecked((int)0x8028400F), unchecked((int)0x80284010)
        };

        /// <summary>
        /// Returns true only for a missing or unusable TPM met before the key was persisted, with
        /// both handles released cleanly, no key left behind and no binding being replaced.
        /// </summary>
        internal static bool Record(HardwarePreparationDiagnosticStage stage, int status, bool cleanupClean, bool persistedKeyRemains, bool replaceExisting)
        {
            bool tolerated = stage != HardwarePreparationDiagnosticStage.PersistPlatformKey &&
                             Array.IndexOf(NoTpmStatuses, status) >= 0 &&
                             cleanupClean && !persistedKeyRemains && !replaceExisting;
            FeedbackHistory.RecordProviderEvent("hardware_preparation", "windows_tpm", null,
                stage + " 0x" + status.ToString("x8") + (cleanupClean ? "" : " cleanup_failed") +
                (persistedKeyRemains ? " key_remains" : "") + (replaceExisting ? " replace" : "") +
                (tolerated ? " tolerated" : " failed"));
            return tolerated;
        }
    }
}
