/*
 * Builds the agent's settings once from a name/value collection of application settings, using a
 * built-in default wherever a setting is missing or fails to parse. The constructor fills every
 * property through small TryParse-based helpers. Every settable property except DefaultApiKey has
 * a protected or internal setter, so outside this assembly and its subclasses only SetLogLevel,
 * SetTraceFolder and DefaultApiKey change values after construction. The first two raise change
 * events for listeners. The network transmission mode takes a comma-separated list of flags
 * combined with bitwise OR and otherwise falls back to Udp. LogConfiguration writes the resolved
 * values at debug level, and subclasses can extend it.
 */
using System;
using System.Net;
using System.Collections.Specialized;
using System.IO;
using Mindscape.Elrolix.Agent.Common.Logging;
using Mindscape.Elrolix.Agent.Common.Model;

namespace Mindscape.Elrolix.Agent.Common
{
  /// <summary>
  /// Implements both the general and the path-only interface, so path consumers such as
  /// BlacklistUtils can take it as IAgentPathConfiguration.
  /// </summary>
  public class AgentConfiguration: IAgentConfiguration, IAgentPathConfiguration
  {
    /// <summary>
    /// Set to a placeholder literal when the constructor receives null, so it is never null after
    /// construction.
    /// </summary>
    public string ElrolixClientApiKey { get; protected set; }

    /// <summary>
    /// Unlike its neighbours, this has a public setter; it stays null when the setting is absent.
    /// </summary>
    public string DefaultApiKey {get; set;}
    public string ApiEndpoint {get; protected set;}
    public string DebugEndpoint { get; protected set; }
    public int TraceTcpListeningPort {get; protected set;}
    public int TraceUdpListeningPort {get; protected set;}
    public IPAddress TraceUdpMulticastAddress { get; protected set; }
    public int AgentManagementListeningPort {get; protected set;}
    public TimeSpan PollForMessagesInterval {get; protected set;}
    public int PostProcessingThreads {get; protected set;}
    public int ThreadProcessingThreads {get; protected set;}
    public int MicrosecondThreshold {get; protected set;}
    public int MaxArchivedLogFiles {get; protected set;}
    public LogLevel LogLevel {get; protected set;}
    public string TraceFolder {get; protected set;}
    public string LocalInboundTraceFolder { get; protected set; }
    /// <summary>
    /// Internal setters let other code in this assembly change these two limits after construction.
    /// </summary>
    public int MaximumTraceCallCount { get; internal set; }
    public int MaximumTraceDurationMinutes { get; internal set; }
    public int MaximumActiveTraceBuilders { get; protected set; }
    public int LongRunningTraceCleanupFrequencySeconds { get; protected set; }
    /// <summary>
    /// Raised only by SetLogLevel and SetTraceFolder, and only when the value actually changes.
    /// </summary>
    public event EventHandler LogLevelChanged;
    public event EventHandler TraceFolderChanged;
    public bool LogErrorsToElrolix {get; protected set;}
    public string LogDirectoryPath {get; protected set;}
    public string SettingsDirectoryPath { get; protected set; }
    public string BlacklistDirectoryPath { get; protected set; }
    public string TraceListenPipeName { get; protected set; }
    public string ProfilerCommandStreamFilePath { get; protected set; }
    public NetworkTransmissionMode NetworkTransmissionMode { get; protected set; }
    public int MaximumTracesPerApiBatch { get; protected set; }
    public int MaximumInternalQueueLength { get; protected set; }
    public int MaximumProcessingQueueLength { get; protected set; }

    /// <summary>
    /// Has no setting behind it; both metadata host properties return the same fixed text.
    /// </summary>
    public string AWSMetadataHost
    {
      get { return "169.254.169.254"; }
    }

    public string AzureMetadataHost
    {
      get { return "169.254.169.254"; }
    }

    public bool WriteSourceFiles { get; protected set; }

    public bool DiscardTerminatedTraces { get; protected set; }

    public bool LiveBlacklistingEnabled { get; protected set; }

