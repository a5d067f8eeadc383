namespace Mindscape.Elrolix.APM.Messages.Binary
{
  /// <summary>
  /// A trace as the agent hands it to sampling overrides.
  /// </summary>
  public class DetailsBundle
  {
  }
}
