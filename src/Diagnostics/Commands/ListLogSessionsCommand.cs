/*
 * Prints every stored diagnostic session as a tab-separated table of number, id and creation time.
 * If the manager returns no sessions, it prints a single message instead.
 */
using System.Linq;
using Mindscape.Elrolix.Agent.Common.Cli;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Commands
{
  public class ListLogSessionsCommand : CommandBase
  {
    private readonly ILoggingSessionManager _loggingSessionManager;

    private readonly IOutputLogger _outputLogger;
    public const string CommandName = "list-diagnostics";
    public const string Description = "List all diagnostic sessions.";

    public ListLogSessionsCommand(ILoggingSessionManager loggingSessionManager, IOutputLogger outputLogger)
    {
      _loggingSessionManager = loggingSessionManager;
      _outputLogger = outputLogger;
    }

    public override string[] ExampleUsages => new[]
    {
      $"rgc.exe -{CommandName}"
    };

    public override bool HandlesCommand(CommandLineParser cmd)
    {
      return cmd.Has(CommandName);
    }

    public override void Execute()
    {
      var sessions = _loggingSessionManager.ListSessions();
      // A null list and an empty one both print the no-sessions message.
      if (sessions == null || !sessions.Any())
      {
        _outputLogger.WriteLine("No diagnostic sessions found.");
        return;
      }

      // With three sessions this prints "Found 3 session(s):", followed by a blank line and the
      // header.
      _outputLogger.WriteLine($"Found {sessions.Count} session(s):");
      _outputLogger.WriteLine(string.Empty);
      _outputLogger.WriteLine("number\tid\t\tcreated");
      _outputLogger.WriteLine("======\t==\t\t=======");

      foreach (var session in sessions)
      {
        // Each row puts the number in brackets, e.g. [2], with the id and creation time after
        // tabs.
        _outputLogger.WriteLine($"[{session.SessionNumber}]\t{session.SessionId}\t{session.CreatedOn}");
      }
    }
  }
}
