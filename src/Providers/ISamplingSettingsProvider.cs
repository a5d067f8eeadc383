using Mindscape.Elrolix.Agent.Common.Model;

namespace Mindscape.Elrolix.Agent.Common.Providers
{
    /// <summary>
    /// Stored sampling settings. A setting that is not stored gives null.
    /// </summary>
    public interface ISamplingSettingsProvider
    {
        DataSamplingMethod SamplingMethod { get; }

        T? GetSamplingSetting<T>(SamplingSettingName settingName) where T : struct;
    }
}
