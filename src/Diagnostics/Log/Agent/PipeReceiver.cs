/*
 * Accepts named-pipe connections in a loop. Each client gets a PipeClientWorker on a new thread.
 * The workers are kept so Dispose can close and dispose every one of them.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Log.Agent
{
	public class PipeReceiver : ILoggingTraceReceiver
	{
		private const int BufferSize = 8192;
		private readonly string _pipeName;
		private readonly bool _rawMode;
		private readonly bool _recordMode;
		private readonly IOutputLogger _outputLogger;
		private bool _running;
		private readonly ConcurrentBag<PipeClientWorker> _clients = new ConcurrentBag<PipeClientWorker>();

		public PipeReceiver(string pipeName, bool rawMode, bool recordMode, IOutputLogger outputLogger)
		{
			_pipeName = pipeName;
			_rawMode = rawMode;
			_recordMode = recordMode;
			_outputLogger = outputLogger;
		}

		public void Execute()
		{
			// Set the authorized user of the pipe as the current user
			string recordingOutputFolder;
			PipeSecurity ps;
			// This instance exists only to copy the default access control for the pipe name, and
			// it is disposed before any real server instance is made.
			using (var tempServer = new NamedPipeServerStream(_pipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances))
			{
				ps = tempServer.GetAccessControl();
			}

			// Also allow any user to write to this pipe
			ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.Write, AccessControlType.Allow));

			recordingOutputFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Recordings");

			_running = true;

			while (_running)
			{
				// Each loop creates a new server instance, so another client can connect while
				// earlier ones are still being served.
				var server = new NamedPipeServerStream(_pipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Message, PipeOptions.None, BufferSize, BufferSize, ps);

				// This blocks, so the running flag is checked again only after a client connects.
				server.WaitForConnection();

				var worker = new PipeClientWorker(server, _rawMode, _recordMode, recordingOutputFolder, _outputLogger);

				_clients.Add(worker);
				_outputLogger?.WriteLine("Pipe client connected");
				new Thread(worker.Execute).Start();
			}
		}

		public void Dispose()
		{
			_running = false;

			foreach (var client in _clients)
			{
				client.Close();
				client.Dispose();
			}
		}
	}
}
