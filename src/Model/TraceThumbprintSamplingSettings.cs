using Newtonsoft.Json;

namespace Mindscape.Elrolix.Agent.Common.Model
{
  /// <summary>
  /// Keeps SampleAmount traces of each thumbprint in every interval of SampleIntervalAmount units of
  /// SampleIntervalOption.
  /// </summary>
  public class TraceThumbprintSamplingSettings : ISamplingSettings
  {
    public DataSamplingMethod SamplingMethod => DataSamplingMethod.Thumbprint;

    public int SampleAmount { get; set; }

    public int SampleIntervalAmount { get; set; }

    public SamplingOption SampleIntervalOption { get; set; }

    /// <summary>
    /// For example "1 of every 10 seconds".
    /// </summary>
    public string Description => $"{SampleAmount} of every {SampleIntervalAmount} {SampleIntervalOption.ToString().ToLowerInvariant()}";

    /// <summary>
    /// The interval option is written as a number.
    /// </summary>
    public string GetJsonSettings()
    {
      return JsonConvert.SerializeObject(new { SampleAmount, SampleIntervalAmount, SampleIntervalOption });
    }
  }
}
