/*
 * Command names the connector sends to the agent as the first |-separated field of each message.
 * GetAgentInformation goes over the wire as GetAgentInfo, not as its constant name.
 */
namespace Mindscape.Elrolix.Agent.Common.Agent
{
  public class AgentCommand
  {
    public const string Status = "Status";
    public const string Register = "Register";
    public const string DeRegister = "DeRegister";
    public const string GetAgentInformation = "GetAgentInfo";
    public const string RefreshConfiguration = "RefreshConfiguration";
    public const string ReloadApiSettings = "ReloadApiSettings";
    public const string SetLogLevel = "SetLogLevel";
    public const string SetTraceFolder = "SetTraceFolder";
    public const string DebugDump = "DebugDump";
    public const string DebugStats = "DebugStats";
  }
}
