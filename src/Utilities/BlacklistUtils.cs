/*
 * Derives blacklist locations from the configured directory: the folder itself, or a per-key file
 * such as "abc.txt" for the key "ab/c+=".
 */
using System.IO;

namespace Mindscape.Elrolix.Agent.Common.Utilities
{
  public static class BlacklistUtils
  {
    public static string GetBlacklistFilePath(IAgentPathConfiguration configuration, string apiKey)
    {
      return Path.Combine(configuration.BlacklistDirectoryPath, ApiKeySanitizer.Sanitize(apiKey) + ".txt");
    }

    public static DirectoryInfo GetBlacklistFolder(IAgentPathConfiguration configuration)
    {
      return new DirectoryInfo(configuration.BlacklistDirectoryPath);
    }
  }
}
