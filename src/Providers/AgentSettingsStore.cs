/*
 * Holds the agent's settings in memory as an AgentSettings model loaded from
 * agent-configuration.json through a settings file store, and writes them back as indented JSON.
 * Reload rebuilds the model, backfills a process configuration for the default API key, refreshes
 * an API key lookup map and raises SettingsChanged when the raw file text differs from the last
 * text seen. The property setters reload before changing a value. Several mutators save
 * automatically when autoSave is on, while SetConfiguration and the sampling and blacklist setters
 * only change memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix.Agent.Common.Logging;
using Mindscape.Elrolix.Agent.Common.ProfilerConfiguration;
using Newtonsoft.Json;

namespace Mindscape.Elrolix.Agent.Common.Providers
{
    public class AgentSettingsStore : IAgentSettingsStore
    {
        private const string SettingsFileName = "agent-configuration.json";
        private readonly ISettingsFileStore _settingsFileStore;
        private readonly ILogger _logger;
        /// <summary>
        /// Rebuilt only by Reload, so an API key set later through SetConfiguration is not found by
        /// GetConfigurationByApiKey until the next Reload. With duplicate keys, the last
        /// configuration in the list wins.
        /// </summary>
        private readonly Dictionary<string, ProcessConfiguration> _apiKeyToProcessConfigurationMap = new Dictionary<string, ProcessConfiguration>();
        private readonly bool _autoSave;
        private AgentSettings _agentSettings;
        /// <summary>
        /// Raw text from the last Reload that raised SettingsChanged; it starts null.
        /// </summary>
        private string _currentSettingsContent;

        public AgentSettingsStore(ISettingsFileStore settingsFileStore, ILogger logger, bool autoSave = true)
        {
            _settingsFileStore = settingsFileStore;
            _logger = logger;
            _autoSave = autoSave;
            // Loading in the constructor makes the store usable at once; a SettingsChanged raised
            // here has no subscribers yet.
            Reload();
        }

        public event EventHandler SettingsChanged;

        public void Reload()
        {
            var settings = _settingsFileStore.LoadFile(SettingsFileName);

            // A missing file (LoadFile returns null) and an empty file both end up here. The lookup
            // map is rebuilt and the event check further down runs on this path too.
            if (string.IsNullOrEmpty(settings))
            {
                _agentSettings = new AgentSettings();
                // With autoSave on, the fresh defaults are written to the file while settings
                // still holds the null or empty text. The next Reload then reads different text
                // and raises SettingsChanged.
                AutoSaveChanges();
            }
            else
            {
                try
                {
                    _agentSettings = JsonConvert.DeserializeObject<AgentSettings>(settings);
                }
                catch (JsonException e)
                {
                    // create new settings (that will also be saved to file) 
                    _agentSettings = new AgentSettings();
                    // Invalid JSON is replaced by defaults, and with autoSave on it is overwritten
                    // in the file before the exception is logged.
                    AutoSaveChanges();

                    _logger.LogException(e);
                }
            }

            // A default API key with no matching configuration gets a new enabled entry of type
            // Unknown with no identifier. It is added only in memory and reaches the file only if
            // a later save runs.
            if (_agentSettings.DefaultApiKey != null && !(_agentSettings.ProcessConfiguration.Any(
                c => c.ApiKey == _agentSettings.DefaultApiKey)))
            {
                // backfill default API key
                _agentSettings.ProcessConfiguration.Add(new ProcessConfiguration
                {
                    ApiKey = _agentSettings.DefaultApiKey,
                    Enabled = true,
                    ProcessType = ProcessType.Unknown
                });
            }

            // Rebuilt after the backfill, so the default key can be looked up too.
            UpdateApiKeyToProcessConfigurationMap();

            // Compares raw text rather than parsed values, so even a whitespace-only edit of the
            // file raises the event; handlers run before the stored text is updated.
            if (_currentSettingsContent != settings)
            {
                SettingsChanged?.Invoke(this, new EventArgs());
                _currentSettingsContent = settings;
            }
        }

        /// <summary>
        /// Single gate for automatic saves; with autoSave off, changes stay in memory until
        /// SaveChanges is called.
        /// </summary>
        private void AutoSaveChanges()
        {
            if (!_autoSave)
                return;

            SaveChanges();
        }

        public void SaveChanges()
        {
            // Serializes the whole model, including any backfilled default-key entry, and replaces
            // the file contents.
            string settings = JsonConvert.SerializeObject(_agentSettings, Formatting.Indented);
            _settingsFileStore.SaveFile(SettingsFileName, settings);
        }

        private void UpdateApiKeyToProcessConfigurationMap()
        {
            _apiKeyToProcessConfigurationMap.Clear();

            foreach (var processConfiguration in _agentSettings.ProcessConfiguration)
            {
                // Configurations with a null or empty API key stay out of the map.
                if(!string.IsNullOrEmpty(processConfiguration.ApiKey))
                {
                    _apiKeyToProcessConfigurationMap[processConfiguration.ApiKey] = processConfiguration;
                }
            }
        }

        public Guid AgentId => _agentSettings.AgentId;

        public string DefaultApiKey
        {
            get => _agentSettings.DefaultApiKey;
            set
            {
                // Reloading first pulls in the current file, so the save that follows writes the
                // file's latest state plus this one change; any unsaved in-memory changes are
                // discarded by the reload.
                Reload();

                _agentSettings.DefaultApiKey = value;
                AutoSaveChanges();
            }
        }

        public RegistrationStatus RegistrationStatus
        {
            get => _agentSettings.RegistrationStatus;
            set
            {
                // Same reload, change and save sequence as DefaultApiKey.
                Reload();

                _agentSettings.RegistrationStatus = value;
                AutoSaveChanges();
            }
        }

        public IProcessConfiguration GetConfiguration(string identifier)
        {
            // Matches on identifier alone across every process type and returns the first match in
            // list order.
            return _agentSettings.ProcessConfiguration.FirstOrDefault(c => c.Identifier == identifier);
        }

        public IProcessConfiguration GetConfigurationByApiKey(string apiKey)
        {
            // Uses the map rather than the list, so an unknown key yields null; a null key makes
            // Dictionary.TryGetValue throw ArgumentNullException.
            _apiKeyToProcessConfigurationMap.TryGetValue(apiKey, out var configuration);
            return configuration;
        }

        public IProcessConfiguration GetConfiguration(ProcessType processType, string identifier)
        {
            return _agentSettings.ProcessConfiguration.FirstOrDefault(c => c.ProcessType == processType && c.Identifier == identifier);
        }

        public IProcessConfiguration[] GetConfigurations(ProcessType processType)
        {
            return _agentSettings.ProcessConfiguration.Where(c => c.ProcessType == processType).Cast<IProcessConfiguration>().ToArray();
        }

        public IProcessConfiguration[] GetAllConfigurations()
        {
            return _agentSettings.ProcessConfiguration.Cast<IProcessConfiguration>().ToArray();
        }

        /// <summary>
        /// Finds or creates the entry by process type and identifier, then copies the API key,
        /// startup period and debug mode onto it; it neither saves nor refreshes the API key map.
        /// </summary>
        public void SetConfiguration(ProcessType processType, ProfilerConfiguration.IProfilerConfiguration configuration)
        {
            var configurationInSettings = _agentSettings.ProcessConfiguration.FirstOrDefault(c => c.ProcessType == processType && c.Identifier == configuration.Identifier);

            if (configurationInSettings == null)
            {
                configurationInSettings = new ProcessConfiguration { ProcessType = processType, Identifier = configuration.Identifier };
                _agentSettings.ProcessConfiguration.Add(configurationInSettings);
            }

            // API key is the only setting that is nullable in the model, so if it is null, do not propagate this change.
            if (configuration.ApiKey != null)
            {
                configurationInSettings.ApiKey = configuration.ApiKey;
            }

            configurationInSettings.SetStartupPeriod(configuration.StartupPeriod);
            configurationInSettings.SetDebugMode(configuration.DebugMode);
        }

        /// <summary>
        /// Passes the sampling method and its JSON form to the given configuration; nothing is
        /// saved here.
        /// </summary>
        public void SetSamplingConfiguration(IProcessConfiguration configuration, ISamplingSettings samplingSettings, IList<SamplingOverride> samplingOverrides)
        {
            configuration.SetSamplingSettings(samplingSettings.SamplingMethod, samplingSettings.GetJsonSettings(), samplingOverrides);
        }

        public void SetLiveBlacklists(IProcessConfiguration configuration, IEnumerable<LiveBlacklistConfiguration> liveBlacklists)
        {
            configuration.SetLiveBlacklists(liveBlacklists);
        }

        public void SetUserDefinedBlacklist(IProcessConfiguration configuration, IEnumerable<string> userDefinedBlacklist)
        {
            configuration.SetUserDefinedBlacklist(userDefinedBlacklist);
        }

        /// <summary>
        /// An unknown type and identifier pair leaves everything unchanged and saves nothing.
        /// </summary>
        public void SetEnabled(ProcessType processType, string identifier, bool enabled)
        {
            var configurationInSettings = _agentSettings.ProcessConfiguration.FirstOrDefault(c => c.ProcessType == processType && c.Identifier == identifier);

            if (configurationInSettings == null)
            {
                return;
            }


            configurationInSettings.Enabled = enabled;
            AutoSaveChanges();
        }

        public void SetSuspendedStatus(ProcessType processType, string identifier, bool suspended)
        {
            var configurationInSettings = _agentSettings.ProcessConfiguration.FirstOrDefault(c => c.ProcessType == processType && c.Identifier == identifier);

            if (configurationInSettings == null)
            {
                return;
            }

            configurationInSettings.Suspended = suspended;
            AutoSaveChanges();
        }

        /// <summary>
        /// An unknown type and identifier pair counts as not suspended.
        /// </summary>
        public bool IsSuspended(ProcessType processType, string identifier)
        {
            var configurationInSettings = _agentSettings.ProcessConfiguration.FirstOrDefault(c => c.ProcessType == processType && c.Identifier == identifier);

            if (configurationInSettings == null)
                return false;

            return configurationInSettings.Suspended;
        }

        /// <summary>
        /// Assigns a new random GUID, written to the file when autoSave is on.
        /// </summary>
        public void ResetAgentId()
        {
            _agentSettings.AgentId = Guid.NewGuid();

            AutoSaveChanges();
        }
    }
}
