/*
 * Picks one configuration provider per process type at construction, then sends every query and
 * action for a process type to that provider. In Azure, only IIS and DotNetCore get providers,
 * each a separate Azure IIS provider instance. Otherwise, the IIS version read from the local
 * machine registry decides which IIS provider is registered, and Windows service and .NET Core
 * providers are added in every case. Lookup methods answer null or false for an unregistered type,
 * while the action and capability methods index the map directly.
 */
using System;
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Agent.Common.Logging;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation;
using Mindscape.Elrolix.Agent.Common.Utilities;
using Microsoft.Win32;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration
{
    public class ServerConfigurator : IServerConfigurator
    {
        public IAgentSettingsStore AgentSettingsStore { get; }

        /// <summary>
        /// Holds one provider per process type; Dictionary.Add throws on a repeated key, and each
        /// branch below registers a type at most once.
        /// </summary>
        private readonly Dictionary<ProcessType, IConfigurationProvider> _providers = new Dictionary<ProcessType, IConfigurationProvider>();

        public ServerConfigurator(ILogger logger, IAgentSettingsStore agentSettingsStore, IAgentPathConfiguration agentConfiguration, Version agentVersion, bool isAzure = false)
        {
            AgentSettingsStore = agentSettingsStore;

            if (isAzure)
            {
                logger.LogDebug("Registering AzureIISConfigurationProvider provider for IIS.");
                // IIS and DotNetCore each get their own instance here, so they do not share
                // provider state.
                _providers.Add(ProcessType.IIS, new AzureIISConfigurationProvider(logger, agentSettingsStore, agentVersion));

                logger.LogDebug("Registering AzureIISConfigurationProvider provider for DotNetCore.");
                _providers.Add(ProcessType.DotNetCore, new AzureIISConfigurationProvider(logger, agentSettingsStore, agentVersion));
                // Returning early means Azure has no WindowsService provider, so
                // CanProfile(WindowsService) is false there.
                return;
            }

            var regHelper = new RegistryHelper(RegistryHive.LocalMachine);
            object major = regHelper.GetRegistryValue(@"SOFTWARE\Microsoft\InetStp", "MajorVersion");
            object minor = regHelper.GetRegistryValue(@"SOFTWARE\Microsoft\InetStp", "MinorVersion");
            // If either registry value is missing, IIS counts as absent: no IIS provider is
            // registered and CanProfile(IIS) returns false.
            if (major != null && minor != null)
            {
                // Registry values 8 and 5, for example, become Version 8.5.
                var iisVersion = new Version($"{major}.{minor}");
                // Routing: exactly 7.0 goes to the seven provider, and any other major below 10
                // (7.5, 8.0, 8.5, or an older major) goes to the seven-five provider. Majors of 10
                // and above go to the ten provider.
                if (iisVersion.Major < 10)
                {
                    if (iisVersion.Major == 7 && iisVersion.Minor == 0)
                    {
                        logger.LogDebug($"Registering IISSevenConfigurationProvider provider for IIS {iisVersion}.");
                        _providers.Add(ProcessType.IIS, new IISSevenConfigurationProvider(logger, agentSettingsStore, agentConfiguration, agentVersion));
                    }
                    else
                    {
                        logger.LogDebug($"Registering IISSevenFiveConfigurationProvider provider for IIS {iisVersion}.");
                        _providers.Add(ProcessType.IIS, new IISSevenFiveConfigurationProvider(logger, agentSettingsStore, agentConfiguration, agentVersion));
                    }
                }
                else
                {
                    logger.LogDebug($"Registering IISTenConfigurationProvider provider for IIS {iisVersion}.");
                    _providers.Add(ProcessType.IIS, new IISTenConfigurationProvider(logger, agentSettingsStore, agentConfiguration, agentVersion));
                }
            }

            logger.LogDebug("Registering WindowsServiceConfigurationProvider provider.");
            _providers.Add(ProcessType.WindowsService, new WindowsServiceConfigurationProvider(agentSettingsStore, agentVersion, agentConfiguration, null));

            logger.LogDebug("Registering DotNetCoreConfigurationProvider provider.");
            _providers.Add(ProcessType.DotNetCore, new DotNetCoreConfigurationProvider(agentSettingsStore, agentVersion));
        }

        public bool CanProfile(ProcessType processType)
        {
            // Both an absent entry and a null entry count as not profilable.
            return _providers.TryGetValue(processType, out var provider) && provider != null;
        }

        /// <summary>
        /// Returns null rather than an empty list for an unregistered type; with reload set, the
        /// provider reloads its data before answering.
        /// </summary>
        public IList<IProfilerConfiguration> GetConfigurations(ProcessType processType, bool reload = false)
        {
            if (_providers.TryGetValue(processType, out var provider))
            {
                if (reload)
                {
                    provider.LoadConfigurationData();
                }

                return provider.GetAllConfigurations();
            }

            return null;
        }

        /// <summary>
        /// Same routing as GetConfigurations, but asks the provider for a single configuration by
        /// identifier.
        /// </summary>
        public IProfilerConfiguration GetConfiguration(ProcessType processType, string identifier, bool reload = false)
        {
            if (_providers.TryGetValue(processType, out var provider))
            {
                if (reload)
                {
                    provider.LoadConfigurationData();
                }

                return provider.GetConfiguration(identifier);
            }

            return null;
        }

        /// <summary>
        /// This and the following action and capability methods use the indexer, which throws
        /// KeyNotFoundException for an unregistered process type; checking CanProfile first avoids
        /// that.
        /// </summary>
        public bool Enable(ProcessType processType, IProfilerConfiguration configuration)
        {
            var provider = _providers[processType];
            return provider.Enable(configuration);
        }

        public bool Disable(ProcessType processType, IProfilerConfiguration configuration)
        {
            var provider = _providers[processType];
            return provider.Disable(configuration);
        }

        public bool Restart(ProcessType processType, IProfilerConfiguration configuration)
        {
            var provider = _providers[processType];
            return provider.Restart(configuration);
        }

        public bool Suspend(ProcessType processType, IProfilerConfiguration configuration)
        {
            var provider = _providers[processType];
            return provider.Suspend(configuration);
        }

        public bool Resume(ProcessType processType, IProfilerConfiguration configuration)
        {
            var provider = _providers[processType];
            return provider.Resume(configuration);
        }

        /// <summary>
        /// The capability flags come straight from the registered provider, with nothing cached
        /// here.
        /// </summary>
        public bool SupportsEnableDisable(ProcessType processType)
        {
            var provider = _providers[processType];
            return provider.SupportsEnableDisable;
        }

        public bool SupportsSuspendResume(ProcessType processType)
        {
            var provider = _providers[processType];
            return provider.SupportsSuspendResume;
        }

        public bool SupportsRestart(ProcessType processType)
        {
            var provider = _providers[processType];
            return provider.SupportsRestart;
        }
    }
}
