// Stand-in for the Recar2 algorithms library (outside code): persisted settings of algorithm instances.
// [AlgorithmSettings(typeof(XSettings))] on an algorithm class names its settings class (an AlgorithmSettingsBase<T>).
using System;
using System.Collections.Generic;
using System.Linq;
using Dalledor.Setup.Settings;
using Dalledor.Storage;
using Verify = Dalledor.Verify;

namespace Recar2.Algorithms
{
    /// <summary>
    /// Kernel-wide operating mode.
    /// </summary>
    public enum VideoChannelMode
    {
        Default,
        Multi,
        Single,
        Tablet
    }

    /// <summary>
    /// Links an algorithm class to its settings class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AlgorithmSettingsAttribute : Attribute
    {
        public AlgorithmSettingsAttribute(Type settingsType)
        {
            SettingsType = settingsType;
        }

        public Type SettingsType { get; }
    }

    /// <summary>
    /// Persisted settings of one algorithm instance.
    /// </summary>
    public interface IAlgorithmSettings
    {
        string AlgorithmName { get; }

        void Save(IObjectStorageWriter writer);

        void Load(IObjectStorageReader reader);

        void SetDefaults();

        void Apply(object algorithm);
    }

    // Lets AlgorithmSettingsHelper fetch an algorithm's values without knowing its type.
    internal interface IFetchingAlgorithmSettings
    {
        void Fetch(object algorithm);
    }

    /// <summary>
    /// Settings of an algorithm of type <typeparamref name="T"/>, made of the settings <see cref="CreateSettings"/> gives.
    /// </summary>
    public abstract class AlgorithmSettingsBase<T> : IAlgorithmSettings, IFetchingAlgorithmSettings
    {
        private readonly IGeneralSetting[] _settings;

        protected AlgorithmSettingsBase(VideoChannelMode mode)
        {
            _settings = CreateSettings(mode).ToArray();
        }

        /// <summary>
        /// The storage child name: the algorithm type's name + "Config".
        /// </summary>
        public virtual string AlgorithmName => typeof(T).Name + "Config";

        public void Apply(T algorithm)
        {
            Verify.Argument.IsNotNull(algorithm, nameof(algorithm));
            ApplyCore(algorithm);
        }

        void IAlgorithmSettings.Apply(object algorithm)
        {
            Apply((T)algorithm);
        }

        // Takes the algorithm's current values.
        public void Fetch(T algorithm)
        {
            Verify.Argument.IsNotNull(algorithm, nameof(algorithm));
            FetchCore(algorithm);
        }

        void IFetchingAlgorithmSettings.Fetch(object algorithm)
        {
            Fetch((T)algorithm);
        }

        public void Save(IObjectStorageWriter writer)
        {
            Verify.Argument.IsNotNull(writer, nameof(writer));
            foreach (var setting in _settings)
                setting.SaveToConfig(writer);
        }

        public void Load(IObjectStorageReader reader)
        {
            Verify.Argument.IsNotNull(reader, nameof(reader));
            foreach (var setting in _settings)
                setting.LoadFromConfig(reader);
        }

        public void SetDefaults()
        {
            foreach (var setting in _settings)
                setting.SetDefault();
        }

        protected abstract IEnumerable<IGeneralSetting> CreateSettings(VideoChannelMode mode);

        protected abstract void FetchCore(T algorithm);

        protected abstract void ApplyCore(T algorithm);
    }

    /// <summary>
    /// Finds the settings of an algorithm object through its [AlgorithmSettings] attribute.
    /// </summary>
    public static class AlgorithmSettingsHelper
    {
        /// <summary>
        /// A new settings object holding the algorithm's current values, or <see langword="null"/> when its type has none.
        /// </summary>
        public static IAlgorithmSettings TryGetSettingsFor(object algorithm, VideoChannelMode mode)
        {
            Verify.Argument.IsNotNull(algorithm, nameof(algorithm));

            var attribute = (AlgorithmSettingsAttribute)Attribute.GetCustomAttribute(algorithm.GetType(), typeof(AlgorithmSettingsAttribute));
            if (attribute == null)
                return null;

            var type = attribute.SettingsType;
            var withMode = type.GetConstructor(new[] { typeof(VideoChannelMode) });
            var settings = withMode != null
                ? withMode.Invoke(new object[] { mode })
                : Activator.CreateInstance(type);
            ((IFetchingAlgorithmSettings)settings).Fetch(algorithm);
            return (IAlgorithmSettings)settings;
        }
    }
}
