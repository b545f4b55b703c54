using Dalledor.Verify;
using Recar2.Protection;
using System.Reflection;

namespace Recar2
{
    /// <summary>
    /// Параметры инициализации ядра.
    /// </summary>
    internal sealed class KernelInitializationParameters
    {
        /// <summary>
        /// Upper bound for all three channel counts, and also their default.
        /// </summary>
        private const int ChannelMaxCount = 16;

        /// <summary>
        /// Only the channel counts have backing fields, because their setters validate.
        /// </summary>
        private int _imageProcessChannelCount;
        private int _videoProcessChannelCount;
        private int _videoOnlyViewChannelCount;

        /// <summary>
        /// Создает экземпляр класса <see cref="KernelInitializationParameters"/>.
        /// </summary>
        public KernelInitializationParameters()
        {
            // Defaults: every channel count at the maximum, with both logging options on. Other
            // flags start false and references start null.
            this._imageProcessChannelCount = ChannelMaxCount;
            this._videoProcessChannelCount = ChannelMaxCount;
            this._videoOnlyViewChannelCount = ChannelMaxCount;
            // Set to false when the host provides its own logging.
            this.UseIntegratedLogSubsystem = true;
            this.LogSystemInfo = true;
        }

        /// <summary>
        /// Возвращает или задает тип программы.
        /// </summary>
        public ProgramKind ProgramKind { get; set; }

        /// <summary>
        /// Возвращает или задает полный путь к каталогу используемому для хранения журнала событий.
        /// </summary>
        public string LogDirectory { get; set; }

        /// <summary>
        /// Возвращает или задвет методы управления пробным периодом.
        /// </summary>
        public ITrialController TrialController { get; set; }

        /// <summary>
        /// Возвращает или задает объект, управляющий защитой от копирования и установки.
        /// </summary>
        public IProtectionService ProtectionService { get; set; }

        /// <summary>
        /// Возвращает или задает объект, предоставляющий доступ к списку известных номеров.
        /// </summary>
        public IKnownPlatesListProvider KnownPlatesListProvider { get; set; }

        /// <summary>
        /// Возвращает или задает сборку, содержащую данные о версии программы.
        /// </summary>
        public Assembly VersionAssembly { get; set; }

        /// <summary>
        /// Возвращает или задает количество каналов программы обработки изображений.
        /// </summary>
        public int ImageProcessChannelCount
        {
            get { return _imageProcessChannelCount; }
            set
            {
                // Checked against 0 and ChannelMaxCount before storing. If the check throws, the
                // previous count is kept. Zero channels is allowed.
                Argument.IsInRange(0, value, ChannelMaxCount, nameof(value));
                _imageProcessChannelCount = value;
            }
        }

        /// <summary>
        /// Возвращает или задает количество каналов программы обработки видео.
        /// </summary>
        public int VideoProcessChannelCount
        {
            get { return _videoProcessChannelCount; }
            set
            {
                // Same range rule as ImageProcessChannelCount.
                Argument.IsInRange(0, value, ChannelMaxCount, nameof(value));
                _videoProcessChannelCount = value;
            }
        }

        /// <summary>
        /// Возвращает или задает количество каналов программы подключения к видео.
        /// </summary>
        public int VideoOnlyViewChannelCount
        {
            get { return _videoOnlyViewChannelCount; }
            set
            {
                // Same range rule as ImageProcessChannelCount.
                Argument.IsInRange(0, value, ChannelMaxCount, nameof(value));
                _videoOnlyViewChannelCount = value;
            }
        }

        /// <summary>
        /// Возвращает или задает значение, указывающее, следует ли использовать встроенную подсистему журналирования.<br/>
        /// Если используется у собственная подсистема логирования задайте значение <b>false</b>.
        /// </summary>
        public bool UseIntegratedLogSubsystem { get; set; }

        /// <summary>
        /// Возвращает или задает значение, указывающее, следует ли записывать в журнал системные данные.
        /// </summary>
        public bool LogSystemInfo { get; set; }

        /// <summary>
        /// Возвращает или задает значение, указывающее, следует ли разрешить удаленное управление.
        /// </summary>
        public bool AllowRemoteKeys { get; set; }

        /// <summary>
        /// Возвращает или задает значение, указывающее, следует ли декодировать из латиницы в кириллическую запись номера.
        /// </summary>
        public bool DenormalizeToCyrillic { get; set; }

        /// <summary>
        /// Возвращает или задает значение, указывающее, местоположение файла-лицензия
        /// </summary>
        /// <remarks>Если используем встроенный лицензионный файл, то этот параметр следует проигнорировать!</remarks>
        public string LicenseFileLocation { get; set; }

        /// <summary>
        /// Тип устройства
        /// </summary>
        public bool IsTablet { get; set; }
    }
}
