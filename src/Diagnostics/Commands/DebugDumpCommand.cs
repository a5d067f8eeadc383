/*
 * Asks the agent connector to dump its internal state to a folder and prints the text it returns.
 * The folder either stays local, and its path is printed, or is meant for upload.
 */
using System;
using System.IO;
using Mindscape.Elrolix.Agent.Common.Agent;
using Mindscape.Elrolix.Agent.Common.Diagnostics;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Commands
{
	// Use AgentConnector.DumpInternalState
	public class DebugDumpCommand : Cli.CommandBase
	{
		public const string CommandName = "debugdump";
		public const string Description = "Dumps debugging state for use with Elrolix Support";
		private readonly AgentConnector _agentConnector;
		private readonly IOutputLogger _logger;
		private readonly string _dumpFolder;
		private readonly bool _localMode;

		public DebugDumpCommand(AgentConnector agentConnector, IOutputLogger logger, CommandLineParserBase cmd)
		{
			_agentConnector = agentConnector;
			_logger = logger;
			// With no folder given, a random name is used under the temp path. A random file name
			// such as "abcdefgh.xyz" becomes "abcdefgh." after ChangeExtension with an empty
			// string, and "abcdefgh" once the dot is removed.
			_dumpFolder = cmd[CommandName].Value ?? Path.Combine(Path.GetTempPath(), Path.ChangeExtension(Path.GetRandomFileName(), string.Empty).Replace(".", string.Empty));
			_localMode = cmd.Has(LocalModeParameter);
		}

		public override string[] ExampleUsages { get { return new string[] { }; } }

		public override bool HandlesCommand(CommandLineParser cmd)
		{
			return cmd.Has(CommandName);
		}

		public override void Execute()
		{
			// Only local mode names the folder, since otherwise the dump goes to upload.
			if (_localMode)
			{
				_logger.WriteLine("Triggering dump of agent state to " + _dumpFolder);
			}
			else
			{
				_logger.WriteLine("Triggering dump of agent state to upload to Elrolix");
			}
			_logger.WriteLine(_agentConnector.DumpInternalState(_dumpFolder, _localMode));
		}
	}
}
