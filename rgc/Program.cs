using System;
using System.Configuration;
using System.Linq;
using Amazon.S3;
using Mindscape.Elrolix.Agent.Common.Agent;
using Mindscape.Elrolix.Agent.Common.Cli;
using Mindscape.Elrolix.Agent.Common.Configuration;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Commands;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Tools.Rgc
{
  /// <summary>
  /// rgc.exe runs the first command that its arguments name, for example "rgc.exe -agenttail", and
  /// exits with that command's exit code.
  /// </summary>
  public static class Program
  {
    public static int Main(string[] args)
    {
      var cmd = new CommandLineParser(args);
      var logger = new ConsoleLogger(cmd.Has(CommandBase.DebugParameter));

      try
      {
        var configuration = ConfigurationFactory.GetAgentConfiguration(ConfigurationManager.AppSettings);
        var agentConnector = new AgentConnector(configuration.AgentManagementListeningPort, logger);
        // The S3 client takes its credentials, region and endpoint from the standard AWS variables.
        var loggingSessionManager = new LoggingSessionManager(configuration, agentConnector, () => new AmazonS3Client());
        var commands = new ICommand[]
        {
          new AgentTailCommand(cmd, logger, configuration),
          new ProfilerTailCommand(logger, configuration),
          new DebugDumpCommand(agentConnector, logger, cmd),
          new DebugStatsCommand(agentConnector, logger),
          new TraceTestCommand(logger),
          new LogCommand(loggingSessionManager, cmd, logger),
          new ListLogSessionsCommand(loggingSessionManager, logger),
          new DeleteSessionCommand(loggingSessionManager, cmd, logger),
          new UploadSessionCommand(loggingSessionManager, cmd, logger),
          new AutoLogCommand(loggingSessionManager, cmd, logger)
        };

        var command = commands.FirstOrDefault(c => c.HandlesCommand(cmd));
        if (command == null)
        {
          foreach (var usage in commands.SelectMany(c => c.ExampleUsages))
          {
            logger.WriteLine(usage);
          }
          return (int)ExitCode.InvalidParameter;
        }

        // Ctrl+C completes the command, which lets Execute return, instead of ending the process.
        Console.CancelKeyPress += (sender, eventArgs) =>
        {
          eventArgs.Cancel = true;
          command.Complete();
        };
        command.Execute();
        return (int)command.ExitCode;
      }
      catch (Exception exception)
      {
        logger.WriteException(exception);
        return (int)ExitCode.GeneralError;
      }
    }
  }
}
