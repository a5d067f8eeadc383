namespace Mindscape.Elrolix.Agent.Common.Model
{
  /// <summary>
  /// Sampling disabled: every trace is kept.
  /// </summary>
  public class NoSamplingSettings : ISamplingSettings
  {
    public DataSamplingMethod SamplingMethod => DataSamplingMethod.None;

    public string Description => "Every trace";

    public string GetJsonSettings()
    {
      return "{}";
    }
  }
}
