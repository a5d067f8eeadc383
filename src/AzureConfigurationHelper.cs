using System;

namespace Mindscape.Elrolix.Agent.Common
{
  /// <summary>
  /// Facts about an Azure App Service instance, read from the variables that Azure sets for it.
  /// </summary>
  public static class AzureConfigurationHelper
  {
    /// <summary>
    /// Azure App Service sets WEBSITE_SITE_NAME for every site it runs.
    /// </summary>
    public static bool InAzure
    {
      get { return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBSITE_SITE_NAME")); }
    }

    public static string GetHomeDirectory()
    {
      return Environment.GetEnvironmentVariable("HOME");
    }

    /// <summary>
    /// The instance's ACU rating from its pricing tier (WEBSITE_SKU): 210 per core on PremiumV2, and
    /// 100 per core on Basic, Standard and every other tier.
    /// </summary>
    public static int DetermineInstanceACU()
    {
      var acuPerCore = string.Equals(Environment.GetEnvironmentVariable("WEBSITE_SKU"), "PremiumV2", StringComparison.OrdinalIgnoreCase) ? 210 : 100;
      return Environment.ProcessorCount * acuPerCore;
    }
  }
}
