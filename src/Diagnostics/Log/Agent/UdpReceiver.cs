/*
 * Receives UDP multicast datagrams on port 2799 from the configured group and passes each one to
 * HandlePayload. The loop runs until Dispose clears the flag and closes the client.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Log.Agent
{
	public class UdpReceiver : LoggingReceiverBase, ILoggingTraceReceiver
	{
		private const int LOG_AGENT_PORT = 2799;
		private readonly UdpClient _client;
		private readonly IPAddress _multicastAddress;
		private bool _running = true;

		public UdpReceiver(bool rawMode, bool recordMode, IOutputLogger outputLogger, IAgentConfiguration configuration)
			: base(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Recordings"), outputLogger, rawMode, recordMode)
		{
			_multicastAddress = configuration.TraceUdpMulticastAddress;
			_client = new UdpClient();
		}

		public void Execute()
		{
			var targetEndPoint = new IPEndPoint(IPAddress.Any, LOG_AGENT_PORT);

			// Address reuse lets more than one listener on the machine bind the same port and
			// receive the same multicast traffic.
			_client.ExclusiveAddressUse = false;
			_client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			_client.Client.Bind(targetEndPoint);
			_client.JoinMulticastGroup(_multicastAddress);

			InitializeRecording();

			while (_running)
			{
				try
				{
					// Receive blocks, and it overwrites targetEndPoint with the sender's address.
					var packetData = _client.Receive(ref targetEndPoint);
					HandlePayload(packetData);
				}
				catch (SocketException)
				{
					// Dispose closes the client while Receive is blocked. A socket error raised
					// after that is swallowed; one raised during normal running is rethrown.
					if (_running)
					{
						throw;
					}
				}
			}
		}

		public void Dispose()
		{
			_running = false;
			_client?.Close();
		}
	}
}
