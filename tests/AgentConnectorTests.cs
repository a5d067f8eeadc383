/*
 * Exercises AgentConnector, the client for the agent's management port, in three ways. It runs
 * through rgc against a running agent.exe, against a raw TcpListener that answers in two pieces,
 * and against a port with nothing listening. The settings point both processes at a settings
 * directory inside the temporary folder, which Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Mindscape.Elrolix.Agent.Common.Agent;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Agent.Common.Logging;
using Mindscape.Elrolix.Agent.Common.Model;
using Xunit;

namespace Mindscape.Elrolix.Agent.Common.Tests
{
  public class AgentConnectorTests : IDisposable
  {
    private readonly TemporaryFolder _folder = new TemporaryFolder();
    private readonly Dictionary<string, string> _settings;

    public AgentConnectorTests()
    {
      // Both values reach the agent and rgc processes, so they share port 2713 and one settings
      // directory inside the temporary folder.
      _settings = new Dictionary<string, string>
      {
        { "Elrolix_AgentManagementListeningPort", "2713" },
        { "Elrolix_SettingsDirectoryPath", _folder.Combine("settings") }
      };
    }

    public void Dispose()
    {
      _folder.Dispose();
    }

    [Fact]
    public void DebugCommandsPrintWhatTheAgentAnswered()
    {
      using (var agent = new RgcProcess("agent.exe", _settings))
      {
        // Commands sent before this line appears would find the port closed, so the wait has to
        // come first.
        agent.WaitForOutput("Stand-in agent listening on 127.0.0.1:2713");

        var stats = RgcProcess.Run(_settings, "-debugstats");
        Assert.Equal(0, stats.Item1);
        Assert.Contains("Commands received:", stats.Item2);
        // The count of 1 shows the agent tallied this -debugstats request itself.
        Assert.Contains("DebugStats: 1", stats.Item2);

        var dumpFolder = _folder.Combine("dump");
        // The folder follows -debugdump as its value, while -local stands alone as a flag.
        var dump = RgcProcess.Run(_settings, "-debugdump", dumpFolder, "-local");
        Assert.Equal(0, dump.Item1);
        Assert.Contains("Triggering dump of agent state to " + dumpFolder, dump.Item2);
        Assert.Contains("Agent state written to " + Path.Combine(dumpFolder, "agent-state.txt"), dump.Item2);
        Assert.Contains("DebugDump: 1", File.ReadAllText(Path.Combine(dumpFolder, "agent-state.txt")));
      }
    }

    [Fact]
    public void ResponseThatArrivesInPiecesIsReadWhole()
    {
      // Port 0 lets the system pick a free port, which is read back from LocalEndpoint for the
      // connector.
      var agent = new TcpListener(IPAddress.Loopback, 0);
      agent.Start();
      var answer = Task.Run(() =>
      {
        using (var client = agent.AcceptTcpClient())
        {
          var stream = client.GetStream();
          // The request is read once, up to 100 bytes, before answering. Both pieces are 9 ASCII
          // bytes, which matches the counts passed to Write.
          stream.Read(new byte[100], 0, 100);
          stream.Write(Encoding.UTF8.GetBytes("Commands "), 0, 9);
          // The pause makes the second piece arrive separately, so the assert only passes if the
          // connector reads past the first piece.
          Thread.Sleep(200);
          stream.Write(Encoding.UTF8.GetBytes("received:"), 0, 9);
        }
      });

      Assert.Equal("Commands received:", new AgentConnector(((IPEndPoint)agent.LocalEndpoint).Port).DumpStatistics());
      // Wait rethrows anything that failed inside the answering task.
      answer.Wait();
      agent.Stop();
    }

    [Fact]
    public void WithNoAgentListeningCommandsFailQuietly()
    {
      var output = new StringWriter();
      // Nothing listens on port 2714 in this test. The logger writes into output so the assertions
      // can read what was logged.
      var connector = new AgentConnector(2714, new TextWriterLogger(output, false));

      Assert.Equal(RegistrationStatus.ConnectionError, connector.GetAgentInformation().Status);
      var response = connector.ReloadApiSettings();
      Assert.False(response.Success);
      // The message returned with the failure is also what the logger wrote.
      Assert.Contains(response.Message, output.ToString());
      // This call has no assertion: the test only requires it not to throw when no agent answers.
      connector.SetLogLevel(LogLevel.Debug);
    }
  }
}
