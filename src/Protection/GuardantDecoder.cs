/*
 * Decodes protected content by decrypting it with a GuardantProtection object and then inflating
 * it with Deflate. The mode is chosen at construction. Soft mode reads the whole input into memory
 * and decrypts it in one block-mode pass using a key and a vector. The other mode decrypts through
 * a wrapping stream using only a vector. Key material lives encoded in static fields, and the
 * constructor decrypts it through the protection object. GetPostfix gives the file suffix that
 * matches the mode.
 */
using System;
using System.IO;
using System.IO.Compression;
using Dalledor.AppUtility;
using Dalledor.Verify;
using Recar2.Models;

namespace Recar2.Protection
{
    /// <summary>
    /// Provides decoding using the Guardant key.
    /// </summary>
    internal sealed class GuardantDecoder : IDecoder
    {
        private static readonly EncodedKey Key = new EncodedKey(new byte[32]);
        private static readonly EncodedKey InitializationVectorSoft = new EncodedKey(new byte[16]);
        private static readonly EncodedKey InitializationVector = new EncodedKey(new byte[16]);

        private readonly GuardantProtection _gp;
        private readonly byte[] _key;
        private readonly byte[] _ivs;
        private readonly byte[] _iv;

        /// <summary>
        /// Pairs an encoded key with a slot for its decrypted copy, filled by GetKey when the slot
        /// is still null.
        /// </summary>
        private struct EncodedKey
        {
            private readonly byte[] _encodedKey;
            private byte[] _key;

            public EncodedKey(byte[] encodedKey)
            {
                _encodedKey = encodedKey;
                _key = null;
            }

            public byte[] GetKey(GuardantProtection guardantProtection)
            {
                if (_key == null)
                {
                    // The encoded bytes are cloned because Decrypt works on the array it receives.
                    // The clone becomes the key, and the stored encoded array stays as it was.
                    var data = (byte[]) _encodedKey.Clone();
                    guardantProtection.Decrypt(data, null);
                    _key = data;
                }
                return _key;
            }
        }

        public bool IsSoft { get; }

        public GuardantDecoder(GuardantProtection gp, bool isSoft = false)
        {
            Argument.IsNotNull(gp, nameof(gp));

            _gp = gp;
            IsSoft = isSoft;
            // All three values are decrypted in the constructor, so the protection object must be
            // usable at construction time.
            _key = Key.GetKey(gp);
            _ivs = InitializationVectorSoft.GetKey(gp);
            _iv = InitializationVector.GetKey(gp);
        }

        /// <summary>
        /// Returns the remaining bytes of the stream. A seekable stream gets a buffer preallocated
        /// to Length minus Position. A non-seekable stream, or one whose Length is unsupported, is
        /// marked with -1 and copied through a MemoryStream instead.
        /// </summary>
        private static byte[] ReadStreamToEnd(Stream stream)
        {
            int length;
            if (stream.CanSeek)
            {
                try
                {
                    length = (int)(stream.Length - stream.Position);
                }
                catch (NotSupportedException)
                {
                    length = -1;
                }
            }
            else
            {
                length = -1;
            }
            if (length == -1)
            {
                using (var memStream = new MemoryStream())
                {
                    stream.CopyTo(memStream);
                    return memStream.ToArray();
                }
            }

            var data = new byte[length];
            // Read may return fewer bytes than requested, so the loop keeps reading, shrinking the
            // remaining count and advancing the offset until the buffer is full.
            for (var offset = 0; offset < data.Length; )
            {
                var readed = stream.Read(data, offset, length);
                length -= readed;
                offset += readed;
            }
            return data;
        }

        public string GetPostfix()
        {
            return IsSoft ? ".gs" : ".g";
        }

        private Stream WrapStream(Stream stream)
        {
            // Both variants use a 65536-byte block size, the same value Decode passes to the soft
            // block decryption.
            return IsSoft ? GuardantCryptoStream.CreateSoftDecryptStream(stream, _gp, _key, _ivs, 65536) : GuardantCryptoStream.CreateDecryptStream(stream, _gp, _iv, 65536);
        }

        public Stream Decode(Stream stream)
        {
            Argument.IsNotNull(stream, nameof(stream));

            // Soft mode decrypts the whole buffer in place, then returns a Deflate stream over a
            // read-only MemoryStream. Decompression then happens lazily as the caller reads.
            if (IsSoft)
            {
                var data = ReadStreamToEnd(stream);
                GuardantProtectionExtensions.DecryptSoftBlockMode(_gp, data, 65536, _key, _ivs);
                return new DeflateStream(new MemoryStream(data, false), CompressionMode.Decompress);
            }

            // The other mode inflates everything eagerly into memory and rewinds it, so the
            // returned stream starts at position 0. The wrapping streams are disposed before the
            // method returns.
            var memory = new MemoryStream();
            using (var inputStream = WrapStream(stream))
            using (var decompressStream = new DeflateStream(inputStream, CompressionMode.Decompress))
            {
                decompressStream.CopyTo(memory);
            }
            memory.Seek(0, SeekOrigin.Begin);
            return memory;
        }
    }
}
