// Stand-in for the agent service, which is not part of this code: a console program that answers
// the text commands AgentConnector sends, so that rgc and the library's callers can be run against
// it. It listens on 127.0.0.1 at the configured AgentManagementListeningPort, reads one command per
// connection and answers as AgentConnector reads the answer. It keeps the registration status in an
// AgentSettingsStore in SettingsDirectoryPath and talks to no Elrolix server.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Common.Agent;
using Mindscape.Elrolix.Agent.Common.Configuration;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Agent.Common.Logging;
using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix.Agent.Common.Providers;
using Newtonsoft.Json;

namespace Mindscape.Elrolix.Agent.StandIn
{
  public static class Program
  {
    private static readonly Dictionary<string, int> CommandCounts = new Dictionary<string, int>();
    private static IAgentConfiguration _configuration;
    private static AgentSettingsStore _settingsStore;

    public static void Main()
    {
      _configuration = ConfigurationFactory.GetAgentConfiguration(ConfigurationManager.AppSettings);
      _settingsStore = new AgentSettingsStore(new SettingsFileStore(_configuration.SettingsDirectoryPath), new ConsoleLogger(false));

      var listener = new TcpListener(IPAddress.Loopback, _configuration.AgentManagementListeningPort);
      listener.Start();
      Console.WriteLine("Stand-in agent listening on 127.0.0.1:" + _configuration.AgentManagementListeningPort);

      while (true)
      {
        using (var client = listener.AcceptTcpClient())
        {
          var stream = client.GetStream();
          var buffer = new byte[client.ReceiveBufferSize];
          var length = stream.Read(buffer, 0, buffer.Length);
          var command = Encoding.UTF8.GetString(buffer, 0, length);
          Console.WriteLine("Received " + command);

          var response = Answer(command.Split('|'));
          if (response != null)
          {
            var responseBytes = Encoding.UTF8.GetBytes(response);
            stream.Write(responseBytes, 0, responseBytes.Length);
          }
        }
      }
    }

    /// <summary>
    /// Gives null for the commands that AgentConnector sends without reading an answer.
    /// </summary>
    private static string Answer(string[] command)
    {
      CommandCounts.TryGetValue(command[0], out var count);
      CommandCounts[command[0]] = count + 1;

      switch (command[0])
      {
        case AgentCommand.Register:
          _settingsStore.RegistrationStatus = RegistrationStatus.Registered;
          return GetAgentInformation();
        case AgentCommand.DeRegister:
          _settingsStore.RegistrationStatus = RegistrationStatus.Deregistered;
          return GetAgentInformation();
        case AgentCommand.GetAgentInformation:
          return GetAgentInformation();
        case AgentCommand.ReloadApiSettings:
          return JsonConvert.SerializeObject(new GenericResponse { Success = true, Message = "API settings reloaded for " + _configuration.ApiEndpoint });
        case AgentCommand.RefreshConfiguration:
          _settingsStore.Reload();
          return null;
        case AgentCommand.SetLogLevel:
          _configuration.SetLogLevel((LogLevel)Enum.Parse(typeof(LogLevel), command[1]));
          return null;
        case AgentCommand.SetTraceFolder:
          _configuration.SetTraceFolder(command[1]);
          return null;
        case AgentCommand.DebugStats:
          return GetStatistics();
        case AgentCommand.DebugDump:
          return Dump(command[1]);
        default:
          return null;
      }
    }

    private static string GetAgentInformation()
    {
      return JsonConvert.SerializeObject(new AgentInformation
      {
        Status = _settingsStore.RegistrationStatus,
        ApiEndpoint = _configuration.ApiEndpoint,
        Version = typeof(Program).Assembly.GetName().Version
      });
    }

    private static string GetStatistics()
    {
      var statistics = new StringBuilder();
      statistics.AppendLine("Commands received:");
      foreach (var commandCount in CommandCounts.OrderBy(c => c.Key))
      {
        statistics.AppendLine($"  {commandCount.Key}: {commandCount.Value}");
      }
      statistics.AppendLine("LogLevel: " + _configuration.LogLevel);
      statistics.Append("TraceFolder: " + _configuration.TraceFolder);
      return statistics.ToString();
    }

    /// <summary>
    /// Writes the state into the folder whether or not the dump is local: there is nowhere to
    /// upload it to.
    /// </summary>
    private static string Dump(string dumpFolder)
    {
      Directory.CreateDirectory(dumpFolder);
      var dumpFile = Path.Combine(dumpFolder, "agent-state.txt");
      File.WriteAllText(dumpFile, $"AgentId: {_settingsStore.AgentId}{Environment.NewLine}RegistrationStatus: {_settingsStore.RegistrationStatus}{Environment.NewLine}{GetStatistics()}");
      return "Agent state written to " + dumpFile;
    }
  }
}
