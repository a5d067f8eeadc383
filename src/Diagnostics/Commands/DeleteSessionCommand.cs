/*
 * Deletes one stored diagnostic session, picked by id or number, and prints the result. The key
 * comes either straight from the caller or from the value after the delete-diagnostic switch.
 * Execute asks the session manager for it and deletes only a session that the lookup returns.
 */
using Mindscape.Elrolix.Agent.Common.Cli;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Commands
{
  public class DeleteSessionCommand : CommandBase
  {
    private readonly ILoggingSessionManager _loggingSessionManager;

    private readonly string _sessionIdOrIndex;
    private readonly IOutputLogger _outputLogger;

    public const string CommandName = "delete-diagnostic";
    public const string Description = "Delete a diagnostic session.";

    public DeleteSessionCommand(ILoggingSessionManager loggingSessionManager, string sessionIdOrIndex, IOutputLogger outputLogger = null)
    {
      _loggingSessionManager = loggingSessionManager;
      _sessionIdOrIndex = sessionIdOrIndex;

      // Falls back to a console logger when none is given; the parser-based constructor keeps
      // whatever logger it receives.
      _outputLogger = outputLogger ?? new ConsoleLogger(false);
    }

    public DeleteSessionCommand(ILoggingSessionManager loggingSessionManager, CommandLineParserBase cmd, IOutputLogger outputLogger)
    {
      _loggingSessionManager = loggingSessionManager;
      _outputLogger = outputLogger;
      _sessionIdOrIndex = cmd[CommandName].Value;
    }

    public override string[] ExampleUsages => new[]
    {
      $"rgc.exe -{CommandName} [<session id or number>]"
    };

    public override bool HandlesCommand(CommandLineParser cmd)
    {
      return cmd.Has(CommandName);
    }

    public override void Execute()
    {
      var session = _loggingSessionManager.GetSession(_sessionIdOrIndex);
      // An unknown key ends the command with a message, and ExitCode stays Success.
      if (session == null)
      {
        _outputLogger.WriteLine("Session not found.");
        return;
      }

      _loggingSessionManager.DeleteSession(session);
      _outputLogger.WriteLine($"Deleted session {session.SessionId}.");
    }
  }
}