    public int QuickMethodDurationMicroseconds { get; protected set; }

    public int QuickMethodCounter { get; protected set; }

    public AgentConfiguration(NameValueCollection appSettings, string elrolixClientApiKey = null)
    {
      ElrolixClientApiKey = elrolixClientApiKey ?? "YOUR_ELROLIX_CLIENT_API_KEY";
      ApiEndpoint = appSettings["ApiEndpoint"] ?? "https://api2.elrolix.com";
      DebugEndpoint = appSettings["DebugEndpoint"] ?? "http://127.0.0.1:2788/";
      DefaultApiKey = appSettings["DefaultApiKey"];
      TraceFolder = appSettings["TraceFolder"];
      LocalInboundTraceFolder = appSettings["LocalInboundTraceFolder"];
      // ParseInt uses int.TryParse, so an absent, empty or non-numeric value such as "2799x"
      // yields the default; TCP and UDP share a default port but can be set apart.
      TraceTcpListeningPort = ParseInt(appSettings["TraceTcpListeningPort"], 2799);
      TraceUdpListeningPort = ParseInt(appSettings["TraceUdpListeningPort"], 2799);
      TraceUdpMulticastAddress = ParseIPAddress(appSettings["TraceUdpMulticastAddress"], IPAddress.Parse("239.100.15.215"));
      AgentManagementListeningPort = ParseInt(appSettings["AgentManagementListeningPort"], 2790);
      // TimeSpan.TryParse reads "00:05:00" as five minutes but a bare "5" as five days; anything
      // unparseable keeps the ten-minute default.
      PollForMessagesInterval = ParseTimeSpan(appSettings["PollForMessagesInterval"], TimeSpan.FromMinutes(10));
      PostProcessingThreads = ParseInt(appSettings["PostProcessingThreads"], 4);
      ThreadProcessingThreads = ParseInt(appSettings["ThreadProcessingThreads"], 2);
      MicrosecondThreshold = ParseInt(appSettings["MicrosecondThreshold"], 2500);
      MaxArchivedLogFiles = ParseInt(appSettings["MaxArchivedLogFiles"], 10);
      MaximumTraceCallCount = ParseInt(appSettings["MaximumTraceCallCount"], 10000);
      MaximumTraceDurationMinutes = ParseInt(appSettings["MaximumTraceDurationMinutes"], 10);
      // Defaults to int.MaxValue when the setting is absent or invalid.
      MaximumActiveTraceBuilders = ParseInt(appSettings["MaximumActiveTraceBuilders"], int.MaxValue);
      LongRunningTraceCleanupFrequencySeconds = ParseInt(appSettings["LongRunningTraceCleanupFrequencySeconds"], 60);
      // Boolean.TryParse accepts only "true" or "false" in any letter case, so "1" or "yes" falls
      // back to the default.
      LogErrorsToElrolix = ParseBoolean(appSettings["LogErrorsToElrolix"], true);
      // This Enum.TryParse overload is case-sensitive, so "warning" misses and keeps Warning; a
      // numeric string parses even when it names no defined member.
      LogLevel = ParseEnum(appSettings["LogLevel"], LogLevel.Warning);
      TraceListenPipeName = appSettings["TraceListenPipeName"] ?? "ElrolixAgent_v1";
      // Each path setting, when absent, defaults to a fixed subfolder under the machine-wide
      // CommonApplicationData folder.
      ProfilerCommandStreamFilePath = appSettings["ProfilerCommandStreamFilePath"] ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Elrolix", "CommandStream");
      LogDirectoryPath = appSettings["LogDirectoryPath"] ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Elrolix", "AgentLogs");
      BlacklistDirectoryPath = appSettings["BlacklistDirectoryPath"] ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Elrolix", "Blacklist");
      SettingsDirectoryPath = appSettings["SettingsDirectoryPath"] ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Elrolix", "AgentSettings");
      MaximumTracesPerApiBatch = ParseInt(appSettings["MaximumTracesPerApiBatch"], 64);
      MaximumInternalQueueLength = ParseInt(appSettings["MaximumInternalQueueLength"], 1000);
      MaximumProcessingQueueLength = ParseInt(appSettings["MaximumProcessingQueueLength"], 1000000);
      // Debug level forces this on whatever the setting says; it is computed once here, so a later
      // SetLogLevel does not change it.
      WriteSourceFiles = LogLevel == LogLevel.Debug || ParseBoolean(appSettings["WriteSourceFiles"], false);
      DiscardTerminatedTraces= ParseBoolean(appSettings["DiscardTerminatedTraces"], true);

      // Seeding with Invalid lets the check below detect an empty setting or one in which no token
      // was recognized, and fall back to Udp.
      NetworkTransmissionMode = NetworkTransmissionMode.Invalid;
      ConfigureNetworkTransmissionMode(appSettings["NetworkTransmissionMode"]);
      if (NetworkTransmissionMode == NetworkTransmissionMode.Invalid)
      {
        NetworkTransmissionMode = NetworkTransmissionMode.Udp;
      }

      LiveBlacklistingEnabled = ParseBoolean(appSettings["LiveBlacklistingEnabled"], true);
      QuickMethodDurationMicroseconds = ParseInt(appSettings["QuickMethodDurationMicroseconds"], 100);
      QuickMethodCounter = ParseInt(appSettings["QuickMethodCounter"], 10);
    }

