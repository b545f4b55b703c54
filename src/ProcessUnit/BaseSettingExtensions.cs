/*
 * Extension methods that store a setting's Value as an attribute named after the setting, and read
 * it back with the setting's Default passed as the fallback.
 */
using Dalledor.Setup.Settings;
using Dalledor.Storage;

namespace Recar2.ProcessUnit
{
	static class BaseSettingExtensions
	{
		public static void SaveToConfigAsAttribute<T>(this BaseSetting<T> setting, IObjectStorageWriter writer)
		{
			writer.WriteAttribute(setting.Name, setting.Value);
		}

		public static void LoadFromConfigAsAttribute<T>(this BaseSetting<T> setting, IObjectStorageReader reader)
		{
			setting.Value = reader.TryReadAttribute(setting.Name, setting.Default);
		}
	}
}
