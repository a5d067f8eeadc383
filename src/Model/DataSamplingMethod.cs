namespace Mindscape.Elrolix.Agent.Common.Model
{
  /// <summary>
  /// Defines how to sample from an unknown set of data
  /// </summary>
  public enum DataSamplingMethod
  {
    None = 0,           //Sampling disabled
    Simple = 1,
    Thumbprint = 2
  }
}
