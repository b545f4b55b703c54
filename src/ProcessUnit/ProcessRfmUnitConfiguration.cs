/*
 * Holds the editable, persistable settings of one RFM process unit and moves them between the
 * unit, storage and defaults. The constructor builds every setting from a default set chosen by
 * the video channel mode and forwards each setting's Changed event through SettingChanged. Fetch
 * copies the unit's current values into the settings and Apply writes them back, including the
 * values held by the unit's duplicate, directional and frozen decision blockers. SaveConfiguration
 * and LoadConfiguration mirror each other in layout, grouping the blocker values into named child
 * objects, and also handle per-algorithm settings when an Algorithms collection is attached and
 * not disposed.
 */
using System;
using Dalledor;
using Verify = Dalledor.Verify;
using Dalledor.Setup.Settings;
using Dalledor.Storage;
using Recar2.Algorithms;

namespace Recar2.ProcessUnit
{
	public sealed class ProcessRfmUnitConfiguration
	{
		/// <summary>
		/// Algorithms may be null; the algorithm parts of save, load and SetDefaults are then
		/// skipped.
		/// </summary>
		public ProcessRfmUnitConfiguration(VideoChannelMode mode, ProcessUnitAlgorithms algorithms = null)
		{
			Mode = mode;
			Algorithms = algorithms;

			// Tablet mode takes TabletDefaults, which changes the motion detection method to
			// ExternalPlugin; every other mode uses the base Defaults.
			var defaults = Mode == VideoChannelMode.Tablet ? new TabletDefaults() : new Defaults();

			IsActive = new BooleanSetting("IsActive", "IsActive", true);
			IsActive.Changed += SettingOnChanged;

			MotionDetectMethod = new EnumSetting<MotionDetectMethod>("MotionDetectMethod", "MotionDetectMethod", defaults.MotionDetectMethod);
			MotionDetectMethod.Changed += SettingOnChanged;

			// Minimum and Maximum below pass a range of zero to one hour; both default sets start
			// it at five seconds.
			DecisionKeepTimeout = new TimeSpanSetting("DecisionKeepTimeout", "DecisionKeepTimeout", null, false,
			                                  "{0}", Minimum.DecisionKeepTimeout, Maximum.DecisionKeepTimeout, defaults.DecisionKeepTimeout);
			DecisionKeepTimeout.Changed += SettingOnChanged;

			// The queue size takes a range of 0 to 99 and starts at 5.
			FrameQueueSize = new IntegerSetting("FrameQueueSize", "FrameQueueSize", null, false, "{0}", 0, 99, defaults.FrameQueueSize);
			FrameQueueSize.Changed += SettingOnChanged;

			IsColorImageEnabled = new BooleanSetting("IsColorImageEnabled", "IsColorImageEnabled", defaults.IsColorImageEnabled);
			IsColorImageEnabled.Changed += SettingOnChanged;

			IsCopyImagesInMotionsFrames = new BooleanSetting("IsCopyImagesInMotionsFrames", "IsCopyImagesInMotionsFrames", defaults.IsCopyImagesInMotionsFrames);
			IsCopyImagesInMotionsFrames.Changed += SettingOnChanged;

			BlockByPrevDecisionMode = new EnumSetting<BlockByPrevDecisionMode>("BlockByPrevDecisionMode", "BlockByPrevDecisionMode", defaults.BlockByPrevDecisionMode);
			BlockByPrevDecisionMode.Changed += SettingOnChanged;

			BlockUp = new BooleanSetting("BlockUp", "BlockUp", defaults.BlockUp);
			BlockUp.Changed += SettingOnChanged;

			BlockDown = new BooleanSetting("BlockDown", "BlockDown", defaults.BlockDown);
			BlockDown.Changed += SettingOnChanged;

			BlockUndefined = new BooleanSetting("BlockUndefined", "BlockUndefined", defaults.BlockUndefined);
			BlockUndefined.Changed += SettingOnChanged;

			FrozenBlockEnabled = new BooleanSetting("FrozenBlockEnabled", "FrozenBlockEnabled", defaults.FrozenBlockEnabled);
			FrozenBlockEnabled.Changed += SettingOnChanged;

			// The counter takes a range of 0 to 999 with a default of 20; the intersection below
			// takes 0 to 1 with a default of 0.5.
			FrozenCounter = new IntegerSetting("FrozenCounter", "FrozenCounter", null, "{0}", 0, 999, defaults.FrozenCounter);
			FrozenCounter.Changed += SettingOnChanged;

			FrozenPlateZoneIntersection = new DoubleSetting("FrozenPlateZoneIntersection", "FrozenPlateZoneIntersection", null, 0, 1, 0.1, defaults.FrozenPlateZoneIntersection);
			FrozenPlateZoneIntersection.Changed += SettingOnChanged;

			KnownPlateListEnabled = new BooleanSetting("KnownPlateListEnabled", "KnownPlateListEnabled", defaults.KnownPlateListEnabled);
			KnownPlateListEnabled.Changed += SettingOnChanged;
		}

