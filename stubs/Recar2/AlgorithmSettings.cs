// SKELETON (to be replaced): algorithm settings of Recar2.Algorithms.
using System;
using System.Collections.Generic;
using Dalledor.Setup.Settings;
using Dalledor.Storage;

namespace Recar2.Algorithms
{
    public enum VideoChannelMode { Default, Multi, Single, Tablet }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AlgorithmSettingsAttribute : Attribute
    {
        public AlgorithmSettingsAttribute(Type settingsType) { SettingsType = settingsType; }
        public Type SettingsType { get; }
    }

    public interface IAlgorithmSettings
    {
        string AlgorithmName { get; }
        void Save(IObjectStorageWriter writer);
        void Load(IObjectStorageReader reader);
        void SetDefaults();
        void Apply(object algorithm);
    }

    public abstract class AlgorithmSettingsBase<T> : IAlgorithmSettings
    {
        protected AlgorithmSettingsBase(VideoChannelMode mode) { }
        public virtual string AlgorithmName => throw new NotImplementedException();
        public void Apply(T algorithm) => throw new NotImplementedException();
        void IAlgorithmSettings.Apply(object algorithm) => throw new NotImplementedException();
        public void Save(IObjectStorageWriter writer) => throw new NotImplementedException();
        public void Load(IObjectStorageReader reader) => throw new NotImplementedException();
        public void SetDefaults() => throw new NotImplementedException();
        protected abstract IEnumerable<IGeneralSetting> CreateSettings(VideoChannelMode mode);
        protected abstract void FetchCore(T algorithm);
        protected abstract void ApplyCore(T algorithm);
    }

    public static class AlgorithmSettingsHelper
    {
        public static IAlgorithmSettings TryGetSettingsFor(object algorithm, VideoChannelMode mode) => throw new NotImplementedException();
    }
}
