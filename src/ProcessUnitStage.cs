/*
 * Localized processing-unit stage, from inactive and unknown through motion, plate location and
 * recognition to decision; each value's text id is its own name.
 */
using Dalledor.Localization;

namespace Recar2
{
    // ReSharper disable once InconsistentNaming
    [LocalizationScope("Recar2.Kernel.ProcessUnitStage")]
    public enum ProcessUnitStage
    {
        /// <summary>
        /// Zero, so a default-initialized stage reads as NotActive.
        /// </summary>
        [StringId(nameof(NotActive))]
        NotActive = 0,

        [StringId(nameof(Unknown))]
        Unknown = 1,

        [StringId(nameof(NoMotion))]
        NoMotion = 2,

        [StringId(nameof(Motion))]
        Motion = 3,

        [StringId(nameof(Locate))]
        Locate = 4,

        [StringId(nameof(Recognition))]
        Recognition = 5,

        [StringId(nameof(Decision))]
        Decision = 6
    }
}
