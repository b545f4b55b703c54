/*
 * Owns the algorithm set of one processing unit, built for a given channel mode. The set holds
 * motion detection, stencil recognition, a decision algorithm wrapped in an adapter, a car
 * detector and plate localization, plus the frame dictionary the decision algorithm uses. Every
 * accessor fails once the set is disposed. Reset clears the decision buffer and swaps in a fresh
 * motion detector. SetDefaults pushes default settings into each algorithm, and Dispose releases
 * every disposable member.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Dalledor;
using Verify = Dalledor.Verify;
using Dalledor.Diagnostics.Logs;
using Dalledor.Ocr.PlateLocalization;

using Recar2.Algorithms;
using Recar2.Algorithms.MemoryManagement;
using Recar2.ProcessUnit;
using Recar2.RFM;

namespace Recar2
{
	public sealed class ProcessUnitAlgorithms : IProcessUnitAlgorithms, IEnumerable, IDisposable
	{
		/// <summary>
		/// Algorithms in construction order; index 0 is the motion detector, which Reset replaces
		/// in place. Enumeration, SetDefaults and Dispose all walk this array.
		/// </summary>
		private readonly object[] _algorithms;
		private IMotionAlg _algMotionDetection;
		private readonly RecogStencilAlg _algRecognition;
		private readonly IDecisionAlg _algDecision;
		private readonly CarDetector _carDetector;
		private readonly PlateLocalizationAlg _plateLocalizationAlg;
		private readonly FramesDictionary _frames;

		public VideoChannelMode Mode { get; }

		public FramesDictionary Frames
		{
			get
			{
				Verify.State.IsNotDisposed(this, IsDisposed);
				return _frames;
			}
		}

		public IMotionAlg MotionAlg
		{
			get
			{
				Verify.State.IsNotDisposed(this, IsDisposed);
				return _algMotionDetection;
			}
		}

		public CarDetector CarDetector
		{
			get
			{
				Verify.State.IsNotDisposed(this, IsDisposed);
				return _carDetector;
			}
		}

		public PlateLocalizationAlg PlateLocalizationAlg
		{
			get
			{
				Verify.State.IsNotDisposed(this, IsDisposed);
				return _plateLocalizationAlg;
			}
		}

		public Recar2.Algorithms.Classic.IRecognitionAlgorithm RecognitionAlgorithm
		{
			get
			{
				Verify.State.IsNotDisposed(this, IsDisposed);
				return _algRecognition;
			}
		}

		public IDecisionAlg DecisionAlg
		{
			get
			{
				Verify.State.IsNotDisposed(this, IsDisposed);
				return _algDecision;
			}
		}

		public ProcessUnitAlgorithms(RFM.IModelProvider modelProvider, IStencilWeightsProvider stencilWeightsProvider,
			VideoChannelMode mode, IKnownPlatesListProvider knownPlatesListProvider = null, bool denormalizeToCyrillic = false)
		{
			Verify.Argument.IsNotNull(modelProvider, "modelProvider");
			Verify.Argument.IsNotNull(stencilWeightsProvider, "stencilWeightsProvider");
			Mode = mode;
			try
			{
				// Frames come from a weakly referenced pool that makes new FrameInfo objects on
				// demand; the same dictionary is handed to the decision algorithm.
				_frames = new FramesDictionary(new WeakReferencedObjectsPool<IFrameInfo>(() => new FrameInfo()));

				// Known-plate matching is added only when a provider is given.
				KnownPlatesAlgorithm knownPlates = knownPlatesListProvider != null ? new KnownPlatesAlgorithm(knownPlatesListProvider) : null;
				var decAlg = DecisionAlgSettings.CreateAlgorithm(mode, _frames, knownPlates);

				// Each assignment inside the initializer sets the field and fills the array at
				// once, so field and array refer to the same instances.
				_algorithms = new object[]
				{
					_algMotionDetection = MotionDetectionAlgSettings.CreateAlgorithm(mode),
					_algRecognition = RecogStencilAlgSettings.CreateAlgorithm(mode, modelProvider, stencilWeightsProvider),
					_algDecision = new DecisionAlgAdapter(decAlg, denormalizeToCyrillic),
					_carDetector = new CarDetector(),
					_plateLocalizationAlg = CreatePlateLocalizationAlg()
				};
			}
			catch
			{
				// On any construction failure the instance is marked disposed before the exception
				// is rethrown.
				Dispose();
				throw;
			}
		}

		public bool IsDisposed
		{
			get;
			private set;
		}

		public void Dispose()
		{
			if (!IsDisposed)
			{
				if (_algorithms != null)
				{
					// Each disposable algorithm is disposed separately; a non-critical failure is
					// logged as a warning and the rest are still disposed. Repeated calls do
					// nothing.
					foreach (IDisposable item in _algorithms.OfType<IDisposable>())
					{
						try
						{
							item.Dispose();
						}
						catch (Exception ex) when (!ex.IsCritical())
						{
							Log.Warn(string.Format("{0}.Dispose() failed.", item.GetType().Name), ex);
						}
					}
				}
				IsDisposed = true;
			}
		}

		public void Reset()
		{
			Verify.State.IsNotDisposed(this, IsDisposed);
			_algDecision.ClearBuffer();

			try
			{
				// для минимизации скачкообразного изменения состояния используется создание нового экземпляра
				// алгоритма движения и последующее копирование настроек из прежнего экземпляра
				var source = _algMotionDetection as MotionDetectionAlg;
				// Only a MotionDetectionAlg is replaced; any other motion implementation stays as
				// it is. Non-critical errors are logged without undoing the buffer clear.
				if(source != null)
				{
					MotionDetectionAlg dest = MotionDetectionAlgSettings.CreateAlgorithm(this.Mode);
					dest.AM = source.AM;
					dest.AMotion = source.AMotion;
					dest.InertiaFramesCount = source.InertiaFramesCount;
					dest.InertiaKoef = source.InertiaKoef;
					dest.KM = source.KM;
					dest.SpecialPointFrameCount = source.SpecialPointFrameCount;
					dest.CoefMinThreshold = source.CoefMinThreshold;
					dest.CoefMaxThreshold = source.CoefMaxThreshold;
					dest.SpecialPointThresholdAddition = source.SpecialPointThresholdAddition;

					_algMotionDetection = dest;
					// The array slot must change too, or enumeration, SetDefaults and Dispose
					// would still see the old detector.
					_algorithms[0] = _algMotionDetection;
				}
			}
			catch(Exception ex) when(!ex.IsCritical())
			{
				Log.Error("AlgorithmsSet.ResetMotionAlg() failed.", ex);
			}
		}

		public void SetDefaults()
		{
			Verify.State.IsNotDisposed(this, IsDisposed);
			foreach (object algorithm in _algorithms)
			{
				object obj = algorithm;
				var decisionAlg = obj as DecisionAlgAdapter;
				if(decisionAlg != null)
				{
					// Settings are looked up for the algorithm inside the adapter, not for the
					// wrapper.
					obj = decisionAlg.Algorithm;
				}

				// Algorithms with no settings for this mode are skipped.
				IAlgorithmSettings settings = AlgorithmSettingsHelper.TryGetSettingsFor(obj, Mode);
				if (settings != null)
				{
					settings.SetDefaults();
					settings.Apply(obj);
				}
			}
		}

		private static PlateLocalizationAlg CreatePlateLocalizationAlg()
		{
			return new PlateLocalizationAlg
			{
				PlateMaxHeightTop = 26,
				PlateMaxHeightBottom = 26,
				PlateMinHeightTop = 6,
				PlateMinHeightBottom = 6,

				PlateMaxWidthTop = 140,
				PlateMaxWidthBottom = 140,
				PlateMinWidthTop = 40,
				PlateMinWidthBottom = 40,

				ColsPerPlate = 8,

				LowerLimitSquareHistorgram = 0.50,
				UpperLimitSquareHistorgram = 0.09,
				MinSquareThreshold = 50,
				PlatesNeeded = 15
			};
		}

		/// <summary>
		/// Yields the raw stored objects, so the decision entry is the adapter, not the inner
		/// algorithm.
		/// </summary>
		IEnumerator IEnumerable.GetEnumerator()
		{
			return _algorithms.GetEnumerator();
		}

		private static readonly ILog Log = LogManager.GetCurrentClassLog();
	}
}
