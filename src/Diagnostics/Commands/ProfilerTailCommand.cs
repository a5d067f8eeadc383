/*
 * Streams the profiler's log output to the output logger. Execute builds a UdpReceiver from the
 * output logger and agent configuration, prints a start banner and runs the receiver; Complete
 * disposes it.
 */
using Mindscape.Elrolix.Agent.Common.Cli;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log.Profiler;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Commands
{
  public class ProfilerTailCommand : CommandBase
  {
    private readonly IOutputLogger _outputLogger;
    private readonly IAgentConfiguration _agentConfiguration;
    private UdpReceiver _receiver;

    public const string CommandName = "profilertail";
    public const string Description = "Run a log tail from the Profiler log stream";

    public ProfilerTailCommand(IOutputLogger outputLogger, IAgentConfiguration agentConfiguration)
    {
      _outputLogger = outputLogger;
      _agentConfiguration = agentConfiguration;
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
      // A new receiver is created on each Execute.
      _receiver = new UdpReceiver(_outputLogger, _agentConfiguration);
      _outputLogger.WriteLine("Starting tail session...");
      _outputLogger.WriteLine();

      _receiver.Execute();
    }

    public override void Complete()
    {
      // Needs Execute to have run, since the receiver is only created there.
      _receiver.Dispose();
    }
  }
}
