// Stand-in for the Dalledor framework (outside code): XML form of the configuration storage (Dalledor.Storage.Xml).
// Each storage node is an element, its attributes are XML attributes; the root element is the storage itself.
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Dalledor.Storage.Xml
{
    /// <summary>
    /// XML reading options (plain defaults).
    /// </summary>
    public sealed class XmlReaderContext
    {
        public static XmlReaderContext Default { get; } = new XmlReaderContext();
    }

    /// <summary>
    /// XML writing options (plain defaults).
    /// </summary>
    public sealed class XmlWriterContext
    {
        public static XmlWriterContext Default { get; } = new XmlWriterContext();
    }

    /// <summary>
    /// Writes a storage tree to a stream as XML and reads it back.
    /// </summary>
    public static class XmlDataFormat
    {
        /// <summary>
        /// Lets <paramref name="write"/> fill the root object, then writes it as XML; the stream stays open.
        /// </summary>
        public static void SerializeTo(Stream stream, XmlWriterContext context, Action<IObjectStorageWriter> write)
        {
            Verify.Argument.IsNotNull(stream, nameof(stream));
            Verify.Argument.IsNotNull(write, nameof(write));

            var root = new MemoryStorage();
            write(new MemoryStorageWriter(root));
            using (var xml = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true, CloseOutput = false }))
                new XDocument(ToElement(root)).Save(xml);
        }

        /// <summary>
        /// Reads XML from the stream (left open) and hands the root object to <paramref name="read"/>.
        /// </summary>
        public static void DeserializeFrom(Stream stream, XmlReaderContext context, Action<IObjectStorageReader> read)
        {
            Verify.Argument.IsNotNull(stream, nameof(stream));
            Verify.Argument.IsNotNull(read, nameof(read));

            XDocument document;
            using (var xml = XmlReader.Create(stream, new XmlReaderSettings { CloseInput = false }))
                document = XDocument.Load(xml);
            read(new MemoryStorageReader(FromElement(document.Root)));
        }

        private static XElement ToElement(MemoryStorage node)
        {
            return new XElement(XmlConvert.EncodeLocalName(node.Name),
                node.Attributes.Select(a => new XAttribute(XmlConvert.EncodeLocalName(a.Key), a.Value)),
                node.Children.Select(ToElement));
        }

        private static MemoryStorage FromElement(XElement element)
        {
            var node = new MemoryStorage(XmlConvert.DecodeName(element.Name.LocalName));
            foreach (var attribute in element.Attributes())
                node.Attributes[XmlConvert.DecodeName(attribute.Name.LocalName)] = attribute.Value;
            node.Children.AddRange(element.Elements().Select(FromElement));
            return node;
        }
    }
}