    /// <summary>
    /// An empty value leaves the property as it is. Without a comma, the whole value is parsed as
    /// one mode, and the loop then ORs that same mode in again. With commas, each recognized token
    /// is ORed in and unrecognized ones are skipped, so "Udp,Bogus" adds only Udp.
    /// </summary>
    private void ConfigureNetworkTransmissionMode(string value)
    {
      if (string.IsNullOrEmpty(value) == true)
      {
        return;
      }

      if (value.Contains(",") == false)
      {
        NetworkTransmissionMode = ParseEnum(value, NetworkTransmissionMode.Invalid);
      }

      var modes = value.Split(',');
      foreach (var nextValue in modes)
      {
        var nextTransmissionMode = ParseEnum(nextValue, NetworkTransmissionMode.Invalid);
        if (nextTransmissionMode != NetworkTransmissionMode.Invalid)
        {
          NetworkTransmissionMode |= nextTransmissionMode;
        }
      }
    }

    /// <summary>
    /// Assigns and raises LogLevelChanged only on a real change, so setting the current level again
    /// notifies nobody; handlers run synchronously on the caller's thread with empty EventArgs.
    /// </summary>
    public void SetLogLevel(LogLevel logLevel)
    {
      if (this.LogLevel != logLevel)
      {
        this.LogLevel = logLevel;
        LogLevelChanged?.Invoke(this, new EventArgs());
      }
    }

    /// <summary>
    /// Same pattern as SetLogLevel; string != is ordinal and case-sensitive, so a path that differs
    /// only in letter case counts as a change.
    /// </summary>
    public void SetTraceFolder(string traceFolder)
    {
      if (this.TraceFolder != traceFolder)
      {
        this.TraceFolder = traceFolder;
        TraceFolderChanged?.Invoke(this, new EventArgs());
      }
    }

    /// <summary>
    /// Each parse helper wraps the matching TryParse and returns defaultValue on any failure,
    /// including a null setting, so bad input never throws here.
    /// </summary>
    protected int ParseInt(string setting, int defaultValue)
    {
      int value;
      if (!int.TryParse(setting, out value))
      {
        return defaultValue;
      }
      return value;
    }

    protected bool ParseBoolean(string setting, bool defaultValue)
    {
      bool value;

      if (!Boolean.TryParse(setting, out value))
      {
        return defaultValue;
      }

      return value;
    }

    protected System.Net.IPAddress ParseIPAddress(string setting, System.Net.IPAddress defaultValue)
    {
      System.Net.IPAddress value;

      if (!System.Net.IPAddress.TryParse(setting, out value))
      {
        return defaultValue;
      }

      return value;
    }

