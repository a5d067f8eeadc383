/*
 * Defines the shared base for profiler configuration providers: the setting names and values
 * written to enable the profiler, a ProfilerLocator built from the agent version and Azure flag,
 * and the abstract operations each provider implements. GetConfiguration searches whatever
 * GetAllConfigurations returns, so a lookup only sees the state a subclass has loaded. The
 * Supports properties default to true, and subclasses override them to report which operations
 * they actually perform.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation
{
    /// <summary>
    /// A class that all profiler configuration objects should inherit from
    /// </summary>
    public abstract class ConfigurationProviderBase : IConfigurationProvider
    {
        /// <summary>
        /// Constants for the appropriate registry key names for enabling the profiler
        /// </summary>
        public const string CorEnableProfilingKeyName = "COR_ENABLE_PROFILING";
        public const string CorProfilerKeyName = "COR_PROFILER";
        /// <summary>
        /// The IIS provider treats a pool as enabled only when the stored COR_PROFILER value equals
        /// this string exactly, so any change here makes previously enabled pools read as disabled.
        /// </summary>
        public const string CorProfilerValue = "{e2338988-38cc-48cd-a6b6-b441c31f34f1}";
        public const string CorProfilerPath32KeyName = "COR_PROFILER_PATH_32";
        public const string CorProfilerPath64KeyName = "COR_PROFILER_PATH_64";
        public const string CoreClrEnableProfilingKeyName = "CORECLR_ENABLE_PROFILING";
        public const string CoreClrProfilerKeyName = "CORECLR_PROFILER";
        public const string CoreClrProfilerPath32KeyName = "CORECLR_PROFILER_PATH_32";
        public const string CoreClrProfilerPath64KeyName = "CORECLR_PROFILER_PATH_64";
        public const string ProfilerCompatibilityKeyName = "COMPLUS_ProfAPI_ProfilerCompatibilitySetting";
        /// <summary>
        /// Also compared exactly when the IIS provider checks whether a pool is enabled.
        /// </summary>
        public const string ProfilerCompatibilityValue = "EnableV2Profiler";

        /// <summary>
        /// The IIS provider's Enable writes the overrides file, debug log level and startup period
        /// under these names, and its Disable deletes them.
        /// </summary>
        public const string ProfilerBlacklistKeyName = "PROTON_USER_OVERRIDES_FILE";
        public const string ProfilerDebugLogLevelKeyName = "PROTON_DEBUG_LOGLEVEL";
        public const string ProfilerStartupPeriodKeyName = "PROTON_STARTUP_PERIOD";
        public const string ProfilerUseMulticastKeyName = "PROTON_USE_MULTICAST";
        public const string ProfilerNetworkModeKeyName = "PROTON_NETWORK_MODE";
        public const string ProfilerFileIPCFolderKeyName = "PROTON_FILE_IPC_FOLDER";
        public const string ProfilerApiKeyName = "PROTON_API_KEY";

        /// <summary>
        /// Created once per provider; IIS providers query it for the latest x64 and x86 profiler
        /// DLL paths when enabling.
        /// </summary>
        protected readonly ProfilerLocator ProfilerLocator;

        protected ConfigurationProviderBase(Version agentVersion, bool inAzure = false)
        {
            ProfilerLocator = new ProfilerLocator(agentVersion, inAzure);
        }

        public virtual IProfilerConfiguration GetConfiguration(string identifier)
        {
            // The match is ordinal and case-sensitive, so "MyPool" does not find "mypool"; null is
            // returned when nothing matches, and subclasses may override to supply a fallback.
            return GetAllConfigurations().FirstOrDefault(c => c.Identifier.Equals(identifier));
        }

        public abstract void LoadConfigurationData();

        public abstract IList<IProfilerConfiguration> GetAllConfigurations();

        public abstract bool Enable(IProfilerConfiguration configuration);

        public abstract bool Disable(IProfilerConfiguration configuration);

        public abstract bool Suspend(IProfilerConfiguration configuration);

        public abstract bool Resume(IProfilerConfiguration configuration);

        public abstract bool Restart(IProfilerConfiguration configuration);

        /// <summary>
        /// These flags tell callers which operations are meaningful; a provider that overrides one
        /// with false should also make the matching method refuse the call.
        /// </summary>
        public virtual bool SupportsEnableDisable
        {
            get { return true; }
        }

        public virtual bool SupportsSuspendResume
        {
            get { return true; }
        }

        public virtual bool SupportsRestart
        {
            get { return true; }
        }
    }
}
