/*
 * Localized protection failure codes covering a second running instance, dongle detection, model
 * loading, license file and validity, version, trial and activation states.
 */
using Dalledor.Localization;

namespace Recar2.Protection
{
    // ReSharper disable once InconsistentNaming
    [LocalizationScope("Recar2.Protection.ErrorCodes")]
    public enum ProtectionErrorCode
    {
        /// <summary>
        /// Zero, so an unset code reads as Unknown; the rest count up from 1 in declared order, so
        /// inserting a member shifts every later value.
        /// </summary>
        [StringId(nameof(Unknown))]
        Unknown = 0,
        [StringId(nameof(AnotherInstanceIsRunning))]
        AnotherInstanceIsRunning,
        [StringId(nameof(GuardantNotDetected))]
        GuardantNotDetected,
        [StringId(nameof(LoadModelFail))]
        LoadModelFail,
        [StringId(nameof(LicenseFileNotFound))]
        LicenseFileNotFound,
        [StringId(nameof(LicenseNotValided))]
        LicenseNotValided,
        [StringId(nameof(LicenseDateExpired))]
        LicenseDateExpired,
        [StringId(nameof(TooNewVersion))]
        TooNewVersion,
        [StringId(nameof(TrialExpired))]
        TrialExpired,
        [StringId(nameof(ActivationExpired))]
        ActivationExpired,
        [StringId(nameof(TrialBroken))]
        TrialBroken
    }
}
