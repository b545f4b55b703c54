/*
 * Runs each grayscale frame of one video channel through motion detection, car detection, plate
 * recognition and decision making, and returns the decisions left after blocking and aggregation.
 * Process crops the frame with the clip converter and uses the crop for motion and car detection.
 * Only when motion is present does it run plate recognition on the full frame, and it then passes
 * the found plates to the decision algorithm. State carries over between calls: the previous
 * motion flag, the motion start time, the first-motion flag and Stage. Frames must therefore
 * arrive in time order from one channel. Within this class Stage is only raised; lowering it is
 * left to callers through its setter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Dalledor;
using Dalledor.Diagnostics;
using Dalledor.Diagnostics.Logs;
using Dalledor.Imaging;
using Dalledor.Ocr.PlateLocalization;
using Recar2.Algorithms;
using Recar2.Algorithms.Classic;
using Recar2.ProcessUnit;
using Recar2.RFM;
using Recar2.Shared;
using ILog = Dalledor.Diagnostics.Logs.ILog;

namespace Recar2
{
	/// <summary>
	/// Основной класс. Выполняет вызов функций алгоритмов обработки кадра в строгом порядке:
	/// детектирование движения, детектирование автомобиля, распознавание номеров и принятие решений.
	/// </summary>
	internal sealed class ProcessUnitCalc : IDisposable
	{
		private readonly IProcessUnitAlgorithms _algorithms;
		private readonly IDecisionBlocker _decisionBlocker;
		private readonly IDecisionAggregator _decisionAggregator;
		private readonly ConvenientMatrixPreparation _convenientMatrixPreparation;
		private readonly IVideoChannel _videoChannel;
		/// <summary>
		/// Reused buffer for CopyOnlyZones; the matrix it returns is overwritten by the next call.
		/// </summary>
		private readonly Matrix _onlyZonesMatrix = new Matrix();
		/// <summary>
		/// Motion flag of the previous successfully processed frame, used to find rising and
		/// falling edges of motion.
		/// </summary>
		private bool _prevHasMotion;
		/// <summary>
		/// Last value given to SetMotionState, read by DetectMotionByExternal through
		/// _externalMotionAlg.
		/// </summary>
		private bool _externalHasMotion;
		private readonly ExternalMotionAlg _externalMotionAlg;
		/// <summary>
		/// Enables extra debug logging in Recognize; Process clears it after the first frame with
		/// motion, and nothing in this class sets it back to true.
		/// </summary>
		private bool _isFirstFrameWithMotion = true;
		/// <summary>
		/// Timestamp of the frame on which motion last rose from absent to present.
		/// </summary>
		private DateTime _motionStart;

		/// <summary>
		/// Shared empty result, returned when detection fails or algorithms are unavailable.
		/// </summary>
		private static readonly Decision[] NoDecisions = new Decision[0];
		private static readonly ILog Log = LogManager.GetCurrentClassLog();

		/// <summary>Видеоканала, для которого производится обработка.</summary>
		/// <param name="videoChannel">Видеоканал.</param>
		/// <param name="algorithms">Экземпляры алгоритмов.</param>
		/// <param name="decisionBlocker">Экземпляр класса, совершающего фильтрацию потенциальных срабатываний.</param>
		/// <param name="decisionAggregator">Экземпляр класса для аггрегации срабатываний.</param>
		/// <param name="convenient">Объект-библиотека удобных средств матричных преобразований.</param>
		public ProcessUnitCalc(IVideoChannel videoChannel, IProcessUnitAlgorithms algorithms,
			IDecisionBlocker decisionBlocker, IDecisionAggregator decisionAggregator, ConvenientMatrixPreparation convenient)
		{
			Dalledor.Verify.Argument.IsNotNull(videoChannel, "videoChannel");
			Dalledor.Verify.Argument.IsNotNull(algorithms, "algorithms");
			Dalledor.Verify.Argument.IsNotNull(decisionBlocker, "decisionBlocker");
			Dalledor.Verify.Argument.IsNotNull(decisionAggregator, "decisionAggregator");
			Dalledor.Verify.Argument.IsNotNull(convenient, "convenient");

			_videoChannel = videoChannel;
			_algorithms = algorithms;
			_decisionBlocker = decisionBlocker;
			_decisionAggregator = decisionAggregator;
			_convenientMatrixPreparation = convenient;
			_externalMotionAlg = new ExternalMotionAlg();
		}

		/// <summary>Процесс, разбиения на этапы.</summary>
		public ProcessUnitStage Stage { get; set; } = ProcessUnitStage.Unknown;

		/// <summary>Срабатывание движения в видеоканале.</summary>
		public event EventHandler<MotionDetectedEventArgs> MotionChanged;

		/// <summary>Обнаружение неизвестного движущегося объекта (без решения по номеру).</summary>
		public event EventHandler<UnknownObjectDetectedArgs> UnknownObjectDetected;

		/// <summary>Таймаут отслеживаения срабатываний.</summary>
		public TimeSpan DecisionKeepTimeout { get; set; }

		/// <summary>Количество кадров когах мы замораживаем срабатывания после последнего.</summary>
		public int FrozenCounter { get; set; }

		/// <summary>Признак копирования изображений в кадрах с движением.</summary>
		public bool IsCopyImagesInMotionsFrames { get; set; }

		/// <summary>Метод детектирования движения</summary>
		public MotionDetectMethod MotionDetectMethod { get; set; }

		/// <summary>
		/// Releases nothing; the algorithms, blocker and aggregator are not disposed here.
		/// </summary>
		public void Dispose()
		{ }

		public Decision[] Process(FrameInfo frame, ref bool hasMotion)
		{
			return Process(frame, ref hasMotion, CancellationToken.None);
		}

		/// <summary>
		/// hasMotion is written only after motion detection succeeds; on failure it keeps the
		/// caller's value and no other state changes.
		/// </summary>
		public Decision[] Process(FrameInfo frame, ref bool hasMotion, CancellationToken cancellation)
		{
			// The cropped matrix feeds motion and car detection only; plate recognition below
			// works on the uncropped frame.GrayMatrix.
			var cutMatrix = _convenientMatrixPreparation.GetClipConverter(frame.GrayMatrix)
				.GetMatrix();

			AdvanceStageTo(ProcessUnitStage.NoMotion);
			var motion = DetectMotion(cutMatrix);
			// Returning here skips car detection, the MotionChanged event and the _prevHasMotion
			// update, so the next frame is compared with the last frame that succeeded.
			if (motion.IsFailed)
			{
				return NoDecisions;
			}
			// The car detector receives every frame with a known motion result, whether motion is
			// present or not.
			DetectCar(cutMatrix);

			hasMotion = motion.Result.IsPresent;
			if (hasMotion)
			{
				AdvanceStageTo(ProcessUnitStage.Motion);
			}

			// Raised on both edges; for motion false, true, true, false over four frames the event
			// fires on frames 2 and 4.
			if (hasMotion != _prevHasMotion)
			{
				RaiseMotionChanged(frame, hasMotion);
			}

			if (hasMotion && !_prevHasMotion)
			{
				_motionStart = frame.TimeStamp;
			}

			_prevHasMotion = hasMotion;

			Matrix matrix = frame.GrayMatrix;
			var plates = PlateVariant.NoVariants;
			if (hasMotion)
			{
				// Сразу начинаем определять номера в режиме агрегирования, не ждем окончания трека.
				AdvanceStageTo(ProcessUnitStage.Locate);
				// A frame without a gray matrix gets no recognition, but decision making below
				// still runs with an empty plate list.
				if (matrix != null)
				{
					plates = Recognize(matrix, cancellation).ToArray();
					if (plates.Any())
					{
						AdvanceStageTo(ProcessUnitStage.Recognition);
					}
				}
			}

			// Rebuilds the frame so that the decision algorithm sees the variants just recognized
			// together with the original color matrix, timestamp and misc data.
			var frameInfo = new FrameInfo(matrix, frame.ColorMatrix, frame.TimeStamp,
				plates.Select(v => v.Variant).ToArray(), frame.Misc);

			// FilterDecision is lazy; ToArray forces blocking and aggregation to run for every
			// candidate in this call.
			var candidates = MakeDecision(frameInfo, motion.Result).ToArray();
			var decisions = FilterDecision(candidates, frame.TimeStamp).ToArray();
			if (decisions.Any())
			{
				AdvanceStageTo(ProcessUnitStage.Decision);
			}
			// Called on every frame with the Stage reached so far, so a Decision stage set on an
			// earlier frame also resets the detector without raising an event.
			var motionData = ResetCarDetector(Stage, _motionStart);
			if (motionData != null)
			{
				UnknownObjectDetected?.Invoke(this, new UnknownObjectDetectedArgs(_videoChannel, new[] { motionData.Frame },
					motionData.MotionStart, motionData.MotionEnd));
			}
			// Cleared after Recognize so that the first-motion debug logging covers this frame.
			if (_isFirstFrameWithMotion && hasMotion)
			{
				_isFirstFrameWithMotion = false;
			}
			return decisions;
		}

		/// <summary>Выставить срабатывание детектора только по движению.</summary>
		public void SetMotionState(bool state)
		{
			_externalHasMotion = state;
		}

		/// <summary>
		/// Compares by the enum's underlying order and only raises the stage; for example, with
		/// Stage at Decision, AdvanceStageTo(Motion) leaves it unchanged.
		/// </summary>
		private void AdvanceStageTo(ProcessUnitStage stage)
		{
			if (Stage < stage)
			{
				Stage = stage;
			}
		}

		private static Rectangle CheckCutZone(Rectangle cutZone, IImageMatrix matrix)
		{
			var newCutZone = cutZone;
			if (cutZone.X < 0)
				newCutZone.X = 0;
			if (cutZone.Y < 0)
				newCutZone.Y = 0;
			if (cutZone.Width < 0)
				newCutZone.Width = matrix.Width;
			if (cutZone.Height < 0)
				newCutZone.Height = matrix.Height;

			if (cutZone.X + cutZone.Width > matrix.Width)
			{
				newCutZone.X = 0;
				newCutZone.Width = matrix.Width;
			}

			if (cutZone.Y + cutZone.Height > matrix.Height)
			{
				newCutZone.Y = 0;
				newCutZone.Height = matrix.Height;
			}

			return newCutZone;
		}

		/// <summary>
		/// Reads the field into a local before checking it, the same pattern used by the other
		/// algorithm calls.
		/// </summary>
		private void DetectCar(Matrix cutMatrix)
		{
			var algorithms = _algorithms;
			if (algorithms == null || algorithms.IsDisposed)
				return;

			algorithms.CarDetector.Detect(cutMatrix);
		}

		/// <summary>Сбросить детектор автомобиля, если необходимо. На этапе ProcessUnitStage.Decision
		/// детектор сбрасывается без формирования данных о движении; иначе, если детектор может принять
		/// решение, формируются данные о движении и детектор сбрасывается.
		/// </summary>
		/// <param name="stage">Этап обработки в рамках данного видеоканала.</param>
		/// <param name="motionStart">Дата и время появления движения.</param>
		private MotionData ResetCarDetector(ProcessUnitStage stage, DateTime motionStart)
		{
			var algorithms = _algorithms;
			if (algorithms == null || algorithms.IsDisposed)
				return null;

			if (!algorithms.CarDetector.IsEnabled)
				return null;

			// Once a decision stage is reached, the motion track is discarded without reporting an
			// unknown object.
			if (stage == ProcessUnitStage.Decision)
			{
				algorithms.CarDetector.ResetDetector();
				return null;
			}
			if (algorithms.CarDetector.CanMakeDecision)
			{
				// The end time comes from the wall clock, while the start time is the frame
				// timestamp stored in Process.
				var motionEnd = DateTime.Now;
				var result = new MotionData();
				// The detector's frame is copied into the result before ResetDetector is called,
				// so the returned data is taken from the state before the reset.
				algorithms.CarDetector.FrameInfo.CopyTo(result.Frame, true);
				result.MotionStart = motionStart;
				result.MotionEnd = motionEnd;
				algorithms.CarDetector.ResetDetector();
				return result;
			}
			return null;
		}

		/// <summary>
		/// Tries each matrix produced by the converters and recognizes plates with the method that
		/// matches the algorithm version; coordinates are mapped back to the source matrix.
		/// </summary>
		public IReadOnlyList<PlateVariant> Recognize(Matrix matrix, CancellationToken cancellation)
		{
			var algorithms = _algorithms;
			if (algorithms == null || algorithms.IsDisposed)
				return PlateVariant.NoVariants;

			var recognitionAlgorithm = algorithms.RecognitionAlgorithm;
			if (recognitionAlgorithm == null || recognitionAlgorithm.IsDisposed)
				return PlateVariant.NoVariants;

			var localizationAlgorithm = algorithms.PlateLocalizationAlg;
			if (localizationAlgorithm == null)
				return PlateVariant.NoVariants;

			// A recognition algorithm that is not a RecogStencilAlg is handled as the Lite
			// version.
			var algorithmVersion =
				(recognitionAlgorithm as RecogStencilAlg)?.Version ?? RecogStencilAlgSettings.AlgorithmVersion.Lite;
			var result = new List<PlateVariant>();
			try
			{
				if (_isFirstFrameWithMotion)
				{
					Log.Debug($"{_videoChannel}: source image: {matrix}.");
					// Plate sizes are fractions of the frame; the logged pixel size multiplies
					// them by the matrix size, so 0.1 × 1920 width gives 192 px.
					var minPlateSize = _convenientMatrixPreparation.Configuration.RealZone1.Size;
					var maxPlateSize = _convenientMatrixPreparation.Configuration.RealZone2.Size;
					Log.Debug($"{_videoChannel}: plate size: min: {minPlateSize.Width:0.000} x {minPlateSize.Height:0.000} "
						+ $"({(int)(minPlateSize.Width * matrix.Width)} x {(int)(minPlateSize.Height * matrix.Height)}), "
						+ $"max: {maxPlateSize.Width:0.000} x {maxPlateSize.Height:0.000} "
						+ $"({(int)(maxPlateSize.Width * matrix.Width)} x {(int)(maxPlateSize.Height * matrix.Height)}).");
				}

				foreach (var converter in _convenientMatrixPreparation.GetConverters(matrix))
				{
					// Checked before each converter; cancellation returns an empty list even if
					// earlier converters already found plates.
					if (cancellation.IsCancellationRequested)
						return PlateVariant.NoVariants;

					var mtx = converter.GetMatrix();
					if (_isFirstFrameWithMotion)
					{
						Log.Debug($"{_videoChannel}: target image: {mtx}.");
					}
					SRVariant[] recognizeVariants;
					switch (algorithmVersion)
					{
						case RecogStencilAlgSettings.AlgorithmVersion.Base:
							recognizeVariants = CalculateBaseVariants(mtx, recognitionAlgorithm, cancellation);
							break;
						case RecogStencilAlgSettings.AlgorithmVersion.PreLocalization:
							recognizeVariants = CalculatePreLocalVariants(mtx, localizationAlgorithm,
								recognitionAlgorithm, cancellation);
							break;
						case RecogStencilAlgSettings.AlgorithmVersion.Lite:
							recognizeVariants = CalculateVariantsLite(mtx, localizationAlgorithm, recognitionAlgorithm,
								cancellation);
							break;
						default:
							// ArgumentOutOfRangeException derives from ArgumentException, which
							// the catch filter below excludes, so this propagates to the caller.
							throw new ArgumentOutOfRangeException();
					}

					if (recognizeVariants.Any())
					{
						// PlateVariant records the size of the converted matrix, not of the source
						// matrix whose coordinates the variant now uses.
						result.AddRange(ConvertToOriginalImage(converter, recognizeVariants)
							.Select(v => new PlateVariant(v, mtx.Width, mtx.Height)));
						// By default the loop stops at the first converter that yields any
						// variant.
						if (!_convenientMatrixPreparation.Configuration.IsProcessAllMatrixes)
						{
							break;
						}
					}
				}
			}
#pragma warning disable 612
			catch (Exception ex) when (!ex.IsCritical() && !(ex is ArgumentNullException)
				&& !(ex is ArgumentException))
			{
				// Critical and argument exceptions propagate; any other failure falls back to
				// locating and recognizing directly on the unconverted matrix, and variants found
				// before the failure are kept.
				Log.Error("ProcessUnitCalc.Recognize() fail.", ex);
				var plateZones = recognitionAlgorithm.LocatePlates(matrix);
				if (cancellation.IsCancellationRequested)
					return PlateVariant.NoVariants;
				var variants = recognitionAlgorithm.Recognize(matrix, plateZones);
				if (cancellation.IsCancellationRequested)
					return PlateVariant.NoVariants;

				if (variants != null && variants.Any())
				{
					result.AddRange(variants.Select(v => new PlateVariant(v, matrix.Width, matrix.Height)).ToArray());
				}
			}
#pragma warning restore 612
			LogVariants(result);

			return result;
		}

		/// <summary>
		/// Plates are located and recognized on the same matrix with the recognition algorithm
		/// alone.
		/// </summary>
		private static SRVariant[] CalculateBaseVariants(Matrix mtx, IRecognitionAlgorithm recognitionAlgorithm,
			CancellationToken cancellation)
		{
			var plateZones = recognitionAlgorithm.LocatePlates(mtx);
			if (!plateZones.Any() || cancellation.IsCancellationRequested)
			{
				return SRVariant.NoVariants;
			}
			return recognitionAlgorithm.Recognize(mtx, plateZones).ToArray();
		}

		private SRVariant[] CalculatePreLocalVariants(Matrix mtx, PlateLocalizationAlg localizationAlgorithm,
			IRecognitionAlgorithm recognitionAlgorithm, CancellationToken cancellation)
		{
			// The localization algorithm first finds candidate regions; the recognition algorithm
			// then searches for plates only inside them.
			var plateLocalize = localizationAlgorithm.Process(mtx);
			var boundingZones = plateLocalize.Select(z => z.Rect).ToArray();
			if (!boundingZones.Any() || cancellation.IsCancellationRequested)
			{
				return SRVariant.NoVariants;
			}
			// Everything outside the bounding zones becomes white, but recognition below still
			// reads the unmasked mtx at the located zones.
			var newMatrix = CopyOnlyZones(mtx, boundingZones);
			var plateZones = recognitionAlgorithm.LocatePlates(newMatrix);
			if (!plateZones.Any() || cancellation.IsCancellationRequested)
			{
				return SRVariant.NoVariants;
			}

			return recognitionAlgorithm.Recognize(mtx, plateZones).ToArray();
		}

		/// <summary>
		/// Skips the recognizer's own plate search: localized regions are merged, first by
		/// intersection and then vertically, and are passed straight to recognition.
		/// </summary>
		private static SRVariant[] CalculateVariantsLite(Matrix mtx, PlateLocalizationAlg localizationAlgorithm,
			IRecognitionAlgorithm recognitionAlgorithm, CancellationToken cancellation)
		{
			var plateLocalize = localizationAlgorithm.Process(mtx);
			var boundingZones = plateLocalize.Select(z => z.Rect).ToArray();
			if (!boundingZones.Any() || cancellation.IsCancellationRequested)
			{
				return SRVariant.NoVariants;
			}
			var mergedZones = MergeZones.MultipleMergeVerticalZones(
				MergeZones.MultipleMergeIntersectZones(boundingZones, 0.6, 2).ToArray(), 30d, 0.7, 2);
			if (!mergedZones.Any() || cancellation.IsCancellationRequested)
			{
				return SRVariant.NoVariants;
			}
			return recognitionAlgorithm.Recognize(mtx, mergedZones).ToArray();
		}

		private void LogVariants(IReadOnlyCollection<PlateVariant> variants)
		{
			foreach (var variant in variants)
			{
				var symbolsRect = variant.Variant.SymbolsRect;
#pragma warning disable 612
				Log.DebugFormat(
					$"{_videoChannel}: {variant.Variant.Stencil}, {variant.Variant.ToText()}, " +
					$"{symbolsRect.Width}x{symbolsRect.Height} px ({variant.FrameWidth} x {variant.FrameHeight} px), " +
					$"estimate: {variant.Variant.Estimate}, zone: {variant.Variant.LocalizationZoneNum}.");
#pragma warning restore 612
			}
		}

		/// <summary>
		/// Starts from an all-255 matrix of the same size and copies each zone into it at the same
		/// position; overlapping zones copy the same pixels again.
		/// </summary>
		private Matrix CopyOnlyZones(Matrix matrix, Rectangle[] zones)
		{
			_onlyZonesMatrix.Resize(matrix.Width, matrix.Height);
			_onlyZonesMatrix.Fill(255);
			foreach (var rect in zones)
			{
				matrix.CopyTo(_onlyZonesMatrix, rect, rect.X, rect.Y);
			}
			return _onlyZonesMatrix;
		}

		/// <summary>
		/// Lazy mapping; each symbol rectangle and the localization zone go through the converter,
		/// while stencil, estimate and zone number are kept.
		/// </summary>
		private static IEnumerable<SRVariant> ConvertToOriginalImage(ConvenientMatrixConverter converter,
			SRVariant[] variants)
		{
			foreach (var variant in variants)
			{
				var newSymbols =
					Array.ConvertAll(variant.Symbols, s => s.NewRect(converter.ConvertToOriginal(s.Rect)));
				var newLocalZone = converter.ConvertToOriginal(variant.LocalizationZone);
				yield return new SRVariant(variant.Stencil, newLocalZone, newSymbols, variant.Estimate)
				{
					LocalizationZoneNum = variant.LocalizationZoneNum
				};
			}
		}

		/// <summary>
		/// External motion wins only when it is present; otherwise a successful algorithm result is
		/// used, and if that fails the external result is returned, which may itself be Failed or
		/// "not present".
		/// </summary>
		private DetectMotionResult DetectMotion(Matrix matrix)
		{
			var resultExternal = DetectMotionByExternal();
			if (!resultExternal.IsFailed && resultExternal.Result.IsPresent)
			{
				return resultExternal;
			}

			var resultAlg = DetectMotionByAlg(matrix);
			if (!resultAlg.IsFailed)
			{
				return resultAlg;
			}

			return resultExternal;
		}

		private DetectMotionResult DetectMotionByExternal()
		{
			// External motion counts only for these two methods; every other method makes this
			// step report Failed.
			if (MotionDetectMethod != MotionDetectMethod.ExternalPlugin &&
				MotionDetectMethod != MotionDetectMethod.VideoProcessingOrExternalPlugin)
			{
				return DetectMotionResult.Failed;
			}
			return new DetectMotionResult(_externalMotionAlg.IsMotion(_externalHasMotion));
		}

		private DetectMotionResult DetectMotionByAlg(Matrix matrix)
		{
			// AlwaysDetect reports motion on every frame without using the algorithms, even if
			// they are disposed.
			if (MotionDetectMethod == MotionDetectMethod.AlwaysDetect)
			{
				return new DetectMotionResult(MotionResult.Present);
			}

			var algorithms = _algorithms;

			if (MotionDetectMethod != MotionDetectMethod.VideoProcessing &&
				MotionDetectMethod != MotionDetectMethod.VideoProcessingOrExternalPlugin ||
				algorithms == null || algorithms.IsDisposed)
			{
				return DetectMotionResult.Failed;
			}
			// Locking on the MotionAlg instance serializes Process calls with any other code that
			// locks the same object.
			lock (algorithms.MotionAlg)
			{
				try
				{
					return new DetectMotionResult(algorithms.MotionAlg.Process(matrix));
				}
				catch (Exception e) when (!e.IsCritical())
				{
					// A non-critical exception is logged and turned into a failure, which makes
					// Process return no decisions for this frame.
					Log.Error("MotionAlg.Process() failed.", e);
					return DetectMotionResult.Failed;
				}
			}
		}

		private void RaiseMotionChanged(FrameInfo frame, bool hasMotion)
		{
			if (hasMotion)
			{
				Log.DebugFormat($"{_videoChannel}: motion detected: {frame.TimeStamp:HH:mm:ss.ffff}.");
			}

			MotionChanged?.Invoke(this, new MotionDetectedEventArgs(_videoChannel, frame.GrayMatrix, hasMotion));
		}

		/// <summary>
		/// Returns the decision algorithm's sequence as is; Process materializes it before
		/// filtering.
		/// </summary>
		private IEnumerable<Decision> MakeDecision(IFrameInfo frame, MotionResult motion)
		{
			var algorithms = _algorithms;
			if (algorithms == null || algorithms.IsDisposed)
				return NoDecisions;

			return algorithms.DecisionAlg.ProcessFrame(frame, motion);
		}

		/// <summary>
		/// Blocked decisions are only marked IsBlocked; they are still passed to the aggregator and
		/// returned. Null entries are dropped.
		/// </summary>
		private IEnumerable<Decision> FilterDecision(IEnumerable<Decision> decisions, DateTime now)
		{
			var filteredDecisions = decisions.Where(d => d != null);
			foreach (var d in filteredDecisions)
			{
				Tracing.Tracer?.Write($"{_videoChannel}: pre decision: {d}, frames: {d.Frames?.Count() ?? 0}.");

				if (_decisionBlocker.ShouldBlock(d, now, out var reason))
				{
					d.IsBlocked = true;
					Log.InfoFormat($"{_videoChannel}: blocked decision {d.ToShortString()} ({reason}).");
				}

				_decisionAggregator.AddDecision(_videoChannel, d, DecisionKeepTimeout, FrozenCounter);

				yield return d;
			}
		}
	}
}
