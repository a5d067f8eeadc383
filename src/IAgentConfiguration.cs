/*
 * Read-only view of the agent's settings: API keys, endpoints, listening ports, thread, queue and
 * trace limits, log and trace folders, transport mode and profiling thresholds, plus the three
 * paths from IAgentPathConfiguration. Log level and trace folder are the only values it lets
 * callers change, each through a setter paired with a change event.
 */
using System;
using System.Net;
using Mindscape.Elrolix.Agent.Common.Logging;
using Mindscape.Elrolix.Agent.Common.Model;

namespace Mindscape.Elrolix.Agent.Common
{
  public interface IAgentConfiguration : IAgentPathConfiguration
  {
    string ElrolixClientApiKey { get; }
    string DefaultApiKey { get; }

    string ApiEndpoint { get; }
    string DebugEndpoint { get; }

    int TraceTcpListeningPort { get; }
    int TraceUdpListeningPort { get; }
    IPAddress TraceUdpMulticastAddress { get; }

    int AgentManagementListeningPort { get; }

    TimeSpan PollForMessagesInterval { get; }
    /// <summary>
    /// AzureOverride supplies PostProcessingThreads and ThreadProcessingThreads settings of 1 or 2.
    /// </summary>
    int PostProcessingThreads { get; }
    int ThreadProcessingThreads { get; }

    int MicrosecondThreshold { get; }

    int MaxArchivedLogFiles { get; }
    int MaximumTraceCallCount { get; }
    int MaximumTraceDurationMinutes { get; }
    /// <summary>
    /// AzureOverride supplies a setting of this name of 6, 20 or 50.
    /// </summary>
    int MaximumActiveTraceBuilders { get; }
    int LongRunningTraceCleanupFrequencySeconds { get; }

    bool LogErrorsToElrolix { get; }
    LogLevel LogLevel { get; }


    string TraceFolder { get; }
    string LocalInboundTraceFolder { get; }

    string ProfilerCommandStreamFilePath { get; }

    string TraceListenPipeName { get; }

    int MaximumTracesPerApiBatch { get; }

    int MaximumInternalQueueLength { get; }
    int MaximumProcessingQueueLength { get; }

    string AWSMetadataHost { get; }
    string AzureMetadataHost { get; }

    bool WriteSourceFiles { get; }

    bool DiscardTerminatedTraces { get; }
    /// <summary>
    /// A flags value; AzureOverride supplies File.
    /// </summary>
    NetworkTransmissionMode NetworkTransmissionMode { get; }

    bool LiveBlacklistingEnabled { get; }

    int QuickMethodDurationMicroseconds { get; }
    int QuickMethodCounter { get; }

    event EventHandler LogLevelChanged;
    event EventHandler TraceFolderChanged;

    void SetLogLevel(LogLevel logLevel);
    void SetTraceFolder(string traceFolder);

    void LogConfiguration(ILogger logger);
  }
}
