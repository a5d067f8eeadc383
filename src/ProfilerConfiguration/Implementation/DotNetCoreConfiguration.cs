/*
 * Holds the profiler settings and a status snapshot for one .NET Core application, keyed by its
 * root DLL name, which is both identifier and display name.
 */
using System.Diagnostics;
using Mindscape.Elrolix.Agent.Common.Model;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation
{
	public class DotNetCoreConfiguration : IProfilerConfiguration
	{
		public DotNetCoreConfiguration(string rootDllName, Process runningProcess = null)
		{
			// Set defaults
			Identifier = rootDllName;
			Name = rootDllName;
			IsEnabled = false;
			IsSuspended = false;
			StartupPeriod = 60;

			if (runningProcess != null)
			{
				ProcessId = runningProcess.Id;
				// HasExited is checked first, so an exited process reads "Exited" whatever
				// Responding reports; a live process that is not responding is labelled
				// "Suspended".
				Status = runningProcess.HasExited ? "Exited" : runningProcess.Responding ? "Running" : "Suspended";
			}
			else
			{
				Status = "Unknown";
			}
		}

		public string Identifier { get; }

		public string Name { get; }

		public bool IsEnabled { get; set; }

		public bool IsSuspended { get; set; }

		/// <summary>
		/// Always true, so every .NET Core entry can be changed.
		/// </summary>
		public bool CanModify => true;

		public string ApiKey { get; set; }

		public int StartupPeriod { get; set; }

		public bool DebugMode { get; set; }

		public ISamplingSettings SamplingSettings { get; set; }

		public int ProcessId { get; set; }

		public string Status { get; set; }
	}
}
