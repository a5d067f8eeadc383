/*
 * Contract that every command-line command follows, plus the process exit codes: 0 for success, 1
 * for a general error, 2 for a non-privileged user, then codes in tens for parameter, process,
 * connection and authorization failures.
 */
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Agent.Common.Cli
{
  public interface ICommand
  {
    string[] ExampleUsages { get; }
    ExitCode ExitCode { get; }
    bool HandlesCommand(CommandLineParser cmd);
    void Execute();
    void Complete();
  }

  public enum ExitCode
  {
    Success = 0,
    GeneralError = 1,
    NonPrivilegedUser = 2,
    InvalidParameter = 10,
    CannotProfileSpecifiedProcessType = 20,
    ProcessNotFound = 30,
    FailedToConnectToAgentProcess = 40,
    FailedToConnectToElrolixApi = 50,
    ElrolixApiNotAuthorized = 60
  }
}
