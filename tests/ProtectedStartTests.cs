/*
 * Starts real kernels with no protection service supplied and checks how the dongle check fails. A
 * missing dongle gives a logged, visible ProtectionException, attempted trial activation gives an
 * exception from the dongle library, and declined activation gives a silent ProtectionException.
 * Each start goes through Start, and the trial controller's Activation answer depends only on
 * whether a serial number is set.
 */
using System;
using System.IO;
using System.Threading;
using Dalledor.AppUtility.Guardant;
using Recar2.Protection;
using Xunit;

namespace Recar2.Tests
{
    public class ProtectedStartTests
    {
        [Fact]
        public void KernelRefusesToStartWithoutDongle()
        {
            var logs = TestFolder.Create();

            // With no trial controller, a missing dongle ends the start.
            var error = Assert.IsType<ProtectionException>(Start(Parameters(logs, null)));

            Assert.Equal(ProtectionErrorCode.GuardantNotDetected, error.ErrorCode);
            Assert.StartsWith("The protection dongle was not found.", error.DisplayMessage);
            Assert.Equal(error.DisplayMessage, error.Message);
            Assert.False(error.IsSilent);
            // The failure is also written to the error log in the folder passed as LogDirectory.
            Assert.Contains("Kernel failed to load.", File.ReadAllText(Path.Combine(logs, "Recar2.Kernel.err.log")));
        }

        [Fact]
        public void TrialActivationEndsInLicenceServerRefusal()
        {
            var trial = new TrialController { SerialNumber = "TRIAL-0001" };

            // A serial number makes Activation return true, so the kernel goes on with activation,
            // and the test expects it to fail there.
            Assert.IsType<GuardantException>(Start(Parameters(TestFolder.Create(), trial)));
        }

        [Fact]
        public void DeclinedTrialActivationFailsSilently()
        {
            var error = Assert.IsType<ProtectionException>(Start(Parameters(TestFolder.Create(), new TrialController())));

            Assert.Equal(ProtectionErrorCode.GuardantNotDetected, error.ErrorCode);
            // Activation returned false, so the same error code is raised but marked silent.
            Assert.True(error.IsSilent);
        }

        /// <summary>
        /// Starts a kernel as a host does. Under Mono the single-instance mutex lives while the thread that took it
        /// does, so each start runs on a thread of its own.
        /// </summary>
        private static Exception Start(KernelInitializationParameters parameters)
        {
            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    // Disposed at once: only whether construction throws matters.
                    new Kernel(parameters).Dispose();
                }
                catch (Exception exception)
                {
                    error = exception;
                }
            });
            thread.Start();
            // Join makes the write to error visible here; null means the kernel was built and
            // disposed without error.
            thread.Join();
            return error;
        }

        private static KernelInitializationParameters Parameters(string logs, ITrialController trial)
        {
            return new KernelInitializationParameters { ProgramKind = ProgramKind.SDK, LogDirectory = logs, TrialController = trial };
        }

        private sealed class TrialController : ITrialController
        {
            public string SerialNumber { get; set; }

            /// <summary>
            /// Each read returns a new, empty stream.
            /// </summary>
            public Stream License => new MemoryStream();

            public Stream Grdvd => new MemoryStream(new byte[16]);

            public byte ProductNumber => 3;

            public byte ProductVersion => 1;

            public void Expired(TimeSpan limitTime)
            {
            }

            public bool Activation(out string serialNumber, ref string proxyName, ref string proxyPassword)
            {
                serialNumber = SerialNumber;
                return serialNumber != null;
            }
        }
    }
}
