/*
 * Serves one connected pipe client on its own thread. Each read goes through HandlePayload until
 * the client disconnects or Close clears the running flag. The pipe is closed when the loop exits.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Log.Agent
{
	public class PipeClientWorker : LoggingReceiverBase, IDisposable
	{
		private const int BufferSize = 65536;
		private readonly NamedPipeServerStream _pipe;
		private bool _running;
		private byte[] _receiveBuffer = new byte[BufferSize];

		public PipeClientWorker(NamedPipeServerStream pipe, bool rawMode, bool recordMode, string outputFolder, IOutputLogger outputLogger)
			: base(outputFolder, outputLogger, rawMode, recordMode)
		{
			_pipe = pipe;
		}

		public void Execute()
		{
			_running = true;

			InitializeRecording();

			while (_running)
			{
				if (!_pipe.IsConnected)
				{
					Logger?.WriteLine("Client has disconnected");
					break;
				}

				// Read blocks until data arrives, so a Close call takes effect only after the next
				// read returns.
				var bytesRead = _pipe.Read(_receiveBuffer, 0, BufferSize);

				if (bytesRead == 0)
				{
					// Nothing to handle yet, pause for a moment
					Thread.Sleep(100);
				}
				else
				{
					// Only the bytes actually read are copied out, because the shared buffer keeps
					// leftovers from earlier reads.
					var trimmedData = new byte[bytesRead];
					Array.Copy(_receiveBuffer, 0, trimmedData, 0, bytesRead);
					HandlePayload(trimmedData);
				}
			}

			Logger?.WriteLine("Pipe is closing");
			_pipe.Close();
		}

		public void Close()
		{
			_running = false;
		}

		public void Dispose()
		{
			_pipe.Dispose();
		}
	}
}
