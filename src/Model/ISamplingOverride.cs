using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Common.Model
{
  /// <summary>
  /// Determines if a sampling override is activated for the specified trace
  /// </summary>
  public interface ISamplingOverride
  {
    bool IsMatching(DetailsBundle trace);
    string OverrideData { get; }
  }
}
