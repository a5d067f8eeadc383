/*
 * The three directory paths the agent uses, for logs, settings and blacklists.
 */
namespace Mindscape.Elrolix.Agent.Common
{
  public interface IAgentPathConfiguration
  {
    string LogDirectoryPath { get; }
    string SettingsDirectoryPath { get; }
    string BlacklistDirectoryPath { get; }
  }
}
