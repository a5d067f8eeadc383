/*
 * A command-line command that tails trace traffic from the profiler agent. Execute picks a
 * receiver from the transmission mode, prints a short banner and then runs the receiver's Execute,
 * which blocks while it receives. Complete disposes that receiver, so Execute must have run first.
 */
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Commands
{
	public class AgentTailCommand : Cli.CommandBase
	{
		public const string CommandName = "agenttail";
		public const string Description = "Run a log tail from the Profiler agent stream";
		private const string RawParameter = "raw";
		private readonly bool _rawMode;
		private readonly bool _recordMode;
		private readonly IAgentConfiguration _agentConfiguration;
		private readonly NetworkTransmissionMode _mode;
		private readonly IOutputLogger _outputLogger;
		private Log.Agent.ILoggingTraceReceiver _receiver;

		public AgentTailCommand(NetworkTransmissionMode mode, bool rawMode, bool recordMode, IOutputLogger outputLogger, IAgentConfiguration agentConfiguration)
		{
			_rawMode = rawMode;
			_recordMode = recordMode;
			_outputLogger = outputLogger;
			_agentConfiguration = agentConfiguration;
			_mode = mode;
		}

		public AgentTailCommand(CommandLineParserBase cmd, IOutputLogger outputLogger, IAgentConfiguration agentConfiguration)
		{
			bool raw = false;
			// If the value is missing or is not text such as "true", TryParse sets raw to false,
			// so raw mode stays off.
			if (cmd.Has(RawParameter))
			{
				bool.TryParse(cmd[RawParameter].Value, out raw);
			}
			_rawMode = raw;
			_outputLogger = outputLogger;
			_agentConfiguration = agentConfiguration;

			// The transport comes from the agent configuration, not from the command line.
			_mode = agentConfiguration.NetworkTransmissionMode;
		}

		public override string[] ExampleUsages { get { return new[] { "rgc.exe -agenttail [-raw]" }; } }

		public override bool HandlesCommand(CommandLineParser cmd)
		{
			return cmd.Has(CommandName);
		}

		public override void Execute()
		{
			// UDP listens on the configured multicast address, named pipes use a fixed pipe name,
			// and file transport watches the configured command stream folder.
			switch (_mode)
			{
				case NetworkTransmissionMode.Udp:
					_receiver = new Log.Agent.UdpReceiver(_rawMode, _recordMode, _outputLogger, _agentConfiguration);
					break;

				case NetworkTransmissionMode.NamedPipe:
					_receiver = new Log.Agent.PipeReceiver("ElrolixAgent_v1", _rawMode, _recordMode, _outputLogger);
					break;

				case NetworkTransmissionMode.File:
					_receiver = new Log.Agent.FileReceiver(_agentConfiguration.ProfilerCommandStreamFilePath, _rawMode, _recordMode, _outputLogger);
					break;
			}
			
			_outputLogger?.WriteLine("Starting tail session...");
			
			if (_rawMode)
			{
				_outputLogger?.WriteLine("Note: Raw traffic will be included");
			}

			_outputLogger?.WriteLine();
			// The receiver keeps receiving here until Complete disposes it.
			_receiver.Execute();
		}

		public override void Complete()
		{
			// Disposing makes the receiver's loop stop. For UDP it also closes the socket, which
			// ends the blocked receive.
			_receiver.Dispose();
		}
	}
}
