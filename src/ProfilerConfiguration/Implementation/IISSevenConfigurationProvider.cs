using Microsoft.Web.Administration;
using Microsoft.Win32;
using Mindscape.Elrolix.Agent.Common.Logging;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Common.Utilities;
using System.Linq;
using System.Threading;
using System.Net;
using Mindscape.Elrolix.APM.Messages.Binary;
using System;
using AppPool = Microsoft.Web.Administration.ApplicationPool;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation
{
    /// <summary>
    /// The implementation for interacting with IIS Configuration on servers.
    /// This is for IIS standard (on-premise) and does not support Azure Web Apps.
    /// </summary>
    public class IISSevenConfigurationProvider : IISConfigurationProviderBase
    {
        private readonly IAgentPathConfiguration _agentConfiguration;

        public IISSevenConfigurationProvider(ILogger logger, IAgentSettingsStore agentSettingsStore, IAgentPathConfiguration agentConfiguration, Version agentVersion)
            : base(logger, agentSettingsStore, agentVersion)
        {
            _agentConfiguration = agentConfiguration;
        }

        // Enables the profiling
        public override bool Enable(IProfilerConfiguration configuration)
        {
            // Enabling may start a stopped pool, because its account's registry hive is loaded
            // only while a worker process runs.
            var rootKey = GetRootKey(configuration, forceAppPoolStart: true);

            if (rootKey == null)
            {
                Logger.LogDebug("Cannot enable as root environment registry key not found for apppool " + configuration.Name);
                return false;
            }

            // Value names that exist before this step.
            var allValues = rootKey.GetValueNames();
            var requiredSettings = new[]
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

            // Create a subkey for every setting name that doesn't yet exist as a value
            foreach (var setting in requiredSettings)
            {
                if (!allValues.Contains(setting))
                {
                    rootKey.CreateSubKey(setting);
                }
            }

            // Set all settings
            rootKey.SetValue(CorEnableProfilingKeyName, "1");
            rootKey.SetValue(CorProfilerKeyName, CorProfilerValue);
            rootKey.SetValue(ProfilerCompatibilityKeyName, ProfilerCompatibilityValue);
            rootKey.SetValue(ProfilerBlacklistKeyName, BlacklistUtils.GetBlacklistFilePath(_agentConfiguration, configuration.ApiKey));
            rootKey.SetValue(ProfilerStartupPeriodKeyName, configuration.StartupPeriod.ToString());
            // The debug mode maps to the profiler log level "Everything" or "Nothing".
            rootKey.SetValue(ProfilerDebugLogLevelKeyName, configuration.DebugMode ? "Everything" : "Nothing");

            // When no DLL is found for an architecture, its path value is left as it was.
            var x64Path = ProfilerLocator.DiscoverLatestProfilerX64DllPath(configuration.DebugMode);
            if (x64Path != null)
            {
                rootKey.SetValue(CorProfilerPath64KeyName, x64Path);
            }

            var x86Path = ProfilerLocator.DiscoverLatestProfilerX86DllPath(configuration.DebugMode);
            if (x86Path != null)
            {
                rootKey.SetValue(CorProfilerPath32KeyName, x86Path);
            }
            rootKey.Close();

            // We write the enabled status to the settings store, so we know to enable it next time the app starts
            AgentSettingsStore.SetEnabled(ProcessType.IISWorker, configuration.Identifier, true);

            return true;
        }

        // Disables the profiling
        public override bool Disable(IProfilerConfiguration configuration)
        {
            // Disable also forces the pool to start, so the account hive is available for deleting
            // values.
            var rootKey = GetRootKey(configuration, forceAppPoolStart: true);

            if (rootKey == null)
            {
                Logger.LogDebug("Cannot disable as root environment registry key not found for apppool " + configuration.Name);
                return false;
            }

            // Missing values are ignored, so disabling a pool that was never enabled still
            // succeeds.
            rootKey.DeleteValue(CorEnableProfilingKeyName, false);
            rootKey.DeleteValue(CorProfilerKeyName, false);
            rootKey.DeleteValue(ProfilerCompatibilityKeyName, false);
            rootKey.DeleteValue(ProfilerBlacklistKeyName, false);
            rootKey.DeleteValue(CorProfilerPath32KeyName, false);
            rootKey.DeleteValue(CorProfilerPath64KeyName, false);
            rootKey.DeleteValue(ProfilerStartupPeriodKeyName, false);
            rootKey.DeleteValue(ProfilerDebugLogLevelKeyName, false);
            rootKey.Close();

            // We write the enabled status to the settings store, so we know not to enable it next time the app starts
            AgentSettingsStore.SetEnabled(ProcessType.IISWorker, configuration.Identifier, false);

            return true;
        }

        /// <summary>
        /// Loads the root environment registry key for the given configuration
        /// </summary>
        private RegistryKey GetRootKey(IProfilerConfiguration configuration, bool forceAppPoolStart)
        {
            EnsureConfigurationLoaded();

            // Falls back to a lookup by name when the caller passes a configuration of another
            // type; it returns null if the pool was never loaded.
            var iisConfig = configuration as IISApplicationConfiguration
                            ?? Configurations.Where(c => c.Name == configuration.Identifier).FirstOrDefault();

            if (iisConfig == null)
            {
                Logger.LogDebug("Configuration not found for apppool " + configuration.Identifier);
                return null;
            }

            var changesMade = EnsurePrerequisitesConfigured(iisConfig, forceAppPoolStart);

            var rootKey = GetAppPoolEnvironmentRegistryKey(iisConfig);
            // Polls only when this call changed or started something, for up to 10 attempts one
            // second apart, roughly 10 seconds in all.
            if (changesMade && rootKey == null)
            {
                // Wait for application pool to start
                for (int i = 0; i < 10; i++)
                {
                    Thread.Sleep(1000);
                    rootKey = GetAppPoolEnvironmentRegistryKey(iisConfig);
                    if (rootKey != null) break;
                }
            }
            return rootKey;
        }

        private bool EnsurePrerequisitesConfigured(IISApplicationConfiguration configuration, bool forceAppPoolStart)
        {
            var changesMade = false;
            // Always uses the system ServerManager rather than GetServerManager.
            using (var localServer = new ServerManager())
            {
                // Throws if the pool no longer exists on the server.
                var appPool = localServer.ApplicationPools.First(ap => ap.Name == configuration.Name);

                // Ensure LoadUserProfile=true in app pool process settings
                // - Required for agent to load HKCU\Environment registry key
                if (!appPool.ProcessModel.LoadUserProfile)
                {
                    Logger.LogDebug("Setting LoadUserProfile=true for apppool " + appPool.Name);
                    appPool.ProcessModel.LoadUserProfile = true;
                    changesMade = true;
                }

                // Any work done to start a worker process also counts as a change, which triggers
                // the registry polling.
                if (ConfigureAdditionalPrerequisites(localServer, appPool))
                {
                    changesMade = true;
                }

                // Commit any required changes
                localServer.CommitChanges();

                // Start the app pool if we need to enable the agent, and it's not already running
                if (forceAppPoolStart && appPool.State == ObjectState.Stopped)
                {
                    Logger.LogDebug("Starting apppool " + appPool.Name + " as it was stopped and forceAppPoolStart=true");
                    changesMade = true;
                    appPool.Start();
                }
            }

            return changesMade;
        }

        protected virtual bool ConfigureAdditionalPrerequisites(
                                                                ServerManager localServer,
                                                                AppPool applicationPool)
        {
            // If worker process already running, no further prerequisites needed
            var processAlreadyRunning = applicationPool.WorkerProcesses
                                                       .Any(wp => wp.State == WorkerProcessState.Running
                                                                  || wp.State == WorkerProcessState.Starting);
            if (processAlreadyRunning)
            {
                return false;
            }

            try
            {
                // Request the apppool website to trigger app pool process start.
                var uris = GetApplicationBindingUris(localServer, applicationPool);

                // At most 5 URIs are requested, asynchronously, and their responses are not
                // awaited; only the side effect of starting the pool matters.
                foreach (var uri in uris.Take(5))
                {
                    // A WebClient runs one request at a time, so each URI gets its own.
                    var client = new WebClient();
                    Logger.LogDebug(string.Format("Making GET request to {0} to trigger apppool load", uri));
                    client.DownloadStringAsync(uri);
                }
            }
            catch (Exception) { }

            // Reports a change even when the requests fail or there are no URIs, so the caller
            // still polls for the key.
            return true;
        }

        private RegistryKey GetAppPoolEnvironmentRegistryKey(IISApplicationConfiguration appPoolConfig)
        {
            var registryHelper = new RegistryHelper(RegistryHive.Users);

            // Resolves to HKEY_USERS\<SID>\Environment. With a null SID the path becomes just
            // "\Environment".
            var appPoolVariableLocation = appPoolConfig.IdentitySid + @"\Environment";
            return registryHelper.GetRegistryKey(appPoolVariableLocation);
        }

        protected override bool IsEnabled(IISApplicationConfiguration appPoolConfig)
        {
            // Don't forcibly start the app pool to check if its enabled - this will only be called
            // when adding an entirely new configuration which is either stopped or stopping.
            var rootKey = GetRootKey(appPoolConfig, forceAppPoolStart: false);
            if (rootKey == null)
                return false;

            var enableProfiling = (string)rootKey.GetValue(CorEnableProfilingKeyName);
            var profiler = (string)rootKey.GetValue(CorProfilerKeyName);
            var profilerCompatibility = (string)rootKey.GetValue(ProfilerCompatibilityKeyName);
            rootKey.Close();

            // All three values must match exactly; the profiler paths and the PROTON values are
            // not checked.
            return enableProfiling == "1" && profiler == CorProfilerValue && profilerCompatibility == ProfilerCompatibilityValue;
        }
    }
}
