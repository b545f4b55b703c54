/*
 * Runs license plate recognition for one video channel. Frames arrive through ProcessVideoFrame
 * into a bounded FrameQueue. A background worker started by Start pulls them through
 * FrameQueueSource, runs each through a ProcessUnitCalc and passes the resulting decisions to
 * RaiseNumberRecognized, which queues them for delivery as NumberRecognized events. When the
 * channel's source is an ISmartVideoSource, its ready-made decisions bypass the worker and go
 * through the composite decision blocker and aggregator instead. The expected order is to
 * construct, Initialize, then Start and Stop as needed, and finally Dispose. In view-only mode
 * there are no algorithms and no worker thread, the buffer holds one frame and the unit stays
 * inactive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using Recar2.Algorithms;
using Dalledor;
using Verify = Dalledor.Verify;
using Dalledor.Diagnostics;
using Dalledor.Diagnostics.Logs;
using Dalledor.Imaging;
using Dalledor.Storage;
using Dalledor.Video;
using Recar2.ProcessUnit;
using Recar2.RFM;

namespace Recar2
{
    public sealed class ProcessRfmUnit : IDisposable
    {
        /// <summary>
        /// Shared empty result returned on every early exit from the public ProcessImage, so those
        /// paths allocate nothing.
        /// </summary>
        private static readonly Decision[] NoDecisions = new Decision[0];

        /// <summary>
        /// Wraps the provider given in the parameters so the known plates list can be switched on
        /// and off through KnownPlateListEnabled without rebuilding ProcessUnitAlgorithms, which
        /// receives this wrapper. Enabled is false until something sets it, so the list starts
        /// hidden.
        /// </summary>
        private sealed class EnabledKnownPlatesListProvider : IKnownPlatesListProvider
        {
            private readonly IKnownPlatesListProvider _provider;

            public bool Enabled { get; set; }

            /// <summary>
            /// Clone passes this inner provider, not the wrapper, into the new unit's parameters,
            /// so the clone builds its own wrapper with its own Enabled flag.
            /// </summary>
            public IKnownPlatesListProvider Provider => _provider;

            public IReadOnlyList<KnownPlate> KnownPlates
            {
                get
                {
                    // A disabled list is reported as null, not as an empty list, so consumers
                    // cannot tell it apart from having no provider at all.
                    if (!Enabled) {
                        return null;
                    }

                    return _provider?.KnownPlates;
                }
            }

            public EnabledKnownPlatesListProvider(
                IKnownPlatesListProvider provider)
            {
                _provider = provider;
            }
        }

        /// <summary>
        /// Lets the worker obtain frames without knowing where they come from: FetchFrame fills the
        /// caller's FrameInfo and reports whether it stopped because of cancellation.
        /// </summary>
        private interface IFrameSource
        {
            FetchFrameResult FetchFrame(FrameInfo frame);
        }

        private enum FetchFrameResult
        {
            Success,
            TaskCanceled
        }

        /// <summary>
        /// Blocking consumer over the shared FrameQueue: it dequeues when a frame is present, and
        /// otherwise waits for either the producer's got-frame signal or cancellation.
        /// </summary>
        private sealed class FrameQueueSource : IFrameSource
        {
            private readonly FrameQueue _frameBuffer;
            private readonly EventWaitHandle _evtGotFrame;
            /// <summary>
            /// Cancel is placed at index 0 so that a WaitAny result of 0 means cancellation; when
            /// both handles are signaled, WaitAny reports the lowest index, so cancellation wins
            /// over a pending frame.
            /// </summary>
            private readonly WaitHandle[] _cancelOrGotFrame;
            /// <summary>
            /// Makes the dequeue and the event reset a single step for every caller of this
            /// instance.
            /// </summary>
            private readonly object _syncRoot = new object();

            public FrameQueueSource(FrameQueue frameBuffer, WaitHandle evtCancel, EventWaitHandle evtGotFrame)
            {
                _frameBuffer      = frameBuffer;
                _evtGotFrame      = evtGotFrame;
                _cancelOrGotFrame = new[] { evtCancel, evtGotFrame };
            }

            public FetchFrameResult FetchFrame(FrameInfo frame)
            {
                // After each wake-up the loop tries to dequeue again, because the signal only says
                // a frame was enqueued at some point, not that one is still waiting.
                while (true) {
                    lock (_syncRoot) {
                        var qframe = _frameBuffer.TryDequeue();
                        if (qframe != null) {
                            qframe.CopyTo(frame, true);
                            return FetchFrameResult.Success;
                        }

                        // The event is reset only after the queue was found empty, so the wait
                        // below blocks until ProcessVideoFrame sets it again.
                        _evtGotFrame.Reset();
                    }

                    if (WaitHandle.WaitAny(_cancelOrGotFrame) == 0) {
                        // Cancel event.
                        return FetchFrameResult.TaskCanceled;
                    }
                }
            }
        }

        #region Private log

        /// <summary>
        /// Taken from the video channel in the constructor, so messages go to that channel's log.
        /// </summary>
        private readonly ILog Log;

        #endregion

        #region Configuration fields

        private readonly ProcessRfmUnitConfiguration _configuration;
        private readonly IModelProvider              _modelProvider;
        private readonly IStencilWeightsProvider     _stencilWeightsProvider;
        private readonly bool                        _denormalizeToCyrillic;
        /// <summary>
        /// Capacity used when Initialize creates the frame buffer; FrameQueueSize also pushes later
        /// changes into an existing buffer.
        /// </summary>
        private int                                  _frameQueueSize;

        #endregion


        /// <summary>
        /// The constructor sets it to true; view-only units get false in Initialize and from the
        /// IsActive setter. The worker reads it through IsActive before every frame.
        /// </summary>
        private bool _isActive;

        private IVideoSource                 _videoSource;
        private Thread                       _thread;
        private FrameQueue                   _frameBuffer;
        private FrameQueuePerfomanceCounter  _frameBufferPerfomanceCounter;

        /// <summary>
        /// Signaled while the unit is active; an inactive worker waits on it together with the
        /// cancellation handle. It is created signaled to match the initial _isActive of true.
        /// </summary>
        private readonly ManualResetEvent    _ewhActivate;
        /// <summary>
        /// Set by ProcessVideoFrame after every enqueue, and reset by Start and by FrameQueueSource
        /// whenever the queue is empty.
        /// </summary>
        private readonly ManualResetEvent    _ewhGotFrame;
        /// <summary>
        /// Decouples subscribers from the worker thread: RaiseNumberRecognized adds events with a
        /// priority and the queue delivers them through OnNumberRecognizedFromQueue.
        /// </summary>
        private readonly LimitedConcurrencyEventQueue<RecognizedEventArgs>
                                             _recognizedEventArgsQueue;
        /// <summary>
        /// The worker lambda reads this field only when the thread starts running, so volatile
        /// makes sure it sees the source that Start created just before.
        /// </summary>
        private volatile CancellationTokenSource _stopCancellationSource;

        /// <summary>
        /// Combines the duplicate, frozen and directional blockers. Smart-source decisions are
        /// checked against it, and every ProcessUnitCalc receives the same instance, so all paths
        /// share one blocking state.
        /// </summary>
        private readonly IDecisionBlocker    _decisionBlocker;
        private readonly IDecisionAggregator _decisionAggregator;

        /// <summary>
        /// Number of processed frames after which the worker publishes calc.Stage as
        /// BestAverageStage and resets calc.Stage to Unknown. For example, frames 1 to 10 raise the
        /// counter to 10, and on the next loop pass the stage gathered over those ten frames is
        /// published.
        /// </summary>
        private const int BestStateRefreshInterval = 10;
        private int _bestStateRefreshIntervalFrameCount;

        /// <summary>
        /// Moves the NumberRecognized subscription from the old source to the new one when either
        /// is an ISmartVideoSource, so only the current source feeds OnVideoSourceNumberRecognized.
        /// Assigning the same instance again does nothing, which prevents a double subscription.
        /// </summary>
        private IVideoSource VideoSource
        {
            get { return _videoSource; }
            set
            {
                if (_videoSource != value) {
                    if (_videoSource != null) {
                        var vsSmart = _videoSource as ISmartVideoSource;
                        if (vsSmart != null) {
                            vsSmart.NumberRecognized -= OnVideoSourceNumberRecognized;
                        }
                    }

                    _videoSource = value;

                    if (_videoSource != null) {
                        var vsSmart = _videoSource as ISmartVideoSource;
                        if (vsSmart != null) {
                            vsSmart.NumberRecognized += OnVideoSourceNumberRecognized;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether process unit is in view mode (doesn't process images).
        /// </summary>
        public bool IsOnlyView { get; }

        /// <summary>
        /// Gets the recognition results history.
        /// </summary>
        public DecisionHelper DecisionHelper { get; }

        /// <summary>
        /// Returns null instead of throwing when there are no algorithms (view-only) or they were
        /// disposed by Deinit or Dispose.
        /// </summary>
        public IDecisionAlg DecisionAlg
        {
            get
            {
                if (Algorithms == null || Algorithms.IsDisposed) {
                    return null;
                }
                return Algorithms.DecisionAlg;
            }
        }

        /// <summary>
        /// Возвращает значение, показывающее,
        /// можно ли передавать этому модулю кадры для обработки.
        /// </summary>
        public bool IsReady
        {
            // A view-only unit never processes frames, so it always counts as ready; a processing
            // unit needs live algorithms, which Deinit and Dispose remove.
            get
            {
                if (IsOnlyView) {
                    return true;
                }
                if (this.Algorithms == null || this.Algorithms.IsDisposed) {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Gets a state of a ProcessUnit in the past.
        /// 
        /// A general contract of the property is to returns an aggregation of the
        /// actual ProcessUnit`s states, that revealed during some small period of time (~ 10 frames).
        /// 
        /// Thus, at the time of the call to the property, ProcessUnit`s
        /// actual state could be anything, except <see cref="ProcessUnitStage.NotActive"/>.
        ///
        /// If the property is not accessed on ProcessUnit is entering <see cref="ProcessUnitStage.NotActive"/> state,
        /// then ProcessUnitStage.NotActive state will not be exposed at all.
        /// </summary>
        public ProcessUnitStage BestAverageStage { get; private set; }

        /// <summary>
        /// Удобное текстовое представление информаци о состоянии канала.
        /// </summary>
        public string BestAverageStateAsString
        {
            get
            {
                // Formats the text as "stage - queued count". While inactive it shows NotActive
                // regardless of what the worker last published. For example, an active unit with
                // three queued frames shows its best stage followed by " - 3".
                var count      = _frameBuffer?.Count ?? 0;
                var bestState  = _isActive        ?
                        BestAverageStage.ToLocalizedString() :
                        ProcessUnitStage.NotActive.ToLocalizedString();
                    
                return string.Format("{0} - {1}", bestState, count);
            }
        }

        /// <summary>
        /// Gets the frame buffered count.
        /// </summary>
        /// <value>The frame buffered count.</value>
        public int BufferedFrameCount
        {
            get { return _frameBuffer?.Count ?? 0; }
        }

        /// <summary>
        /// Gets the <see cref="ProcessUnitAlgorithms"/> used in this process unit.
        /// </summary>
        public ProcessUnitAlgorithms Algorithms { get; private set; }
        /// <summary>
        /// Only processing units create this; in view-only mode it stays null, so ProcessArea reads
        /// as Cropping.Zero, writes to ProcessArea are ignored, and ProcessImage returns no
        /// decisions.
        /// </summary>
        public ConvenientMatrixPreparationProvider ConvenientMatrixPreparation { get; }

        /// <summary>
        /// Gets a value indicating whether this instance is working.
        /// </summary>
        public bool IsWorking { get; private set; }

        public IVideoChannel VideoChannel { get; }
        /// <summary>
        /// These three are assigned inside the CompositeDecisionBlocker construction, so each part
        /// of _decisionBlocker is also reachable on its own.
        /// </summary>
        public DirectionalDecisionBlocker DirectionalDecisionBlocker { get; }
        public DuplicateDecisionBlocker DuplicateDecisionBlocker { get; }
        public Recar2.DecisionBlocker.FrozenDecisionBlocker FrozenDecisionBlocker { get; }

        public IMotionAlg MotionDetectAlg
        {
            get
            {
                if (Algorithms == null || Algorithms.IsDisposed) {
                    return null;
                }
                return Algorithms.MotionAlg;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is initialized.
        /// </summary>
        public bool IsInitialized { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance is disposed.
        /// </summary>
        public bool IsDisposed { get; private set; }

        public ZoneSearchMethod ZoneSearchMethod
        {
            get
            {
                // Unlike DecisionAlg and MotionDetectAlg, which return null, this throws when the
                // algorithms are missing or disposed.
                Verify.State.IsFalse(
                    this.Algorithms == null || this.Algorithms.IsDisposed,
                    "Algorithms are not initialized."
                );
                
                // Only the stencil recognition algorithm has a zone search method; with any other
                // algorithm the getter reports Normal and the setter does nothing.
                var recognitionAlgorithm = Algorithms.RecognitionAlgorithm as RecogStencilAlg;
                return recognitionAlgorithm != null ?
                             recognitionAlgorithm.ZoneSearchMethod :
                             ZoneSearchMethod.Normal;
            }
            set
            {
                Verify.State.IsFalse(
                    this.Algorithms == null || this.Algorithms.IsDisposed,
                    "Algorithms are not initialized."
                );

                var recognitionAlgorithm = Algorithms.RecognitionAlgorithm as RecogStencilAlg;
                
                if (recognitionAlgorithm != null) {
                    recognitionAlgorithm.ZoneSearchMethod = value;
                }
            }
        }

        public Cropping ProcessArea
        {
            get
            {
                return ConvenientMatrixPreparation?.Configuration.ProcessArea
                        ?? Cropping.Zero;
            }
            set
            {
                if (ConvenientMatrixPreparation != null) {
                    ConvenientMatrixPreparation.Configuration.ProcessArea = value;
                }
            }
        }
        public bool IsCopyImagesInMotionsFrames { get; set; }

        public ProcessUnitPerformanceData PerformanceData
        {
            get
            {
                // A new snapshot is built on every read; before Initialize creates the counter,
                // every figure is 0.
                return new ProcessUnitPerformanceData {
                    TotalFrameCount
                        = _frameBufferPerfomanceCounter?.Added ?? 0,

                    LastTotalFrameCount
                        = _frameBufferPerfomanceCounter?.LastAdded ?? 0,

                    MissingFrameCount
                        = _frameBufferPerfomanceCounter?.Missing ?? 0,

                    LastMissingFrameCount
                        = _frameBufferPerfomanceCounter?.LastMissing ?? 0,

                    Fps
                        = _frameBufferPerfomanceCounter?.Fps ?? 0
                };
            }
        }

        #region Public members

        /// <summary>
        /// Gets or sets a value indicating whether this process unit is active.
        /// Returns True if this instance was activated successfully; otherwise, False.
        /// </summary>
        public bool IsActive
        {
            get { return _isActive; }
            set
            {
                // A view-only unit ignores the value: it stays inactive and keeps the activation
                // event reset.
                if (IsOnlyView) {
                    _isActive = false;
                    _ewhActivate.Reset();
                    return;
                }

                // The event changes before the flag. A worker woken in that gap sees IsActive
                // still false and loops back, but the still-signaled event lets WaitAny return at
                // once, so it soon picks up the new value.
                if (_isActive != value) {
                    if (value) {
                        _ewhActivate.Set();
                    }
                    else {
                        _ewhActivate.Reset();
                    }
                    _isActive = value;
                }
            }
        }

        private bool _isColorImageEnabled;

        public bool IsColorImageEnabled
        {
            get { return _isColorImageEnabled; }
            set
            {
                // IsColorImageEnabledChanged is raised only on a real change. While the flag is
                // off, ProcessVideoFrame drops the color matrix before enqueueing.
                if (_isColorImageEnabled != value) {
                    _isColorImageEnabled = value;
                    OnIsColorImageEnabledChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating the maximum size of the frame queue.
        /// </summary>
        public int FrameQueueSize
        {
            get { return _frameQueueSize; }
            set
            {
                // Negative sizes are rejected; zero passes the check.
                Verify.Argument.IsNotNegative(
                    value, "value"
                );

                if (_frameQueueSize != value) {
                    _frameQueueSize = value;
                    // Before Initialize there is no buffer yet, so the value is only stored and
                    // used when the buffer is created.
                    if (_frameBuffer != null) {
                        _frameBuffer.Capacity = value;
                    }
                }
            }
        }

        /// <summary>
        /// Created on first use in RaiseNumberRecognized, and only when metadata rendering is
        /// switched on.
        /// </summary>
        private ImageMetadataHelper _metadataHelper;

        public MotionDetectMethod MotionDetectMethod { get; set; }

        /// <summary>
        /// Gets or sets a value indicating how long DecisionAggregator keeps decision.
        /// </summary>
        public TimeSpan DecisionKeepTimeout { get; set; }
        
        /// <summary>
        /// Written by SetMotionState from any thread and copied into the worker's calc before every
        /// frame.
        /// </summary>
        private bool _externalMotionFlag;

        private EnabledKnownPlatesListProvider _knownPlateListProvider;

        /// <summary>
        /// Gets or sets a value indicating whether arbitrary known plates list enabled.
        /// </summary>
        public bool KnownPlateListEnabled
        {
            get { return _knownPlateListProvider.Enabled; }
            set { _knownPlateListProvider.Enabled = value; }
        }

        /// <summary>
        /// Raises when motion is detected.
        /// </summary>
        public event EventHandler<MotionDetectedEventArgs> MotionDetected;
        
        /// <summary>
        /// Raises when either AutoRegNum or AutoRegHZ is detected.
        /// </summary>
        public event EventHandler<RecognizedEventArgs> NumberRecognized;

        /// <summary>
        /// Raises when unknown moving object is detected.
        /// </summary>
        public event EventHandler<UnknownObjectDetectedArgs> UnknownObjectDetected;
        
        public event EventHandler IsColorImageEnabledChanged;
        #endregion

        #region Constructors

        /// <summary>
        /// Validates the required parameters, builds the blockers and aggregator shared by both
        /// decision paths, and for processing units creates the algorithms and the matrix
        /// preparation. The video source is attached last, so smart-source decisions can arrive
        /// even before Initialize.
        /// </summary>
        internal ProcessRfmUnit(ProcessRfmUnitParameters parameters)
        {
            Verify.Argument.IsNotNull(parameters, "parameters");
            Verify.Argument.IsTrue(parameters.VideoChannel != null, "parameters", "{0} must be specified.", "VideoChannel");
            Verify.Argument.IsTrue(parameters.DecisionHelper != null, "parameters", "{0} must be specified.", "DecisionHelper");
            Verify.Argument.IsTrue(parameters.Configuration != null, "parameters", "{0} must be specified.", "Configuration");

            VideoChannel      = parameters.VideoChannel;
            DecisionHelper    = parameters.DecisionHelper;
            IsOnlyView        = parameters.HasFlag(ProcessRfmUnitFlags.ViewOnly);
            _configuration    = parameters.Configuration;

            Log = VideoChannel.Log;

            _recognizedEventArgsQueue = new LimitedConcurrencyEventQueue<RecognizedEventArgs>(
                OnNumberRecognizedFromQueue, 35, 1
            );
            
            // The unit starts active, with the activation event signaled to match.
            _isActive      = true;
            _ewhActivate   = new ManualResetEvent(true);
            _ewhGotFrame   = new ManualResetEvent(false);

            // Assigning the properties inside the argument list keeps each blocker reachable
            // through its public property while all three are combined into one.
            _decisionBlocker = new CompositeDecisionBlocker(
                DuplicateDecisionBlocker = new DuplicateDecisionBlocker (DecisionHelper, VideoChannel),
                FrozenDecisionBlocker    = new Recar2.DecisionBlocker.FrozenDecisionBlocker(DecisionHelper, VideoChannel),
                DirectionalDecisionBlocker = new DirectionalDecisionBlocker()
            );

            _decisionAggregator = new CompositeDecisionAggregator(
                DecisionHelper
            );

            _knownPlateListProvider = new EnabledKnownPlatesListProvider(
                parameters.KnownPlatesListProvider
            );

            if (!parameters.HasFlag(ProcessRfmUnitFlags.ViewOnly)) {
                _modelProvider          = parameters.ModelProvider;
                _stencilWeightsProvider = parameters.StencilWeightsProvider;
                _denormalizeToCyrillic  = parameters.HasFlag(ProcessRfmUnitFlags.DenormalizeToCyrillic);

                // The algorithms are given the wrapper, not the raw provider, so
                // KnownPlateListEnabled controls what they see.
                Algorithms = new ProcessUnitAlgorithms(
                    _modelProvider, _stencilWeightsProvider,
                    _configuration.Mode, _knownPlateListProvider,
                    _denormalizeToCyrillic
                );
    
                // Connects the configuration to these algorithms so its Apply and Fetch can reach
                // them.
                _configuration.Algorithms = Algorithms;
    
                ConvenientMatrixPreparation = new ConvenientMatrixPreparationProvider();
            }

            VideoChannel.VideoSourceChanged += OnVideoChannelVideoSourceChanged;
            // Going through the property subscribes to the current source when it is a smart
            // source.
            VideoSource = VideoChannel.VideoSource;
        }

        #endregion

        #region IDisposable implementaton

        public void Dispose()
        {
            // The order matters: the worker is stopped and joined before the events it waits on
            // are disposed, and the channel and source handlers are detached before the algorithms
            // are disposed. A second call does nothing.
            if (!IsDisposed) {
                Stop();
                // Stop only signals cancellation; Join waits until the worker has actually left
                // ProcThread.
                _thread?.Join();
                _recognizedEventArgsQueue.Dispose();
                _stopCancellationSource?.Dispose();
                _ewhActivate.Dispose();
                _ewhGotFrame.Dispose();

                // NOTE: hook off the events before algorithms are disposed.
                VideoChannel.VideoSourceChanged -= OnVideoChannelVideoSourceChanged;
                VideoSource = null;

                if (Algorithms != null) {
                    Algorithms.Dispose();
                    Algorithms = null;
                }
                IsDisposed = true;
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Выполняет инициализацию объекта.
        /// </summary>
        public void Initialize()
        {
            // Throws when the unit is already initialized; Deinit clears the flag so Initialize
            // can be called again.
            Verify.State.IsFalse(IsInitialized, "{0} is already initialized.", "ProcessRfmUnit");
            Verify.State.IsNotDisposed(this, IsDisposed);

            if (IsOnlyView) {
                // A view-only unit keeps a one-frame buffer and clears _isActive directly, without
                // going through the IsActive setter.
                _frameBuffer = new FrameQueue(1);
                _isActive    = false;
            }
            else {
                _frameBuffer = new FrameQueue(_frameQueueSize);
            }

            // A new counter starts at zero, so PerformanceData counts only frames from this
            // initialization on.
            _frameBufferPerfomanceCounter = new FrameQueuePerfomanceCounter();

            IsInitialized = true;
            // Applies the stored configuration once the buffer and counter exist.
            _configuration.Apply(this);
        }

        public void Deinit()
        {
            // Stops and joins the worker before the buffer is cleared and the algorithms are
            // disposed, so the worker does not use them while they are torn down. Afterwards
            // IsReady is false for a processing unit and ProcessImage returns nothing.
            Stop();
            _thread?.Join();

            _frameBuffer?.Clear();

            if (Algorithms != null) {
                Algorithms.Dispose();
                Algorithms = null;
            }
            IsInitialized = false;
        }

        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns>A <see cref="ProcessRfmUnit"/> which is the clone of this instance.</returns>
        public ProcessRfmUnit Clone()
        {
            // The new configuration carries only the mode; the real settings reach the clone after
            // it is initialized, through a save and load round trip in MemoryStorage. The clone
            // shares the channel, decision helper and providers, but gets its own algorithms,
            // buffer, blockers and worker.
            var config     = new ProcessRfmUnitConfiguration(_configuration.Mode, null);
            var parameters = new ProcessRfmUnitParameters {
                VideoChannel            = this.VideoChannel,
                DecisionHelper          = this.DecisionHelper,
                ModelProvider           = _modelProvider,
                StencilWeightsProvider  = _stencilWeightsProvider,
                KnownPlatesListProvider = _knownPlateListProvider.Provider,
                Configuration           = config
            };
            
            if (IsOnlyView) {
                parameters.Flags |= ProcessRfmUnitFlags.ViewOnly;
            }
            if (_denormalizeToCyrillic) {
                parameters.Flags |= ProcessRfmUnitFlags.DenormalizeToCyrillic;
            }

            var processUnit = new ProcessRfmUnit(parameters);

            // For a view-only clone the clone's Algorithms is null, so the configuration is linked
            // to null here.
            config.Algorithms = processUnit.Algorithms;
            
            processUnit.Initialize();

            var storage = new MemoryStorage();
            // SaveConfiguration calls Fetch first, so the live values of this unit are copied, not
            // just its stored configuration.
            this.SaveConfiguration(new MemoryStorageWriter(storage));
            processUnit.LoadConfiguration(new MemoryStorageReader(storage));
            
            return processUnit;
        }
        
        /// <summary>
        /// Только для разработки.
        /// </summary>
        [Obsolete("Only tests.")]
        public void SetDefaults()
        {
            // Restores the configuration defaults and applies them at once, then resets the matrix
            // preparation settings when they exist.
            _configuration.SetDefaults();
            _configuration.Apply(this);

            ConvenientMatrixPreparation?.Configuration.SetDefaults();
        }

        public void SaveConfiguration(IObjectStorageWriter writer)
        {
            Verify.Argument.IsNotNull(writer, "writer");
            Verify.State.IsNotDisposed(this, IsDisposed);

            // Fetch pulls the unit's current property values into the configuration before it is
            // written.
            _configuration.Fetch(this);
            _configuration.SaveConfiguration(writer);
            
            if (ConvenientMatrixPreparation != null) {
                // Matrix preparation settings are saved as a child object, and only for processing
                // units.
                var objWriter = writer.BeginChildObject("ConvenientMatrixPreparation");
                ConvenientMatrixPreparation.Algorithm.Configuration.Save(objWriter);
                writer.EndChildObject(objWriter);
            }
        }

        public void LoadConfiguration(IObjectStorageReader reader)
        {
            Verify.Argument.IsNotNull(reader, "reader");
            Verify.State.IsNotDisposed(this, IsDisposed);

            // Loading is followed by Apply so that the loaded values take effect at once.
            _configuration.LoadConfiguration(reader);
            _configuration.Apply(this);

            if (ConvenientMatrixPreparation != null) {
                // The new child name is tried first and the old one second, so either name is
                // read.
                var objReader = 
                    // First name due to typo fix (Convenient was Convient).
                    reader.TryGetChildStorage("ConvenientMatrixPreparation")
                        // Second name for backward compatibility.
                 ?? reader.TryGetChildStorage("ConvientMatrixPreparation");
                 
                if (objReader != null) {
                    var convenientMatrixPreparationConfiguration = new ConvenientMatrixPreparationConfiguration();
                    convenientMatrixPreparationConfiguration.Load(objReader);
                    // Replaces the preparation configuration with the freshly loaded object; when
                    // neither child exists, the current settings are kept.
                    ConvenientMatrixPreparation.Algorithm.Configuration = convenientMatrixPreparationConfiguration;
                }
            }
        }

        public void SetMotionState(bool state)
        {
            // The worker copies this flag into its calc before each frame, so a change applies
            // from the next frame on.
            _externalMotionFlag = state;
        }

        [Obsolete]
        public void MakeMatrixOfCutArea(Matrix source, Matrix dest)
        {
            Verify.Argument.IsNotNull(source, "source");
            Verify.Argument.IsNotNull(dest, "dest");

            // Cropping values of 1 or less are fractions of the image size and larger values are
            // pixels; Right and Bottom are margins from the far edges. For example, with width
            // 1000, Left 0.1 gives 100 and Right 50 gives 50.
            var cutArea = ProcessArea;
            // An all-zero cropping means the whole frame is copied.
            if (cutArea.Left == 0 && cutArea.Top == 0 && cutArea.Right == 0 && cutArea.Bottom == 0) {
                source.CopyTo(dest);
                return;
            }

            int left   = cutArea.Left   <= 1 ? (int)(cutArea.Left   * source.Width)  : (int)cutArea.Left;
            int top    = cutArea.Top    <= 1 ? (int)(cutArea.Top    * source.Height) : (int)cutArea.Top;
            int right  = cutArea.Right  <= 1 ? (int)(cutArea.Right  * source.Width)  : (int)cutArea.Right;
            int bottom = cutArea.Bottom <= 1 ? (int)(cutArea.Bottom * source.Height) : (int)cutArea.Bottom;

            // For example, on a 1000x500 image with left 100, top 0, right 50 and a bottom of 0.2
            // (giving 100), the zone runs from (100,0) to (950,400).
            var cutZone = Rectangle.FromLTRB(left, top, source.Width - right, source.Height - bottom);
            // Margins that meet or overlap fall back to the whole frame.
            if (cutZone.Width <= 0 || cutZone.Height <= 0) {
                cutZone = new Rectangle(0, 0, source.Width, source.Height);
            }

            cutZone = CheckCutZone(cutZone, source);
            source.CopyTo(dest, cutZone);
        }

        private void OnIsColorImageEnabledChanged()
        {
            IsColorImageEnabledChanged?.Invoke(this, EventArgs.Empty);

        }

        #endregion

        #region Start & Stop

        /// <summary>
        /// Throws when the unit is already working or disposed. It resets the published stage, the
        /// got-frame event, the buffer and the decision history, then replaces the cancellation
        /// source. Only processing units get a background worker; a view-only unit just becomes
        /// working.
        /// </summary>
        public void Start()
        {
            Verify.State.IsFalse(IsWorking, "Already started.");
            Verify.State.IsNotDisposed(this, IsDisposed);

            BestAverageStage = ProcessUnitStage.Unknown;
            _ewhGotFrame.Reset();
            _frameBuffer?.Clear();
            DecisionHelper.Reset();

            try {
                // A thread left over from an earlier Start is aborted when it is still alive and
                // forgotten in any case; a non-critical failure is only logged as a warning.
                if (_thread != null) {
                    try {
                        if (_thread.IsAlive) {
                            _thread.Abort();
                        }
                    }
                    finally {
                        _thread = null;
                    }
                }
            }
            catch (Exception ex) when (!ex.IsCritical()) {
                Log.Warn("Try to stop bad thread.", ex);
            }

            // The previous source is disposed only here and in Dispose, not in Stop, because the
            // old worker may still be reading its token until it exits.
            _stopCancellationSource?.Dispose();
            _stopCancellationSource = new CancellationTokenSource();

            if (!IsOnlyView) {
                // The lambda reads _stopCancellationSource when the thread begins running and
                // passes that token into ProcThread for the thread's whole life.
                _thread = new Thread(() => ProcThread(_stopCancellationSource.Token)) {
                    IsBackground = true,
                    Name = $"ProcessUnitThread [{VideoChannel}]"
                };
                _thread.Start();
            }

            IsWorking = true;
        }
        /// <summary>
        /// Останавливает все активности в канале.
        /// </summary>
        public void Stop()
        {
            // Синхронный вид... отдельный поток не стоит создавать.
            if (IsWorking) {
                // Stop does not wait: it cancels, and the worker exits on its own once it sees the
                // token; Deinit and Dispose join the thread afterwards. A view-only unit has no
                // thread, so only its stage and working flag are reset.
                if (_thread != null) {
                    _stopCancellationSource.Cancel();

                    // The buffer is cleared and the algorithms are reset while the worker may
                    // still be finishing its current frame.
                    _frameBuffer?.Clear();

                    if (Algorithms != null && !Algorithms.IsDisposed) {
                        Algorithms.Reset();
                    }
                }
                // Stage and working flag are reset even for units with no thread.
                BestAverageStage = ProcessUnitStage.Unknown;

                IsWorking = false;
            }
        }

        #endregion

        #region Static members

        /// <summary>
        /// Each check uses the original cutZone, not the partly adjusted result. A negative origin
        /// becomes 0, a negative size becomes the full dimension, and an axis that runs past the
        /// matrix resets to the full span. For example, on a 640-pixel-wide matrix, X 600 with
        /// Width 100 gives 700 &gt; 640, so the result is X 0 and Width 640.
        /// </summary>
        public static Rectangle CheckCutZone(Rectangle cutZone, IImageMatrix matrix)
        {
            Rectangle resultRectangle = cutZone;
            if (cutZone.X < 0) {
                resultRectangle.X = 0;
            }

            if (cutZone.Y < 0) {
                resultRectangle.Y = 0;
            }

            if (cutZone.Width < 0) {
                resultRectangle.Width = matrix.Width;
            }

            if (cutZone.Height < 0) {
                resultRectangle.Height = matrix.Height;
            }

            if (cutZone.X + cutZone.Width > matrix.Width) {
                resultRectangle.X = 0;
                resultRectangle.Width = matrix.Width;
            }

            if (cutZone.Y + cutZone.Height > matrix.Height) {
                resultRectangle.Y = 0;
                resultRectangle.Height = matrix.Height;
            }

            return resultRectangle;
        }

        #endregion

        #region Event handlers

        private void OnVideoChannelVideoSourceChanged(object sender, EventArgs args)
        {
            // The sender is cast to VideoChannel because this handler is only subscribed to the
            // channel's VideoSourceChanged event.
            VideoSource = ((VideoChannel)sender).VideoSource;
        }

        /// <summary>
        /// Decisions from a smart video source bypass the worker: the blocker decides whether the
        /// event is raised, while the aggregator receives every decision, blocked or not, together
        /// with the frozen blocker's counter.
        /// </summary>
        private void OnVideoSourceNumberRecognized(object sender, RecognizedEventArgsVS args)
        {
            if (args?.Decision == null) {
                return;
            }

            var decision = args.Decision;

            if (!_decisionBlocker.ShouldBlock(decision, args.TimeStamp, out _)) {
                RaiseNumberRecognized(new RecognizedEventArgs(VideoChannel, decision));
            }

            _decisionAggregator.AddDecision(VideoChannel, decision,
                DecisionKeepTimeout, FrozenDecisionBlocker.Counter);
        }

        #endregion

        #region Core mechanics

        private void MustBeInitialized()
        {
            Verify.State.IsTrue(IsInitialized, "{0} is not initialized.", "ProcessRfmUnit");
        }

        private void RaiseNumberRecognized(RecognizedEventArgs eargs)
        {
            // When ShowDateWithCam is on, the best frame gets its time stamp (hour:minute:second,
            // then day.month.year) and the channel name drawn onto it before the event is queued.
            // A non-critical rendering failure is logged, and the event is still queued.
            if (Utils.ShowDateWithCam)
            {
                var bestFrame = eargs.Decision.BestFrame as FrameInfo;
                if (bestFrame != null)
                {
                    var metadata =
                        $"{bestFrame.TimeStamp:HH:mm:ss dd.MM.yyyy}_{VideoChannel.ChannelName}";

                    if (_metadataHelper == null) {
                        _metadataHelper = new ImageMetadataHelper();
                    }

                    try {
                        _metadataHelper.RenderMetadata(bestFrame, metadata);
                    }
                    catch (Exception ex) when (!ex.IsCritical()) {
                        Log.Error("ImageMetadataHelper.RenderMetadata() failed.", ex);
                    }
                }
            }

            // Undefined plates go in at Informatory priority and all others at Recognized; the
            // result of TryAddEvent is not checked.
            EventArgPriority priority = eargs.Decision.Plate.IsUndefined 
                                        ? EventArgPriority.Informatory 
                                        : EventArgPriority.Recognized;
            _recognizedEventArgsQueue.TryAddEvent(eargs, priority);
        }

        /// <summary>
        /// The event queue calls this, so subscribers run under the queue's control rather than on
        /// the worker thread.
        /// </summary>
        private void OnNumberRecognizedFromQueue(RecognizedEventArgs args)
        {
            NumberRecognized?.Invoke(this, args);
        }

        private void AlgOnMotionChanged(object sender, MotionDetectedEventArgs args)
        {
            var handler = MotionDetected;
            if (handler != null) {
                // The handler is invoked asynchronously so a slow subscriber does not hold up
                // frame processing. The delegate itself is passed as the async state, so the
                // callback can call EndInvoke on that same instance.
                handler.BeginInvoke(this, args, OnMotionDetectProcessed, handler);
            }
        }

        private void AlgOnUnknownObjectDetected(object sender, UnknownObjectDetectedArgs args)
        {
            var handler = UnknownObjectDetected;
            if (handler != null) {
                handler.BeginInvoke(this, args, OnUnknownObjectDetectedProcessed, handler);
            }
        }

        private void OnMotionDetectProcessed(IAsyncResult ar)
        {
            // EndInvoke rethrows any exception from a subscriber; it is logged here because no
            // caller is waiting for it.
            var handler = (EventHandler<MotionDetectedEventArgs>)ar.AsyncState;
            try {
                // Генерирует исключения если внутри делегата ошибка.
                handler.EndInvoke(ar);
            }
            catch (Exception ex) when (!ex.IsCritical()) {
                Log.Error("ProcessUnit.OnMotionDetectProcessed failed.", ex);
            }
        }

        private void OnUnknownObjectDetectedProcessed(IAsyncResult ar)
        {
            var handler = (EventHandler<UnknownObjectDetectedArgs>)ar.AsyncState;
            try {
                // Генерирует исключения если внутри делегата ошибка.
                handler.EndInvoke(ar);
            }
            catch (Exception ex) when (!ex.IsCritical()) {
                Log.Error("ProcessUnit.OnUnknownObjectDetectedProcessed.", ex);
            }
        }

        /// <summary>
        /// Process frame image.
        /// </summary>
        /// <param name='matrix'>
        /// Image matrix.
        /// </param>
        public IEnumerable<Decision> ProcessImage(IImageMatrix matrix)
        {
            // Runs one synchronous recognition on the caller's thread, independent of the worker,
            // the activation state and the buffer. It returns an empty array when the algorithms,
            // the matrix preparation or the decision algorithm is unavailable, or when the image
            // has zero width or height. All variants are passed to the decision algorithm in a
            // single batch.
            Verify.Argument.IsNotNull(matrix, "matrix");
            MustBeInitialized();

            var algorithms = Algorithms;
            if (algorithms == null || algorithms.IsDisposed) {
                return NoDecisions;
            }

            var convenientMatrixPreparation = ConvenientMatrixPreparation;
            if (convenientMatrixPreparation == null) {
                return NoDecisions;
            }

            var decisionAlg = algorithms.DecisionAlg;
            if (decisionAlg == null) {
                return NoDecisions;
            }

            if (matrix.Width == 0 || matrix.Height == 0) {
                return NoDecisions;
            }

            var variants = ProcessImage(matrix, convenientMatrixPreparation.Algorithm, CancellationToken.None);
            return decisionAlg.Process(variants.Select(v => v.Variant).ToArray());
        }

        /// <summary>
        /// Обрабатывает один кадр.
        /// </summary>
        /// <param name="grayMatrix"></param>
        /// <param name="colorMatrix"></param>
        /// <param name="created"></param>
        internal void ProcessVideoFrame(Matrix grayMatrix, ColorMatrix colorMatrix, DateTime created)
        {
            // Producer side of the worker loop; it needs Initialize to have created _frameBuffer.
            // While color images are disabled, only the gray matrix is queued.
            if (!IsColorImageEnabled) {
                colorMatrix = null;
            }

            var hasBeenAdded = _frameBuffer.Enqueue(grayMatrix, colorMatrix, created);    
            // The counter records every offered frame together with whether the queue accepted it.
            _frameBufferPerfomanceCounter?.Enqueue(hasBeenAdded, created);

            // The event is set even when the frame was not added, which only makes the consumer
            // check the queue again.
            _ewhGotFrame.Set();
        }

        private ProcessUnitCalc CreateCalc(ConvenientMatrixPreparation convenient)
        {
            // Every calc shares the algorithms, blockers and aggregator, but copies the setting
            // values at the moment it is created.
            return new ProcessUnitCalc(VideoChannel,
                 Algorithms, _decisionBlocker, _decisionAggregator, convenient) {
                IsCopyImagesInMotionsFrames = IsCopyImagesInMotionsFrames,
                MotionDetectMethod = MotionDetectMethod,
                DecisionKeepTimeout = DecisionKeepTimeout,
                FrozenCounter = FrozenDecisionBlocker.Counter
            };
        }

        public IReadOnlyCollection<PlateVariant> ProcessImage(
            IImageMatrix matrix,
            ConvenientMatrixPreparation convenient,
            CancellationToken cancellationToken)
        {
            // A fresh calc is built and disposed on every call, so no motion or stage state
            // carries over between calls.
            using (var calc = CreateCalc(convenient)) {
                // NOTE: при затянувшейся обработки рекомендуется переходить покадрово,
                // даже если токен отмены не подхватится самим алгоритмом.
                if (cancellationToken.IsCancellationRequested) {
                    return PlateVariant.NoVariants;
                }

                // The cast means the matrix passed in must be a Matrix, otherwise it throws
                // InvalidCastException.
                return calc.Recognize((Matrix)matrix, cancellationToken);
            }
        }

        /// <summary>
        /// Собственно сам обработчик.
        /// </summary>
        private void ProcThread(CancellationToken cancellation)
        {
            // Cancellation sits at index 0 so that a WaitAny result of 0 means the thread should
            // stop.
            var waitHandles           = new WaitHandle[] { cancellation.WaitHandle, _ewhActivate };

            var frameSource           = new FrameQueueSource(_frameBuffer, cancellation.WaitHandle, _ewhGotFrame);

            bool hasMotion = false;

            try {
                // One calc serves the whole life of the thread, so motion and stage state carry
                // across frames; its motion and unknown-object events are forwarded from here.
                using (var calc = CreateCalc(ConvenientMatrixPreparation.Algorithm)) {
                    calc.MotionChanged += AlgOnMotionChanged;
                    calc.UnknownObjectDetected += AlgOnUnknownObjectDetected;
                    while (!cancellation.IsCancellationRequested) {
                        try {
                            // Publishes the stage gathered over the last BestStateRefreshInterval
                            // frames and starts gathering afresh.
                            if (_bestStateRefreshIntervalFrameCount >= BestStateRefreshInterval) {
                                _bestStateRefreshIntervalFrameCount = 0;
                                BestAverageStage = calc.Stage;
                                calc.Stage = ProcessUnitStage.Unknown;
                            }

                            // While inactive, the worker reports NotActive at once and blocks
                            // until it is activated or cancelled; queued frames wait in the buffer
                            // meanwhile.
                            if (!IsActive) {
                                // Если процесс кадров выключен.
                                _bestStateRefreshIntervalFrameCount = 0;
                                calc.Stage       = ProcessUnitStage.NotActive;
                                BestAverageStage = calc.Stage;

                                // Поток ставит сам себя на паузу (а может его оттуда поднимут через Resume).
                                if (WaitHandle.WaitAny(waitHandles) == 0) {
                                    // Этим событием поток просят досрочно все прекратить.
                                    break;
                                }

                                // The wait ended without cancellation, but the unit is still
                                // inactive, so the loop goes back to waiting.
                                if (!IsActive) {
                                    // Скорее всего поток разбудили, что бы он прекратил свою активность.
                                    continue;
                                }
                            }

                            var frame = new FrameInfo();
                            // Blocks until a frame is available or cancellation is requested.
                            if (frameSource.FetchFrame(frame) == FetchFrameResult.TaskCanceled) {
                                break;
                            }

                            // External motion and the detection method are refreshed for every
                            // frame, so changes to them need no restart; hasMotion carries the
                            // motion result from frame to frame.
                            calc.SetMotionState(_externalMotionFlag);
                            calc.MotionDetectMethod = MotionDetectMethod;
                            var decisions = calc.Process(frame, ref hasMotion, cancellation);

                            // Decisions from a frame that finished after cancellation are
                            // discarded, not raised.
                            if (cancellation.IsCancellationRequested) {
                                break;
                            }

                            foreach (var decision in decisions) {
                                RaiseNumberRecognized(new RecognizedEventArgs(VideoChannel, decision));
                            }

                            // Counts only frames that completed; a frame that throws is skipped by
                            // the counter.
                            _bestStateRefreshIntervalFrameCount++;
                        }
                        catch (Exception ex) when (!ex.IsCritical()) {
                            // A non-critical failure on one frame is logged, and the loop
                            // continues with the next frame.
                            Log.Error($"{nameof(ProcThread)} fail.", ex);
                        }
                    }
                }
            }
            catch (ThreadAbortException ex) {
                // An abort from Start and a cancellation exception both end the thread with a
                // warning instead of escaping it.
                Log.Warn("ProcessUnit Thread: abnormal termination (aborted).", ex);
            }
            catch (OperationCanceledException ex) {
                Log.Warn("ProcessUnit Thread: cancellation.", ex);
            }
        }

        #endregion
    }
}