		/// <summary>
		/// Raised with this configuration as sender and the setting's own event arguments whenever
		/// any of the settings below reports a change.
		/// </summary>
		public event EventHandler SettingChanged;

		public VideoChannelMode Mode { get; private set; }
		/// <summary>
		/// Settable after construction; when it is null or disposed, algorithm settings are neither
		/// saved, loaded nor reset.
		/// </summary>
		public ProcessUnitAlgorithms Algorithms { get; set; }

		public BooleanSetting IsActive { get; private set; }
		public EnumSetting<MotionDetectMethod> MotionDetectMethod { get; private set; }
		public TimeSpanSetting DecisionKeepTimeout { get; private set; }
		public IntegerSetting FrameQueueSize { get; private set; }
		public BooleanSetting IsColorImageEnabled { get; private set; }
		public BooleanSetting IsCopyImagesInMotionsFrames { get; private set; }
		public EnumSetting<BlockByPrevDecisionMode> BlockByPrevDecisionMode { get; private set; }
		public BooleanSetting BlockUp { get; private set; }
		public BooleanSetting BlockDown { get; private set; }
		public BooleanSetting BlockUndefined { get; private set; }
		public BooleanSetting FrozenBlockEnabled { get; private set; }
		public IntegerSetting FrozenCounter { get; private set; }
		public DoubleSetting FrozenPlateZoneIntersection { get; private set; }
		public BooleanSetting KnownPlateListEnabled { get; private set; }

		/// <summary>
		/// Copies the live state of the unit into the settings, reaching into its three decision
		/// blockers for the blocking values; Apply performs the exact reverse.
		/// </summary>
		public void Fetch(ProcessRfmUnit processUnit)
		{
			Verify.Argument.IsNotNull(processUnit, "processUnit");

			IsActive.Value = processUnit.IsActive;
			MotionDetectMethod.Value = processUnit.MotionDetectMethod;
			DecisionKeepTimeout.Value = processUnit.DecisionKeepTimeout;
			IsCopyImagesInMotionsFrames.Value = processUnit.IsCopyImagesInMotionsFrames;
			FrameQueueSize.Value = processUnit.FrameQueueSize;
			IsColorImageEnabled.Value = processUnit.IsColorImageEnabled;

			BlockByPrevDecisionMode.Value = processUnit.DuplicateDecisionBlocker.BlockByPrevDecisionMode;
			BlockUp.Value = processUnit.DirectionalDecisionBlocker.BlockUp;
			BlockDown.Value = processUnit.DirectionalDecisionBlocker.BlockDown;
			BlockUndefined.Value = processUnit.DirectionalDecisionBlocker.BlockUndefined;
			FrozenBlockEnabled.Value = processUnit.FrozenDecisionBlocker.Enabled;
			FrozenCounter.Value = processUnit.FrozenDecisionBlocker.Counter;
			FrozenPlateZoneIntersection.Value = processUnit.FrozenDecisionBlocker.PlateZoneIntersection;

			KnownPlateListEnabled.Value = processUnit.KnownPlateListEnabled;
		}

