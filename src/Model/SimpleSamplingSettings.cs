using Newtonsoft.Json;

namespace Mindscape.Elrolix.Agent.Common.Model
{
  /// <summary>
  /// Keeps SampleAmount traces out of each bucket of SampleBucketSize traces.
  /// </summary>
  public class SimpleSamplingSettings : ISamplingSettings
  {
    public DataSamplingMethod SamplingMethod => DataSamplingMethod.Simple;

    public int SampleBucketSize { get; set; }

    public int SampleAmount { get; set; }

    /// <summary>
    /// For example "5 of every 10 traces".
    /// </summary>
    public string Description => $"{SampleAmount} of every {SampleBucketSize} traces";

    public string GetJsonSettings()
    {
      return JsonConvert.SerializeObject(new { SampleBucketSize, SampleAmount });
    }
  }
}
