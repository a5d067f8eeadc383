/*
 * Supplies the environment variables, keyed by name, that the configuration builder reads.
 */
using System.Collections;

namespace Mindscape.Elrolix.Agent.Common.Configuration
{
  public interface IEnvironment
  {
    IDictionary GetEnvironmentVariables();
  }
}