		/// <summary>
		/// Writes every setting value into the unit and its blockers; no checks are made here, so
		/// the unit receives whatever the settings hold.
		/// </summary>
		public void Apply(ProcessRfmUnit processUnit)
		{
			Verify.Argument.IsNotNull(processUnit, "processUnit");

			processUnit.IsActive = IsActive.Value;
			processUnit.MotionDetectMethod = MotionDetectMethod.Value;
			processUnit.DecisionKeepTimeout = DecisionKeepTimeout.Value;
			processUnit.IsCopyImagesInMotionsFrames = IsCopyImagesInMotionsFrames.Value;
			processUnit.FrameQueueSize = FrameQueueSize.Value;
			processUnit.IsColorImageEnabled = IsColorImageEnabled.Value;

			processUnit.DuplicateDecisionBlocker.BlockByPrevDecisionMode = BlockByPrevDecisionMode.Value;
			processUnit.DirectionalDecisionBlocker.BlockUp = BlockUp.Value;
			processUnit.DirectionalDecisionBlocker.BlockDown = BlockDown.Value;
			processUnit.DirectionalDecisionBlocker.BlockUndefined = BlockUndefined.Value;
			processUnit.FrozenDecisionBlocker.Enabled = FrozenBlockEnabled.Value;
			processUnit.FrozenDecisionBlocker.Counter = FrozenCounter.Value;
			processUnit.FrozenDecisionBlocker.PlateZoneIntersection = FrozenPlateZoneIntersection.Value;

			processUnit.KnownPlateListEnabled = KnownPlateListEnabled.Value;
		}

		/// <summary>
		/// Writes plain settings directly on the writer and the blocker values into three child
		/// objects, DuplicateDecisionBlocker, DirectionalDecisionBlocker and FrozenDecisionBlocker,
		/// whose attribute names LoadConfiguration reads back.
		/// </summary>
		public void SaveConfiguration(IObjectStorageWriter writer)
		{
			Verify.Argument.IsNotNull(writer, "writer");

			IsActive.SaveToConfig(writer);
			MotionDetectMethod.SaveToConfig(writer);
			DecisionKeepTimeout.SaveToConfig(writer);

			// Each child writer is closed with EndChildObject on the parent before the next child
			// is begun.
			var duplicateWriter = writer.BeginChildObject("DuplicateDecisionBlocker");
			BlockByPrevDecisionMode.SaveToConfigAsAttribute(duplicateWriter);
			writer.EndChildObject(duplicateWriter);

			var directionalWriter = writer.BeginChildObject("DirectionalDecisionBlocker");
			{
				// The directional and frozen values are written as plain attributes named Up,
				// Down, Undefined, Enabled, Counter and PlateZoneIntersection rather than through
				// the setting's own save method.
				directionalWriter.WriteAttribute("Up", BlockUp.Value);
				directionalWriter.WriteAttribute("Down", BlockDown.Value);
				directionalWriter.WriteAttribute("Undefined", BlockUndefined.Value);
			}
			writer.EndChildObject(directionalWriter);

			var frozenWriter = writer.BeginChildObject("FrozenDecisionBlocker");
			{
				frozenWriter.WriteAttribute("Enabled", FrozenBlockEnabled.Value);
				frozenWriter.WriteAttribute("Counter", FrozenCounter.Value);
				frozenWriter.WriteAttribute("PlateZoneIntersection", FrozenPlateZoneIntersection.Value);
			}
			writer.EndChildObject(frozenWriter);

			FrameQueueSize.SaveToConfig(writer);
			IsColorImageEnabled.SaveToConfig(writer);
			IsCopyImagesInMotionsFrames.SaveToConfig(writer);
			KnownPlateListEnabled.SaveToConfig(writer);

			// Algorithm settings go into one Algorithms child, with one grandchild per algorithm
			// that has settings.
			if (Algorithms != null && !Algorithms.IsDisposed)
			{
				var algorithmsWriter = writer.BeginChildObject("Algorithms");
				SaveAlgorithmsConfiguration(algorithmsWriter);
				writer.EndChildObject(algorithmsWriter);
			}
		}

