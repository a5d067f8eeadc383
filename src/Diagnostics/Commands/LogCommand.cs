/*
 * Runs a diagnostic logging session that can end on its own after a set time. Execute creates the
 * session through the manager, arms a System.Timers.Timer when the length is positive, and then
 * starts the session. Complete stops and disposes the timer, then ends and disposes the session.
 * Complete is reached either from the timer or from the caller, and it needs Execute to have run
 * first because it uses the created session.
 */
using System;
using System.Timers;
using Mindscape.Elrolix.Agent.Common.Cli;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Commands
{
  public class LogCommand : CommandBase
  {
    private readonly ILoggingSessionManager _loggingSessionManager;
    private readonly TimeSpan _logSessionLength;

    private readonly IOutputLogger _outputLogger;
    private ILoggingSession _loggingSession;
    private Timer _sessionTimer;

    public const string CommandName = "start-diagnostic";
    public const string Description = "Start a logging and diagnostic session.";

    public LogCommand(ILoggingSessionManager loggingSessionManager, TimeSpan logSessionLength, IOutputLogger outputLogger)
    {
      _loggingSessionManager = loggingSessionManager;
      _logSessionLength = logSessionLength;
      _outputLogger = outputLogger;
    }

    public LogCommand(ILoggingSessionManager loggingSessionManager, CommandLineParserBase cmd, IOutputLogger outputLogger)
    {
      _loggingSessionManager = loggingSessionManager;
      _outputLogger = outputLogger;
      var logSessionLengthSeconds = 0;
      // A missing or non-numeric value leaves 0 seconds, which means no timer; "30" gives a
      // 30-second session.
      int.TryParse(cmd[CommandName].Value, out logSessionLengthSeconds);
      _logSessionLength = TimeSpan.FromSeconds(logSessionLengthSeconds);
    }

    /// <summary>
    /// Null until Execute has created the session.
    /// </summary>
    internal ILoggingSession LoggingSession => _loggingSession;

    public override string[] ExampleUsages => new[]
    {
      $"rgc.exe -{CommandName} [<session length in seconds>]"
    };

    public override bool HandlesCommand(CommandLineParser cmd)
    {
      return cmd.Has(CommandName);
    }

    public override void Execute()
    {
      _outputLogger.WriteLine("Starting diagnostics session.");
      _loggingSession = _loggingSessionManager.CreateNewSession(_outputLogger);

      if (_logSessionLength.TotalSeconds > 0)
      {
        _outputLogger.WriteLine($"Session set to auto-complete after {_logSessionLength.TotalSeconds} seconds.");
        // The interval is in milliseconds, so 30 seconds becomes 30000.
        _sessionTimer = new Timer(_logSessionLength.TotalMilliseconds);
        // Elapsed fires on a thread-pool thread, so Complete then runs off the caller's thread.
        _sessionTimer.Elapsed += (sender, args) => { Complete(); };
        _sessionTimer.Start();
      }

      _loggingSession.Start();
    }

    public override void Complete()
    {
      _sessionTimer?.Stop();
      _sessionTimer?.Dispose();
      _loggingSession.End();
      _loggingSession.Dispose();
    }
  }
}