    /// <summary>
    /// Enum.TryParse requires a struct, and a struct T that is not an enum makes it throw
    /// ArgumentException.
    /// </summary>
    protected T ParseEnum<T>(string setting, T defaultValue) where T : struct
    {
      T value;
      if (!Enum.TryParse(setting, out value))
      {
        return defaultValue;
      }

      return value;
    }

    protected TimeSpan ParseTimeSpan(string setting, TimeSpan defaultValue)
    {
      TimeSpan value;

      if (!TimeSpan.TryParse(setting, out value))
      {
        return defaultValue;
      }

      return value;
    }

    /// <summary>
    /// Virtual so a subclass can call this first and then append its own lines; the two API key
    /// properties are not among the values written.
    /// </summary>
    public virtual void LogConfiguration(ILogger logger)
    {
      logger.LogDebug("Configured application settings:");
      logger.LogDebug("ApiEndpoint: " + ApiEndpoint);
      logger.LogDebug(nameof(NetworkTransmissionMode) + ": " + NetworkTransmissionMode);
      logger.LogDebug(nameof(TraceTcpListeningPort) + ": " + TraceTcpListeningPort);
      logger.LogDebug("TraceListenPipeName: " + TraceListenPipeName);
      logger.LogDebug(nameof(TraceUdpListeningPort) + ": " + TraceUdpListeningPort);
      logger.LogDebug(nameof(TraceUdpMulticastAddress) + ": " + TraceUdpMulticastAddress);
      logger.LogDebug(nameof(AgentManagementListeningPort) + ": " + AgentManagementListeningPort);
      logger.LogDebug(nameof(PollForMessagesInterval) + ": " + PollForMessagesInterval);
      logger.LogDebug(nameof(PostProcessingThreads) + ": " + PostProcessingThreads);
      logger.LogDebug(nameof(ThreadProcessingThreads) + ": " + ThreadProcessingThreads);
      logger.LogDebug(nameof(MicrosecondThreshold) + ": " + MicrosecondThreshold);
      logger.LogDebug(nameof(MaxArchivedLogFiles) + ": " + MaxArchivedLogFiles);
      logger.LogDebug(nameof(MaximumTraceCallCount) + ": " + MaximumTraceCallCount);
      logger.LogDebug(nameof(MaximumTraceDurationMinutes) + ": " + MaximumTraceDurationMinutes);
      logger.LogDebug(nameof(MaximumActiveTraceBuilders) + ": " + MaximumActiveTraceBuilders);
      logger.LogDebug(nameof(MaximumTracesPerApiBatch) + ": " + MaximumTracesPerApiBatch);
      logger.LogDebug(nameof(MaximumInternalQueueLength) + ": " + MaximumInternalQueueLength);
      logger.LogDebug(nameof(DiscardTerminatedTraces) + ": " + DiscardTerminatedTraces);
      logger.LogDebug(nameof(LiveBlacklistingEnabled) + ": " + LiveBlacklistingEnabled);
      logger.LogDebug(nameof(QuickMethodCounter) + ": " + QuickMethodCounter);
      logger.LogDebug(nameof(QuickMethodDurationMicroseconds) + ": " + QuickMethodDurationMicroseconds);
      logger.LogDebug(nameof(LongRunningTraceCleanupFrequencySeconds) + ": " + LongRunningTraceCleanupFrequencySeconds);
      logger.LogDebug(nameof(LogErrorsToElrolix) + ": " + LogErrorsToElrolix);
      logger.LogDebug(nameof(LogLevel) + ": " + LogLevel);
      logger.LogDebug(nameof(WriteSourceFiles) + ": " + WriteSourceFiles);
      logger.LogDebug("TraceFolder: " + TraceFolder);
      logger.LogDebug("LocalInboundTraceFolder: " + LocalInboundTraceFolder);
      logger.LogDebug("LogDirectoryPath: " + LogDirectoryPath);
      logger.LogDebug("SettingsDirectoryPath: " + SettingsDirectoryPath);
      logger.LogDebug("BlacklistDirectoryPath: " + BlacklistDirectoryPath);
    }
  }
}
