/*
 * Builds SDK-kind kernel parameters with a logs folder under the application base directory, then
 * creates and initializes a Kernel and prints its three channel counts. A ProtectionException
 * prints its display message and ends with exit code 1; success returns 0.
 */
using System;
using System.IO;
using Recar2.Protection;

namespace Recar2.Example
{
    /// <summary>
    /// Запускает ядро распознавания так, как это делает программа-хост.
    /// </summary>
    internal static class Program
    {
        private static int Main()
        {
            var parameters = new KernelInitializationParameters
            {
                ProgramKind = ProgramKind.SDK,
                LogDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs")
            };

            try
            {
                using (var kernel = new Kernel(parameters))
                {
                    // The counts are read only after Initialize, and the using block disposes the
                    // kernel even if Initialize throws.
                    kernel.Initialize();
                    Console.WriteLine("Video process channels: {0}", kernel.VideoProcessChannelCount);
                    Console.WriteLine("Video view channels: {0}", kernel.VideoOnlyViewChannelCount);
                    Console.WriteLine("Image process channels: {0}", kernel.ImageProcessChannelCount);
                }
            }
            catch (ProtectionException exc)
            {
                // Only ProtectionException is caught, so any other exception leaves Main uncaught.
                Console.WriteLine(exc.DisplayMessage);
                return 1;
            }

            return 0;
        }
    }
}
