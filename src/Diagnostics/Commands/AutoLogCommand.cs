/*
 * Runs a diagnostic logging session for a fixed length of time and then uploads it. Execute
 * creates the session and arms a timer set to that length. When the timer fires it calls Complete,
 * which stops the timer and ends and disposes the session. An upload command is then run for the
 * session's id.
 */
using System;
using System.Timers;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Commands
{
	public class AutoLogCommand : Cli.CommandBase
	{
		public const string CommandName = "auto-diagnostic";
		public const string Description = "Start a logging and diagnostic session and upload the results to Elrolix when complete.";

		private readonly ILoggingSessionManager _loggingSessionManager;
		private readonly TimeSpan _logSessionLength;
		private readonly IOutputLogger _outputLogger;
		private Timer _sessionTimer;

		internal ILoggingSession LoggingSession { get; private set; }

		public AutoLogCommand(ILoggingSessionManager loggingSessionManager, TimeSpan logSessionLength, IOutputLogger outputLogger)
		{
			_loggingSessionManager = loggingSessionManager;
			_logSessionLength = logSessionLength;
			_outputLogger = outputLogger;
		}

		public AutoLogCommand(ILoggingSessionManager loggingSessionManager, CommandLineParserBase cmd, IOutputLogger outputLogger)
		{
			_loggingSessionManager = loggingSessionManager;
			_outputLogger = outputLogger;

			int length = 0;
			// A missing value or one that is not an integer leaves length at 0.
			int.TryParse(cmd[CommandName].Value, out length);

			// For example, "-auto-diagnostic 60" gives a 60 second session. "abc", "0" and "-5"
			// all fall back to 300 seconds.
			if (length <= 0)
			{
				// Default session length
				length = 300;
			}

			_logSessionLength = TimeSpan.FromSeconds(length);
		}

		public override string[] ExampleUsages { get { return new[] { "rgc.exe -auto-diagnostic <session length in seconds>" }; } }

		public override bool HandlesCommand(CommandLineParser cmd)
		{
			return cmd.Has(CommandName);
		}

		public override void Execute()
		{
			_outputLogger.WriteLine("Starting diagnostics session.");
			LoggingSession = _loggingSessionManager.CreateNewSession(_outputLogger);
			_outputLogger.WriteLine($"Session set to auto-complete after {_logSessionLength.TotalSeconds} seconds.");

			// System.Timers.Timer takes milliseconds, so 300 seconds becomes 300000.0. Its Elapsed
			// event runs on a thread-pool thread, not on this one.
			_sessionTimer = new Timer(_logSessionLength.TotalMilliseconds);

			_sessionTimer.Elapsed += (sender, args) =>
			{
				Complete();
			};
			// The timer is started before the session, so the countdown covers the whole session.
			_sessionTimer.Start();
			LoggingSession.Start();

			var uploadCommand = new UploadSessionCommand(_loggingSessionManager, LoggingSession.SessionId, _outputLogger);
			// Start returns only once Complete, from the timer or Ctrl+C, has ended and disposed the
			// session, so the whole session is uploaded.
			uploadCommand.Execute();
		}

		public override void Complete()
		{
			// Stopping the timer first keeps it from firing again, because the timer repeats by
			// default.
			_sessionTimer?.Stop();
			_sessionTimer?.Dispose();
			LoggingSession.End();
			LoggingSession.Dispose();
		}
	}
}
