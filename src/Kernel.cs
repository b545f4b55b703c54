using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Dalledor.Framework;
using Dalledor.Localization;
using Dalledor.Verify;
using Dalledor.AppUtility;
using Dalledor.Diagnostics;
using Dalledor.Diagnostics.Logs;
using Dalledor.Imaging;
using Dalledor.Storage;
using Dalledor.Video;
using Recar2.Algorithms;
using Recar2.Protection;

namespace Recar2
{
	/// <summary>
	/// Ядро распознавания.
	/// </summary>
	internal sealed class Kernel : IVideoChannelContainer, IDisposable
	{
		#region Константы и поля

		/// <summary>
		/// Логер.
		/// </summary>
		private static readonly ILog Log = LogManager.GetCurrentClassLog();

		/// <summary>
		/// VideoChannels.
		/// </summary>
		private readonly List<VideoChannel> _videoChannels = new List<VideoChannel>();

		/// <summary>
		/// Словарь с id каналов занятых распознаванием.
		/// </summary>
		private readonly ConcurrentDictionary<int, bool>
			_isBusyProcessImageChannel = new ConcurrentDictionary<int, bool>();

		/// <summary>
		/// Сервис защиты.
		/// </summary>
		private readonly IProtectionService _protectionService;

		/// <summary>
		/// Монитор состояния Kernel.
		/// </summary>
		private KernelWorkReporter _kernelWorkReporter;

		/// <summary>
		/// Репозиторий моделей.
		/// </summary>
		private readonly ModelsRepository _modelsRepository;

		/// <summary>
		/// Токен встроенной подсистемы логов.
		/// </summary>
		private IDisposable _logSubsystemToken;

		/// <summary>
		/// Сервисы ядра.
		/// </summary>
		private readonly List<IKernelFeature> _kernelFeatures;

		#endregion Константы и поля

		#region Статический конструктор

		/// <summary>
		/// Инициализирует новый экземпляр класса <see cref="Kernel" />.
		/// </summary>
		static Kernel()
		{
			// Runs once before any instance, so localized strings are loaded before the
			// constructor logs or throws.
			LocalizationScope = new LocalizationScope("Recar2.Kernel");

			// Подгрузка локализации.
			Locales.LoadFromAssembly(typeof (Kernel).Assembly);
		}

		#endregion Статический конструктор

		#region Конструктор

