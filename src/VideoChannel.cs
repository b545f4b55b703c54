/*
 * Connects one video source to a stream converter whose output fills a shared gray matrix and a
 * shared color matrix. Each updated frame reaches OnMatrixUpdated, which counts it, pushes it
 * through an FPS limiter into the attached recognition unit, and hands it to the features and to
 * MatrixUpdated subscribers. The ProcessUnit setter wires and unwires the unit's events and
 * creates the limiter. Start opens and starts the source before the unit, and Stop undoes this in
 * reverse. SetVideoSource swaps sources and keeps their running state, and SaveConfiguration and
 * LoadConfiguration persist the settings in matching child storages.
 */
using System;
using System.Collections.Generic;
using Dalledor;
using Verify = Dalledor.Verify;
using Dalledor.Diagnostics.Logs;
using Dalledor.Imaging;
using Dalledor.IPL;
using Dalledor.Setup;
using Dalledor.Storage;
using Dalledor.Video;
using Dalledor.Localization;
using Recar2.Algorithms;
using Recar2.ProcessUnit;

namespace Recar2
{
    /// <summary>
    /// Представляет класс, описывающий видеоисточники распознавания.
    /// </summary>
    public sealed class VideoChannel : IVideoChannel
    {
        #region Static

        /// <summary>
        /// Runs once before the first instance is built, so the constructor's call to
        /// LocalizedDefaultChannelName already sees this assembly's locale entries.
        /// </summary>
        static VideoChannel()
        {
            Locales.LoadFromAssembly(typeof(VideoChannel).Assembly);
        }

        #endregion // Static

        #region Events

        /// <summary>
        /// MatrixUpdated comes from InvokeMatrixUpdated. The other three events re-raise the
        /// recognition unit's events with this channel as sender, and all but MotionDetected are
        /// dropped while SuspendAlgs is in effect.
        /// </summary>
        public event EventHandler<ChannelMatrixUpdatedEventArgs> MatrixUpdated;
        public event EventHandler<MotionDetectedEventArgs> MotionDetected;
        public event EventHandler<RecognizedEventArgs> NumberRecognized;
        public event EventHandler<UnknownObjectDetectedArgs> UnknownObjectDetected;

