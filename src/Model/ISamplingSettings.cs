namespace Mindscape.Elrolix.Agent.Common.Model
{
  /// <summary>
  /// Defines a generic interface for managing sampling settings
  /// </summary>
  public interface ISamplingSettings
  {
    /// <summary>
    /// The type of sampling to use
    /// </summary>
    DataSamplingMethod SamplingMethod { get; }

    /// <summary>
    /// A user-friendly string describing the settings being applied
    /// </summary>
    string Description { get; }

    /// <summary>
    /// Returns the JSON string representation of the configured sampling settings
    /// </summary>
    string GetJsonSettings();
  }
}
