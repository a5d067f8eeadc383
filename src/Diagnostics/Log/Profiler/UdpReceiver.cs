using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Log.Profiler
{
	/// <summary>
	/// Listens for the profiler's log stream, text datagrams sent to the trace multicast group, and
	/// writes each one as a line.
	/// </summary>
	public class UdpReceiver : IDisposable
	{
		private readonly IOutputLogger _outputLogger;
		private readonly UdpClient _client;
		private readonly IPAddress _multicastAddress;
		private readonly int _port;
		private bool _running = true;

		public UdpReceiver(IOutputLogger outputLogger, IAgentConfiguration configuration)
		{
			_outputLogger = outputLogger;
			_multicastAddress = configuration.TraceUdpMulticastAddress;
			_port = configuration.TraceUdpListeningPort;
			_client = new UdpClient();
		}

		/// <summary>
		/// Blocks until Dispose is called.
		/// </summary>
		public void Execute()
		{
			var targetEndPoint = new IPEndPoint(IPAddress.Any, _port);

			_client.ExclusiveAddressUse = false;
			_client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			_client.Client.Bind(targetEndPoint);
			_client.JoinMulticastGroup(_multicastAddress);

			while (_running)
			{
				try
				{
					var packetData = _client.Receive(ref targetEndPoint);
					_outputLogger.WriteLine("[{0}] {1}", DateTime.Now.ToString("HH:mm:ss.fff"), Encoding.UTF8.GetString(packetData));
				}
				catch (SocketException)
				{
					// Dispose closes the socket to end the receive.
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
