// Stand-in for the Dalledor framework (outside code): assembly information, event helpers, tracing hook,
// directory names and hardware description.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Dalledor.Utility.ExecutionTracing;

namespace Dalledor.Framework
{
    /// <summary>
    /// Version information read from the attributes of an assembly.
    /// </summary>
    public sealed class AssemblyInfo
    {
        private readonly Assembly _assembly;

        public AssemblyInfo(Assembly assembly)
        {
            Verify.Argument.IsNotNull(assembly, nameof(assembly));
            _assembly = assembly;

            var commitDate = assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "CommitDate")?.Value;
            DateTime date;
            if (commitDate != null && DateTime.TryParse(commitDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                CommitDate = date;
        }

        /// <summary>
        /// Date of the commit the assembly was built from; <see langword="null"/> when the assembly does not say.
        /// </summary>
        public DateTime? CommitDate { get; }

        /// <summary>
        /// "&lt;product&gt; &lt;version&gt;".
        /// </summary>
        public string GetApplicationFullName()
        {
            var product = _assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product
                          ?? _assembly.GetName().Name;
            var version = _assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                          ?? _assembly.GetName().Version.ToString();
            return product + " " + version;
        }
    }

    public static class EventHandlerExtensions
    {
        /// <summary>
        /// Invokes the handler when there is one.
        /// </summary>
        public static void Raise<TEventArgs>(this EventHandler<TEventArgs> handler, object sender, TEventArgs args)
            where TEventArgs : EventArgs
        {
            handler?.Invoke(sender, args);
        }
    }
}

namespace Dalledor
{
    /// <summary>
    /// Execution tracing hook; <see langword="null"/> (the default) means tracing is off.
    /// </summary>
    public static class Tracing
    {
        public static ITracer Tracer { get; set; }
    }
}

namespace Dalledor.Utility.ExecutionTracing
{
    public interface ITracer
    {
        void Write(string message);
    }
}

namespace Dalledor.Diagnostics
{
    /// <summary>
    /// Builds directory names next to the program's assemblies.
    /// </summary>
    public static class DirectoryNameGenerator
    {
        /// <summary>
        /// The application base folder.
        /// </summary>
        public static string FromAssemblyLocation()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// The folder of the given assembly.
        /// </summary>
        public static string FromAssemblyLocation(Assembly assembly)
        {
            Verify.Argument.IsNotNull(assembly, nameof(assembly));
            return Path.GetDirectoryName(assembly.Location);
        }

        /// <summary>
        /// A sub-folder of the application base folder.
        /// </summary>
        public static string FromAssemblyLocation(string subdirectory)
        {
            return Path.Combine(FromAssemblyLocation(), subdirectory);
        }
    }
}

namespace Dalledor.AppUtility
{
    /// <summary>
    /// Description of this machine's hardware, read from the environment and /proc.
    /// </summary>
    public static class Hardware
    {
        public static object Processor
        {
            get
            {
                var model = ReadProcValue("/proc/cpuinfo", "model name")
                            ?? Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER")
                            ?? "unknown";
                return string.Format(CultureInfo.InvariantCulture, "{0} x {1}", Environment.ProcessorCount, model);
            }
        }

        public static object Memory
        {
            get { return ReadProcValue("/proc/meminfo", "MemTotal") ?? "unknown"; }
        }

        private static string ReadProcValue(string path, string key)
        {
            if (!File.Exists(path))
                return null;
            var line = File.ReadLines(path).FirstOrDefault(l => l.StartsWith(key, StringComparison.Ordinal));
            return line?.Substring(line.IndexOf(':') + 1).Trim();
        }
    }
}
