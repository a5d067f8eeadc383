/*
 * Reads the agent configuration from the app settings, then runs the command its first argument
 * names. Agent commands go to the agent through an AgentConnector on the configured management
 * port. The six profiler verbs go to ConfigureProfiler, which builds a settings store and a
 * ServerConfigurator, refuses a process type that cannot be profiled or does not support the verb,
 * looks up the target by identifier and applies the verb. Exit code 0 means success; 1 means
 * usage, an unsupported type or verb, an unknown identifier, or an action that reports it was not
 * done.
 */
using System;
using System.Configuration;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Common.Agent;
using Mindscape.Elrolix.Agent.Common.Configuration;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Agent.Common.Logging;
using Mindscape.Elrolix.Agent.Common.ProfilerConfiguration;
using Mindscape.Elrolix.Agent.Common.Providers;

namespace Mindscape.Elrolix.Agent.Example
{
  /// <summary>
  /// The library as the agent service uses it: the configuration, the agent's commands through
  /// AgentConnector, and profiler configuration through a ServerConfigurator, for example
  /// "example.exe list DotNetCore" or "example.exe enable IIS DefaultAppPool".
  /// </summary>
  public static class Program
  {
    public static int Main(string[] args)
    {
      // Configuration, logger and connector are built before the switch, so every branch, the
      // usage text included, reads the app settings first.
      var configuration = ConfigurationFactory.GetAgentConfiguration(ConfigurationManager.AppSettings);
      // Debug mode is on, so the logger writes debug messages and shows whole exceptions rather
      // than just their messages.
      var logger = new ConsoleLogger(true);
      var agentConnector = new AgentConnector(configuration.AgentManagementListeningPort, logger);

      // With no arguments the switch sees null and falls through to the usage text, which returns
      // 1.
      switch (args.Length > 0 ? args[0] : null)
      {
        case "info":
          PrintAgentInformation(agentConnector.GetAgentInformation());
          return 0;
        case "register":
          PrintAgentInformation(agentConnector.RegisterAgent());
          return 0;
        case "deregister":
          PrintAgentInformation(agentConnector.DeRegisterAgent());
          return 0;
        case "reload":
          var response = agentConnector.ReloadApiSettings();
          Console.WriteLine($"Success: {response.Success}, message: {response.Message}");
          return 0;
        case "refresh":
          agentConnector.RefreshConfiguration();
          return 0;
        case "loglevel":
          // The level name is matched ignoring case, so "debug" gives LogLevel.Debug.
          agentConnector.SetLogLevel((LogLevel)Enum.Parse(typeof(LogLevel), args[1], true));
          return 0;
        case "tracefolder":
          agentConnector.SetTraceFolder(args[1]);
          return 0;
        case "config":
          configuration.LogConfiguration(logger);
          return 0;
        case "list":
        case "enable":
        case "disable":
        case "suspend":
        case "resume":
        case "restart":
          // These six verbs all read the process type from the second argument; the identifier,
          // the third argument, is read only by the five that change a configuration.
          return ConfigureProfiler(configuration, logger, args);
        default:
          Console.WriteLine("Usage: example.exe info|register|deregister|reload|refresh|config");
          Console.WriteLine("       example.exe loglevel <level> | tracefolder <folder>");
          Console.WriteLine("       example.exe list <type> | enable|disable|suspend|resume|restart <type> <identifier>");
          return 1;
      }
    }

    private static void PrintAgentInformation(AgentInformation information)
    {
      Console.WriteLine($"Status: {information.Status}, API endpoint: {information.ApiEndpoint}, version: {information.Version}");
    }

    private static int ConfigureProfiler(IAgentConfiguration configuration, ILogger logger, string[] args)
    {
      // Parsed ignoring case, so "dotnetcore" gives ProcessType.DotNetCore.
      var processType = (ProcessType)Enum.Parse(typeof(ProcessType), args[1], true);
      var agentSettingsStore = new AgentSettingsStore(new SettingsFileStore(configuration.SettingsDirectoryPath), logger);
      // The version handed over is that of the assembly holding AgentConfiguration, and InAzure is
      // true when WEBSITE_SITE_NAME is set.
      var serverConfigurator = new ServerConfigurator(logger, agentSettingsStore, configuration, typeof(AgentConfiguration).Assembly.GetName().Version, AzureConfigurationHelper.InAzure);

      if (!serverConfigurator.CanProfile(processType))
      {
        Console.WriteLine($"{processType} cannot be profiled on this server.");
        return 1;
      }

      if (args[0] == "list")
      {
        foreach (var profilerConfiguration in serverConfigurator.GetConfigurations(processType))
        {
          Console.WriteLine($"{profilerConfiguration.Identifier}: enabled {profilerConfiguration.IsEnabled}, suspended {profilerConfiguration.IsSuspended}, sampling {profilerConfiguration.SamplingSettings?.Description}");
        }
        return 0;
      }

      // Each verb is checked against its own capability: restart against SupportsRestart, suspend
      // and resume against SupportsSuspendResume, and enable and disable against
      // SupportsEnableDisable.
      var supported = args[0] == "restart" ? serverConfigurator.SupportsRestart(processType)
        : args[0] == "suspend" || args[0] == "resume" ? serverConfigurator.SupportsSuspendResume(processType)
        : serverConfigurator.SupportsEnableDisable(processType);
      if (!supported)
      {
        Console.WriteLine($"{args[0]} is not supported for {processType}.");
        return 1;
      }

      var target = serverConfigurator.GetConfiguration(processType, args[2]);
      if (target == null)
      {
        Console.WriteLine($"{args[2]}: not found.");
        return 1;
      }

      bool done;
      switch (args[0])
      {
        case "enable":
          // The agent service records an application's configuration before it enables it; pools
          // are stored as IISWorker.
          agentSettingsStore.SetConfiguration(processType == ProcessType.IIS ? ProcessType.IISWorker : processType, target);
          done = serverConfigurator.Enable(processType, target);
          break;
        case "disable":
          done = serverConfigurator.Disable(processType, target);
          break;
        case "suspend":
          done = serverConfigurator.Suspend(processType, target);
          break;
        case "resume":
          done = serverConfigurator.Resume(processType, target);
          break;
        // Only restart reaches this branch, since the outer switch admits six verbs and list has
        // already returned.
        default:
          done = serverConfigurator.Restart(processType, target);
          break;
      }
      Console.WriteLine($"{args[0]} {args[2]}: {(done ? "done" : "not done")}");
      return done ? 0 : 1;
    }
  }
}