		/// <summary>
		/// Reads settings in the same layout SaveConfiguration writes; a missing blocker child
		/// object resets that group to defaults instead of keeping the current values.
		/// </summary>
		public void LoadConfiguration(IObjectStorageReader reader)
		{
			Verify.Argument.IsNotNull(reader, "reader");

			IsActive.LoadFromConfig(reader);
			MotionDetectMethod.LoadFromConfig(reader);
			DecisionKeepTimeout.LoadFromConfig(reader);

			var duplicateReader = reader.TryGetChildStorage("DuplicateDecisionBlocker");
			if (duplicateReader != null)
			{
				BlockByPrevDecisionMode.LoadFromConfigAsAttribute(duplicateReader);
			}
			else
			{
				BlockByPrevDecisionMode.SetDefault();
			}

			var directionalReader = reader.TryGetChildStorage("DirectionalDecisionBlocker");
			if (directionalReader != null)
			{
				// A missing attribute inside a present child falls back to the setting's default,
				// so storage without an Undefined attribute loads BlockUndefined as its default,
				// false.
				BlockUp.Value = directionalReader.TryReadAttribute("Up", BlockUp.Default);
				BlockDown.Value = directionalReader.TryReadAttribute("Down", BlockDown.Default);
				BlockUndefined.Value = directionalReader.TryReadAttribute("Undefined", BlockUndefined.Default);
			}
			else
			{
				BlockUp.SetDefault();
				BlockDown.SetDefault();
				BlockUndefined.SetDefault();
			}

			var frozenReader = reader.TryGetChildStorage("FrozenDecisionBlocker");
			if (frozenReader != null)
			{
				FrozenBlockEnabled.Value = frozenReader.TryReadAttribute("Enabled", FrozenBlockEnabled.Default);
				FrozenCounter.Value = frozenReader.TryReadAttribute("Counter", FrozenCounter.Default);
				FrozenPlateZoneIntersection.Value = frozenReader.TryReadAttribute("PlateZoneIntersection", FrozenPlateZoneIntersection.Default);
			}
			else
			{
				FrozenBlockEnabled.SetDefault();
				FrozenCounter.SetDefault();
				FrozenPlateZoneIntersection.SetDefault();
			}

			FrameQueueSize.LoadFromConfig(reader);
			IsColorImageEnabled.LoadFromConfig(reader);
			IsCopyImagesInMotionsFrames.LoadFromConfig(reader);
			KnownPlateListEnabled.LoadFromConfig(reader);

			// Unlike the blocker groups, a missing Algorithms child leaves the algorithms' current
			// settings untouched.
			if (Algorithms != null && !Algorithms.IsDisposed)
			{
				var algorithmsReader = reader.TryGetChildStorage("Algorithms");
				if (algorithmsReader != null)
				{
					LoadAlgorithmsConfiguration(algorithmsReader);
				}
			}
		}

		/// <summary>
		/// Resets every setting to the default set chosen in the constructor and, when algorithms
		/// are attached and not disposed, asks them to reset too.
		/// </summary>
		public void SetDefaults()
		{
			IsActive.SetDefault();
			MotionDetectMethod.SetDefault();
			DecisionKeepTimeout.SetDefault();

			FrameQueueSize.SetDefault();
			IsColorImageEnabled.SetDefault();
			IsCopyImagesInMotionsFrames.SetDefault();

			BlockByPrevDecisionMode.SetDefault();

			BlockUp.SetDefault();
			BlockDown.SetDefault();
			BlockUndefined.SetDefault();

			FrozenBlockEnabled.SetDefault();
			FrozenCounter.SetDefault();
			FrozenPlateZoneIntersection.SetDefault();

			KnownPlateListEnabled.SetDefault();

			if (Algorithms != null && !Algorithms.IsDisposed)
			{
				Algorithms.SetDefaults();
			}
		}

		/// <summary>
		/// Forwards to SettingChanged only when someone is subscribed, passing this configuration
		/// as the sender.
		/// </summary>
		private void SettingOnChanged(object sender, ValueChangedEventArgs<object> args)
		{
			if (SettingChanged != null) SettingChanged(this, args);
		}

		/// <summary>
		/// Maps an algorithm to the object whose settings are looked up and applied: a plate
		/// localization algorithm is wrapped in LocalizationAlgUnwrap, a DecisionAlgAdapter yields
		/// its inner Algorithm, and anything else is returned unchanged.
		/// </summary>
		private static object UnwrapAlgorithm(object algorithm)
		{
			var localization = algorithm as Dalledor.Ocr.PlateLocalization.PlateLocalizationAlg;
			if (localization != null)
			{
				return new LocalizationAlgUnwrap(localization);
			}

