/*
 * Turns a process configuration's sampling provider into concrete sampling settings by looking up
 * a builder function keyed by sampling method. Each builder reads the values it needs from the
 * provider and uses fixed defaults when a value is null or there is no provider at all. One shared
 * instance is created lazily by GetInstance.
 */
using System;
using System.Collections.Generic;
using Mindscape.Elrolix.Agent.Common.Model;
using Newtonsoft.Json;

namespace Mindscape.Elrolix.Agent.Common.Providers
{
    public class SamplingSettingsFactory
    {
        private static SamplingSettingsFactory _instance;

        public static SamplingSettingsFactory GetInstance()
        {
            // The first call creates the instance, and later calls return that same object.
            return _instance ?? (_instance = new SamplingSettingsFactory());
        }
        public const DataSamplingMethod DefaultSamplingMethod = DataSamplingMethod.Thumbprint;

        private readonly IDictionary<DataSamplingMethod, Func<ISamplingSettingsProvider, ISamplingSettings>> _allSettingsConstructors;

        private SamplingSettingsFactory()
        {
            // Each sampling method maps to the method that builds its settings; a method missing
            // from this map makes GetSettings throw KeyNotFoundException.
            _allSettingsConstructors = new Dictionary<DataSamplingMethod, Func<ISamplingSettingsProvider, ISamplingSettings>> {
                { DataSamplingMethod.None, CreateNoSamplingSettings },
                { DataSamplingMethod.Simple, CreateSimpleSamplingSettings },
                { DataSamplingMethod.Thumbprint, CreateTraceThumbprintSamplingSettings }
            };
        }

        /// <summary>
        /// Returns sampling settings based on config (if present) for a given data type, defaulting to TraceThumbprint if not specified.
        /// </summary>
        public ISamplingSettings GetSettings(IProcessConfiguration processConfiguration)
        {
            // A null configuration and a configuration without a provider both take the default
            // branch.
            var samplingProvider = processConfiguration?.GetSamplingSettingsProvider();
            // The default is Thumbprint built from a null provider, so every value falls back: one
            // sample per one interval of seconds.
            if (samplingProvider == null)
                return _allSettingsConstructors[DefaultSamplingMethod](null);

            return _allSettingsConstructors[samplingProvider.SamplingMethod](samplingProvider);
            
        }
        
        /// <summary>
        /// Ignores the provider, since this settings type reads no values.
        /// </summary>
        public NoSamplingSettings CreateNoSamplingSettings(ISamplingSettingsProvider samplingSettingsProvider)
        {
            return new NoSamplingSettings();
        }

        public SimpleSamplingSettings CreateSimpleSamplingSettings(ISamplingSettingsProvider samplingSettingsProvider)
        {
            // Missing values default to amount 5 and bucket size 10; a provider with only
            // SampleAmount 2 gives amount 2 and size 10.
            var amount = samplingSettingsProvider?.GetSamplingSetting<int>(SamplingSettingName.SampleAmount) ?? 5;
            var size = samplingSettingsProvider?.GetSamplingSetting<int>(SamplingSettingName.SampleBucketSize) ?? 10;

            return new SimpleSamplingSettings
            {
                SampleBucketSize = size,
                SampleAmount = amount
            };
        }

        public TraceThumbprintSamplingSettings CreateTraceThumbprintSamplingSettings(ISamplingSettingsProvider samplingSettingsProvider)
        {
            // The defaults are 1 sample per 1 interval of SamplingOption.Seconds.
            var amount = samplingSettingsProvider?.GetSamplingSetting<int>(SamplingSettingName.SampleAmount) ?? 1;
            var intervalAmount = samplingSettingsProvider?.GetSamplingSetting<int>(SamplingSettingName.SampleIntervalAmount) ?? 1;
            // The interval option is stored as an integer and cast to SamplingOption, and the cast
            // does not check that the number is a defined member.
            var intervalOption = (SamplingOption) (samplingSettingsProvider?.GetSamplingSetting<int>(SamplingSettingName.SampleIntervalOption) ?? (int) SamplingOption.Seconds);

            return new TraceThumbprintSamplingSettings
            {
                SampleAmount = amount,
                SampleIntervalAmount = intervalAmount,
                SampleIntervalOption = intervalOption,
            };
        }

    }
}
