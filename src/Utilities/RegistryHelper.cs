/*
 * Reads registry keys and values from a chosen hive and maintains a multi-string value named
 * Environment whose entries are "NAME=value" lines. GetEnvironmentVariables turns that value into
 * a dictionary. UpdateEnvironmentVariables merges new pairs into that dictionary and writes the
 * whole list back through the key wrapper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Mindscape.Elrolix.Agent.Common.Utilities
{
  public class RegistryHelper : IRegistryHelper
  {

    public static string EnvironmentRegistryKeyName = "Environment";

    private readonly RegistryHive _hive;

    public RegistryHelper(RegistryHive hive = RegistryHive.LocalMachine)
    {
      _hive = hive;
    }

    public RegistryKey GetRegistryKey(string keyPath)
    {
      // On a 64-bit OS this opens the 64-bit view, so a 32-bit process sees the native keys rather
      // than the redirected ones.
      var machineKey = RegistryKey.OpenBaseKey(_hive, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
      if (!string.IsNullOrEmpty(keyPath))
      {
        // Opens the subkey writable; OpenSubKey returns null when the path does not exist.
        return machineKey.OpenSubKey(keyPath, true);
      }
      return machineKey;
    }

    public object GetRegistryValue(string keyPath, string keyName)
    {
      using (var key = GetRegistryKey(keyPath))
      {
        // A missing key yields null instead of throwing.
        return key?.GetValue(keyName);
      }
    }

    public Dictionary<string, string> GetEnvironmentVariables(IRegistryKeyWrapper key)
    {
      // A missing value falls back to an empty array and thus an empty dictionary; the cast
      // assumes a multi-string value.
      var keyValuePairs = (string[])key.GetValue(EnvironmentRegistryKeyName, new string[] { });

      return ConvertKeyValuePairsToDictionary(keyValuePairs);
    }

    internal Dictionary<string, string> ConvertKeyValuePairsToDictionary(string[] keyValuePairs)
    {
      var result = new Dictionary<string, string>();

      if (keyValuePairs == null || keyValuePairs.Length == 0)
      {
        return result;
      }

      // Each entry splits at its first "=" only, so a value may hold "="; entries without "=" are
      // dropped, and the first of duplicate names wins.
      var splitKvp = keyValuePairs.Select(s => s.Split(new[] { '=' }, 2)).Where(s => s.Length == 2).ToList();

      foreach (var kvp in splitKvp)
      {
        if (!result.ContainsKey(kvp[0])) result.Add(kvp[0], kvp[1]);
      }

      return result;
    }

    public void UpdateEnvironmentVariables(IRegistryKeyWrapper key, Dictionary<string, string> environmentVariables)
    {
      var existing = GetEnvironmentVariables(key);

      foreach (var kvp in environmentVariables)
      {
        // Incoming values overwrite existing ones that have the same name.
        if (existing.ContainsKey(kvp.Key))
        {
          existing[kvp.Key] = kvp.Value;
        }
        else
        {
          existing.Add(kvp.Key, kvp.Value);
        }
      }

      // Entries with a null or empty value are dropped, so passing an empty value removes a
      // variable: existing {A=1,B=2} merged with {B=""} writes only "A=1".
      var normalized = existing.Where(kvp => !string.IsNullOrEmpty(kvp.Value)).Select(kvp => kvp.Key + "=" + kvp.Value).ToArray();

      if (normalized.Length == 0)
      {
        // When nothing remains, the value is deleted rather than written as an empty list.
        key.DeleteValue(EnvironmentRegistryKeyName);
      }
      else
      {
        key.SetValue(EnvironmentRegistryKeyName, normalized);
      }
    }
  }
}