			var decision = algorithm as DecisionAlgAdapter;
			if (decision != null)
			{
				return decision.Algorithm;
			}

			return algorithm;
		}

		/// <summary>
		/// Requires Algorithms to be set; callers check it and its disposal first. For each
		/// algorithm with known settings for this mode, loads its named child or resets to defaults
		/// when the child is absent, then applies the result to the algorithm.
		/// </summary>
		private void LoadAlgorithmsConfiguration(IObjectStorageReader reader)
		{
			Verify.Argument.IsNotNull(reader, "reader");
			Verify.State.IsFalse(Algorithms == null);

			foreach (object algorithm in Algorithms)
			{
				var impl = UnwrapAlgorithm(algorithm);

				// Algorithms without settings for this mode return null and are skipped.
				var settings = Recar2.Algorithms.AlgorithmSettingsHelper.TryGetSettingsFor(impl, Mode);
				if (settings != null)
				{
					var algorithmReader = reader.TryGetChildStorage(settings.AlgorithmName);
					if (algorithmReader != null)
					{
						settings.Load(algorithmReader);
					}
					else
					{
						settings.SetDefaults();
					}
					settings.Apply(impl);
				}
			}
		}

		/// <summary>
		/// Writes one child object, named by the settings' AlgorithmName, for each algorithm that
		/// has settings for this mode; others are left out, and LoadConfiguration reads the same
		/// names.
		/// </summary>
		private void SaveAlgorithmsConfiguration(IObjectStorageWriter writer)
		{
			Verify.Argument.IsNotNull(writer, "writer");
			Verify.State.IsFalse(Algorithms == null);

			foreach (object algorithm in Algorithms)
			{
				var impl = UnwrapAlgorithm(algorithm);

				var settings = Recar2.Algorithms.AlgorithmSettingsHelper.TryGetSettingsFor(impl, Mode);
				if (settings != null)
				{
					var algorithmWriter = writer.BeginChildObject(settings.AlgorithmName);
					settings.Save(algorithmWriter);
					writer.EndChildObject(algorithmWriter);
				}
			}
		}

		/// <summary>
		/// Values passed to each setting as its default in the constructor, which SetDefault and
		/// the load fallbacks return to.
		/// </summary>
		public class Defaults
		{
			public readonly bool IsColorImageEnabled = false;
			public readonly bool IsCopyImagesInMotionsFrames = false;
			public readonly bool BlockUp = false;
			public readonly bool BlockDown = false;
			public readonly bool BlockUndefined = false;
			public readonly bool FrozenBlockEnabled = false;
			/// <summary>
			/// Has no initializer, so it is the enum's default value.
			/// </summary>
			public BlockByPrevDecisionMode BlockByPrevDecisionMode { get; }
			public virtual TimeSpan DecisionKeepTimeout { get; } = TimeSpan.FromSeconds(5);
			public virtual MotionDetectMethod MotionDetectMethod { get; } = Recar2.MotionDetectMethod.VideoProcessing;
			public readonly int FrameQueueSize = 5;
			public readonly bool UseFastPreLocalization = true;
			public readonly int FrozenCounter = 20;
			public readonly double FrozenPlateZoneIntersection = 0.5;
			public readonly bool KnownPlateListEnabled = true;
		}

		/// <summary>
		/// Only the motion detection method differs from Defaults; the timeout override keeps the
		/// same five seconds.
		/// </summary>
		public class TabletDefaults : Defaults
		{
			public override MotionDetectMethod MotionDetectMethod { get; } = Recar2.MotionDetectMethod.ExternalPlugin;
			public override TimeSpan DecisionKeepTimeout { get; } = TimeSpan.FromSeconds(5);
		}

		/// <summary>
		/// Bounds passed to the DecisionKeepTimeout setting: zero seconds here and one hour in
		/// Maximum.
		/// </summary>
		public static class Minimum
		{
			public static readonly TimeSpan DecisionKeepTimeout = TimeSpan.FromSeconds(0);
		}

		public static class Maximum
		{
			public static readonly TimeSpan DecisionKeepTimeout = TimeSpan.FromHours(1);
		}
	}
}
