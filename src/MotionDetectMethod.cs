using System.ComponentModel;
using Dalledor.Localization;

namespace Recar2
{
    // ReSharper disable once InconsistentNaming
    [LocalizationScope("Recar2.Kernel.MotionDetectMethod")]
    public enum MotionDetectMethod
    {
        /// <summary>
        /// Детектирование сработанного детектора движений отключено
        /// </summary>
        [StringId(nameof(None))]
        [Description("Отключено")]
        None = 0,

        /// <summary>
        /// Детектирование сработанного детектора движений осуществляется анализом видеопотока
        /// </summary>
        [StringId(nameof(VideoProcessing))]
        [Description("Анализ видео")]
        VideoProcessing = 1,

        /// <summary>
        /// Детектирование сработанного детектора движений осуществляется внешним плагином
        /// </summary>
        [StringId(nameof(ExternalPlugin))]
        [Description("Внешние датчики")]
        ExternalPlugin = 2,

        /// <summary>
        /// Детектирование сработанного детектора движений осуществляется одним из внешних плагинов или анализом видеопотока
        /// </summary>
        [StringId(nameof(VideoProcessingOrExternalPlugin))]
        [Description("Анализ видео или Внешние датчики")]
        VideoProcessingOrExternalPlugin = 3,

        /// <summary>
        /// Движение считается присутствующим на каждом кадре
        /// </summary>
        [StringId(nameof(AlwaysDetect))]
        [Description("Всегда")]
        AlwaysDetect = 4
    }
}
