/*
 * Sends text commands to an agent listening on loopback TCP, opening a new connection for each
 * command. Every command method takes one static lock shared by all instances, so only one command
 * runs at a time through any connector. Commands that expect an answer read until the agent closes
 * the connection, then pass the text to a parser, either JSON deserialization or the raw string;
 * the others write and close without reading. A failed connection becomes a ConnectionError
 * result, a failed GenericResponse or nothing, depending on the method; the debug dump methods let
 * the SocketException propagate.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Mindscape.Elrolix.Agent.Common.Logging;
using Mindscape.Elrolix.Agent.Common.Model;
using Newtonsoft.Json;

namespace Mindscape.Elrolix.Agent.Common.Agent
{
  public class AgentConnector
  {
    private readonly ILogger _logger;
    private static object _commandLock = new Object();

    /// <summary>
    /// Port 2790 is used unless another is given. Without a logger, ReloadApiSettings still returns
    /// its failure response but logs nothing.
    /// </summary>
    public AgentConnector(int port = 2790, ILogger logger = null)
    {
      AgentPort = port;
      _logger = logger;
    }

    public int AgentPort { get; }
    public AgentInformation RegisterAgent()
    {
      lock (_commandLock)
      {
        return SendCommandAndReadAgentInformation(AgentCommand.Register);
      }
    }

    public AgentInformation DeRegisterAgent()
    {
      lock (_commandLock)
      {
        return SendCommandAndReadAgentInformation(AgentCommand.DeRegister);
      }
    }

    public AgentInformation GetAgentInformation()
    {
      lock (_commandLock)
      {
        return SendCommandAndReadAgentInformation(AgentCommand.GetAgentInformation);
      }
    }

    public void RefreshConfiguration()
    {
      lock (_commandLock)
      {
        SendCommand(AgentCommand.RefreshConfiguration);
      }
    }

    public GenericResponse ReloadApiSettings()
    {
      try
      {
        lock (_commandLock)
        {
          // Only socket failures become a failed response; a JSON parse failure is not caught
          // here.
          return SendCommandAndReadResult(AgentCommand.ReloadApiSettings, JsonConvert.DeserializeObject<GenericResponse>);
        }
      }
      catch (SocketException socketException)
      {
        _logger?.LogException(socketException);
        return new GenericResponse { Success = false, Message = socketException.Message };
      }
    }

    public void SetLogLevel(LogLevel logLevel)
    {
      lock (_commandLock)
      {
        SendCommand(AgentCommand.SetLogLevel, logLevel.ToString());
      }
    }

    public void SetTraceFolder(string traceFolder)
    {
      lock (_commandLock)
      {
        SendCommand(AgentCommand.SetTraceFolder, traceFolder);
      }
    }

    public string DumpInternalState(string dumpFolder, bool localOnly)
    {
      lock (_commandLock)
      {
        if (localOnly)
        {
          // With localOnly, "local" becomes a third field, e.g. DebugDump|C:\dumps|local.
          return SendCommandAndReadResult(AgentCommand.DebugDump, s => s, dumpFolder, "local");
        }
        return SendCommandAndReadResult(AgentCommand.DebugDump, s => s, dumpFolder);
      }
    }

    public string DumpStatistics()
    {
      lock (_commandLock)
      {
        return SendCommandAndReadResult(AgentCommand.DebugStats, s => s);
      }
    }

    private AgentInformation SendCommandAndReadAgentInformation(string commandText)
    {
      try
      {
        return SendCommandAndReadResult(commandText, JsonConvert.DeserializeObject<AgentInformation>);
      }
      catch (SocketException)
      {
        // A new object is returned, so every field other than Status keeps its constructor
        // default.
        return new AgentInformation { Status = RegistrationStatus.ConnectionError };
      }
    }

    private T SendCommandAndReadResult<T>(string commandText, Func<string, T> parseResponseFunc, params string[] arguments)
    {
      string response;
      // TcpClient's constructor connects at once, so an unreachable agent throws SocketException
      // here.
      using (var tcpClient = new TcpClient(IPAddress.Loopback.ToString(), AgentPort))
      {
        var networkStream = tcpClient.GetStream();
        WriteCommand(networkStream, commandText, arguments);

        // The response is read until the agent closes the connection, however many chunks it
        // arrives in.
        response = new System.IO.StreamReader(networkStream, Encoding.UTF8).ReadToEnd();
      }
      return parseResponseFunc(response);
    }

    private void SendCommand(string command, params string[] arguments)
    {
      try
      {
        // If connecting fails, the exception is swallowed and the caller gets no sign of it.
        using (var tcpClient = new TcpClient(IPAddress.Loopback.ToString(), AgentPort))
        {
          var networkStream = tcpClient.GetStream();
          WriteCommand(networkStream, command, arguments);
        }
      }
      catch (SocketException)
      {
      }
    }

    private void WriteCommand(System.IO.Stream stream, string command, params string[] arguments)
    {
      var commandText = command;
      if (arguments.Length != 0)
      {
        // Fields are joined with |, so SetLogLevel with Debug becomes SetLogLevel|Debug. A null
        // argument joins as an empty field.
        commandText = commandText + "|" + string.Join("|", arguments);
      }
      var bytes = Encoding.UTF8.GetBytes(commandText);
      stream.Write(bytes, 0, bytes.Length);
    }
  }
}
