// Stand-in for the Dalledor framework (outside code): typed settings of Dalledor.Setup.Settings.
// A setting keeps a value beside its default, raises Changed when the value changes and persists it as a parameter.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using Dalledor.Framework;
using Dalledor.Localization;
using Dalledor.Storage;

namespace Dalledor.Setup.Settings
{
    /// <summary>
    /// Declarative setting metadata on an algorithm property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class SettingAttribute : Attribute
    {
        public string DisplayNameStringId { get; set; }

        public double Minimum { get; set; }

        public double Maximum { get; set; }

        public double Step { get; set; }
    }

    /// <summary>
    /// Any setting object.
    /// </summary>
    public interface IGeneralSetting
    {
        void SetDefault();

        void SaveToConfig(IObjectStorageWriter writer);

        void LoadFromConfig(IObjectStorageReader reader);
    }

    /// <summary>
    /// Arguments of <see cref="BaseSetting{T}.Changed"/>.
    /// </summary>
    public class ValueChangedEventArgs<T> : EventArgs
    {
    }

    /// <summary>
    /// A named setting: default, current value (starting at the default), change notification, persistence.
    /// </summary>
    public abstract class BaseSetting<T> : IGeneralSetting
    {
        private T _value;

        protected BaseSetting(string name, string displayName, T defaultValue)
        {
            Verify.Argument.IsNeitherNullNorEmpty(name, nameof(name));
            Name = name;
            DisplayName = displayName;
            Default = defaultValue;
            _value = defaultValue;
        }

        public event EventHandler<ValueChangedEventArgs<object>> Changed;

        public string Name { get; }

        internal string DisplayName { get; }

        public string Description { get; set; }

        public T Default { get; }

        /// <summary>
        /// The current value; a different value raises <see cref="Changed"/>.
        /// </summary>
        public T Value
        {
            get { return _value; }
            set
            {
                CheckValue(value);
                if (EqualityComparer<T>.Default.Equals(_value, value))
                    return;
                _value = value;
                Changed.Raise(this, new ValueChangedEventArgs<object>());
            }
        }

        public void SetDefault()
        {
            Value = Default;
        }

        public void SaveToConfig(IObjectStorageWriter writer)
        {
            Verify.Argument.IsNotNull(writer, nameof(writer));
            writer.WriteParameter(Name, Value);
        }

        public void LoadFromConfig(IObjectStorageReader reader)
        {
            Verify.Argument.IsNotNull(reader, nameof(reader));
            Value = reader.TryReadParameter(Name, Default);
        }

        // Interval settings refuse values out of their range.
        protected virtual void CheckValue(T value)
        {
        }
    }

    /// <summary>
    /// A yes/no setting.
    /// </summary>
    public class BooleanSetting : BaseSetting<bool>
    {
        public BooleanSetting(string name, string displayName, bool defaultValue)
            : base(name, displayName, defaultValue)
        {
        }
    }

    /// <summary>
    /// An integer setting within [minimum, maximum].
    /// </summary>
    public class IntegerSetting : BaseSetting<int>
    {
        private readonly int _minimum;
        private readonly int _maximum;

        public IntegerSetting(string name, string displayName, string format, int minimum, int maximum, int defaultValue)
            : this(name, displayName, null, format, minimum, maximum, defaultValue)
        {
        }

        /// <param name="flag">Meaning unknown; not used.</param>
        public IntegerSetting(string name, string displayName, string format, int minimum, int maximum, int defaultValue, bool flag)
            : this(name, displayName, null, format, minimum, maximum, defaultValue)
        {
        }

        public IntegerSetting(string name, string displayName, string description, string format, int minimum, int maximum, int defaultValue)
            : base(name, displayName, defaultValue)
        {
            Description = description;
            _minimum = minimum;
            _maximum = maximum;
        }

        /// <param name="flag">Meaning unknown; not used.</param>
        public IntegerSetting(string name, string displayName, string description, bool flag, string format, int minimum, int maximum, int defaultValue)
            : this(name, displayName, description, format, minimum, maximum, defaultValue)
        {
        }

        public IntegerSetting(IntervalSettingMetadata<int> metadata)
            : this(metadata.Name, metadata.DisplayNameSource?.Value, null, metadata.FormatString,
                metadata.MinimumValue, metadata.MaximumValue, metadata.DefaultValue)
        {
        }

        protected override void CheckValue(int value)
        {
            Verify.Argument.IsInRange(_minimum, value, _maximum, nameof(Value));
        }
    }

    /// <summary>
    /// A real setting within [minimum, maximum].
    /// </summary>
    public class DoubleSetting : BaseSetting<double>
    {
        private readonly double _minimum;
        private readonly double _maximum;

        public DoubleSetting(string name, string displayName, string format, double minimum, double maximum, double step, double defaultValue)
            : base(name, displayName, defaultValue)
        {
            _minimum = minimum;
            _maximum = maximum;
        }

        /// <param name="flag">Meaning unknown; not used.</param>
        public DoubleSetting(string name, string displayName, string format, double minimum, double maximum, double step, double defaultValue, bool flag)
            : this(name, displayName, format, minimum, maximum, step, defaultValue)
        {
        }

        protected override void CheckValue(double value)
        {
            Verify.Argument.IsInRange(_minimum, value, _maximum, nameof(Value));
        }
    }

    /// <summary>
    /// A time span setting within [minimum, maximum].
    /// </summary>
    public class TimeSpanSetting : BaseSetting<TimeSpan>
    {
        private readonly TimeSpan _minimum;
        private readonly TimeSpan _maximum;

        /// <param name="flag">Meaning unknown; not used.</param>
        public TimeSpanSetting(string name, string displayName, string description, bool flag, string format, TimeSpan minimum, TimeSpan maximum, TimeSpan defaultValue)
            : base(name, displayName, defaultValue)
        {
            Description = description;
            _minimum = minimum;
            _maximum = maximum;
        }

        protected override void CheckValue(TimeSpan value)
        {
            Verify.Argument.IsInRange(_minimum <= value && value <= _maximum, nameof(Value),
                string.Format(CultureInfo.InvariantCulture, "Value must be in [{0}, {1}].", _minimum, _maximum));
        }
    }

    /// <summary>
    /// A rectangle setting whose X, Y, width and height each lie between those of the minimum and maximum.
    /// </summary>
    public class RectangleSetting : BaseSetting<Rectangle>
    {
        private readonly Rectangle _minimum;
        private readonly Rectangle _maximum;

        public RectangleSetting(string name, string displayName, string format, Rectangle minimum, Rectangle maximum, Rectangle defaultValue)
            : base(name, displayName, defaultValue)
        {
            _minimum = minimum;
            _maximum = maximum;
        }

        protected override void CheckValue(Rectangle value)
        {
            Verify.Argument.IsInRange(
                _minimum.X <= value.X && value.X <= _maximum.X && _minimum.Y <= value.Y && value.Y <= _maximum.Y
                && _minimum.Width <= value.Width && value.Width <= _maximum.Width
                && _minimum.Height <= value.Height && value.Height <= _maximum.Height,
                nameof(Value), string.Format(CultureInfo.InvariantCulture, "Value must be within {0} and {1}.", _minimum, _maximum));
        }
    }

    /// <summary>
    /// An enum setting.
    /// </summary>
    public class EnumSetting<T> : BaseSetting<T>
        where T : struct
    {
        public EnumSetting(string name, string displayName, T defaultValue)
            : base(name, displayName, defaultValue)
        {
        }
    }

    /// <summary>
    /// Metadata of an interval setting, filled by an object initializer.
    /// </summary>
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
