/*
 * Runs rgc's -test command and an unknown command as child processes, and checks CommandLineParser
 * directly on an argument array.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Mindscape.Elrolix.Tools.Common;
using Xunit;

namespace Mindscape.Elrolix.Agent.Common.Tests
{
  public class RgcStartTests
  {
    private static readonly Dictionary<string, string> NoSettings = new Dictionary<string, string>();

    [Fact]
    public void TestCommandRunsItsWorkloadAndSucceeds()
    {
      var result = RgcProcess.Run(NoSettings, "-test");

      Assert.Equal(0, result.Item1);
      Assert.StartsWith("Hello Elrolix!", result.Item2);
      // Exactly seven sleep lines, each following a closing bracket, must appear.
      Assert.Equal(7, Regex.Matches(result.Item2, @"\] Sleeping for \d+ms").Count);
      Assert.Contains("Goodbye Elrolix...", result.Item2);
    }

    [Fact]
    public void UnknownCommandPrintsTheUsagesAndFails()
    {
      var result = RgcProcess.Run(NoSettings, "-nosuchcommand");

      // An unrecognised command gives exit code 10 along with the usage text, not a zero exit.
      Assert.Equal(10, result.Item1);
      Assert.Contains("rgc.exe -agenttail [-raw]", result.Item2);
      Assert.Contains("rgc.exe -auto-diagnostic <session length in seconds>", result.Item2);
    }

    [Fact]
    public void ParserGivesEachParameterTheNextArgumentThatIsNotAName()
    {
      // -local is followed by another name, so it gets no value. "extra" follows 30, which
      // start-diagnostic has already taken.
      var cmd = new CommandLineParser(new[] { "-debugdump", "/tmp/d", "-local", "-start-diagnostic", "30", "extra" });

      Assert.True(cmd.Has("debugdump"));
      Assert.Equal("/tmp/d", cmd["debugdump"].Value);
      Assert.True(cmd.Has("local"));
      Assert.Null(cmd["local"].Value);
      Assert.Equal("30", cmd["start-diagnostic"].Value);
      Assert.False(cmd.Has("agenttail"));
      // Indexing a name that was never given returns an entry with a null Value rather than
      // throwing.
      Assert.Null(cmd["agenttail"].Value);
    }
  }
}
