/*
 * Holds a sampling method and an optional JSON string of sampling settings, and answers typed
 * lookups of single settings from that JSON. A null, unparseable or missing value comes back as
 * null rather than an exception, so callers apply their own defaults.
 */
using System;
using Mindscape.Elrolix.Agent.Common.Model;
using Newtonsoft.Json.Linq;

namespace Mindscape.Elrolix.Agent.Common.Providers
{
    public class JsonSamplingSettingsProvider : ISamplingSettingsProvider
    {
        private readonly JObject _samplingConfig;

        public JsonSamplingSettingsProvider(DataSamplingMethod samplingMethod, string samplingSettings)
        {
            SamplingMethod = samplingMethod;
            // A null string, or one that fails to parse, leaves _samplingConfig null, and every
            // lookup then returns null.
            if (samplingSettings != null)
            {
                try
                {
                    _samplingConfig = JObject.Parse(samplingSettings);
                }
                catch (Newtonsoft.Json.JsonException)
                {
                    // Swallow this specific exception as we do not want to propagate settings errors
                }
            }
        }

        public DataSamplingMethod SamplingMethod { get; }

        public T? GetSamplingSetting<T>(SamplingSettingName settingName) where T : struct
        {
            if (_samplingConfig == null)
                return null;

            try
            {
                JToken samplingSettingValue = null;
                // JSON property names come from the settings classes' property names, such as
                // SampleAmount; a setting name without a case here leaves the token null.
                switch (settingName)
                {
                    case SamplingSettingName.SampleAmount:
                        samplingSettingValue = _samplingConfig[nameof(TraceThumbprintSamplingSettings.SampleAmount)];
                        break;
                    case SamplingSettingName.SampleIntervalAmount:
                        samplingSettingValue = _samplingConfig[nameof(TraceThumbprintSamplingSettings.SampleIntervalAmount)];
                        break;
                    case SamplingSettingName.SampleBucketSize:
                        samplingSettingValue = _samplingConfig[nameof(SimpleSamplingSettings.SampleBucketSize)];
                        break;
                    case SamplingSettingName.SampleIntervalOption:
                        samplingSettingValue = _samplingConfig[nameof(TraceThumbprintSamplingSettings.SampleIntervalOption)];
                        break;
                }

                // Example: {"SampleAmount": 3} gives 3 for SampleAmount, and {"SampleAmount":
                // null} or a missing key gives null. A value such as "abc" read as int throws
                // FormatException and is also turned into null.
                return samplingSettingValue == null || samplingSettingValue.Type == JTokenType.Null ? (T?)null : samplingSettingValue.Value<T>();
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
