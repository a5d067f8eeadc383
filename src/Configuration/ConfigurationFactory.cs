using System.Collections.Specialized;
using Mindscape.Elrolix.Agent.Common.Configuration.Impl;

namespace Mindscape.Elrolix.Agent.Common.Configuration
{
  public class ConfigurationFactory
  {
    /// <summary>
    /// The order of the sources sets priority: app settings, then Azure defaults, then Elrolix_
    /// environment variables, each overriding the ones before it.
    /// </summary>
    public static IAgentConfiguration GetAgentConfiguration(NameValueCollection appSettings, string elrolixClientApiKey = null)
    {
      var configurationBuilder = new AgentConfigurationBuilder(new EnvironmentWrapper())
        .AddSettings(appSettings);
      if (AzureConfigurationHelper.InAzure)
      {
        configurationBuilder = configurationBuilder.AddAzure();
      }
      configurationBuilder = configurationBuilder
        .AddEnvironmentVariables("Elrolix_")
        .AddApiKey(elrolixClientApiKey);
      return configurationBuilder.Build();
    }
  }
}
