/*
 * Forwards value reads, writes and deletes to one RegistryKey, so RegistryHelper works against
 * IRegistryKeyWrapper; deleting an absent value does nothing instead of throwing.
 */
using Microsoft.Win32;

namespace Mindscape.Elrolix.Agent.Common.Utilities
{
  public class RegistryKeyWrapper : IRegistryKeyWrapper
  {
    private readonly RegistryKey _registryKey;

    public RegistryKeyWrapper(RegistryKey registryKey)
    {
      _registryKey = registryKey;
    }

    public object GetValue(string name, object defaultValue)
    {
      return _registryKey.GetValue(name, defaultValue);
    }

    public void SetValue(string name, object value)
    {
      _registryKey.SetValue(name, value);
    }

    public void DeleteValue(string name)
    {
      _registryKey.DeleteValue(name, false);
    }
  }
}
