using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Agent.Common.Model;

namespace Mindscape.Elrolix.Agent.Common.Providers
{
    /// <summary>
    /// The stored settings of one profiled process.
    /// </summary>
    public interface IProcessConfiguration
    {
        ProcessType ProcessType { get; }

        string Identifier { get; }

        string ApiKey { get; }

        /// <summary>
        /// Null until it is known whether profiling is on for the process.
        /// </summary>
        bool? Enabled { get; }

        bool Suspended { get; }

        int StartupPeriod { get; }

        bool DebugModeEnabled { get; }

        void SetSamplingSettings(DataSamplingMethod samplingMethod, string samplingSettings, IList<SamplingOverride> samplingOverrides);

        void SetLiveBlacklists(IEnumerable<LiveBlacklistConfiguration> liveBlacklists);

        void SetUserDefinedBlacklist(IEnumerable<string> userDefinedBlacklist);

        /// <summary>
        /// Null when no sampling settings are stored.
        /// </summary>
        ISamplingSettingsProvider GetSamplingSettingsProvider();
    }
}
