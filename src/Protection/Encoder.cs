/*
 * Holds one RSA key pair, 1024 bits when generated here, and signs and verifies SHA-256 hashes
 * with PKCS#1 formatting. It also offers static helpers that wrap streams in Deflate compression
 * or DES encryption. The public key travels as a base64 text of modulus followed by exponent,
 * through RSAParametersExtensions, and the full key pair travels as XML. Each instance owns its
 * provider and releases it on Dispose.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Recar2.Protection
{
    internal sealed class Encoder : IDisposable
    {
        private readonly RSACryptoServiceProvider _csp;
        private int _keySize = 1024;

        public Encoder()
        {
            _csp = new RSACryptoServiceProvider(_keySize);
        }

        /// <summary>
        /// Starts from a freshly generated key so the exported modulus and exponent arrays already
        /// have the right lengths. SetPublicKey fills those arrays with the decoded bytes before
        /// they are imported. The imported parameters hold only public parts, so this instance
        /// suits VerifySignature and GetPublicKey.
        /// </summary>
        public Encoder(string publicKey)
        {
            _csp = new RSACryptoServiceProvider(_keySize);
            var p = _csp.ExportParameters(false);
            p.SetPublicKey(publicKey);
            _csp.ImportParameters(p);
        }

        public void Dispose()
        {
            _csp.Dispose();
        }

        public string GetKeysAsXml()
        {
            // The XML includes the private parameters, so SetKeysAsXml can later restore a key
            // that is able to sign.
            return _csp.ToXmlString(includePrivateParameters: true);
        }

        public void SetKeysAsXml(string text)
        {
            _csp.FromXmlString(text);
        }

        public string GetPublicKey()
        {
            return _csp.ExportParameters(false).GetPublicKey();
        }

        public static string GetPublicKey(string keysAsXml)
        {
            using (var csp = new RSACryptoServiceProvider())
            {
                csp.FromXmlString(keysAsXml);
                return csp.ExportParameters(false).GetPublicKey();
            }
        }

        public static Stream CreateCompressStream(Stream stream)
        {
            // leaveOpen is true, so disposing the compression stream flushes it but leaves the
            // target stream usable afterwards.
            return new DeflateStream(stream, CompressionMode.Compress, true);
        }

        public static Stream CreateDecompressStream(Stream stream)
        {
            // No leaveOpen is given, so disposing this stream also closes the wrapped stream.
            return new DeflateStream(stream, CompressionMode.Decompress);
        }

        public static Stream Encrypt(Stream stream, byte[] symmetricKey)
        {
            using (var des = new DESCryptoServiceProvider())
            {
                // Data is encrypted as it is written. The final padded block is produced only when
                // the returned stream is flushed or disposed.
                return new CryptoStream(stream, des.CreateEncryptor(symmetricKey, symmetricKey), CryptoStreamMode.Write);
            }
        }

        public static Stream Decrypt(Stream stream, byte[] symmetricKey)
        {
            using (var des = new DESCryptoServiceProvider())
            {
                // Data is decrypted as it is read from the returned stream.
                return new CryptoStream(stream, des.CreateDecryptor(symmetricKey, symmetricKey), CryptoStreamMode.Read);
            }
        }

        public byte[] GetSignature(byte[] data)
        {
            var csp = _csp;
            var f = new RSAPKCS1SignatureFormatter(csp);
            f.SetHashAlgorithm("SHA256");
            var hash = new SHA256Managed();
            // Only the SHA-256 digest is signed, which needs a provider holding the private key.
            return f.CreateSignature(hash.ComputeHash(data));
        }

        public byte[] GetSignature(Stream stream)
        {
            var csp = _csp;
            var f = new RSAPKCS1SignatureFormatter(csp);
            f.SetHashAlgorithm("SHA256");
            var hash = new SHA256Managed();
            return f.CreateSignature(hash.ComputeHash(stream));
        }

        public bool VerifySignature(byte[] data, byte[] signature)
        {
            var csp = _csp;
            var f = new RSAPKCS1SignatureDeformatter(csp);
            f.SetHashAlgorithm("SHA256");
            var hash = new SHA256Managed();
            // Recomputes the SHA-256 of data and checks it against the signature. A public key
            // alone is enough for this.
            return f.VerifySignature(hash.ComputeHash(data), signature);
        }
    }
}
