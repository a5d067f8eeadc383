/*
 * Supplies the real process environment variables by calling System.Environment directly.
 */
using System;
using System.Collections;

namespace Mindscape.Elrolix.Agent.Common.Configuration.Impl
{
  public class EnvironmentWrapper : IEnvironment
  {
    public IDictionary GetEnvironmentVariables()
    {
      return Environment.GetEnvironmentVariables();
    }
  }
}
