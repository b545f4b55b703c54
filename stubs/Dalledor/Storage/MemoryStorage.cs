// Stand-in for the Dalledor framework (outside code): hierarchical configuration storage of Dalledor.Storage.
// A storage is a tree of named nodes with text attributes; values are kept as invariant text.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace Dalledor.Storage
{
    /// <summary>
    /// Writes a configuration tree: child objects, attributes of this object, parameters (child with one attribute).
    /// </summary>
    public interface IObjectStorageWriter
    {
        IObjectStorageWriter BeginChildObject(string name);

        void EndChildObject(IObjectStorageWriter child);

        void WriteAttribute<T>(string name, T value);

        void WriteParameter<T>(string name, T value);

        void WriteParameter<T>(string name, string attributeName, T value);

        void WriteCollection<T>(string collectionName, string itemName, IEnumerable<T> items, Action<IObjectStorageWriter, T> writeItem);
    }

    /// <summary>
    /// Reads a configuration tree; <c>Read*</c>/<c>GetChildStorage</c> throw when missing, <c>Try*</c> give the default or null.
    /// </summary>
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

    /// <summary>
    /// An in-memory configuration tree (its root node).
    /// </summary>
    public sealed class MemoryStorage
    {
        public MemoryStorage()
            : this("Storage")
        {
        }

        // XmlDataFormat builds nodes from XML elements.
        internal MemoryStorage(string name)
        {
            Name = name;
        }

        internal string Name { get; }

        internal Dictionary<string, string> Attributes { get; } = new Dictionary<string, string>();

        internal List<MemoryStorage> Children { get; } = new List<MemoryStorage>();

        internal MemoryStorage AddChild(string name)
        {
            Verify.Argument.IsNeitherNullNorEmpty(name, nameof(name));
            var child = new MemoryStorage(name);
            Children.Add(child);
            return child;
        }
    }

    /// <summary>
    /// Writes into a <see cref="MemoryStorage"/> node.
    /// </summary>
    public sealed class MemoryStorageWriter : IObjectStorageWriter
    {
        private readonly MemoryStorage _node;

        public MemoryStorageWriter(MemoryStorage storage)
        {
            Verify.Argument.IsNotNull(storage, nameof(storage));
            _node = storage;
        }

        public IObjectStorageWriter BeginChildObject(string name)
        {
            return new MemoryStorageWriter(_node.AddChild(name));
        }

        public void EndChildObject(IObjectStorageWriter child)
        {
            var writer = child as MemoryStorageWriter;
            Verify.Argument.IsTrue(writer != null && _node.Children.Contains(writer._node), nameof(child),
                "Not a child object of this writer.");
        }

        public void WriteAttribute<T>(string name, T value)
        {
            Verify.Argument.IsNeitherNullNorEmpty(name, nameof(name));
            var text = StorageText.Format(value);
            if (text == null)
                _node.Attributes.Remove(name);
            else
                _node.Attributes[name] = text;
        }

        public void WriteParameter<T>(string name, T value)
        {
            WriteParameter(name, StorageText.ValueAttribute, value);
        }

        public void WriteParameter<T>(string name, string attributeName, T value)
        {
            new MemoryStorageWriter(_node.AddChild(name)).WriteAttribute(attributeName, value);
        }

        public void WriteCollection<T>(string collectionName, string itemName, IEnumerable<T> items, Action<IObjectStorageWriter, T> writeItem)
        {
            Verify.Argument.IsNotNull(items, nameof(items));
            Verify.Argument.IsNotNull(writeItem, nameof(writeItem));

            var collection = _node.AddChild(collectionName);
            foreach (var item in items)
                writeItem(new MemoryStorageWriter(collection.AddChild(itemName)), item);
        }
    }

    /// <summary>
    /// Reads a <see cref="MemoryStorage"/> node.
    /// </summary>
    public sealed class MemoryStorageReader : IObjectStorageReader
    {
        private readonly MemoryStorage _node;

        public MemoryStorageReader(MemoryStorage storage)
        {
            Verify.Argument.IsNotNull(storage, nameof(storage));
            _node = storage;
        }

        public IObjectStorageReader GetChildStorage(string name)
        {
            var child = TryGetChildStorage(name);
            if (child == null)
                throw new KeyNotFoundException(string.Format(CultureInfo.InvariantCulture, "'{0}' has no child '{1}'.", _node.Name, name));
            return child;
        }

        public IObjectStorageReader TryGetChildStorage(string name)
        {
            var child = _node.Children.FirstOrDefault(c => c.Name == name);
            return child == null ? null : new MemoryStorageReader(child);
        }

        public IEnumerable<IObjectStorageReader> GetChildStorages()
        {
            return _node.Children.Select(c => new MemoryStorageReader(c)).ToArray();
        }

        public T ReadAttribute<T>(string name)
        {
            string text;
            if (!_node.Attributes.TryGetValue(name, out text))
                throw new KeyNotFoundException(string.Format(CultureInfo.InvariantCulture, "'{0}' has no attribute '{1}'.", _node.Name, name));
            return StorageText.Parse<T>(text);
        }

        public T TryReadAttribute<T>(string name, T defaultValue)
        {
            string text;
            return _node.Attributes.TryGetValue(name, out text) ? StorageText.Parse<T>(text) : defaultValue;
        }

        public T ReadParameter<T>(string name)
        {
            return GetChildStorage(name).ReadAttribute<T>(StorageText.ValueAttribute);
        }

        public T TryReadParameter<T>(string name, T defaultValue)
        {
            return TryReadParameter(name, StorageText.ValueAttribute, defaultValue);
        }

        public T TryReadParameter<T>(string name, string attributeName, T defaultValue)
        {
            var child = TryGetChildStorage(name);
            return child == null ? defaultValue : child.TryReadAttribute(attributeName, defaultValue);
        }
    }

    /// <summary>
    /// Values as invariant text: strings, bools, numbers (nullable too), TimeSpan, DateTime (round trip),
    /// enums by name, Rectangle/RectangleF as "x,y,w,h".
    /// </summary>
    internal static class StorageText
    {
        public const string ValueAttribute = "Value";

        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        public static string Format<T>(T value)
        {
            object boxed = value;
            switch (boxed)
            {
                case null:
                    return null;
                case TimeSpan span:
                    return span.ToString("c", Invariant);
                case DateTime date:
                    return date.ToString("o", Invariant);
                case double number:
                    return number.ToString("R", Invariant);
                case float number:
                    return number.ToString("R", Invariant);
                case Rectangle r:
                    return string.Join(",", r.X, r.Y, r.Width, r.Height);
                case RectangleF r:
                    return string.Join(",", new[] { r.X, r.Y, r.Width, r.Height }.Select(v => v.ToString("R", Invariant)));
                case Enum member:
                    return member.ToString();
                default:
                    return Convert.ToString(boxed, Invariant);
            }
        }

        public static T Parse<T>(string text)
        {
            return (T)Parse(Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), text);
        }

        private static object Parse(Type type, string text)
        {
            if (type == typeof(TimeSpan))
                return TimeSpan.ParseExact(text, "c", Invariant);
            if (type == typeof(DateTime))
                return DateTime.Parse(text, Invariant, DateTimeStyles.RoundtripKind);
            if (type.IsEnum)
                return Enum.Parse(type, text);
            if (type == typeof(Rectangle))
            {
                var v = Quad(text, s => int.Parse(s, NumberStyles.Integer, Invariant));
                return new Rectangle(v[0], v[1], v[2], v[3]);
            }
            if (type == typeof(RectangleF))
            {
                var v = Quad(text, s => float.Parse(s, NumberStyles.Float, Invariant));
                return new RectangleF(v[0], v[1], v[2], v[3]);
            }
            return Convert.ChangeType(text, type, Invariant);
        }

        private static TValue[] Quad<TValue>(string text, Func<string, TValue> parse)
        {
            var parts = text.Split(',');
            if (parts.Length != 4)
                throw new FormatException("Expected \"x,y,w,h\": " + text);
            return parts.Select(parse).ToArray();
        }
    }
}
