/*
 * Removes every '/', '+' and '=' from a key, for use in blacklist file names; null becomes empty.
 */
using System;

namespace Mindscape.Elrolix.Agent.Common.Utilities
{
  public static class ApiKeySanitizer
  {
    public static string Sanitize(string input)
    {
      if (input == null)
      {
        return String.Empty;
      }

      return input.Replace("/", String.Empty).Replace("+", String.Empty).Replace("=", String.Empty);
    }
  }
}
