using Mindscape.Elrolix.Agent.Common.Model;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation
{
	/// <summary>
	/// Describes one Windows service, keyed by its service name.
	/// </summary>
	public class WindowsServiceConfiguration : IProfilerConfiguration
	{
		public WindowsServiceConfiguration(string serviceName)
		{
			// Set defaults
			Identifier = serviceName;
			Name = serviceName;
			IsEnabled = false;
			IsSuspended = false;
			StartupPeriod = 60;
			// 0 when the service is not running.
			ProcessId = ProcessExtensions.GetProcessId(serviceName);
		}

		public string Identifier { get; }

		public string Name { get; }

		public bool IsEnabled { get; set; }

		public bool IsSuspended { get; set; }

		public bool CanModify => true;

		public string ApiKey { get; set; }

		public int StartupPeriod { get; set; }

		public bool DebugMode { get; set; }

		public ISamplingSettings SamplingSettings { get; set; }

		public int ProcessId { get; set; }
	}
}