		/// <summary>
		/// Инициализирует новый экземпляр класса <see cref="Kernel" />.
		/// </summary>
		/// <param name="parameters">Параметры инициализации.</param>
		/// <exception cref="System.ArgumentNullException">
		/// <paramref name="parameters"/>
		/// равно <see langword="null"/>.
		/// </exception>
		public Kernel([NotNull] KernelInitializationParameters parameters)
		{
			// Проверка аргумента.
			Argument.IsNotNull(parameters, nameof(parameters));

			// A kernel that fails here is never returned, so the catch block must release
			// everything acquired so far before rethrowing.
			try
			{
				// VersionAssembly lets the host report its own version. Otherwise this assembly is
				// used.
				AssemblyInfo assemblyInfo = new AssemblyInfo(parameters.VersionAssembly ?? typeof (Kernel).Assembly);

				// Встроенная подсистема логирования.
				if (parameters.UseIntegratedLogSubsystem)
				{
					// The token is disposed last, here and in Dispose, so earlier failures can
					// still reach the log.
					_logSubsystemToken = LogSubsystem.Initialize(assemblyInfo,
						parameters.LogDirectory);
				}

				// Записать информацию о системе.
				if (parameters.LogSystemInfo)
				{
					Log.InfoFormat("Starting {0}, {1} bit.",
						assemblyInfo.GetApplicationFullName(),
						Environment.Is64BitProcess ? "64" : "32");

					Log.InfoFormat("OS: {0}, {1}-bits. MS .NET Framework Runtime {2}.",
						Environment.OSVersion, Environment.Is64BitOperatingSystem ? "64" : "32", Environment.Version);

					Log.InfoFormat("CPU: {0}, Memory: {1}.", Hardware.Processor, Hardware.Memory);
				}

				// Сервис защиты.
				_protectionService = parameters.ProtectionService ??
				                     new ProtectionService(new ProtectionServiceParameters
				                     {
					                     ProgramKind = parameters.ProgramKind,
					                     AllowRemoteDongles = parameters.AllowRemoteKeys,
					                     TrialController = parameters.TrialController,
					                     LicenseFileLocation = parameters.LicenseFileLocation
				                     });

				// License Left Time.
				if (LicenseLeftTime != TimeSpan.MaxValue)
				{
					// TimeSpan.MaxValue means no expiry. The day count is truncated.
					Log.Info(string.Format("License remaining time: {0} days.", (int) LicenseLeftTime.TotalDays));
				}

				// Support Tech Limit Date.
				if (SupportTechLimitDate != DateTime.MinValue)
				{
					// DateTime.MinValue means no limit date is set.
					Log.Info(string.Format("Tech support limit date: {0:d}.", SupportTechLimitDate));
				}

				// An exception here ends construction through the catch block below.
				_protectionService.ValidAllowDate();

				// Multi, Single.
				VideoChannelsMode = VideoChannelMode.Multi;


				// LicenseFpsLimit.
				ProtectionService protectionService = _protectionService as ProtectionService;
				// A license FPS limit under 10 forces Single mode. This is checked only for the
				// concrete ProtectionService, so another IProtectionService leaves Multi in place.
				if (protectionService != null && protectionService.LicenseConstraints.IsFpsLimitEnabled &&
				    protectionService.LicenseConstraints.FpsLimit < 10d)
				{
					VideoChannelsMode = VideoChannelMode.Single;
				}

				// Слегка корректируем в случае планшетного варианта.
				if (parameters.IsTablet)
				{
					// Tablet mode overrides both Multi and Single.
					VideoChannelsMode = VideoChannelMode.Tablet;
				}

				// Группы видеоканалов.
				VideoChannelGroups = new VideoChannelGroupsCollection(this);

				// Менеджер видеоисточников.
				VideoManager = new VideoSourceManager();

				// Грузим все-все модели.
				Log.Info("Detecting models & stencils...");

				// The repository is created here, but models load only in Initialize and
				// LoadConfiguration.
				_modelsRepository = new ModelsRepository(
					_protectionService.GetDecoder(),
					new ProtectionServiceModelPrincipal(_protectionService),
					DirectoryNameGenerator.FromAssemblyLocation(typeof (Kernel).Assembly));

				// Dongle Inserted.
				_protectionService.DongleInserted += ProtectionServiceOnDongleInserted;

				// Dongle Pulled.
				_protectionService.DonglePulled += ProtectionServiceOnDonglePulled;

				// Вычисляем количество видеоканалов.
				VideoProcessChannelCount = _protectionService.GetVideoChannelsCount(ChannelIntend.VideoProcess,
					parameters.VideoProcessChannelCount);
				// Each count is what the protection service grants for the requested number.
				VideoOnlyViewChannelCount = _protectionService.GetVideoChannelsCount(ChannelIntend.VideoView,
					parameters.VideoOnlyViewChannelCount);
				// Order matters below. Channel counts must exist before CreateVideoChannels loops
				// over them. DecisionHelper and the channels must exist before CreateProcessUnits
				// builds a unit per channel and hands each the helper.
				ImageProcessChannelCount = _protectionService.GetVideoChannelsCount(ChannelIntend.ImageProcess,
					parameters.ImageProcessChannelCount);

				// Хандл решений.
				DecisionHelper = new DecisionHelper();

				// Создаем видеоканалы.
				CreateVideoChannels();

				// Блоки обработки алгоритмов.
				CreateProcessUnits(parameters);

				// Сервисы
				_kernelFeatures = new List<IKernelFeature>();
			}
			catch (Exception exc)
			{
				// _protectionService.
				if (_protectionService != null)
				{
					// Dongle Inserted.
					_protectionService.DongleInserted -= ProtectionServiceOnDongleInserted;

					// Dongle Pulled.
					_protectionService.DonglePulled -= ProtectionServiceOnDonglePulled;

					// Сервис защиты.
					(_protectionService as IDisposable)?.Dispose();
				}

				// VideoSourceManager.
				VideoManager?.Dispose();

				// DecisionHelper.
				DecisionHelper?.Dispose();

				// VideoChannels.
				foreach (VideoChannel channel in VideoChannels)
				{
					// ProcessUnit.
					channel.ProcessUnit?.Dispose();
				}

				// Failure.
				Log.Fatal("Kernel failed to load.", exc);

				// Встроенная подсистема логирования.
				if (_logSubsystemToken != null)
				{
					// Released only after Log.Fatal so the failure is written.
					_logSubsystemToken.Dispose();
					_logSubsystemToken = null;
				}

				// Bare throw keeps the original stack trace.
				throw;
			}
		}

		#endregion Конструктор

		#region Properties

		/// <summary>
		/// Gets localization scope.
		/// </summary>
		private static LocalizationScope LocalizationScope { get; }

		/// <summary>
		/// Gets all kernel features.
		/// </summary>
		public IReadOnlyCollection<IKernelFeature> Features
		{
			// This is the live list, not a copy.
			get { return _kernelFeatures; }
		}

		/// <summary>
		/// Gets Multi, Single.
		/// </summary>
		public VideoChannelMode VideoChannelsMode { get; }

		/// <summary>
		/// Параметры моделей.
		/// </summary>
		public ModelsSettings ModelsSettings
		{
			get { return _modelsRepository.Settings; }
		}

		/// <summary>
		/// Gets or sets advanced mode (LPR15 только).
		/// </summary>
		public bool AdvancedMode
		{
			get; set;

		}

		/// <summary>
		/// Возвращает признак, указывающих, инициализировано ли ядро распознавания.
		/// </summary>
		public bool IsInitialized { get; private set; }

		/// <summary>
		/// Признак отображает утилизацию объекта.
		/// </summary>
		public bool IsDisposed { get; private set; }

