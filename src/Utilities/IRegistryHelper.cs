/*
 * Declares the registry access the providers use: opening a key by path, reading a value, and
 * reading or rewriting a key's environment variables.
 */
using System.Collections.Generic;
using Microsoft.Win32;

namespace Mindscape.Elrolix.Agent.Common.Utilities
{
  public interface IRegistryHelper
  {
    RegistryKey GetRegistryKey(string keyPath);

    object GetRegistryValue(string keyPath, string keyName);

    Dictionary<string, string> GetEnvironmentVariables(IRegistryKeyWrapper key);

    void UpdateEnvironmentVariables(IRegistryKeyWrapper key, Dictionary<string, string> environmentVariables);
  }
}
