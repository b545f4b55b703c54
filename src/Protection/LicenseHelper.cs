/*
 * Writes and reads license files that carry a LicenseConstraints object. Saving writes a
 * length-prefixed ASCII header name, serializes the constraints to XML, packs them into a signed
 * container, and DES-encrypts that container again onto the output. The container holds a header
 * struct, an RSA signature and DES-encrypted Deflate data. Reading reverses these steps with only
 * the public key: outer decryption, signature check, inner decryption and inflation, then XML
 * loading. Both DES layers take their 8-byte key from the start of the public key text, so the key
 * pair XML used to save and the public key used to read must belong together.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using Dalledor.AppUtility;
using Dalledor.Diagnostics.Logs;
using Dalledor.Storage;
using Dalledor.Storage.Xml;
using Dalledor.Verify;
using Recar2.Models;

namespace Recar2.Protection
{
    internal static class LicenseHelper
    {
        private static readonly ILog Log = LogManager.GetCurrentClassLog();

        /// <summary>
        /// The returned XML is what SaveLicense needs as keysAsXml. The publicKey output is what
        /// GetLicenseConstraints needs to read the file.
        /// </summary>
        public static string GenerateKeysAsXml(out string publicKey)
        {
            using (var encoder = new Encoder())
            {
                publicKey = encoder.GetPublicKey();
                return encoder.GetKeysAsXml();
            }
        }

        public static LicenseConstraints GetLicenseConstraints(Stream stream, string publicKey, out string headerName)
        {
            Argument.IsNotNull(stream, nameof(stream));
            Argument.IsNotNull(publicKey, nameof(publicKey));

            // The header name is stored before the encrypted body, so it must be consumed first to
            // leave the stream positioned at the encrypted data.
            headerName = ReadString(stream);

            var lc = new LicenseConstraints();

            // Encoder.Decrypt removes the outer DES layer that SaveLicense wrote straight to the
            // output. CreateDecryptStream then checks the signature and unpacks the inner layer.
            using (var encrypt = Encoder.Decrypt(stream, GetSymmetricKey(publicKey)))
                using (var decrypt = CreateDecryptStream(encrypt, publicKey))
                    XmlDataFormat.DeserializeFrom(decrypt, XmlReaderContext.Default, storageReader =>
                        {
                            var licenceReader = storageReader.GetChildStorage("License");
                            IObjectStorageReader constrainsReader;
                            // Both the "Constraints" element and the "Constrains" spelling, which
                            // SaveLicense writes when oldVersion is true, are accepted. If neither
                            // exists, lc is returned with its default state.
                            if ((constrainsReader = licenceReader.TryGetChildStorage("Constraints")) != null)
                                lc.Load(constrainsReader);
                            else if ((constrainsReader = licenceReader.TryGetChildStorage("Constrains")) != null)
                                lc.Load(constrainsReader);
                        });

            return lc;
        }

        public static LicenseConstraints GetLicenseConstraintsFromFile(string filename, string publicKey, out string headerName)
        {
            using (var stream = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return GetLicenseConstraints(stream, publicKey, out headerName);
            }
        }

        public static LicenseConstraints GetLicenseConstraintsFromResource(string resourceName, string publicKey, out string name)
        {
            // GetManifestResourceStream gives null for an unknown resource name, and that null is
            // passed on as stream.
            using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                return GetLicenseConstraints(stream, publicKey, out name);
            }
        }

        public static void SaveLicense(Stream stream, LicenseConstraints constrains, string keysAsXml, string headerName, bool oldVersion = false)
        {
            Argument.IsNotNull(headerName, nameof(headerName));

            // The header name is written ahead of the encrypted body, so a reader can obtain it
            // before handling any keys.
            WriteString(stream, headerName);
            using (var memoryStream = new MemoryStream())
            {
                // The XML is serialized into memory first because CreateCryptoStream must read all
                // of it to encrypt and sign it.
                XmlDataFormat.SerializeTo(memoryStream, XmlWriterContext.Default, storageWriter =>
                {
                    var licenseWriter = storageWriter.BeginChildObject("License");
                    var constraintsWriter = licenseWriter.BeginChildObject(oldVersion ? "Constrains" : "Constraints");
                    constrains.Save(constraintsWriter);
                    licenseWriter.EndChildObject(constraintsWriter);
                    storageWriter.EndChildObject(licenseWriter);
                });
                // Rewinds so CreateCryptoStream copies the XML from its start.
                memoryStream.Seek(0, SeekOrigin.Begin);
                // The outer key is derived from the public key recovered from keysAsXml. That is
                // the same text a reader passes as publicKey, so both sides derive identical DES
                // keys.
                using (var cryptoStream = CreateCryptoStream(memoryStream, keysAsXml))
                    using (var encryptStream = Encoder.Encrypt(stream, GetSymmetricKey(Encoder.GetPublicKey(keysAsXml))))
                        cryptoStream.CopyTo(encryptStream);
            }
        }

        public static void SaveLicense(string filename, LicenseConstraints constrains, string keysAsXml, string headerName, bool oldVersion = false)
        {
            using (var stream = File.Create(filename))
            {
                SaveLicense(stream, constrains, keysAsXml, headerName, oldVersion);
                Log.InfoFormat("Saved license: {0}.", filename);
            }
        }

        /// <summary>
        /// Builds the signed container in memory. Encode compresses and DES-encrypts the input,
        /// then the encrypted bytes are signed with the private key from xmlKeys. The container is
        /// the Header struct, then the signature, then the encrypted data. The Header records the
        /// signature and data lengths that CreateDecryptStream uses to split the container, and the
        /// returned stream is rewound to 0.
        /// </summary>
        public static Stream CreateCryptoStream(Stream stream, string xmlKeys)
        {
            Argument.IsNotNull(stream, nameof(stream));

            using (var encoder = new Encoder())
            {
                encoder.SetKeysAsXml(xmlKeys);
                using (var memoryStream = new MemoryStream())
                {
                    stream.CopyTo(memoryStream);
                    var filedataEnc = Encode(encoder, memoryStream.ToArray());
                    var filedataHash = encoder.GetSignature(filedataEnc);
                    var header = new Header
                    {
                        HashAlgorithm = "SHA256",
                        CSP = "DES",
                        SymmetricKeyLenghtBits = 64,
                        HashLenght = filedataHash.Length,
                        DataLenght = filedataEnc.Length
                    };
                    var newStream = new MemoryStream();
                    WriteStruct(newStream, header);
                    newStream.Write(filedataHash, 0, filedataHash.Length);       // filedata hash
                    newStream.Write(filedataEnc, 0, filedataEnc.Length);        // filedata as encrypted zip
                    newStream.Seek(0, SeekOrigin.Begin);
                    return newStream;
                }
            }
        }


        /// <summary>
        /// Reverses CreateCryptoStream. It reads the Header struct, then HashLenght signature
        /// bytes, then DataLenght data bytes. It verifies the signature over the still-encrypted
        /// data using the public key, and decrypts and inflates only after that check passes. A
        /// mismatch throws FormatException.
        /// </summary>
        public static Stream CreateDecryptStream(Stream stream, string publicKey)
        {
            using (var encoder = new Encoder(publicKey))
            {
                using (var memoryStream = new MemoryStream())
                {
                    stream.CopyTo(memoryStream);
                    memoryStream.Seek(0, SeekOrigin.Begin);
                    var header = ReadStruct<Header>(memoryStream);
                    var filedataHash = new byte[header.HashLenght];
                    memoryStream.Read(filedataHash, 0, filedataHash.Length);
                    var filedataEnc = new byte[header.DataLenght];
                    memoryStream.Read(filedataEnc, 0, filedataEnc.Length);
                    if (!encoder.VerifySignature(filedataEnc, filedataHash))
                        throw new FormatException("Wrong signature.");
                    // The result is a new MemoryStream positioned at 0 and holding the decoded
                    // bytes.
                    return new MemoryStream(Decode(encoder, filedataEnc));
                }
            }

        }

        /*
         Encoder confine
           1. Compress source data
           2. Encrypt opertation (with use public key, this fact compromuse protection)
        */
        private static byte[] Encode(Encoder encoder, byte[] data)
        {
            // 1. Compress
            using (var compress = new MemoryStream())
            {
                // CreateCompressStream leaves its target open, so disposing it here flushes the
                // last compressed block while compress stays readable.
                using (var compressStream = Encoder.CreateCompressStream(compress))
                {
                    compressStream.Write(data, 0, data.Length);
                }
                // Rewinds so the compressed bytes are fed to the encryptor from their start.
                compress.Seek(0, SeekOrigin.Begin);
                // 2. Encrypt
                using (var encrypt = new MemoryStream())
                {
                    byte[] symmetricKey = GetSymmetricKey(encoder.GetPublicKey());
                    using (var encryptStream = Encoder.Encrypt(encrypt, symmetricKey))
                    {
                        // Disposing encryptStream at the end of this block writes the final padded
                        // block before ToArray collects the result.
                        compress.CopyTo(encryptStream);
                    }
                    return encrypt.ToArray();
                }
            }

        }

        /// <summary>
        /// Decryption and inflation are chained as streams, so reading from the Deflate stream
        /// drives the decryption. The output is collected into a new array.
        /// </summary>
        private static byte[] Decode(Encoder encoder, byte[] data)
        {
            byte[] symmetricKey = GetSymmetricKey(encoder.GetPublicKey());
            using (var encrypt = new MemoryStream(data))
            using (var encryptStream = Encoder.Decrypt(encrypt, symmetricKey))
            using (var decompressStream = Encoder.CreateDecompressStream(encryptStream))
            using (var msDecompress = new MemoryStream())
            {
                decompressStream.CopyTo(msDecompress);
                return msDecompress.ToArray();
            }
        }

        /// <summary>
        /// Uses the first 8 ASCII bytes of the key text as a 64-bit DES key. With a 128-byte
        /// modulus and a 3-byte exponent the base64 text is 176 characters, and only its first 8
        /// are used. Text shorter than 8 bytes makes BlockCopy throw.
        /// </summary>
        private static byte[] GetSymmetricKey(string publickKey)
        {
            var buffer1 = System.Text.Encoding.ASCII.GetBytes(publickKey);
            byte[] buffer2 = new byte[8];
            Buffer.BlockCopy(buffer1, 0, buffer2, 0, buffer2.Length);
            return buffer2;
        }

        #region helpers

        private static string ReadString(Stream stream)
        {
            // The first byte gives the name length, 0 to 255. At end of stream ReadByte returns
            // -1, and the array allocation throws.
            var nameBuff = new byte[stream.ReadByte()];
            stream.Read(nameBuff, 0, nameBuff.Length);
            return Encoding.ASCII.GetString(nameBuff);
        }

        private static void WriteString(Stream stream, string name)
        {
            var nameBuff = Encoding.ASCII.GetBytes(name);
            // Names longer than 255 bytes are cut to 255 so the length fits in the single prefix
            // byte. A 300-character name, for example, keeps only its first 255.
            var length = nameBuff.Length > 255 ? (byte)255 : (byte)nameBuff.Length;
            stream.WriteByte(length);
            stream.Write(nameBuff, 0, length);
        }

        /// <summary>
        /// Reads Marshal.SizeOf(T) bytes into a pinned buffer and marshals them into T. The byte
        /// layout must match what WriteStruct produced for the same type.
        /// </summary>
        private static T ReadStruct<T>(Stream stream) where T : struct
        {
            byte[] buffer = new byte[Marshal.SizeOf(typeof(T))];
            stream.Read(buffer, 0, buffer.Length);
            System.Runtime.InteropServices.GCHandle h = System.Runtime.InteropServices.GCHandle.Alloc(buffer, System.Runtime.InteropServices.GCHandleType.Pinned);
            T result = (T)System.Runtime.InteropServices.Marshal.PtrToStructure(h.AddrOfPinnedObject(), typeof(T));
            // The buffer is unpinned only after PtrToStructure has copied the data out.
            h.Free();
            return result;
        }

        private static void WriteStruct<T>(Stream stream, T structure) where T : struct
        {
            // The buffer is sized to the struct's unmanaged size. StructureToPtr fills it while
            // pinned, and it is written to the stream only after being unpinned.
            var data = new byte[Marshal.SizeOf(structure)];
            System.Runtime.InteropServices.GCHandle h = System.Runtime.InteropServices.GCHandle.Alloc(data, System.Runtime.InteropServices.GCHandleType.Pinned);
            IntPtr p = System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(data, 0);
            System.Runtime.InteropServices.Marshal.StructureToPtr(structure, p, true);
            h.Free();
            stream.Write(data, 0, data.Length);
        }
        #endregion

    }
}
