/*
 * Names of the sampling settings, with Unknown as the default value 0.
 */
namespace Mindscape.Elrolix.Agent.Common.Model
{
  public enum SamplingSettingName
  {
    Unknown,
    SampleAmount,
    SampleBucketSize,
    SampleIntervalOption,
    SampleIntervalAmount
  }
}
