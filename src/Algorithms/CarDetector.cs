/*
 * Wraps a car classifier with per-frame bookkeeping that decides when a passing car has been seen
 * enough and has then left the search area. Detect runs the classifier on each matrix, counts
 * positive frames, stores a copy of each positive frame and counts misses after the first hit.
 * CanMakeDecision turns true once enough positives have accumulated and enough misses have
 * followed the last one; FrameInfo then supplies the middle stored frame. Detect never resets this
 * state, so ResetDetector must be called before the next car, and toggling IsEnabled also resets
 * it. CarDetectorSettings mirrors the detector's properties as persisted settings and copies
 * values in both directions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Dalledor;
using Verify = Dalledor.Verify;
using Dalledor.Imaging;
using Dalledor.Setup.Controls;
using Dalledor.Setup.Settings;
using Dalledor.Utility.ExecutionTracing;
using Recar2.CarDetect;

namespace Recar2.Algorithms
{
    [AlgorithmSettings(typeof (CarDetectorSettings))]
    public class CarDetector
    {
        #region Constants

        /// <summary>
        /// Prefix for the localization string ids of the setting display names.
        /// </summary>
        private const string LOCALIZATION_SCOPE = "Recar2.Kernel.CarDetector.";

        #endregion

        #region Fields

        /// <summary>
        /// Null while disabled. Readers copy it to a local first, so each call works with a single
        /// instance.
        /// </summary>
        private CarDetectAlgorithm _carDetectAlg;
        private bool _isEnabled;
        /// <summary>
        /// Misses since the last positive frame. They are counted only after the first detection.
        /// </summary>
        private int _skipped;
        private bool _isDetected;
        /// <summary>
        /// Total positive frames since the last reset. The count is not limited to consecutive
        /// frames.
        /// </summary>
        private int _countDetected;
        /// <summary>
        /// Kept separately so that an algorithm created on enabling starts with the current
        /// threshold.
        /// </summary>
        private double _classificationThreshold;

        #endregion

        #region Settings

        [Setting(DisplayNameStringId = LOCALIZATION_SCOPE + "OnAlgorithm")]
        [CheckBoxSettingControl]
        public bool IsEnabled
        {
            get { return _isEnabled; }
            set
            {
                // Setting the same value does nothing, so the current algorithm and the collected
                // frames are kept.
                if (value == _isEnabled)
                    return;

                _isEnabled = value;
                if (_isEnabled)
                    _carDetectAlg = new CarDetectAlgorithm { ClassificationThreshold = _classificationThreshold };
                else
                    _carDetectAlg = null;
                // Any real toggle discards counters and stored frames.
                ResetDetector();
            }
        }

        [Setting(DisplayNameStringId = LOCALIZATION_SCOPE + "ClassificationThreshold", Minimum = -1d, Maximum = 1d, Step = 0.01)]
        [UpDownSettingControl(DecimalPlaces = 2)]
        public double ClassificationThreshold
        {
            get { return _classificationThreshold; }
            set
            {
                _classificationThreshold = value;
                var carDetectAlg = _carDetectAlg;
                if (carDetectAlg != null)
                    carDetectAlg.ClassificationThreshold = value;
            }
        }

        [Setting(DisplayNameStringId = LOCALIZATION_SCOPE + "UseAllArea")]
        [CheckBoxSettingControl]
        public bool UseFullImageRect { get; set; }

        [Setting(DisplayNameStringId = LOCALIZATION_SCOPE + "SearchArea")]
        [RectangleSettingControl]
        public Rectangle Rect { get; set; }


        [Setting(DisplayNameStringId = LOCALIZATION_SCOPE + "DetectionCount", Minimum = 1, Maximum = 10)]
        [UpDownSettingControl]
        public int CountDetected { get; set; }

        [Setting(DisplayNameStringId = LOCALIZATION_SCOPE + "AmountSkipFrames", Minimum = 5, Maximum = 50)]
        [UpDownSettingControl]
        public int SkipFrams { get; set; }

        #endregion

        /// <summary>
        /// One entry per positive frame in arrival order. It grows until ResetDetector.
        /// </summary>
        private readonly List<FrameInfo> _detectedImages = new List<FrameInfo>();

        public CarDetector()
        {
            CountDetected = 2;
            SkipFrams = 15;
        }

        public FrameInfo FrameInfo
        {
            get
            {
                if (_detectedImages.Count == 0)
                    return new FrameInfo();

                // Picks the middle frame: five stored frames give index 2, and four also give
                // index 2.
                var index = _detectedImages.Count / 2;
                return _detectedImages[index];
            }
        }

        public bool CanMakeDecision
        {
            // With CountDetected 2 and SkipFrams 15, two positive frames followed by fifteen
            // misses make this true. Any positive frame in between sets the miss count back to
            // zero.
            get { return IsEnabled && _isDetected && _skipped >= SkipFrams && _countDetected >= CountDetected; }
        }

        public void Detect(Matrix matrix)
        {
            Verify.Argument.IsNotNull(matrix, "matrix");

            var carDetectAlg = _carDetectAlg;
            if (carDetectAlg == null)
                return;

            // An empty Rect also falls back to the whole matrix.
            var areaToFind = UseFullImageRect || Rect.IsEmpty
                ? new Rectangle(0, 0, matrix.Width, matrix.Height)
                : Rect;

            if (carDetectAlg.Process(matrix, areaToFind))
            {
                _isDetected = true;
                _countDetected++;
                _skipped = 0;

                // Colour conversion is done only for positive frames, which keeps the cost off the
                // other frames.
                var colorMatrix = new ColorMatrix();
                ColorSpaceConverter.Convert(matrix, colorMatrix);

                // The frame is stored with local time and an empty plate variant array.
                _detectedImages.Add(new FrameInfo(matrix, colorMatrix, DateTime.Now, new SRVariant[0], new object()));
            }
            else
            {
                // Misses before the first detection are ignored, so an empty scene never satisfies
                // SkipFrams.
                _skipped += _isDetected ? 1 : 0;
            }
        }

        public void ResetDetector()
        {
            _isDetected = false;
            _skipped = 0;
            _countDetected = 0;
            _detectedImages.Clear();
        }
    }

    /// <summary>
    /// Persisted settings for CarDetector. FetchCore and ApplyCore copy all six values between the
    /// settings and a detector.
    /// </summary>
    public sealed class CarDetectorSettings : AlgorithmSettingsBase<CarDetector>
    {
        private BooleanSetting _isEnabled;
        private DoubleSetting _classificationThreshold;
        private BooleanSetting _useFullImageRect;
        private RectangleSetting _rect;
        private IntegerSetting _countDetected;
        private IntegerSetting _skipFrames;

        public CarDetectorSettings(VideoChannelMode mode)
            : base(mode)
        {
        }

        public bool IsEnabled
        {
            get { return _isEnabled.Value; }
            set { _isEnabled.Value = value; }
        }

        public double ClassificationThreshold
        {
            get { return _classificationThreshold.Value; }
            set { _classificationThreshold.Value = value; }
        }

        public bool UseFullImageRect
        {
            get { return _useFullImageRect.Value; }
            set { _useFullImageRect.Value = value; }
        }

        public Rectangle Rect
        {
            get { return _rect.Value; }
            set { _rect.Value = value; }
        }

        public int CountDetected
        {
            get { return _countDetected.Value; }
            set { _countDetected.Value = value; }
        }

        public int SkipFrames
        {
            get { return _skipFrames.Value; }
            set { _skipFrames.Value = value; }
        }

        protected override IEnumerable<IGeneralSetting> CreateSettings(VideoChannelMode mode)
        {
            // Ranges and defaults match the detector's attributes and constructor: threshold -1..1
            // in steps of 0.01 with default 0, detection count 1..10 with default 2, skipped
            // frames 5..50 with default 15. The skip key keeps the detector's property spelling.
            return new IGeneralSetting[]
            {
                _isEnabled = new BooleanSetting("IsEnabled", "Включить алгоритм", false),
                _classificationThreshold = new DoubleSetting("ClassificationThreshold", "Порог классификации", "{0}", -1, 1, 0.01, 0),
                _useFullImageRect = new BooleanSetting("UseFullImageRect", "Использовать всю область", false),
                _rect = new RectangleSetting("Rect", "Область поиска", "{0}", Rectangle.Empty,
                    new Rectangle(10000, 10000, 10000, 10000), Rectangle.Empty),
                _countDetected = new IntegerSetting("CountDetected", "Кол. обнаружений", "{0}", 1, 10, 2),
                _skipFrames = new IntegerSetting("SkipFrams", "Кол. кадров пропуска", "{0}", 5, 50, 15)
            };
        }

        protected override void FetchCore(CarDetector algorithm)
        {
            IsEnabled = algorithm.IsEnabled;
            ClassificationThreshold = algorithm.ClassificationThreshold;
            UseFullImageRect = algorithm.UseFullImageRect;
            Rect = algorithm.Rect;
            CountDetected = algorithm.CountDetected;
            SkipFrames = algorithm.SkipFrams;
        }

        protected override void ApplyCore(CarDetector algorithm)
        {
            // IsEnabled is applied first. A newly created algorithm takes the old threshold, and
            // the following line then passes the new threshold on through the detector's setter.
            algorithm.IsEnabled = IsEnabled;
            algorithm.ClassificationThreshold = ClassificationThreshold;
            algorithm.UseFullImageRect = UseFullImageRect;
            algorithm.Rect = Rect;
            algorithm.CountDetected = CountDetected;
            algorithm.SkipFrams = SkipFrames;
        }
    }
}