		/// <summary>
		/// Вычисляет наличие активных каналов обработки.
		/// </summary>
		public bool IsWorking
		{
			get
			{
				return _videoChannels.Exists(videoChannel => videoChannel.IsWorking);
			}
		}

		/// <summary>
		/// Возвращает кол-во каналов для обработки изображений,
		/// разрешенное лицензией.
		/// </summary>
		public int ImageProcessChannelCount { get; }

		/// <summary>
		/// Возвращает кол-во видеоканалов для режима обработки,
		/// разрешенное лицензией.
		/// </summary>
		public int VideoProcessChannelCount { get; }

		/// <summary>
		/// Возвращает кол-во видеоканалов для режима только просмотра,
		/// разрешенное лицензией.
		/// </summary>
		public int VideoOnlyViewChannelCount { get; }

		/// <summary>
		/// Возвращает канал.
		/// </summary>
		public IReadOnlyList<VideoChannel> VideoChannels
		{
			// A read-only wrapper over the live list. Dispose empties it.
			get { return _videoChannels.AsReadOnly(); }
		}

		/// <summary>
		/// Gets video channel groups collection.
		/// </summary>
		public VideoChannelGroupsCollection VideoChannelGroups { get; }

		/// <summary>
		/// Gets VideoSourceManager.
		/// </summary>
		public VideoSourceManager VideoManager { get; }

		/// <summary>
		/// Получает хендл решений.
		/// </summary>
		public DecisionHelper DecisionHelper { get; }

		/// <summary>
		/// Наименование владельца лицензии.
		/// </summary>
		public string Owner
		{
			get { return _protectionService.GetOwner(); }
		}

		/// <summary>
		/// Время ограничения Trial.
		/// </summary>
		public TimeSpan TrialTimeLimit
		{
			get { return _protectionService.TrialTimeLimit; }
		}

		/// <summary>
		/// Gets license left time to expiration.
		/// </summary>
		public TimeSpan LicenseLeftTime
		{
			get { return _protectionService.LicenseLeftTime; }
		}

		/// <summary>
		/// The support tech limit date.
		/// </summary>
		public DateTime SupportTechLimitDate
		{
			get { return _protectionService.SupportTechLimitDate; }
		}

		/// <summary>
		/// Gets license constraints.
		/// </summary>
		internal LicenseConstraints LicenseConstraints
		{
			// Null when the protection service is not the concrete ProtectionService.
			get { return (_protectionService as ProtectionService)?.LicenseConstraints; }
		}

		#endregion Properties

		#region События

		/// <summary>
		/// Вызывается при обработке VideoChannel.MatrixUpdated;
		/// </summary>
		public event EventHandler<ChannelMatrixUpdatedEventArgs> MatrixUpdated;

		/// <summary>
		/// Вызывается при обработке VideoChannel.MotionDetected;
		/// </summary>
		public event EventHandler<MotionDetectedEventArgs> MotionDetected;

		/// <summary>
		/// Вызывается при обработке VideoChannel.NumberRecognized;
		/// </summary>
		public event EventHandler<RecognizedEventArgs> NumberRecognized;

		/// <summary>
		/// Вызывается при обработке VideoChannel.UnknownObjectDetected;
		/// </summary>
		public event EventHandler<UnknownObjectDetectedArgs> UnknownObjectDetected;

		/// <summary>
		/// Вызывается когда ядро останавливается.
		/// Позволяет подсистемам клиентского ПО 
		/// корректно остановиться перед остановкой канала и ядра.
		/// </summary>
		public event EventHandler Stopping;

		/// <summary>
		/// Invokes before the object is being disposed.
		/// </summary>
		public event EventHandler Disposing;

		/// <summary>
		/// Invokes after the object is being disposed.
		/// </summary>
		public event EventHandler Disposed;

