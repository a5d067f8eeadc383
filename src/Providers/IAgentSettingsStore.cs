/*
 * Declares the agent settings store: the agent's id, default API key and registration status, plus
 * one IProcessConfiguration per profiled process, found by identifier, API key or process type and
 * changed through the Set methods. The Windows service provider reads an entry by process type and
 * identifier, allowing for null, and calls SetEnabled only after the service's registry
 * environment has been updated.
 */
using System;
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix.Agent.Common.ProfilerConfiguration;

namespace Mindscape.Elrolix.Agent.Common.Providers
{
    /// <summary>
    /// The agent's settings and the stored settings of each profiled process.
    /// </summary>
    public interface IAgentSettingsStore
    {
        event EventHandler SettingsChanged;

        void Reload();

        void SaveChanges();

        Guid AgentId { get; }

        string DefaultApiKey { get; set; }

        RegistrationStatus RegistrationStatus { get; set; }

        IProcessConfiguration GetConfiguration(string identifier);

        IProcessConfiguration GetConfigurationByApiKey(string apiKey);

        IProcessConfiguration GetConfiguration(ProcessType processType, string identifier);

        IProcessConfiguration[] GetConfigurations(ProcessType processType);

        IProcessConfiguration[] GetAllConfigurations();

        void SetConfiguration(ProcessType processType, IProfilerConfiguration configuration);

        /// <summary>
        /// Takes whole ISamplingSettings, whereas ProcessConfiguration stores only the sampling
        /// method, a JSON string and a copy of the overrides.
        /// </summary>
        void SetSamplingConfiguration(IProcessConfiguration configuration, ISamplingSettings samplingSettings, IList<SamplingOverride> samplingOverrides);

        void SetLiveBlacklists(IProcessConfiguration configuration, IEnumerable<LiveBlacklistConfiguration> liveBlacklists);

        void SetUserDefinedBlacklist(IProcessConfiguration configuration, IEnumerable<string> userDefinedBlacklist);

        void SetEnabled(ProcessType processType, string identifier, bool enabled);

        void SetSuspendedStatus(ProcessType processType, string identifier, bool suspended);

        bool IsSuspended(ProcessType processType, string identifier);

        void ResetAgentId();
    }
}
