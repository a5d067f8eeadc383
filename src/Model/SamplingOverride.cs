namespace Mindscape.Elrolix.Agent.Common.Model
{
  /// <summary>
  /// A sampling override as the API hands it to the agent; it is stored with the process settings.
  /// </summary>
  public class SamplingOverride
  {
  }
}
