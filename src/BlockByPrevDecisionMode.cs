/*
 * Localized First/Last choice whose texts come from the given string ids.
 */
using Dalledor.Localization;

namespace Recar2
{
    // ReSharper disable once InconsistentNaming
    [LocalizationScope("Recar2.Kernel.BlockByPrevDecisionMode")]
    public enum BlockByPrevDecisionMode
    {
        /// <summary>
        /// First is zero, so it is the default value.
        /// </summary>
        [StringId("BlockFromDecisionIsFirst")]
        First = 0,
        [StringId("BlockFromDecisionIsLast")]
        Last
    }
}