        public event EventHandler VideoSourceChanged;
        /// <summary>
        /// Each On* helper raises its event with EventArgs.Empty and does nothing when there are no
        /// subscribers.
        /// </summary>
        void OnVideoSourceChanged()
        {
            VideoSourceChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler Started;
        void OnStarted()
        {
            Started?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler Stopped;
        void OnStopped()
        {
            Stopped?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler ChannelNameChanged;
        void OnChannelNameChanged()
        {
            ChannelNameChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler GroupChanged;
        void OnGroupChanged()
        {
            GroupChanged?.Invoke(this, EventArgs.Empty);
        }

        #endregion // Events

        #region Public Properties

        public int Id { get; }

        public ILog Log { get; }

        public string ChannelName
        {
            get { return _channelName; }
            set
            {
                // Assigning the same name again raises no ChannelNameChanged.
                if(_channelName != value)
                {
                    _channelName = value;
                    OnChannelNameChanged();
                }
            }
        }

        /// <summary>
        /// Read from the kernel, so every channel of one kernel reports the same mode.
        /// </summary>
        public VideoChannelMode Mode => Kernel.VideoChannelsMode;

        public VideoChannelGroup Group
        {
            get { return _group; }
            set
            {
                // Null may always be assigned to clear the group. A non-null group from another
                // kernel, or one already removed, is rejected through Verify.Argument before any
                // change is made.
                if(value != null)
                {
                    Verify.Argument.IsTrue(value.Kernel == Kernel, nameof(value),
                        "Группа должна принадлежать тому же ядру, что и видеоканал.");
                    Verify.Argument.IsFalse(value.IsRemoved, nameof(value),
                        "Указанная группа была удалена.");
                }

                if(_group != value)
                {
                    _group = value;
                    OnGroupChanged();
                }
            }
        }

        public IVideoSource VideoSource
        {
            get { return _videoSource; }
            // Private, so only SetVideoSource, LoadConfiguration and Deinit replace the source,
            // and each real change raises VideoSourceChanged.
            private set
            {
                if(_videoSource != value)
                {
                    _videoSource = value;
                    OnVideoSourceChanged();
                }
            }
        }

        /// <summary>
        /// Same object as ProcessedImageProvider: both expose the converter's output provider.
        /// </summary>
        public IImageProvider PreProcessImageProvider => _videoPreProcess.Output;

        /// <summary>
        /// Кем и для чего используется данный видеоканал.
        /// </summary>
        public ChannelIntend Intended { get; }

        /// <summary>
        /// Picks the color matrix only when an attached unit has color enabled. With no unit, or
        /// color off, it picks the gray matrix.
        /// </summary>
        public IImageMatrix ViewMatrix => (ProcessUnit?.IsColorImageEnabled ?? false) ? (IImageMatrix) _colorMatrix : _grayMatrix;

        /// <summary>
        /// Параметры распознавания видеоканала.
        /// </summary>
        public ProcessRfmUnitConfiguration ProcessUnitConfiguration { get; }

        /// <summary>
        /// Возвращает или устанавливает блок обработки кадров.
        /// </summary>
        public ProcessRfmUnit ProcessUnit
        {
            get { return _processUnit; }
            // Detaching the old unit before attaching the new one clears
            // ProcessUnitConfiguration.Algorithms and the limiter, then rebuilds both for the new
            // unit. Assigning the current unit again is ignored, so it is never deinitialized and
            // reinitialized.
            internal set
            {
                if(_processUnit == value)
                    return;

                if(_processUnit != null)
                    DetachFromRecognitionUnit(_processUnit);

                _processUnit = value;

                if(_processUnit != null)
                    AttachToRecognitionUnit(_processUnit);
            }
        }

        /// <summary>
        /// Width and height follow ViewMatrix, so they switch between the gray and the color matrix
        /// with the unit's color setting.
        /// </summary>
        internal int LastMatrixWidth => ViewMatrix.Width;

        internal int LastMatrixHeight => ViewMatrix.Height;

        /// <summary>
        /// Возвращает максимально допустимое ограничение скорости обработки на основе возможностей аппаратного обеспечения.
        /// </summary>
        public double? MaxProcessingFpsLimit { get; }

        /// <summary>
        /// Возвращает или задает максимальную скорость обработки, поддерживаемую видеоканалом.
        /// </summary>
        public double? ProcessingFpsLimit
        {
            get
            {
                return _processingFpsLimit;
            }

            set
            {
                // With a maximum set, null and any value above it are rejected. For example, with
                // a maximum of 25, 30 fails and 20 passes. With no maximum, any value, null
                // included, is accepted.
                if(MaxProcessingFpsLimit.HasValue)
                    Verify.Argument.IsInRange(value != null && value.Value <= MaxProcessingFpsLimit.Value, nameof(value),
                        $"Ограничение FPS должно быть меньше либо равно {nameof(MaxProcessingFpsLimit)}.");

                if(_processingFpsLimit != value)
                {
                    _processingFpsLimit = value;

                    // With no unit attached there is no limiter, and the stored value is applied
                    // when AttachToRecognitionUnit creates one.
                    if(_fpsLimiter != null)
                        _fpsLimiter.Limit = value;
                }
            }
        }

        /// <summary>
        /// Возвращает объект подсчета FPS.
        /// </summary>
        public FpsCounter FpsCounter => _fpsCounter;

        /// <summary>
        /// Возвращает список алгоритмов предобработки видеопотока.
        /// </summary>
        public IReadOnlyList<IVideoProcessAlgProvider> VideoProcessAlgorithms => _videoFrameProcessor.Algorithms;

        /// <summary>
        /// Возвращает или задает поставщика видеопотока.
        /// </summary>
        public VideoSourceInfo VideoSourceInfo
        {
            get { return _videoSourceInfo; }
            set
            {
                // Null is rejected. A different info object leads to a new source created by its
                // provider.
                Verify.Argument.IsNotNull(value, nameof(value));

                if(_videoSourceInfo != value)
                    SetVideoSource(value);
            }
        }

        public IImageProvider ProcessedImageProvider => _videoPreProcess.Output;

        /// <summary>
        /// IsInitialized only means a unit is assigned, while IsWorking also needs that unit to
        /// report working.
        /// </summary>
        public bool IsWorking => _processUnit != null && _processUnit.IsWorking;

        public bool IsInitialized => _processUnit != null;

        /// <summary>
        /// Полное имя видеоканала.
        /// </summary>
        public string FullName => $"{ChannelName}({Id + 1})";

        /// <summary>
        /// Определяет наличие обработки.
        /// </summary>
        public bool IsProcess
        {
            // Reads false when no unit is attached.
            get { return _processUnit?.IsActive ?? false; }
            set
            {
                // Ignored for view-only channels and when no unit is attached.
                if(Intended == ChannelIntend.VideoView)
                    return;

                if(ProcessUnit != null)
                    ProcessUnit.IsActive = value;
            }
        }

        /// <summary>
        /// Обработанное изображение.
        /// </summary>
        public IImageProcessed ImageProcessed => new ImageProcessed(_processUnit.Clone());

        /// <summary>
        /// Возвращает локализованное имя видеоканала по умолчанию.
        /// </summary>
        internal string LocalizedDefaultChannelName
        {
            get
            {
                // Falls back to "Camera {0}" when the scoped entry is missing, and formats with
                // the one-based number, so Id 0 gives "Camera 1" from the fallback.
                string entryStr = Locale.Current.GetString(LocalizationScope + "DefaultChannelName", "Camera {0}");
                return string.Format(Locale.Current.Culture, entryStr, Id + 1);
            }
        }

        /// <summary>
        /// Возможности (расширения) видеоканала.
        /// </summary>
        public VideoChannelFeatures Features { get; }

        /// <summary>
        /// Направления движения транспортных средств.
        /// </summary>
        public VehicleDirections VehicleDirections { get; }

        internal Kernel Kernel { get; }

        private static LocalizationScope LocalizationScope { get; } = new LocalizationScope("Recar2.VideoChannel");

        #endregion // Public Properties

        #region Constructor

        /// <summary>
        /// The steps follow a fixed order. Id is set before the default name, which uses it. The
        /// matrices are built before the converter that they are attached to. The context is built
        /// after the matrices it shares.
        /// </summary>
        internal VideoChannel(Kernel kernel, int id, ChannelIntend intended, double? maxProcessingFpsLimit = null)
        {
            Verify.Argument.IsNotNull(kernel, nameof(kernel));

            Kernel = kernel;
            Id = id;
            Intended = intended;
            Log = Utils.GetLogForChannel(id);
            // Set on the field, so no ChannelNameChanged is raised during construction.
            _channelName = LocalizedDefaultChannelName;

            _colorMatrix = new ColorMatrix();
            _grayMatrix = new Matrix();
            _fpsCounter = new FpsCounter();

            // Reapplies any later setting change to the attached unit through
            // ProcessUnitConfigurationOnSettingChanged.
            ProcessUnitConfiguration = new ProcessRfmUnitConfiguration(kernel.VideoChannelsMode, null);
            ProcessUnitConfiguration.SettingChanged += ProcessUnitConfigurationOnSettingChanged;

            MaxProcessingFpsLimit = maxProcessingFpsLimit;
            // The processing limit starts at the hardware maximum, which may be null, meaning no
            // limit.
            _processingFpsLimit = maxProcessingFpsLimit;

            _videoPreProcess = CreateVideoStreamConverter(_grayMatrix, _colorMatrix);
            _videoFrameProcessor = CreateVideoFrameProcessor();
            _videoPreProcess.Processor = _videoFrameProcessor;
            // This subscription is the channel's only entry point for frames, and Deinit removes
            // it.
            _videoPreProcess.Output.MatrixUpdated += OnMatrixUpdated;

            Features = new VideoChannelFeatures();

            // Only processing channels get vehicle directions. Elsewhere the property stays null,
            // and saving and loading skip it.
            if(intended == ChannelIntend.VideoProcess)
                VehicleDirections = new VehicleDirections();

            _videoChannelContext = CreateContext();
            // Both built-in features share one context, which Deinit disposes after the features.
            Features.Add(new AddTimestampFeature(_videoChannelContext));
            Features.Add(new ReconnectionFeature(_videoChannelContext));
        }

        /// <summary>
        /// Освобождает ресурсы видеоканала.
        /// </summary>
        internal void Deinit()
        {
            // Teardown order: stop counting frames, detach the unit so its events stop, dispose
            // the features and their context, shut the source down, then disconnect the converter.
            _fpsCounter.Dispose();

            if(_processUnit != null)
            {
                DetachFromRecognitionUnit(_processUnit);
                _processUnit = null;
            }

            Features.Dispose();
            _videoChannelContext.Dispose();

            // Source teardown runs only while a source info is recorded. Stop and Close run before
            // Dispose, and a Dispose failure is logged rather than rethrown, so the rest of the
            // cleanup still runs.
            if(_videoSourceInfo != null)
            {
                if(VideoSource != null)
                {
                    StopVideo();

                    var disposable = VideoSource as IDisposable;
                    if(disposable != null)
                    {
                        try
                        {
                            disposable.Dispose();
                        }
                        catch(Exception exc) when(!exc.IsCritical())
                        {
                            Log.Error($"{disposable.GetType().Name}.Dispose() failed.", exc);
                        }
                    }

                    // Goes through the property, so VideoSourceChanged is raised during Deinit.
                    VideoSource = null;
                }

                _videoSourceInfo = null;
            }

            // The input is cleared before unsubscribing and detaching the matrices, so the
            // converter has no source feeding it while they are released.
            _videoPreProcess.Input = null;
            _videoPreProcess.Output.MatrixUpdated -= OnMatrixUpdated;
            _videoPreProcess.Output.DetachMatrix(_colorMatrix);
            _videoPreProcess.Output.DetachMatrix(_grayMatrix);
        }

        #endregion // Constructor

        #region Public Methods

        /// <summary>
        /// Возвращает строковое представление объекта.
        /// </summary>
        /// <returns>
        /// Строковое представления объекта.
        /// </returns>
        public override string ToString()
        {
            return ChannelName;
        }

        /// <summary>
        /// Создает новый контекст видеоканала.
        /// </summary>
        /// <returns>
        /// Новый экземпляр объекта <see cref="T:Recar2.IVideoChannelContext" />.
        /// </returns>
        public IVideoChannelContext CreateContext()
        {
            // Every context gets the same matrix instances the converter writes into, not copies,
            // so contexts see each new frame in place.
            return new VideoChannelContext(this, _grayMatrix, _colorMatrix);
        }

        /// <summary>
        /// Регистрирует дополнительную возможность видеоканала (расширения).
        /// </summary>
        /// <param name="feature">Возможность видеоканала для регистрации (<see cref="T:Recar2.IVideoChannelFeature" />).</param>
        public void RegisterFeature(IVideoChannelFeature feature)
        {
            Verify.Argument.IsNotNull(feature, nameof(feature));
            Features.Add(feature);
        }

        /// <summary>
        /// Создает дочерние окна настроек алгоритмов
        /// предобработки видеопотока (<see cref="P:Recar2.IVideoChannel.VideoProcessAlgorithms" />).
        /// </summary>
        /// <returns>
        /// Коллекция окон настроек.
        /// </returns>
        public IEnumerable<ISetupControl> CreateVideoProcessAlgorithmsSetupControls()
        {
            var preferredMatrixType = _videoPreProcess.PreferredMatrixType;
            // Controls are built for the current source, which may be null, and the converter's
            // current preferred matrix type.
            return _videoFrameProcessor.CreateSetupControls(VideoSource, preferredMatrixType);
        }

        /// <summary>
        /// Устанавливает состояние наличия движения.
        /// </summary>
        /// <param name="state">Новое состояние движения.</param>
        public void SetMotionState(bool state)
        {
            // A unit must be attached before this is called, since the call goes straight to
            // _processUnit.
            _processUnit.SetMotionState(state);
        }

        /// <summary>
        /// Возвращает копию <see cref="T:Dalledor.Imaging.ColorMatrix" /> текущего кадра.
        /// </summary>
        public IImageMatrix GetCurrentMatrixSnapshot()
        {
            // The clone is taken under a lock on the color matrix object, so it is consistent only
            // against code that locks the same object.
            lock(_colorMatrix)
                return _colorMatrix.Clone();
        }

        /// <summary>
        /// Задает новый видеоисточник на основе информации о нем.
        /// </summary>
        /// <param name="vstype"><see cref="T:Recar2.VideoSourceInfo" /> - информация о видеоисточнике.</param>
        public void SetVideoSource(VideoSourceInfo vstype)
        {
            // The provider makes a fresh source on each call. The overload's early return needs
            // both references to match, so this always switches to the new source.
            SetVideoSource(vstype, vstype.Provider.CreateVideoSource());
        }

        /// <summary>
        /// Запускает обработку и распознавание видеоканала.
        /// </summary>
        /// <param name="withProcessUnit">Значение <c>true</c> чтобы запустить в том числе и блок распознавания; <c>false</c> если не нужно запускать блок распознавания.</param>
        public void Start(bool withProcessUnit = false)
        {
            // The converter is bound to the current source before the video is opened, and the
            // unit starts only on request and after the video.
            DisableBufferOnStart();
            StartVideo();
            if(withProcessUnit)
                StartProcessUnit();
            OnStarted();
        }

        /// <summary>
        /// Останавливает обработку и распознавание видеоканала.
        /// </summary>
        public void Stop()
        {
            // The reverse of Start: the unit stops before its frame supply does.
            StopProcessUnit();
            StopVideo();
            OnStopped();
        }

        #endregion // Public Methods

        #region Private Methods
        
        private void ProcessUnitConfigurationOnSettingChanged(object sender, EventArgs args)
        {
            // With no unit attached the change is not applied here.
            if(_processUnit == null)
                return;

            // A running unit is stopped around Apply and restarted afterwards. An idle unit is
            // only reconfigured and stays idle.
            var isWorking = _processUnit.IsWorking;
            if(isWorking)
                StopProcessUnit();

            ProcessUnitConfiguration.Apply(_processUnit);

            if(isWorking)
                StartProcessUnit();
        }

        private static VideoStreamConverter3 CreateVideoStreamConverter(
            Matrix matrix, ColorMatrix colorMatrix)
        {
            // Starts by asking for intensity and color. UpdatePreferredMatrixType later narrows
            // this to intensity only when the unit has color off.
            var videoStreamConverter = new VideoStreamConverter3
            {
                PreferredMatrixType = MatrixType.IntensitySingledAndColor
            };

            videoStreamConverter.Output.AttachMatrix(colorMatrix);
            videoStreamConverter.Output.AttachMatrix(matrix);

            return videoStreamConverter;
        }

        private static CompositeVideoFrameProcessor CreateVideoFrameProcessor()
        {
            // The two algorithms are listed in this order. VideoProcessAlgorithms exposes them,
            // and the save and load methods address each by its AlgorithmName.
            return new CompositeVideoFrameProcessor(new IVideoProcessAlgProvider[]
            {
                new LinearContrastAlgProvider(),
                new CorrectDistortionAlgProvider()
            });
        }

        private void AttachToRecognitionUnit(ProcessRfmUnit processRfmUnit)
        {
            // Gives the configuration the new unit's algorithms, so later settings changes act on
            // this unit.
            ProcessUnitConfiguration.Algorithms = processRfmUnit.Algorithms;

            processRfmUnit.MotionDetected += OnMotionDetected;
            processRfmUnit.NumberRecognized += OnNumberRecognized;
            processRfmUnit.UnknownObjectDetected += OnUnknownObjectDetected;
            processRfmUnit.IsColorImageEnabledChanged += OnIsColorImageEnabledChanged;

            try
            {
                // Active for view and processing channels, and set before Initialize. An
                // Initialize failure is logged and not rethrown, so the unit stays attached and
                // still gets a limiter.
                processRfmUnit.IsActive =
                    Intended == ChannelIntend.VideoView || Intended == ChannelIntend.VideoProcess;
                processRfmUnit.Initialize();
            }
            catch(Exception exc) when(!exc.IsCritical())
            {
                Log.Error($"{processRfmUnit.GetType().Name}.Initialize() failed.", exc);
            }

            // Frames reach the unit only through this limiter, which starts with the current
            // ProcessingFpsLimit.
            _fpsLimiter = new FpsLimiter(processRfmUnit) { Limit = ProcessingFpsLimit };
            UpdatePreferredMatrixType();
        }

        private void DetachFromRecognitionUnit(ProcessRfmUnit processRfmUnit)
        {
            // Unsubscribing before Deinit stops late events of the old unit from reaching this
            // channel's subscribers.
            ProcessUnitConfiguration.Algorithms = null;

            processRfmUnit.MotionDetected -= OnMotionDetected;
            processRfmUnit.NumberRecognized -= OnNumberRecognized;
            processRfmUnit.UnknownObjectDetected -= OnUnknownObjectDetected;
            processRfmUnit.IsColorImageEnabledChanged -= OnIsColorImageEnabledChanged;

            // Deinit runs only for a unit that was initialized, and its failure is logged.
            if(processRfmUnit.IsInitialized)
            {
                try
                {
                    processRfmUnit.Deinit();
                }
                catch(Exception exc) when(!exc.IsCritical())
                {
                    Log.Error($"{processRfmUnit.GetType().Name}.Deinit() failed.", exc);
                }
            }

            // Once the limiter is null, SendFrameToProcessUnit drops every frame.
            _fpsLimiter = null;
        }

        private void OnIsColorImageEnabledChanged(object sender, EventArgs e)
        {
            // Keeps the converter's output format in step with the unit's color setting.
            UpdatePreferredMatrixType();
        }

        private void DisableBufferOnStart()
        {
            // The input is rebound only when it differs from VideoSource, and it passes through
            // null before taking the source.
            if(_videoPreProcess.Input != VideoSource)
            {
                _videoPreProcess.Input = null;
                _videoPreProcess.Input = VideoSource;
            }
        }

        private void DetachFromVideoSource(IVideoSource videoSource)
        {
            // Close and Dispose are guarded separately, so a failing Close still lets Dispose and
            // the input reset run.
            try
            {
                videoSource.Close();
            }
            catch(Exception exc)
            {
                Log.Error($"{videoSource.GetType().Name}.Close() failed.", exc);
            }

            var disposable = videoSource as IDisposable;
            if(disposable != null)
            {
                try
                {
                    disposable.Dispose();
                }
                catch(Exception exc) when(!exc.IsCritical())
                {
                    Log.Error($"{videoSource.GetType().Name}.Dispose() failed.", exc);
                }
            }

            _videoPreProcess.Input = null;
        }

        private void AttachToVideoSource(IVideoSource videoSource)
        {
            // Binds the property, not the argument. SetVideoSource calls this right after
            // assigning VideoSource, so the two are the same object.
            _videoPreProcess.Input = VideoSource;
        }

        private void UpdatePreferredMatrixType()
        {
            // With no unit, or color off, only intensity is produced. OnMatrixUpdated then passes
            // a null color matrix to MatrixUpdated.
            _videoPreProcess.PreferredMatrixType = (_processUnit?.IsColorImageEnabled ?? false) ?
                MatrixType.IntensitySingledAndColor :
                MatrixType.IntensitySingled;
        }

        internal void SetVideoSource(VideoSourceInfo videoSourceInfo, IVideoSource source)
        {
            // The call is a no-op only when both the info and the source are the very same objects
            // as before.
            if(ReferenceEquals(_videoSourceInfo, videoSourceInfo) &&
                ReferenceEquals(VideoSource, source))
                return;

            var isAttached = false;

            if(VideoSource != null)
            {
                if(_processUnit != null)
                    isAttached = _processUnit.IsWorking;
                // Records whether the old source was in use: the unit was working, or the source
                // was playing or connected.
                isAttached |= VideoSource.State == VideoSourceState.Playing || VideoSource.State == VideoSourceState.Connected;

                // The old source is closed, disposed and unbound before the new one is assigned.
                DetachFromVideoSource(VideoSource);
            }

            _videoSourceInfo = videoSourceInfo;
            VideoSource = source;

            if(VideoSource != null)
            {
                AttachToVideoSource(VideoSource);

                // The new video is started only if the old one was in use. For example, an old
                // source in Playing state with an idle unit gives a started new source, while an
                // old closed source leaves the new one just bound. The unit itself is never
                // restarted here.
                if(isAttached)
                    StartVideo();
            }
        }

        private void StartVideo()
        {
            if(VideoSource == null)
                return;

            // A closed source is opened first. If opening fails, the error is logged and Start is
            // not tried.
            if(VideoSource.State == VideoSourceState.Closed)
            {
                try
                {
                    VideoSource.Open();
                }
                catch(Exception exc) when(!exc.IsCritical())
                {
                    Log.Error(
                        $"Unable to open video source '{VideoSource.GetType().Name}' on channel '{FullName}'.", exc);

                    return;
                }
            }

            // Start is called only in Ready state, so a source already playing, or one that Open
            // left in another state, is left as it is.
            if(VideoSource.State == VideoSourceState.Ready)
            {
                try
                {
                    VideoSource.Start();
                }
                catch(Exception exc) when(!exc.IsCritical())
                {
                    Log.Error(
                        $"Unable to start video source '{VideoSource.GetType().Name}' on channel '{FullName}'.", exc);
                }
            }
        }

        private void StopVideo()
        {
            if(VideoSource == null)
                return;

            // Stop and Close are guarded separately, so Close is still tried after a failed Stop.
            try
            {
                VideoSource.Stop();
            }
            catch(Exception exc) when(!exc.IsCritical())
            {
                Log.Error($"{VideoSource.GetType().Name}.Stop() failed.", exc);
            }

            try
            {
                VideoSource.Close();
            }
            catch(Exception exc) when(!exc.IsCritical())
            {
                Log.Error($"{VideoSource.GetType().Name}.Close() failed.", exc);
            }
        }

        private void StartProcessUnit()
        {
            // A missing or unready unit only logs a warning. Errors thrown by Start are not caught
            // here.
            if(_processUnit != null && _processUnit.IsReady)
            {
                _processUnit.Start();
                Log.Debug($"{ChannelName}: processing started.");
            }
            else
            {
                Log.Warn($"ProcessUnit is not ready on video channel '{FullName}', unable to start.");
            }
        }

        private void StopProcessUnit()
        {
            // With no unit attached this does nothing, and a Stop failure is logged instead of
            // rethrown.
            if(_processUnit == null)
                return;

            try
            {
                _processUnit.Stop();
                Log.Debug($"{ChannelName}: processing stopped.");
            }
            catch(Exception exc) when(!exc.IsCritical())
            {
                Log.Error($"{_processUnit.GetType().Name}.Stop() failed.", exc);
            }
        }

        internal void SuspendAlgs()
        {
            // A plain flag with no locking. Frames are still counted while it is set, and
            // MotionDetected is still forwarded.
            _algsStopped = true;
        }

        internal void ResumeAlgs()
        {
            _algsStopped = false;
        }

        #endregion // Private Methods

        #region Event Callbacks

        private void SendFrameToProcessUnit(MatrixUpdatedEventArgs e)
        {
            // The limiter gets both matrices and the frame time stamp. With no unit attached it is
            // null and the frame is skipped.
            _fpsLimiter?.TryPushFrame(_grayMatrix, _colorMatrix, e.TimeStamp);
        }

        private void OnMatrixUpdated(object sender, MatrixUpdatedEventArgs e)
        {
            // Counting comes before the suspension check, so the FPS figure keeps running while
            // algorithms are suspended.
            _fpsCounter.Increment();

            if(_algsStopped)
                return;

            // Per frame, the unit gets the frame first, then the features' pre-processing, then
            // MatrixUpdated subscribers, then the features' post-processing.
            SendFrameToProcessUnit(e);
            Features.PreProcessVideoFrame(e);

            InvokeMatrixUpdated(
                _grayMatrix,
                _videoPreProcess.PreferredMatrixType == MatrixType.IntensitySingledAndColor
                    ? _colorMatrix
                    : null,
                e);

            Features.PostProcessVideoFrame(e);
        }

        private void InvokeMatrixUpdated(Matrix grayMatrix, ColorMatrix colorMatrix, MatrixUpdatedEventArgs args)
        {
            // Checked again because the flag can change after OnMatrixUpdated has checked it.
            if(_algsStopped)
                return;

            MatrixUpdated?.Invoke(this,
                new ChannelMatrixUpdatedEventArgs(args.TimeStamp, this, colorMatrix, grayMatrix));
        }

        private void OnMotionDetected(object sender, MotionDetectedEventArgs args)
        {
            // Re-raised with this channel as sender and the unit's own args object.
            MotionDetected?.Invoke(this, args);
        }

        private void OnNumberRecognized(object sender, RecognizedEventArgs args)
        {
            if(_algsStopped)
                return;

            // Logs the decision, raises NumberRecognized, and only then gives the decision to the
            // source, if the source accepts decisions.
            Log.Info($"{this}: decision: {args.Decision}, {args.Decision.TimeStamp:HH:mm:ss.ff}.");

            NumberRecognized?.Invoke(this, args);

            // Если источник - это VSDecisionReceiver, отправляем решение обработчику.
            (VideoSource as IVSDecisionReceiver)?.ProcessDecison(args.Decision);
        }

        private void OnUnknownObjectDetected(object sender, UnknownObjectDetectedArgs args)
        {
            if(_algsStopped)
                return;

            // Re-raised as the channel's event only while algorithms are not suspended.
            UnknownObjectDetected?.Invoke(this, args);
        }

        #endregion // Event Callbacks

        #region Storage

        /// <summary>
        /// Сохраняет конфигурацию в хранилище объектов.
        /// </summary>
        /// <param name="writer">Интерфейс записи в хранилище объектов.</param>
        internal void SaveConfiguration(IObjectStorageWriter writer)
        {
            // Writes the name, the optional group id and vehicle directions, and the source type
            // by provider class name, or an empty string when there is none. It then writes the
            // optional source settings, the optional FPS limit, one child per configured
            // preprocessing algorithm, the unit settings and the features. LoadConfiguration reads
            // the same keys back.
            Verify.Argument.IsNotNull(writer, nameof(writer));

            writer.WriteParameter("ChannelName", "Value", ChannelName);

            if(Group != null)
                writer.WriteParameter("Group", "Id", Group.Id);

            if(VehicleDirections != null)
            {
                var childWriter = writer.BeginChildObject("VehicleDirections");
                VehicleDirections.SaveConfiguration(childWriter);
                writer.EndChildObject(childWriter);
            }

            if(_videoSourceInfo != null)
            {
                var provider = _videoSourceInfo.Provider;
                writer.WriteParameter("VideoSourceType", "Value", provider.GetType().Name);

                if(_videoSource != null)
                {
                    // Source settings are saved only when a source exists and its provider offers
                    // a configuration object.
                    var configuration = provider.TryGetConfiguration();
                    if(configuration != null)
                    {
                        var childWriter = writer.BeginChildObject("VideoSource");
                        configuration.SaveVideoSourceConfiguration(VideoSource, childWriter);
                        writer.EndChildObject(childWriter);
                    }
                }
            }
            else
            {
                writer.WriteParameter("VideoSourceType", "Value", string.Empty);
            }

            if(ProcessingFpsLimit.HasValue)
                writer.WriteParameter("ProcessingFpsLimit", ProcessingFpsLimit);

            if(VideoProcessAlgorithms != null)
            {
                var childWriter = writer.BeginChildObject("VideoPreprocessing");
                foreach(var alg in VideoProcessAlgorithms)
                {
                    // Algorithms without a configuration get no child storage, and
                    // LoadConfiguration then leaves them with a fresh default.
                    var conf = alg.Configuration;
                    if(conf == null)
                        continue;
                    var algWriter = childWriter.BeginChildObject(alg.AlgorithmName);
                    conf.Save(algWriter);
                    childWriter.EndChildObject(algWriter);
                }
                writer.EndChildObject(childWriter);
            }

            if(ProcessUnit != null)
            {
                var processUnitWriter = writer.BeginChildObject("ProcessUnit");
                ProcessUnit.SaveConfiguration(processUnitWriter);
                writer.EndChildObject(processUnitWriter);
            }

            Features.SaveConfiguration(writer);
        }

        /// <summary>
        /// Загружает конфигурацию из хранилища объектов.
        /// </summary>
        /// <param name="reader">Интерфейс чтения из хранилища объектов.</param>
        internal void LoadConfiguration(IObjectStorageReader reader)
        {
            Verify.Argument.IsNotNull(reader, nameof(reader));

            // A missing name falls back to the localized default, and a change raises
            // ChannelNameChanged.
            ChannelName = reader.TryReadParameter("ChannelName", "Value", LocalizedDefaultChannelName);

            // int.MinValue marks an absent group id. Whatever FindById returns goes through the
            // Group setter and its checks, and a null result clears the group.
            var groupId = reader.TryReadParameter("Group", "Id", int.MinValue);
            Group = groupId != int.MinValue ? Kernel.VideoChannelGroups.FindById(groupId) : null;

            // VehicleDirections
            if (VehicleDirections != null)
            {
                // A missing child storage resets vehicle directions to defaults rather than
                // keeping the current values.
                var vehDirectionsReader = reader.TryGetChildStorage("VehicleDirections");
                if (vehDirectionsReader != null) 
                    VehicleDirections.LoadConfiguration(vehDirectionsReader);
                else VehicleDirections.SetDefaults();
            }

            // VideoSource
            var videoSourceType = reader.TryReadParameter("VideoSourceType", "Value", string.Empty);

            // An empty or unknown type name falls back to the manager's default source. The field
            // is set directly instead of through SetVideoSource, so nothing is closed or started
            // here.
            _videoSourceInfo = Kernel.VideoManager.GetVideoSourceProvider(videoSourceType)
                               ?? Kernel.VideoManager.DefaultVideoSource;

            var videoSourceReader = reader.TryGetChildStorage("VideoSource");
            if(videoSourceReader != null)
            {
                // A new source is created only when saved source settings exist. Otherwise
                // VideoSource keeps its current value.
                VideoSource = _videoSourceInfo?.Provider.CreateVideoSource();
                var configuration = _videoSourceInfo?.Provider.TryGetConfiguration();
                configuration?.LoadVideoSourceConfiguration(VideoSource, videoSourceReader);
            }

            // MaxProcessingFpsLimit/ProcessingFpsLimit
            var fpsLimit = reader.TryReadParameter("ProcessingFpsLimit", -1d);

            // -1 marks a missing limit, which then becomes the maximum (null when there is none).
            // A stored value is capped first so the setter accepts it: 30 with a maximum of 25
            // becomes 25, and with no maximum it stays 30.
            if(fpsLimit == -1d)
            {
                // FpsLimit default is the max limit supported.
                ProcessingFpsLimit = MaxProcessingFpsLimit;
            }
            else
            {
                // Set FpsLimit without exceeding max limit supported.
                if(MaxProcessingFpsLimit.HasValue)
                    fpsLimit = Math.Min(fpsLimit, MaxProcessingFpsLimit.Value);

                ProcessingFpsLimit = fpsLimit;
            }

            // VideoProcessAlgorithms
            if(VideoProcessAlgorithms != null)
            {
                // Without a VideoPreprocessing child every algorithm keeps its current
                // configuration.
                var childReader = reader.TryGetChildStorage("VideoPreprocessing");
                if(childReader != null)
                {
                    foreach(var alg in VideoProcessAlgorithms)
                    {
                        // Each algorithm gets a fresh default, overwritten from its named child
                        // when present. The default is assigned even without a child, which resets
                        // earlier settings.
                        var conf = alg.CreateDefaultConfiguration();
                        if(conf == null)
                            continue;
                        var algReader = childReader.TryGetChildStorage(alg.AlgorithmName);
                        if(algReader != null)
                        {
                            conf.Load(algReader);
                        }

                        alg.Configuration = conf;
                    }
                }
            }

            // ProcessUnit
            if(ProcessUnit != null)
            {
                // Unit settings are loaded only when a unit is already attached, and skipped when
                // there is no ProcessUnit child.
                var processReader = reader.TryGetChildStorage("ProcessUnit");

                if(processReader != null)
                    ProcessUnit.LoadConfiguration(processReader);
            }

            // VideoChannelFeatures
            Features.LoadConfiguration(reader);
        }

        /// <summary>
        /// The true flag makes any use a compile error. It only inverts IsProcess.
        /// </summary>
        [Obsolete("Используйте IsProcess.", true)]
        public bool IsSuspendProcessing
        {
            get
            {
                return !IsProcess;
            }

            set
            {
                IsProcess = !value;
            }
        }
        #endregion // Storage

        #region Fields

        /// <summary>
        /// Set by SuspendAlgs and cleared by ResumeAlgs. The frame, recognition and unknown-object
        /// handlers test it.
        /// </summary>
        private bool _algsStopped;
        private string _channelName;
        private VideoChannelGroup _group;

        /// <summary>
        /// Created once and attached to the converter output. They are shared with every context,
        /// and the color matrix also serves as the snapshot lock.
        /// </summary>
        private readonly ColorMatrix _colorMatrix;
        private readonly Matrix _grayMatrix;

        private readonly VideoStreamConverter3 _videoPreProcess;
        private readonly CompositeVideoFrameProcessor _videoFrameProcessor;

        private VideoSourceInfo _videoSourceInfo;
        /// <summary>
        /// Backing field of VideoSource. Writes that go through the property raise
        /// VideoSourceChanged.
        /// </summary>
        private IVideoSource _videoSource;

        private ProcessRfmUnit _processUnit;
        private FpsCounter _fpsCounter;
        /// <summary>
        /// Exists only while a unit is attached, and holds the current ProcessingFpsLimit.
        /// </summary>
        private FpsLimiter _fpsLimiter;
        private double? _processingFpsLimit;
        
        private readonly IVideoChannelContext _videoChannelContext;

        #endregion // Fields
    }
}
