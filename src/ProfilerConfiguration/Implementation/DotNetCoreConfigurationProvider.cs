/*
 * Finds running dotnet processes and builds one configuration per process whose DLL name can be
 * determined, merging in settings stored under the DotNetCore process type. Enable and Disable
 * only record the flag in the settings store, while Suspend, Resume and Restart throw. The
 * constructor loads at once, and each LoadConfigurationData call rebuilds the list from scratch.
 */
using Mindscape.Elrolix.Agent.Common.Logging;
using Mindscape.Elrolix.Agent.Common.Providers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation
{
	public class DotNetCoreConfigurationProvider : ConfigurationProviderBase
	{
		private readonly IAgentSettingsStore _agentSettingsStore;
		private readonly List<DotNetCoreConfiguration> _configurations;

		/// <summary>
		/// These flags match the methods below: Suspend, Resume and Restart throw
		/// NotSupportedException, so callers should check the flags first.
		/// </summary>
		public override bool SupportsEnableDisable { get { return true; } }
		public override bool SupportsSuspendResume { get { return false; } }
		public override bool SupportsRestart { get { return false; } }

		public DotNetCoreConfigurationProvider(IAgentSettingsStore agentSettingsStore, Version agentVersion)
			: base(agentVersion, false)
		{
			_agentSettingsStore = agentSettingsStore;
			_configurations = new List<DotNetCoreConfiguration>();
			LoadConfigurationData();
		}

		public override void LoadConfigurationData()
		{
			_configurations.Clear();

			// Only processes named "dotnet" are scanned; an application started through its own
			// executable name is not found here.
			foreach (Process process in Process.GetProcessesByName("dotnet"))
			{
				// Processes for which no DLL name is found are skipped.
				string dotNetCoreProcessDll = process.GetDotNetCoreProcessName();
				if (dotNetCoreProcessDll != null)
				{
					var configuration = CreateConfiguration(dotNetCoreProcessDll, _agentSettingsStore, process);
					_configurations.Add(configuration);
				}
				// Safe to dispose because the configuration keeps only the Id and Status it read
				// in its constructor, not the Process.
				process.Dispose();
			}
		}

		public static DotNetCoreConfiguration CreateConfiguration(string dotNetCoreProcessDll, IAgentSettingsStore agentSettingsStore, Process runningProcess = null)
		{
			var config = new DotNetCoreConfiguration(dotNetCoreProcessDll, runningProcess);

			var appConfig = agentSettingsStore.GetConfiguration(ProcessType.DotNetCore, config.Identifier);
			if (appConfig != null)
			{
				config.ApiKey = appConfig.ApiKey;
				// A missing Enabled value counts as disabled.
				config.IsEnabled = appConfig.Enabled.GetValueOrDefault(false);
				config.StartupPeriod = appConfig.StartupPeriod;
			}
			// Requested even when nothing is stored, in which case null is passed to the factory.
			config.SamplingSettings = SamplingSettingsFactory.GetInstance().GetSettings(appConfig);

			return config;
		}

		public override IList<IProfilerConfiguration> GetAllConfigurations()
		{
			// Returns a new list, so callers cannot change the provider's internal one.
			return _configurations.Cast<IProfilerConfiguration>().ToList();
		}

		public override IProfilerConfiguration GetConfiguration(string identifier)
		{
			// A fallback made here has no process, so its ProcessId is 0 and its Status is
			// "Unknown".
			var config = base.GetConfiguration(identifier);
			if (config == null)
			{
				// .NET Core process is no longer running, create a new one
				config = CreateConfiguration(identifier, _agentSettingsStore);
			}

			return config;
		}

		public override bool Enable(IProfilerConfiguration configuration)
		{
			// Only the stored flag changes; configurations already in the list keep their old
			// IsEnabled until the next load, and the result is always true.
			_agentSettingsStore.SetEnabled(ProcessType.DotNetCore, configuration.Identifier, true);
			return true;
		}

		public override bool Disable(IProfilerConfiguration configuration)
		{
			_agentSettingsStore.SetEnabled(ProcessType.DotNetCore, configuration.Identifier, false);
			return true;
		}

		public override bool Suspend(IProfilerConfiguration configuration)
		{
			throw new NotSupportedException();
		}

		public override bool Resume(IProfilerConfiguration configuration)
		{
			throw new NotSupportedException();
		}

		public override bool Restart(IProfilerConfiguration configuration)
		{
			throw new NotSupportedException();
		}
	}
}
