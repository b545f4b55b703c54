/*
 * Converts an RSA public key to and from a single base64 string made of the modulus bytes followed
 * by the exponent bytes. No separator or lengths are stored. SetPublicKey copies into the arrays
 * already present in p, so those arrays must exist with the key's exact sizes for the split to
 * line up.
 */
using System;
using System.Security.Cryptography;

namespace Recar2.Protection
{
    internal static class RSAParametersExtensions
    {
        public static string GetPublicKey(this RSAParameters p)
        {
            var buffer = new byte[p.Modulus.Length + p.Exponent.Length];
            Buffer.BlockCopy(p.Modulus, 0, buffer, 0, p.Modulus.Length);
            Buffer.BlockCopy(p.Exponent, 0, buffer, p.Modulus.Length, p.Exponent.Length);
            return Convert.ToBase64String(buffer);
        }

        public static void SetPublicKey(this RSAParameters p, string publicKey)
        {
            var buffer = Convert.FromBase64String(publicKey);
            // RSAParameters is passed by value, but its arrays are shared references, so filling
            // them here changes the caller's arrays.
            Buffer.BlockCopy(buffer, 0, p.Modulus, 0, p.Modulus.Length);
            Buffer.BlockCopy(buffer, p.Modulus.Length, p.Exponent, 0, p.Exponent.Length);
        }
    }
}
