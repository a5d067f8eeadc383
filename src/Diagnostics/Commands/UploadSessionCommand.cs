/*
 * Uploads one stored diagnostic session and then deletes it locally. Execute finds the session by
 * id or number, has the manager build a package when none exists, checks the abort flag, uploads
 * while printing progress, and deletes the session. Complete only sets that flag, so it stops the
 * command only if called before the check; an upload already started runs to the end.
 */
using Amazon.S3.Model;
using Mindscape.Elrolix.Agent.Common.Cli;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Commands
{
  public class UploadSessionCommand : CommandBase
  {
    private bool _abort;

    private readonly ILoggingSessionManager _loggingSessionManager;

    private readonly string _sessionIdOrIndex;
    private readonly IOutputLogger _outputLogger;

    public const string CommandName = "upload-diagnostic";
    public const string Description = "Upload a diagnostic session to Elrolix.";

    public UploadSessionCommand(ILoggingSessionManager loggingSessionManager, string sessionIdOrIndex, IOutputLogger outputLogger)
    {
      _loggingSessionManager = loggingSessionManager;
      _sessionIdOrIndex = sessionIdOrIndex;
      _outputLogger = outputLogger;
    }

    public UploadSessionCommand(ILoggingSessionManager loggingSessionManager, CommandLineParserBase cmd, IOutputLogger outputLogger)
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
      if (session == null)
      {
        _outputLogger.WriteLine("Session not found.");
        return;
      }

      if (session.SessionPackage == null)
      {
        _outputLogger.WriteLine("Creating session package for " + session.SessionId + ".");
        _loggingSessionManager.ConvertSessionToPackage(session);
        // The manager is expected to set SessionPackage on the same object. A null or non-existent
        // package ends the command before any upload.
        if (session.SessionPackage == null || !session.SessionPackage.Exists)
        {
          _outputLogger.WriteLine("Failed to create the session package.");
          return;
        }
      }
      else
      {
        _outputLogger.WriteLine("Session package for " + session.SessionId + " already exists.");
      }

      // A Complete call made during lookup or packaging skips both the upload and the deletion.
      if (_abort)
      {
        return;
      }

      // Sizes use decimal megabytes and the N format, so 2,500,000 bytes prints as 2.50Mb.
      var lengthInMb = session.SessionPackage.Length / 1000000.0;
      _outputLogger.WriteLine($"Uploading session {session.SessionId} to Elrolix ({lengthInMb:N}Mb).");
      _loggingSessionManager.UploadSession(session, (TransferProgressArgs progress) =>
      {
        // Each progress report prints the percentage done and the megabytes sent so far.
        _outputLogger.WriteLine($"Uploading {progress.PercentDone}% - {(progress.TransferredBytes/1000000.0):N}Mb");
      });
      _outputLogger.WriteLine("Session uploaded successfully.");

      // Deletion runs only if UploadSession returns without throwing; an exception leaves the
      // session stored.
      _loggingSessionManager.DeleteSession(session);
      _outputLogger.WriteLine("Session deleted.");
    }

    public override void Complete()
    {
      _outputLogger.WriteLine("Ending upload operation...");
      _abort = true;
    }
  }
}
