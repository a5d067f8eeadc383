/*
 * Holds one process's stored settings as a JSON entry. [JsonProperty] lets Newtonsoft.Json fill
 * the private setters when it reads an entry, while other code changes those values only through
 * the Set methods. Sampling is kept as a nullable method, a settings string and a list of
 * overrides, and GetSamplingSettingsProvider rebuilds a provider from the first two.
 */
using System.Collections.Generic;
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Agent.Common.Model;
using Newtonsoft.Json;

namespace Mindscape.Elrolix.Agent.Common.Providers
{
    /// <summary>
    /// One entry of the settings document. Everything set on it is saved with it.
    /// </summary>
    public class ProcessConfiguration : IProcessConfiguration
    {
        public ProcessType ProcessType { get; set; }

        public string Identifier { get; set; }

        public string ApiKey { get; set; }

        public bool? Enabled { get; set; }

        public bool Suspended { get; set; }

        /// <summary>
        /// An entry read from JSON that lacks StartupPeriod keeps this 60, the same default that
        /// WindowsServiceConfiguration uses.
        /// </summary>
        [JsonProperty]
        public int StartupPeriod { get; private set; } = 60;

        [JsonProperty]
        public bool DebugModeEnabled { get; private set; }

        [JsonProperty]
        public DataSamplingMethod? SamplingMethod { get; private set; }

        /// <summary>
        /// The JSON of the sampling settings, as ISamplingSettings.GetJsonSettings gives it.
        /// </summary>
        [JsonProperty]
        public string SamplingSettings { get; private set; }

        [JsonProperty]
        public List<SamplingOverride> SamplingOverrides { get; private set; }

        [JsonProperty]
        public List<LiveBlacklistConfiguration> LiveBlacklists { get; private set; }

        [JsonProperty]
        public List<string> UserDefinedBlacklist { get; private set; }

        public void SetStartupPeriod(int startupPeriod)
        {
            StartupPeriod = startupPeriod;
        }

        public void SetDebugMode(bool debugModeEnabled)
        {
            DebugModeEnabled = debugModeEnabled;
        }

        public void SetSamplingSettings(DataSamplingMethod samplingMethod, string samplingSettings, IList<SamplingOverride> samplingOverrides)
        {
            SamplingMethod = samplingMethod;
            SamplingSettings = samplingSettings;
            // ToList copies the overrides, so later changes to the caller's list don't reach the
            // stored entry; null stays null, and the two blacklist setters below follow the same
            // rule.
            SamplingOverrides = samplingOverrides?.ToList();
        }

        public void SetLiveBlacklists(IEnumerable<LiveBlacklistConfiguration> liveBlacklists)
        {
            LiveBlacklists = liveBlacklists?.ToList();
        }

        public void SetUserDefinedBlacklist(IEnumerable<string> userDefinedBlacklist)
        {
            UserDefinedBlacklist = userDefinedBlacklist?.ToList();
        }

        public ISamplingSettingsProvider GetSamplingSettingsProvider()
        {
            // Gives null whenever no method was ever set, even if SamplingSettings holds text.
            // After SetSamplingSettings(m, json, null), it wraps m and json.
            return SamplingMethod == null ? null : new JsonSamplingSettingsProvider(SamplingMethod.Value, SamplingSettings);
        }
    }
}
