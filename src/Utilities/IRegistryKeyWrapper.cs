namespace Mindscape.Elrolix.Agent.Common.Utilities
{
  /// <summary>
  /// The values of one registry key.
  /// </summary>
  public interface IRegistryKeyWrapper
  {
    object GetValue(string name, object defaultValue);

    void SetValue(string name, object value);

    void DeleteValue(string name);
  }
}
