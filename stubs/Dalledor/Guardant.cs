// Stand-in for the Guardant dongle API of Dalledor.AppUtility (a device) and its activation server.
// No dongle is ever found here: ActiveDongle is null, Check() is false and every call that needs a dongle
// throws GuardantException. The activation server always refuses. Nothing here grants a licence.
using System;
using System.IO;
using System.Text;
using Dalledor.AppUtility.Guardant;

namespace Dalledor.AppUtility
{
    /// <summary>
    /// Connection to a Guardant dongle found by a search filter.
    /// </summary>
    public class GuardantProtection : IDisposable
    {
        public GuardantProtection(DongleSearchFilter filter)
        {
            Verify.Argument.IsNotNull(filter, nameof(filter));
            Filter = filter;
        }

        public DongleSearchFilter Filter { get; }

        public event EventHandler DongleConnected;

        public event EventHandler DongleDisconnected;

        /// <summary>
        /// The dongle found by the search; always <see langword="null"/>: no dongle is attached.
        /// </summary>
        public DongleInformation ActiveDongle => null;

        public DongleInformation DongleInformation => null;

        public bool Check()
        {
            return ActiveDongle != null;
        }

        public void Login(uint licenseNumber)
        {
            throw NoDongle();
        }

        public void Logout()
        {
            throw NoDongle();
        }

        public TimeSpan GetTimeLimit()
        {
            throw NoDongle();
        }

        public void Decrypt(byte[] data, byte[] initializationVector = null)
        {
            throw NoDongle();
        }

        public byte[] ReadMemory(uint offset, int size)
        {
            throw NoDongle();
        }

        public string ReadProtectedString(int id, Encoding encoding, int offset)
        {
            throw NoDongle();
        }

        public void Dispose()
        {
        }

        internal static GuardantException NoDongle()
        {
            return new GuardantException("Guardant dongle not found.", GuardantException.DongleNotFound);
        }
    }

    public static class GuardantCryptoStream
    {
        public static Stream CreateDecryptStream(Stream stream, GuardantProtection protection, byte[] initializationVector, int blockSize)
        {
            throw GuardantProtection.NoDongle();
        }

        public static Stream CreateSoftDecryptStream(Stream stream, GuardantProtection protection, byte[] key, byte[] initializationVector, int blockSize)
        {
            throw GuardantProtection.NoDongle();
        }
    }

    public static class GuardantProtectionExtensions
    {
        public static void DecryptSoftBlockMode(this GuardantProtection protection, byte[] data, int blockSize, byte[] key, byte[] initializationVector)
        {
            throw GuardantProtection.NoDongle();
        }
    }
}

namespace Dalledor.AppUtility.Guardant
{
    [Flags]
    public enum GuardantSearchScope
    {
        LocalLevel = 1,
        NetLevel = 2,
        NotSessionLevel = 4
    }

    public sealed class DongleSearchFilter
    {
        public byte ProgramNumber { get; set; }

        public byte ProgramVersion { get; set; }

        public GuardantSearchScope Scope { get; set; }
    }

    /// <summary>
    /// Scope of a Guardant API session.
    /// </summary>
    public sealed class GuardantContext : IDisposable
    {
        public GuardantContext(GuardantSearchScope scope)
        {
            Scope = scope;
        }

        public GuardantSearchScope Scope { get; }

        public void Dispose()
        {
        }
    }

    public class DongleInformation
    {
        public uint Id { get; }

        public int RealNetResource { get; }

        public uint BitMask { get; }

        public byte ProgramVersion { get; }

        public string Owner { get; }

        public Version FirmwareVersion { get; }
    }

    /// <summary>
    /// Software (trial) protection: activation through the licence server, which always refuses here.
    /// </summary>
    public static class GuardantSp
    {
        public static void Activate(string grdvdFile, string serialNumber, string proxyName, string proxyPassword)
        {
            Verify.Argument.IsNotNull(grdvdFile, nameof(grdvdFile));
            Verify.Argument.IsNotNull(serialNumber, nameof(serialNumber));
            throw new GuardantException($"Activation of serial number '{serialNumber}' refused by the licence server.",
                GuardantException.ActivationRefused);
        }

        public static DateTime GetFirstActivationDate(uint dongleId)
        {
            throw AppUtility.GuardantProtection.NoDongle();
        }
    }

    public class GuardantException : Exception
    {
        /// <summary>
        /// No dongle answered.
        /// </summary>
        public const uint DongleNotFound = 7;

        /// <summary>
        /// The licence server refused the activation.
        /// </summary>
        public const uint ActivationRefused = 128;

        public GuardantException(string message, uint errorCode)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        public uint ErrorCode { get; }
    }
}
