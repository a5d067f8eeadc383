/*
 * Agent configuration for Azure hosts: it keeps every base setting, and when logging it adds the
 * instance ACU reported by AzureConfigurationHelper.
 */
namespace Mindscape.Elrolix.Agent.Common
{
  using System.Collections.Specialized;
  using Logging;

  public class AzureConfiguration : AgentConfiguration
  {
    public AzureConfiguration(NameValueCollection appSettings, string elrolixClientApiKey)
      : base(appSettings, elrolixClientApiKey)
    {
    }

    public override void LogConfiguration(ILogger logger)
    {
      base.LogConfiguration(logger);

      int instanceAcu = AzureConfigurationHelper.DetermineInstanceACU();
      logger.LogDebug($"InstanceACU: {instanceAcu}");
    }
  }
}
