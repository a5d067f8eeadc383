using Microsoft.Win32;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Common.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation
{
	/// <summary>
	/// A Windows service reads its own environment variables, the multi-string value "Environment" of
	/// HKLM\SYSTEM\CurrentControlSet\Services\&lt;name&gt;, when it starts; enabling and disabling
	/// edit that value, so they take effect at the service's next start.
	/// </summary>
	public class WindowsServiceConfigurationProvider : ConfigurationProviderBase
	{
		private const string ServicesKeyPath = @"SYSTEM\CurrentControlSet\Services";
		/// <summary>
		/// Service types that run a Win32 process: 0x10 in a process of its own, 0x20 in a shared
		/// one. Drivers have other types.
		/// </summary>
		private const int Win32ProcessServiceTypes = 0x30;
		private static readonly TimeSpan RestartTimeout = TimeSpan.FromSeconds(30);
		private static readonly string[] ProfilerVariableNames =
		{
			CorEnableProfilingKeyName,
			CorProfilerKeyName,
			ProfilerCompatibilityKeyName,
			ProfilerBlacklistKeyName,
			CorProfilerPath64KeyName,
			CorProfilerPath32KeyName,
			ProfilerStartupPeriodKeyName,
			ProfilerDebugLogLevelKeyName
		};
		private readonly IAgentSettingsStore _agentSettingsStore;
		private readonly IAgentPathConfiguration _agentConfiguration;
		private readonly IRegistryHelper _registryHelper;
		private readonly List<WindowsServiceConfiguration> _configurations;

		/// <summary>
		/// Suspend and Resume always throw.
		/// </summary>
		public override bool SupportsSuspendResume { get { return false; } }

		public WindowsServiceConfigurationProvider(IAgentSettingsStore agentSettingsStore, Version agentVersion, IAgentPathConfiguration agentConfiguration, IRegistryHelper registryHelper)
			: base(agentVersion, false)
		{
			_agentSettingsStore = agentSettingsStore;
			_agentConfiguration = agentConfiguration;
			_registryHelper = registryHelper ?? new RegistryHelper(RegistryHive.LocalMachine);
			_configurations = new List<WindowsServiceConfiguration>();
			LoadConfigurationData();
		}

		public override void LoadConfigurationData()
		{
			_configurations.Clear();

			var servicesKey = _registryHelper.GetRegistryKey(ServicesKeyPath);
			if (servicesKey == null)
			{
				return;
			}

			foreach (var serviceName in servicesKey.GetSubKeyNames())
			{
				using (var serviceKey = servicesKey.OpenSubKey(serviceName))
				{
					if (serviceKey?.GetValue("Type") is int type && (type & Win32ProcessServiceTypes) != 0)
					{
						_configurations.Add(CreateConfiguration(serviceName));
					}
				}
			}
			servicesKey.Close();
		}

		private WindowsServiceConfiguration CreateConfiguration(string serviceName)
		{
			var config = new WindowsServiceConfiguration(serviceName);

			var appConfig = _agentSettingsStore.GetConfiguration(ProcessType.WindowsService, config.Identifier);
			if (appConfig != null)
			{
				config.ApiKey = appConfig.ApiKey;
				config.IsEnabled = appConfig.Enabled.GetValueOrDefault(false);
				config.StartupPeriod = appConfig.StartupPeriod;
				config.DebugMode = appConfig.DebugModeEnabled;
			}
			config.SamplingSettings = SamplingSettingsFactory.GetInstance().GetSettings(appConfig);

			return config;
		}

		public override IList<IProfilerConfiguration> GetAllConfigurations()
		{
			return _configurations.Cast<IProfilerConfiguration>().ToList();
		}

		public override bool Enable(IProfilerConfiguration configuration)
		{
			var variables = new Dictionary<string, string>
			{
				{ CorEnableProfilingKeyName, "1" },
				{ CorProfilerKeyName, CorProfilerValue },
				{ ProfilerCompatibilityKeyName, ProfilerCompatibilityValue },
				{ ProfilerBlacklistKeyName, BlacklistUtils.GetBlacklistFilePath(_agentConfiguration, configuration.ApiKey) },
				{ ProfilerStartupPeriodKeyName, configuration.StartupPeriod.ToString() },
				{ ProfilerDebugLogLevelKeyName, configuration.DebugMode ? "Everything" : "Nothing" }
			};

			// When no DLL is found for an architecture, its path variable is left as it was.
			var x64Path = ProfilerLocator.DiscoverLatestProfilerX64DllPath(configuration.DebugMode);
			if (x64Path != null)
			{
				variables[CorProfilerPath64KeyName] = x64Path;
			}

			var x86Path = ProfilerLocator.DiscoverLatestProfilerX86DllPath(configuration.DebugMode);
			if (x86Path != null)
			{
				variables[CorProfilerPath32KeyName] = x86Path;
			}

			if (!UpdateServiceEnvironment(configuration, variables))
			{
				return false;
			}

			_agentSettingsStore.SetEnabled(ProcessType.WindowsService, configuration.Identifier, true);
			return true;
		}

		public override bool Disable(IProfilerConfiguration configuration)
		{
			// Empty values are removed from the service's environment.
			if (!UpdateServiceEnvironment(configuration, ProfilerVariableNames.ToDictionary(name => name, name => string.Empty)))
			{
				return false;
			}

			_agentSettingsStore.SetEnabled(ProcessType.WindowsService, configuration.Identifier, false);
			return true;
		}

		/// <summary>
		/// Returns false when the service has no registry key.
		/// </summary>
		private bool UpdateServiceEnvironment(IProfilerConfiguration configuration, Dictionary<string, string> variables)
		{
			using (var serviceKey = _registryHelper.GetRegistryKey(ServicesKeyPath + @"\" + configuration.Identifier))
			{
				if (serviceKey == null)
				{
					return false;
				}

				_registryHelper.UpdateEnvironmentVariables(new RegistryKeyWrapper(serviceKey), variables);
				return true;
			}
		}

		public override bool Suspend(IProfilerConfiguration configuration)
		{
			throw new NotSupportedException();
		}

		public override bool Resume(IProfilerConfiguration configuration)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Stops the service when it runs, then starts it, so it reads its environment again.
		/// </summary>
		public override bool Restart(IProfilerConfiguration configuration)
		{
			using (var service = new ServiceController(configuration.Identifier))
			{
				if (service.Status != ServiceControllerStatus.Stopped)
				{
					service.Stop();
					service.WaitForStatus(ServiceControllerStatus.Stopped, RestartTimeout);
				}

				service.Start();
				service.WaitForStatus(ServiceControllerStatus.Running, RestartTimeout);
			}

			return true;
		}
	}
}
