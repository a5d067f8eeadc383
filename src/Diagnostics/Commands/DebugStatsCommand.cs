/*
 * Fetches statistics text from the agent connector and writes it to the output logger unchanged.
 */
using Mindscape.Elrolix.Agent.Common.Agent;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Commands
{
	public class DebugStatsCommand : Cli.CommandBase
	{
		public const string CommandName = "debugstats";
		public const string Description = "Dumps stats for use with Elrolix Support";
		private readonly AgentConnector _agentConnector;
		private readonly IOutputLogger _logger;

		public DebugStatsCommand(AgentConnector agentConnector, IOutputLogger logger)
		{
			_agentConnector = agentConnector;
			_logger = logger;
		}

		public override string[] ExampleUsages { get { return new string[] { }; } }

		public override bool HandlesCommand(CommandLineParser cmd)
		{
			return cmd.Has(CommandName);
		}

		public override void Execute()
		{
			// The connector produces the whole report; this command only prints it.
			var statsInfo = _agentConnector.DumpStatistics();
			_logger.WriteLine(statsInfo);
		}
	}
}
