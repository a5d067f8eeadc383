/*
 * Exposes the yes-or-no check for running in Azure as an instance call.
 */
namespace Mindscape.Elrolix.Agent.Common.Configuration
{
  public interface IInAzureHelper
  {
    bool InAzure();
  }
}
