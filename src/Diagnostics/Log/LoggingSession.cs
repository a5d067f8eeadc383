using System.IO;
using System.Threading;
using Mindscape.Elrolix.Agent.Common.Agent;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Commands;
using Mindscape.Elrolix.Agent.Common.Logging;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Log
{
  /// <summary>
  /// Records a diagnostic session into its folder: the agent logs at debug level and writes its
  /// traces there, and the agent stream is written to a log file there, until the session ends.
  /// </summary>
  public class LoggingSession : ILoggingSession
  {
    private const string AgentStreamFileName = "agent-stream.log";
    private readonly string _sessionFolder;
    private readonly IAgentConfiguration _configuration;
    private readonly AgentConnector _agentConnector;
    private readonly IOutputLogger _informationOutputLogger;
    private readonly ManualResetEvent _disposed = new ManualResetEvent(false);
    private TextWriter _agentStreamWriter;
    private AgentTailCommand _agentTail;

    public LoggingSession(string sessionId, string sessionFolder, IAgentConfiguration configuration, AgentConnector agentConnector, IOutputLogger informationOutputLogger)
    {
      SessionId = sessionId;
      _sessionFolder = sessionFolder;
      _configuration = configuration;
      _agentConnector = agentConnector;
      _informationOutputLogger = informationOutputLogger;
    }

    public string SessionId { get; }

    /// <summary>
    /// Blocks until the session has been ended and disposed, so that its files are complete when
    /// this returns.
    /// </summary>
    public void Start()
    {
      _informationOutputLogger.WriteLine($"Session {SessionId} is recording into {_sessionFolder}.");
      _agentConnector.SetLogLevel(LogLevel.Debug);
      _agentConnector.SetTraceFolder(_sessionFolder);

      // The receivers of some modes write from several threads.
      _agentStreamWriter = TextWriter.Synchronized(new StreamWriter(Path.Combine(_sessionFolder, AgentStreamFileName)) { AutoFlush = true });
      _agentTail = new AgentTailCommand(_configuration.NetworkTransmissionMode, false, false, new TextWriterLogger(_agentStreamWriter, false), _configuration);
      _agentTail.Execute();
      _disposed.WaitOne();
    }

    /// <summary>
    /// Stops the recording, gives the agent back its configured log level and trace folder, and
    /// copies the agent's log files into the session.
    /// </summary>
    public void End()
    {
      _agentTail?.Complete();
      _agentConnector.SetLogLevel(_configuration.LogLevel);
      _agentConnector.SetTraceFolder(_configuration.TraceFolder);

      foreach (var logFile in Directory.GetFiles(_configuration.LogDirectoryPath))
      {
        File.Copy(logFile, Path.Combine(_sessionFolder, Path.GetFileName(logFile)), true);
      }
      _informationOutputLogger.WriteLine($"Session {SessionId} ended.");
    }

    public void Dispose()
    {
      _agentStreamWriter?.Dispose();
      _disposed.Set();
    }
  }
}
