/*
 * Forwards the in-Azure check to the static AzureConfigurationHelper property.
 */
namespace Mindscape.Elrolix.Agent.Common.Configuration
{
  public class InAzureHelper : IInAzureHelper
  {
    public bool InAzure()
    {
      return AzureConfigurationHelper.InAzure;
    }
  }
}
