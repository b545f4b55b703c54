/*
 * Maps processing-unit stages to display strings from this assembly's locale data, which the
 * static constructor loads once before the first lookup.
 */
using Dalledor.Localization;

namespace Recar2
{
	public static class ProcessUnitStageExtensions
	{
		static ProcessUnitStageExtensions()
		{
			LocalizationScope = new LocalizationScope("Recar2.Kernel.ProcessUnitStage");
			Locales.LoadFromAssembly(typeof(ProcessUnitStageExtensions).Assembly);
		}

		private static LocalizationScope LocalizationScope { get; }

		/// <summary>
		/// The key is built from the scope and the stage name and is resolved in the current locale
		/// on every call.
		/// </summary>
		private static string GetLocalizedString(string stringId)
		{
			return Locale.Current.GetString(LocalizationScope + stringId);
		}

		public static string ToLocalizedString(this ProcessUnitStage state)
		{
			switch (state)
			{
			case ProcessUnitStage.NotActive:
				return GetLocalizedString("NotActive");
			case ProcessUnitStage.NoMotion:
				return GetLocalizedString("NoMotion");
			case ProcessUnitStage.Motion:
				return GetLocalizedString("Motion");
			case ProcessUnitStage.Locate:
				return GetLocalizedString("Locate");
			case ProcessUnitStage.Recognition:
				return GetLocalizedString("Recognition");
			case ProcessUnitStage.Decision:
				return GetLocalizedString("Decision");
			// Unknown and any value not listed fall back to the Unknown string.
			case ProcessUnitStage.Unknown:
			default:
				return GetLocalizedString("Unknown");
			}
		}
	}
}
