/*
 * Reports memory figures for the current process and the machine's free physical memory. Process
 * figures come from one lazily created Process object that is refreshed before each read. Free
 * memory is asked of a performance counter first and then WMI, with -1 meaning neither answered.
 * GetMemoryUsageText combines all of these into one log line.
 */
using System;
using System.Diagnostics;
using Dalledor.Diagnostics.Logs;
using System.Management;
using System.Net.NetworkInformation;
using Dalledor;
using System.Globalization;
using Recar2.Shared;

namespace Recar2
{
	public static class SystemInfo
	{
		private const Int64 Invalid = -1;

		public static Int64 GetWorkingSet64()
		{
			// Refresh is needed because Process caches its values after the first read.
			_process.Value.Refresh();
			return _process.Value.WorkingSet64;
		}

		public static Int64 GetPrivateMemorySize64()
		{
			_process.Value.Refresh();
			return _process.Value.PrivateMemorySize64;
		}

		public static Int64 GetVirtualMemorySize64()
		{
			_process.Value.Refresh();
			return _process.Value.VirtualMemorySize64;
		}

		public static Int64 GetFreeMemory()
		{
			// Providers are tried in array order, and the first value other than -1 wins.
			foreach (var provider in _freeMemoryProviders)
			{
				var value = provider.GetMetricValue();
				if (value != Invalid)
					return value;
			}
			return Invalid;
		}

		public static String GetMemoryUsageText()
		{
			var freeMemory = GetFreeMemory();
			Process process = _process.Value;
			process.Refresh();
			// Formatted with the invariant culture; free memory prints as ??? when no provider
			// answered.
			return string.Format(CultureInfo.InvariantCulture, "Memory usage: working set: {0:0.0} Mb, private: {1:0.0} Mb, virtual: {2:0.0} Mb, managed: {3:0.0} Mb. Free memory: {4} Mb.", process.WorkingSet64.Mb(), process.PrivateMemorySize64.Mb(), process.VirtualMemorySize64.Mb(), GC.GetTotalMemory(false).Mb(), freeMemory != Invalid ? GetFreeMemory().Mb().ToString("0.0", CultureInfo.InvariantCulture) : "???");
		}

		private static readonly ILog Log = LogManager.GetLog(typeof(SystemInfo));

		private interface ISystemMetricProvider<T>
		{
			T GetMetricValue();
		}

		private sealed class FreeMemoryFromPerformanceCounter : ISystemMetricProvider<long>
		{
			public long GetMetricValue()
			{
				// Once the counter has thrown InvalidOperationException, it is never read again in
				// this process; other exception types are not caught here.
				if (_performanceCounterIsCorrupted)
					return Invalid;
				try
				{
					return Convert.ToInt64(_performanceCounter.Value.NextValue());
				}
				catch (InvalidOperationException ex)
				{
					Log.Error("Windows performance counter is corrupted.", ex);
					_performanceCounterIsCorrupted = true;
				}
				return Invalid;
			}

			/// <summary>
			/// Created on first use; the counter reports available bytes.
			/// </summary>
			private static readonly Lazy<PerformanceCounter> _performanceCounter = new Lazy<PerformanceCounter>(() => new PerformanceCounter("Memory", "Available Bytes"));
			private static Boolean _performanceCounterIsCorrupted = false;
		}

		private sealed class FreeMemoryFromWMI : ISystemMetricProvider<long>
		{
			private static ManagementObjectSearcher GetSearcher()
			{
				var q = new ObjectQuery("SELECT FreePhysicalMemory FROM CIM_OperatingSystem");
				return new ManagementObjectSearcher(new ManagementScope(), q, new EnumerationOptions() { ReturnImmediately = true, Rewindable = false });
			}

			private static readonly Lazy<ManagementObjectSearcher> _searcher = new Lazy<ManagementObjectSearcher>(GetSearcher);

			public long GetMetricValue()
			{
				try
				{
					// Only the first returned object is read. FreePhysicalMemory is in kilobytes,
					// hence the multiplication by 1024 to get bytes. Any non-critical error yields
					// -1.
					foreach (ManagementObject obj in _searcher.Value.Get())
					{
						return Convert.ToInt64(obj["FreePhysicalMemory"]) * 1024;
					}
				}
				catch (Exception ex) when(!ex.IsCritical())
				{
				}
				return Invalid;
			}
		}

		private static readonly ISystemMetricProvider<Int64>[] _freeMemoryProviders = new ISystemMetricProvider<Int64>[]
		{
			new FreeMemoryFromPerformanceCounter(),
			new FreeMemoryFromWMI()
		};

		private static readonly Lazy<Process> _process = new Lazy<Process>(Process.GetCurrentProcess);
	}
}