		/// <summary>
		/// Вызывает событие <see cref="Disposing" />.
		/// </summary>
		private void OnDisposing()
		{
			Disposing?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Вызывает событие <see cref="Disposed" />.
		/// </summary>
		private void OnDisposed()
		{
			Disposed?.Invoke(this, EventArgs.Empty);
		}


		#endregion События

		#region Дополнительные методы

		/// <summary>
		/// Освобождает ресурсы использованные ядром.
		/// </summary>
		public void Dispose()
		{
			// Repeated calls do nothing.
			if (IsDisposed)
			{
				return;
			}

			// Raised before teardown, so handlers still see working channels and services.
			OnDisposing();

			// Монитор состояния Kernel.
			if (_kernelWorkReporter != null)
			{
				_kernelWorkReporter.Dispose();
				_kernelWorkReporter = null;
			}

			// Dongle Inserted.
			_protectionService.DongleInserted -= ProtectionServiceOnDongleInserted;

			// Dongle Pulled.
			_protectionService.DonglePulled -= ProtectionServiceOnDonglePulled;

			try
			{
				// Stop must run before IsDisposed is set, because Stop rejects a disposed kernel.
				Stop();

				IsDisposed = true;
				IsInitialized = false;

				// для каждого видеоканала вызываем Deinit и MediaSource.Close
				foreach (VideoChannel videoChannel in VideoChannels)
				{
					// Deinit failures are caught per channel inside DeinitVideoChannel, so the
					// remaining channels are still released.
					DeinitVideoChannel(videoChannel);
				}

				// Очищаем все видеоканалы.
				_videoChannels.Clear();

				// Video Sources.
				if (VideoManager != null)
				{
					try
					{
						// A failing video manager is logged so the helper, features and protection
						// service are still disposed.
						VideoManager.Dispose();
					}
					catch (Exception exc) when (!exc.IsCritical())
					{
						Log.Error(string.Format("{0}.Dispose() failed.", VideoManager.GetType().Name), exc);
					}
				}

				// DecisionHelper.
				DecisionHelper?.Dispose();

				// Все фичи.
				foreach (IKernelFeature feature in _kernelFeatures)
				{
					(feature as IDisposable)?.Dispose();
				}

				// Сервис защиты.
				(_protectionService as IDisposable)?.Dispose();
			}
			catch (Exception exc) when (!exc.IsCritical())
			{
				Log.Error("Kernel.Dispose() failed.", exc);
			}
			finally
			{
				// Marked disposed even if a step threw, so a second Dispose never repeats the
				// teardown.
				IsDisposed = true;
			}

			// Встроенная подсистема логирования.
			if (_logSubsystemToken != null)
			{
				// The log subsystem goes last so every error above is still logged. Disposed is
				// raised after it.
				_logSubsystemToken.Dispose();
				_logSubsystemToken = null;
			}

			OnDisposed();
		}

		/// <summary>
		/// Выполняет инициализацию.
		/// </summary>
		/// <exception cref="System.InvalidOperationException">
		/// Объект уже инициализирован -или-
		/// Объект утилизирован.
		/// </exception>
		public void Initialize()
		{
			// Проверка состояния.
			State.IsFalse(IsInitialized, "Kernel is already initialized.");
			// Initialize runs at most once. Dispose clears IsInitialized but also blocks any later
			// call.
			State.IsNotDisposed(this, IsDisposed);

			// Монитор состояния Kernel.
			_kernelWorkReporter = new KernelWorkReporter(this);

			// Инициализация.
			IsInitialized = true;

			// Загрузка моделей
			LoadModels();

			// для каждого видеоканала вызываем Init
			foreach (VideoChannel videoChannel in VideoChannels)
			{
				// This only subscribes to channel events. Channels start in Start.
				InitVideoChannel(videoChannel);
			}
		}

		/// <summary>
		/// Регистрирует сервис для ядра.
		/// </summary>
		/// <param name="feature">Сервис ядра.</param>
		/// <exception cref="System.ArgumentNullException">
		/// <paramref name="feature"/>
		/// равен <see langword="null"/>.
		/// </exception>
		public void RegisterFeature(IKernelFeature feature)
		{
			Argument.IsNotNull(feature, nameof(feature));
			// A feature registered while running starts only on the next Start.
			_kernelFeatures.Add(feature);
		}

		/// <summary>
		/// Запускает алгоритмы распознавания.
		/// </summary>
		/// <exception cref="System.InvalidOperationException">
		/// Объект не инициализирован -или-
		/// Объект утилизирован -или-
		/// Нет каналов обработки видео.
		/// </exception>
		/// <remarks>
		/// Если ядро уже запущено, то ничего не происходит.
		/// </remarks>
		public void Start()
		{
			// Проверка состояния.
			State.IsNotDisposed(this, IsDisposed);
			State.IsTrue(IsInitialized, "Kernel must be initialized first.");
			State.IsTrue(VideoChannels.Any(), "No video channels available.");

			// Date validity is checked on every Start, not only at construction.
			_protectionService.ValidAllowDate();

			// запускаем видеоканалы
			foreach (VideoChannel videoChannel in _videoChannels.Where(ch => !ch.IsWorking))
			{
				try
				{
					// Only channels not already working are started. A failing channel is logged
					// so the others still start.
					videoChannel.Start(true);
				}
				catch (Exception exc) when (!exc.IsCritical())
				{
					Log.Error(string.Format("VideoChannel {0}: failed to start.", videoChannel.Id), exc);
				}
			}

			// Запускаем сервисы
			foreach (IKernelFeature feature in _kernelFeatures)
			{
				// Exceptions from feature Start are not caught and reach the caller.
				feature.Start();
			}

		}

		/// <summary>
		/// Останавливает алгоритмы распознавания.
		/// </summary>
		/// <remarks>
		/// Если ядро не запущено, то ничего не происходит.
		/// </remarks>
		/// <exception cref="System.InvalidOperationException">Объект утилизирован.</exception>
		public void Stop()
		{
			// Stopping is raised before features and channels stop, so clients can shut down while
			// they still run.
			State.IsNotDisposed(this, IsDisposed);

			// останавливаем алгоритмы и обработку кадров.
			try
			{
				// Оповещение, что сейчас будем останавливаться.
				Stopping?.Invoke(this, EventArgs.Empty);

				foreach (IKernelFeature feature in _kernelFeatures)
				{
					feature.Stop();
				}

				// Нет видеоканалов, нет проблем.
				if (_videoChannels.Count == 0)
				{
					// Features have already been stopped when this returns.
					return;
				}

				// Останавливаем видеоканалы
				foreach (VideoChannel videoChannel in _videoChannels)
				{
					try
					{
						videoChannel.Stop();
					}
					catch (Exception exc) when (!exc.IsCritical())
					{
						Log.Error(string.Format("VideoChannel {0}: failed to stop.", videoChannel.Id), exc);
					}
				}
			}
			catch (Exception exc) when (!exc.IsCritical())
			{
				Log.Error("Failed to stop kernel.", exc);
			}
		}

		/// <summary>
		/// Проверяет валидность переданной сигнатуры.
		/// </summary>
		/// <param name="signature">
		/// Сигнатура для проверки
		/// </param>
		/// <returns>
		/// Результат проверки: отказ, предупреждение, разрешен
		/// </returns>
		public SignaturePermission VerifySignature(Signature signature)
		{
			return _protectionService.VerifySignature(signature);
		}

		/// <summary>
		/// Обработка изображения
		/// </summary>
		/// <param name="image">Изображение для обработки</param>
		/// <param name="channelNum">
		/// Номер канала предназначенного для обработки изображения.
		/// </param>
		/// <returns>Решения</returns>
		/// <exception cref="System.ArgumentNullException">
		/// <paramref name="image"/> равно <see langword="null"/>.
		/// </exception>
		/// <exception cref="System.InvalidOperationException">
		/// Объект не инициализирован -или-
		/// Объект утилизирован.
		/// </exception>
		/// <exception cref="System.ArgumentException">
		/// Канал обработки с таким номером не существует. -или-
		/// Канал не предназначен для обработки изображений. -или-
		/// Канал занят обработкой изображения.
		/// </exception>
		[NotNull]
		public IEnumerable<Decision> ProcessImage([NotNull] IImageMatrix image, int channelNum)
		{
			// Проверка состояния.
			State.IsNotDisposed(this, IsDisposed);
			State.IsTrue(IsInitialized, "Kernel is not initialized.");

			// Проверка аргументов
			VideoChannel videoChannel = GetChannel(channelNum);

			Argument.IsTrue(videoChannel.Intended == ChannelIntend.ImageProcess,
				nameof(channelNum), "Канал не предназначен для обработки изображений.");

			_protectionService.ValidAllowDate();

			// TryAdd works as a per-channel busy flag. A concurrent call on the same channel fails
			// at once instead of waiting. The finally below clears the flag even when processing
			// throws.
			Argument.IsTrue(_isBusyProcessImageChannel.TryAdd(channelNum, false),
				nameof(channelNum), "Канал занят обработкой изображения.");
			try
			{
				return videoChannel.ProcessUnit.ProcessImage(image);
			}
			finally
			{
				_isBusyProcessImageChannel.TryRemove(channelNum, out _);
			}
		}

		#endregion Дополнительные методы

		#region Методы

		/// <summary>
		/// Проверяет <see langword="true"/>,
		/// если в ядре есть канал с указанным номером.
		/// </summary>
		/// <param name="channelId">Номер канала.</param>
		/// <returns><see cref="Boolean"/>.</returns>
		public bool ChannelExists(int channelId)
		{
			return _videoChannels.Exists(channel =>
				channel.Id == channelId);
		}

		/// <summary>
		/// Получает видеоканал.
		/// </summary>
		/// <param name="num">Номер канала.</param>
		/// <exception cref="System.InvalidOperationException">Объект утилизирован.</exception>
		[NotNull]
		public VideoChannel GetChannel(int num)
		{
			// Проверка состояния.
			Argument.IsTrue(ChannelExists(num), nameof(num), "VideoChannel does not exist.");
			// Existence is checked first. After Dispose clears the channels, a call fails with an
			// argument error rather than a disposed-state error.
			State.IsNotDisposed(this, IsDisposed);

			return VideoChannels.First(channel => channel.Id == num);
		}

		/// <summary>
		/// Создает видеоканалы.
		/// </summary>
		private void CreateVideoChannels()
		{
			// Ids run on across all kinds. With 2 process, 1 view and 1 image channel, ids are 0
			// and 1, then 2, then 3.
			int nextChannelId = 0;

			for (int i = 0; i < VideoProcessChannelCount; i++)
			{
				// Only process channels get the license FPS limit.
				VideoChannel videoChannel = new VideoChannel(this,
					nextChannelId++,
					ChannelIntend.VideoProcess,
					_protectionService.FpsLimit);

				_videoChannels.Add(videoChannel);

				videoChannel.SetVideoSource(VideoManager.DefaultVideoSource);
				Log.DebugFormat($"Created VideoChannel #{videoChannel} [{videoChannel.Intended}].");
			}

			for (int i = 0; i < VideoOnlyViewChannelCount; i++)
			{
				VideoChannel videoChannel = new VideoChannel(this,
					nextChannelId++,
					ChannelIntend.VideoView);

				// View-only channels get no default video source here.
				_videoChannels.Add(videoChannel);
				Log.DebugFormat($"Created VideoChannel #{videoChannel} [{videoChannel.Intended}].");
			}

			for (int i = 0; i < ImageProcessChannelCount; i++)
			{
				VideoChannel videoChannel = new VideoChannel(this,
					nextChannelId++,
					ChannelIntend.ImageProcess);

				_videoChannels.Add(videoChannel);

				videoChannel.SetVideoSource(VideoManager.DefaultVideoSource);
				Log.DebugFormat($"Created VideoChannel #{videoChannel} [{videoChannel.Intended}].");
			}
		}

		/// <summary>
		/// Создает и добавляет в ядро блоки обработки алгоритмов.
		/// </summary>
		private void CreateProcessUnits(KernelInitializationParameters kernelInitializationParameters)
		{
			foreach (VideoChannel videoChannel in _videoChannels)
			{
				ProcessRfmUnitParameters processUnitParameters = new ProcessRfmUnitParameters
				{
					VideoChannel = videoChannel,
					Configuration = videoChannel.ProcessUnitConfiguration,
					DecisionHelper = DecisionHelper,
					ModelProvider = _modelsRepository,
					StencilWeightsProvider = _modelsRepository,
					KnownPlatesListProvider = kernelInitializationParameters.KnownPlatesListProvider
				};

				// Every channel gets a unit, view channels included. View channels are marked
				// ViewOnly.
				if (videoChannel.Intended == ChannelIntend.VideoView)
				{
					processUnitParameters.Flags |= ProcessRfmUnitFlags.ViewOnly;
				}

				if (kernelInitializationParameters.DenormalizeToCyrillic)
				{
					processUnitParameters.Flags |= ProcessRfmUnitFlags.DenormalizeToCyrillic;
				}

				videoChannel.ProcessUnit = new ProcessRfmUnit(processUnitParameters);
			}
		}

		/// <summary>
		/// Выполняет инициализацию видеоканала.
		/// </summary>
		/// <param name="videoChannel">Видеоканал.</param>
		private void InitVideoChannel([NotNull] VideoChannel videoChannel)
		{
			// Канал показа видео всегда работает в режиме Live.
			if (videoChannel.Intended == ChannelIntend.VideoView)
			{
				// View channels never process frames, whatever their stored settings.
				videoChannel.IsProcess = false;
			}

			// Подписка на события.
			videoChannel.MatrixUpdated += OnVideoChannelMatrixUpdated;
			videoChannel.MotionDetected += OnVideoChannelMotionDetected;
			videoChannel.NumberRecognized += OnVideoChannelNumberRecognized;
			videoChannel.UnknownObjectDetected += OnVideoChannelUnknownObjectDetected;
		}

		/// <summary>
		/// Отключает алгоритмы от видеоканала.
		/// </summary>
		/// <param name="videoChannel">Видеоканал.</param>
		private void DeinitVideoChannel([NotNull] VideoChannel videoChannel)
		{
			// Unsubscribed before Deinit so no events reach the kernel during teardown.
			videoChannel.MatrixUpdated -= OnVideoChannelMatrixUpdated;
			videoChannel.MotionDetected -= OnVideoChannelMotionDetected;
			videoChannel.NumberRecognized -= OnVideoChannelNumberRecognized;
			videoChannel.UnknownObjectDetected -= OnVideoChannelUnknownObjectDetected;

			try
			{
				videoChannel.Deinit();
			}
			catch (Exception exc) when (!exc.IsCritical())
			{
				Log.Error(
					string.Format(CultureInfo.InvariantCulture, "VideoChannel {0}: deinit failed.", videoChannel.Id), exc);
			}
		}

		/// <summary>
		/// Выполняет загрузку всех моделей и шаблонов.
		/// </summary>
		/// <exception cref="ProtectionException">
		/// Ошибка при загрузке моделей.
		/// </exception>
		private void LoadModels()
		{
			try
			{
				_modelsRepository.LoadModels();
			}
			catch (Exception exc) when (!exc.IsCritical())
			{
				// Any non-critical failure while loading models becomes a ProtectionException with
				// LoadModelFail. The cause is kept as the inner exception.
				throw new ProtectionException(ProtectionErrorCode.LoadModelFail, exc);
			}
		}

		internal void RaiseNumberRecognized(RecognizedEventArgs args)
		{
			try
			{
				// Subscriber exceptions are logged, not passed back to the channel.
				NumberRecognized?.Invoke(this, args);
			}
			catch (Exception exc) when (!exc.IsCritical())
			{
				Log.Error("Kernel.RaiseNumberRecognized() failed.", exc);
			}
		}

		#endregion Методы

		#region Обработчики событий

		/// <summary>
		/// Обработчик события выдергивания ключа.
		/// </summary>
		private void ProtectionServiceOnDonglePulled(object sender, EventArgs args)
		{
			Log.Fatal("Missing protection dongle, deactivating recognition algorithms.");

			/* Лицензию мы уже проверили при загрузке и создании каналов.
			* Поэтому жить мы будем всегда пока отвалидирована лицензия.
			*/
			foreach (VideoChannel channel in VideoChannels)
			{
				// Only algorithms are suspended and channels keep running. DongleInserted resumes
				// them.
				channel.SuspendAlgs();
			}
		}

		/// <summary>
		/// Обработчик события вставки ключа.
		/// </summary>
		private void ProtectionServiceOnDongleInserted(object sender, EventArgs args)
		{
			Log.Info("Protection dongle detected, re-activating recognition algorithms.");

			/* Лицензию мы уже проверили при загрузке и создании каналов.
			* Поэтому жить мы будем всегда пока отвалидирована лицензия.
			*/
			foreach (VideoChannel channel in VideoChannels)
			{
				channel.ResumeAlgs();
			}
		}

		private void OnVideoChannelMatrixUpdated(object sender, ChannelMatrixUpdatedEventArgs args)
		{
			try
			{
				// Each feature is guarded separately, so one failure does not skip the others or
				// MatrixUpdated.
				foreach (IKernelFeature feature in _kernelFeatures)
				{
					try
					{
						feature.PushMatrix(args);
					}
					catch (Exception exc) when (!exc.IsCritical())
					{
						Log.Error(
							string.Format("{0}.{1} failed.", feature.GetType().Name, nameof(feature.PushMatrix)),
							exc);
					}
				}

				MatrixUpdated?.Invoke(this, args);
			}
			catch (Exception exc) when (!exc.IsCritical())
			{
				Log.Error("Kernel.VideoChannel_MatrixUpdated failed.", exc);
			}
		}

		/// <summary>
		/// Обработчик события VideoChannel.MotionDetected 
		/// и проброс события из ядра для получения распознанных номеров.
		/// </summary>
		/// <param name="sender">Источник события.</param>
		/// <param name="args">Аргумент события.</param>
		/// <exception cref="System.ArgumentNullException">
		/// Аргумент <paramref name="args"/> является пустой ссылкой.
		/// </exception>
		private void OnVideoChannelMotionDetected(object sender, MotionDetectedEventArgs args)
		{
			try
			{
				MotionDetected.Raise(this, args);
			}
			catch (Exception exc) when (!exc.IsCritical())
			{
				Log.Error("Kernel.VideoChannel_MotionDetected failed.", exc);
			}
		}

		/// <summary>
		/// Обработчик события VideoChannel.NumberRecognized 
		/// и проброс события из ядра для получения распознанных номеров.
		/// </summary>
		/// <param name="sender">Источник события.</param>
		/// <param name="args">Аргумент события.</param>
		/// <exception cref="System.ArgumentNullException">
		/// Аргумент <paramref name="args"/> является пустой ссылкой.
		/// </exception>
		private void OnVideoChannelNumberRecognized(object sender, RecognizedEventArgs args)
		{
			try
			{
				NumberRecognized.Raise(this, args);
			}
			catch (Exception exc) when (!exc.IsCritical())
			{
				Log.Error("Kernel.VideoChannel_NumberRecognized failed.", exc);
			}
		}

		/// <summary>
		/// Обработчик события VideoChannel.UnknownObjectDetected 
		/// и проброс события из ядра для получения неизвестных объектов.
		/// </summary>
		/// <param name="sender">Источник события.</param>
		/// <param name="args">Аргумент события.</param>
		/// <exception cref="System.ArgumentNullException">
		/// Аргумент <paramref name="args"/> является пустой ссылкой.
		/// </exception>
		private void OnVideoChannelUnknownObjectDetected(object sender, UnknownObjectDetectedArgs args)
		{
			try
			{
				UnknownObjectDetected.Raise(this, args);
			}
			catch (Exception exc) when (!exc.IsCritical())
			{
				Log.Error("Kernel.VideoChannel_UnknownObjectDetected failed.", exc);
			}
		}

		#endregion Обработчики событий

		#region Cохранение состояния

		/// <summary>
		/// Сохраняет конфигурацию ядра.
		/// If there's anything to save, a child storage named "Algorithms" will be added,
		/// containing a single child storage
		/// named identically to currently used algorithm e.g. "DecisionHelper4Config"
		/// or "DecisionHelper5Config".
		/// </summary>
		/// <param name="writer">The underlying writer.</param>
		/// <exception cref="System.ArgumentNullException">
		/// <paramref name="writer"/> is <see langword="null"/>.
		/// </exception>
		public void SaveConfiguration([NotNull] IObjectStorageWriter writer)
		{
			Argument.IsNotNull(writer, nameof(writer));
			State.IsNotDisposed(this, IsDisposed);

			// Models.
			if (ModelsSettings.Models.Any())
			{
				// Written only when at least one model is configured.
				IObjectStorageWriter child = writer.BeginChildObject("Models");

				ModelsSettings.Save(child);

				writer.EndChildObject(child);
			}

			// Algorithms.
			IObjectStorageWriter childAlgorithms = writer.BeginChildObject("Algorithms");

			// The Algorithms node is always written, even when empty.
			if (DecisionHelper != null)
			{
				IAlgorithmSettings settings =
					AlgorithmSettingsHelper.TryGetSettingsFor(DecisionHelper, VideoChannelsMode);

				if (settings != null)
				{
					// Named by AlgorithmName so LoadConfiguration finds it under the same name.
					IObjectStorageWriter childForAlgorithm = childAlgorithms.BeginChildObject(settings.AlgorithmName);
					settings.Save(childForAlgorithm);
					childAlgorithms.EndChildObject(childForAlgorithm);
				}
			}

			writer.EndChildObject(childAlgorithms);

			// Video Sources.
			if (VideoManager.VideoSources.Any())
			{
				IObjectStorageWriter child = writer.BeginChildObject("VideoSourceProviders");

				VideoManager.SaveConfiguration(child);

				writer.EndChildObject(child);
			}

			{// Video Channel Groups.
				if (VideoChannelGroups.Count != 0)
				{
					IObjectStorageWriter child = writer.BeginChildObject("VideoChannelGroups");

					VideoChannelGroups.SaveConfiguration(child);

					writer.EndChildObject(child);
				}
			}

			// Video Channels.
			if (_videoChannels.Any())
			{
				IObjectStorageWriter child = writer.BeginChildObject("VideoChannels");

				foreach (VideoChannel videoChannel in _videoChannels)
				{
					IObjectStorageWriter childForChannel = child.BeginChildObject("VideoChannel");

					// The id is stored so loading matches channels by id, not by order.
					childForChannel.WriteAttribute("Id", videoChannel.Id);
					videoChannel.SaveConfiguration(childForChannel);

					child.EndChildObject(childForChannel);
				}

				writer.EndChildObject(child);
			}
		}

		/// <summary>
		/// Загружает конфигурацию ядра.
		/// If a child storage named "Algorithms" is present,
		/// it must be containing a single child storage
		/// named identically to currently used algorithm e.g. "DecisionHelper4Config"
		/// or "DecisionHelper5Config". Defaults will be set to other settings not stored.
		/// If there's no such a storage, default settings for the algorithm will be set.
		/// </summary>
		/// <param name="reader">The underlying reader.</param>
		/// <exception cref="System.ArgumentNullException">
		/// <paramref name="reader"/> is <see langword="null"/>.
		/// </exception>
		public void LoadConfiguration([NotNull] IObjectStorageReader reader)
		{
			Argument.IsNotNull(reader, nameof(reader));
			State.IsNotDisposed(this, IsDisposed);

			// Models.
			IObjectStorageReader childForModels = reader.TryGetChildStorage("Models");

			if (childForModels != null)
			{
				ModelsSettings.Load(childForModels);
				// Models are reloaded at once so the new settings take effect.
				_modelsRepository.LoadModels();
			}

			// Algorithms
			IObjectStorageReader childForAlgorithms = reader.TryGetChildStorage("Algorithms");

			if (childForAlgorithms != null && DecisionHelper != null)
			{
				IAlgorithmSettings settings =
					AlgorithmSettingsHelper.TryGetSettingsFor(DecisionHelper, VideoChannelsMode);

				if (settings != null)
				{
					IObjectStorageReader childForAlgorithm =
						childForAlgorithms.TryGetChildStorage(settings.AlgorithmName);

					if (childForAlgorithm != null)
					{
						settings.Load(childForAlgorithm);
					}
					else // может не быть наследия для алгоритма
					{
						// A missing node resets to defaults rather than keeping current values.
						// Apply then also prunes the decision history.
						settings.SetDefaults();
					}

					settings.Apply(DecisionHelper);
				}
			}

			// Video Source Providers.
			IObjectStorageReader childForVideoSourceProviders = reader.TryGetChildStorage("VideoSourceProviders");

			if (childForVideoSourceProviders != null)
			{
				VideoManager.LoadConfiguration(childForVideoSourceProviders);
			}

			// Video Channel Groups.
			IObjectStorageReader childForVideoGroups = reader.TryGetChildStorage("VideoChannelGroups");

			if (childForVideoGroups != null)
			{
				VideoChannelGroups.LoadConfiguration(childForVideoGroups);
			}
			else
			{
				// A missing groups node clears existing groups. A missing channels node leaves
				// channels as they are.
				VideoChannelGroups.Clear();
			}

			// Video Channels.
			IObjectStorageReader childForVideoChannels = reader.TryGetChildStorage("VideoChannels");

			if (childForVideoChannels != null)
			{
				foreach (IObjectStorageReader childForChannel in childForVideoChannels.GetChildStorages())
				{
					int channelId = childForChannel.ReadAttribute<int>("Id");
					// Stored channels with no matching id in this kernel, for example when fewer
					// are created, are skipped.
					VideoChannel videoChannel = _videoChannels.FirstOrDefault(v => v.Id == channelId);

					// тихие ошибки загрузки - такой канал не создавался
					videoChannel?.LoadConfiguration(childForChannel);
				}
			}
		}

		#endregion Сохранение состояния
	}
}
