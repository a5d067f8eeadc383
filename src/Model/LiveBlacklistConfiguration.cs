namespace Mindscape.Elrolix.Agent.Common.Model
{
  /// <summary>
  /// A live blacklist as the API hands it to the agent; it is stored with the process settings.
  /// </summary>
  public class LiveBlacklistConfiguration
  {
  }
}
