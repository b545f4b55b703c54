// SKELETON (to be replaced): Dalledor.Storage, Dalledor.Storage.Xml.
using System;
using System.Collections.Generic;
using System.IO;

namespace Dalledor.Storage
{
    public interface IObjectStorageWriter
    {
        IObjectStorageWriter BeginChildObject(string name);
        void EndChildObject(IObjectStorageWriter child);
        void WriteAttribute<T>(string name, T value);
        void WriteParameter<T>(string name, T value);
        void WriteParameter<T>(string name, string attributeName, T value);
        void WriteCollection<T>(string collectionName, string itemName, IEnumerable<T> items, Action<IObjectStorageWriter, T> writeItem);
    }

    public interface IObjectStorageReader
    {
        IObjectStorageReader GetChildStorage(string name);
        IObjectStorageReader TryGetChildStorage(string name);
        IEnumerable<IObjectStorageReader> GetChildStorages();
        T ReadAttribute<T>(string name);
        T TryReadAttribute<T>(string name, T defaultValue);
        T ReadParameter<T>(string name);
        T TryReadParameter<T>(string name, T defaultValue);
        T TryReadParameter<T>(string name, string attributeName, T defaultValue);
    }

    public sealed class MemoryStorage { }

    public sealed class MemoryStorageWriter : IObjectStorageWriter
    {
        public MemoryStorageWriter(MemoryStorage storage) { }
        public IObjectStorageWriter BeginChildObject(string name) => throw new NotImplementedException();
        public void EndChildObject(IObjectStorageWriter child) => throw new NotImplementedException();
        public void WriteAttribute<T>(string name, T value) => throw new NotImplementedException();
        public void WriteParameter<T>(string name, T value) => throw new NotImplementedException();
        public void WriteParameter<T>(string name, string attributeName, T value) => throw new NotImplementedException();
        public void WriteCollection<T>(string collectionName, string itemName, IEnumerable<T> items, Action<IObjectStorageWriter, T> writeItem) => throw new NotImplementedException();
    }

    public sealed class MemoryStorageReader : IObjectStorageReader
    {
        public MemoryStorageReader(MemoryStorage storage) { }
        public IObjectStorageReader GetChildStorage(string name) => throw new NotImplementedException();
        public IObjectStorageReader TryGetChildStorage(string name) => throw new NotImplementedException();
        public IEnumerable<IObjectStorageReader> GetChildStorages() => throw new NotImplementedException();
        public T ReadAttribute<T>(string name) => throw new NotImplementedException();
        public T TryReadAttribute<T>(string name, T defaultValue) => throw new NotImplementedException();
        public T ReadParameter<T>(string name) => throw new NotImplementedException();
        public T TryReadParameter<T>(string name, T defaultValue) => throw new NotImplementedException();
        public T TryReadParameter<T>(string name, string attributeName, T defaultValue) => throw new NotImplementedException();
    }
}

namespace Dalledor.Storage.Xml
{
    public sealed class XmlReaderContext { public static XmlReaderContext Default { get; } = new XmlReaderContext(); }
    public sealed class XmlWriterContext { public static XmlWriterContext Default { get; } = new XmlWriterContext(); }

    public static class XmlDataFormat
    {
        public static void SerializeTo(Stream stream, XmlWriterContext context, Action<IObjectStorageWriter> write) => throw new NotImplementedException();
        public static void DeserializeFrom(Stream stream, XmlReaderContext context, Action<IObjectStorageReader> read) => throw new NotImplementedException();
    }
}
