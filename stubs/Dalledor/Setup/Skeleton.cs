// SKELETON (to be replaced): Dalledor.Setup, Dalledor.Setup.Controls, Dalledor.Setup.Settings.
using System;
using System.Drawing;
using Dalledor.Localization;
using Dalledor.Storage;

namespace Dalledor.Setup
{
    public interface ISetupControl { }
}

namespace Dalledor.Setup.Controls
{
    [AttributeUsage(AttributeTargets.Property)] public sealed class CheckBoxSettingControlAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Property)] public sealed class UpDownSettingControlAttribute : Attribute { public int DecimalPlaces { get; set; } }
    [AttributeUsage(AttributeTargets.Property)] public sealed class RectangleSettingControlAttribute : Attribute { }
}

namespace Dalledor.Setup.Settings
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class SettingAttribute : Attribute
    {
        public string DisplayNameStringId { get; set; }
        public double Minimum { get; set; }
        public double Maximum { get; set; }
        public double Step { get; set; }
    }

    public interface IGeneralSetting { }

    public class ValueChangedEventArgs<T> : EventArgs { }

    public abstract class BaseSetting<T> : IGeneralSetting
    {
        public event EventHandler<ValueChangedEventArgs<object>> Changed;
        public string Name { get; }
        public string Description { get; set; }
        public T Value { get; set; }
        public T Default { get; }
        public void SetDefault() => throw new NotImplementedException();
        public void SaveToConfig(IObjectStorageWriter writer) => throw new NotImplementedException();
        public void LoadFromConfig(IObjectStorageReader reader) => throw new NotImplementedException();
    }

    public class BooleanSetting : BaseSetting<bool>
    {
        public BooleanSetting(string name, string displayName, bool defaultValue) { }
    }

    public class IntegerSetting : BaseSetting<int>
    {
        public IntegerSetting(string name, string displayName, string format, int minimum, int maximum, int defaultValue) { }
        public IntegerSetting(string name, string displayName, string format, int minimum, int maximum, int defaultValue, bool flag) { }
        public IntegerSetting(string name, string displayName, string description, string format, int minimum, int maximum, int defaultValue) { }
        public IntegerSetting(string name, string displayName, string description, bool flag, string format, int minimum, int maximum, int defaultValue) { }
        public IntegerSetting(IntervalSettingMetadata<int> metadata) { }
    }

    public class DoubleSetting : BaseSetting<double>
    {
        public DoubleSetting(string name, string displayName, string format, double minimum, double maximum, double step, double defaultValue) { }
        public DoubleSetting(string name, string displayName, string format, double minimum, double maximum, double step, double defaultValue, bool flag) { }
    }

    public class TimeSpanSetting : BaseSetting<TimeSpan>
    {
        public TimeSpanSetting(string name, string displayName, string description, bool flag, string format, TimeSpan minimum, TimeSpan maximum, TimeSpan defaultValue) { }
    }

    public class RectangleSetting : BaseSetting<Rectangle>
    {
        public RectangleSetting(string name, string displayName, string format, Rectangle minimum, Rectangle maximum, Rectangle defaultValue) { }
    }

    public class EnumSetting<T> : BaseSetting<T> where T : struct
    {
        public EnumSetting(string name, string displayName, T defaultValue) { }
    }

    public class IntervalSettingMetadata<T>
    {
        public string Name { get; set; }
        public ConstantString DisplayNameSource { get; set; }
        public string FormatString { get; set; }
        public T MinimumValue { get; set; }
        public T MaximumValue { get; set; }
        public T DefaultValue { get; set; }
        public T Step { get; set; }
    }
}
