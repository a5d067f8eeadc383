/*
 * Sampling units: a count of traces, or seconds, minutes or hours.
 */
namespace Mindscape.Elrolix.Agent.Common.Model
{
  public enum SamplingOption
  {
    Traces,
    Seconds,
    Minutes,
    Hours
  }
}
