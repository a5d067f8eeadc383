/*
 * Holds what the agent reports about itself. Fields missing from the JSON keep the Unknown
 * defaults set here.
 */
using System;
using Mindscape.Elrolix.Agent.Common.Model;

namespace Mindscape.Elrolix.Agent.Common.Agent
{
  public class AgentInformation
  {
    public AgentInformation()
    {
      Status = RegistrationStatus.Unknown;
      ApiEndpoint = "Unknown";
    }

    public string ApiEndpoint { get; set; }
    public Version Version { get; set; }
    public RegistrationStatus Status { get; set; }
  }
}
