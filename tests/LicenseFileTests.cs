/*
 * Round-trips licence constraints through a file signed with a freshly generated key pair and read
 * back with the matching public key, in both the current and the legacy layout. It also checks
 * that one altered byte makes the reader refuse the file. SaveAndRead is the shared path: write,
 * let the test alter the bytes, write them back, read, and check the header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Recar2.Protection;
using Xunit;

namespace Recar2.Tests
{
    /// <summary>
    /// Licence files written by <see cref="LicenseHelper"/> with a key pair, read with its public key.
    /// </summary>
    public sealed class LicenseFileTests
    {
        private static LicenseConstraints NewConstraints()
        {
            // The begin date is UTC while the end date has an unspecified kind, so the round trip
            // has to keep each kind as it was.
            return new LicenseConstraints
            {
                AppKind = ProgramKind.Roadmarshal,
                VideoProcessChannelMaxCount = 4,
                VideoViewChannelMaxCount = 2,
                ImageProcessChannelMaxCount = 1,
                BeginAllowedDate = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc),
                EndAllowedDate = new DateTime(2027, 6, 30),
                TimeInterval = TimeSpan.FromHours(8),
                IsFpsLimitEnabled = true,
                FpsLimit = 12.5,
                Signatures = new Dictionary<Signature, SignaturePermission>
                {
                    { new Signature("Model", "ru"), SignaturePermission.Allow },
                    { new Signature("Model", "by"), SignaturePermission.Deny }
                }
            };
        }

        private static LicenseConstraints SaveAndRead(Action<byte[]> tamper, bool oldVersion = false)
        {
            string publicKey;
            // keys holds the private pair used to sign; only publicKey is handed to the reader.
            var keys = LicenseHelper.GenerateKeysAsXml(out publicKey);
            var file = Path.GetTempFileName();
            try
            {
                LicenseHelper.SaveLicense(file, NewConstraints(), keys, "Recar2 test", oldVersion);
                var bytes = File.ReadAllBytes(file);
                // The callback edits the array in place; the edited bytes are what gets written
                // back.
                tamper(bytes);
                File.WriteAllBytes(file, bytes);

                string header;
                var constraints = LicenseHelper.GetLicenseConstraintsFromFile(file, publicKey, out header);
                Assert.Equal("Recar2 test", header);
                return constraints;
            }
            finally
            {
                // Runs even when reading throws, so the refused-file test leaves no temp file
                // behind.
                File.Delete(file);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)] // legacy child "Constrains"
        public void ConstraintsComeBackWithThePublicKey(bool oldVersion)
        {
            var expected = NewConstraints();

            var read = SaveAndRead(bytes => { }, oldVersion);

            // ToString serves as a field-by-field comparison; the dates, their kinds and the
            // signature dictionary are then checked on their own.
            Assert.Equal(expected.ToString(), read.ToString());
            Assert.Equal(expected.BeginAllowedDate, read.BeginAllowedDate);
            Assert.Equal(expected.BeginAllowedDate.Kind, read.BeginAllowedDate.Kind);
            Assert.Equal(expected.EndAllowedDate, read.EndAllowedDate);
            Assert.Equal(expected.Signatures, read.Signatures);
        }

        [Fact]
        public void TamperedFileIsRefused()
        {
            // The byte lies in the signed data, well after the name header.
            Assert.Throws<FormatException>(() => SaveAndRead(bytes => bytes[bytes.Length - 20] ^= 0x5A));
        }
    }
}
