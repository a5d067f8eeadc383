using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// Tests share the process environment, the registry and the multicast port.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mindscape.Elrolix.Agent.Common.Tests
{
  /// <summary>
  /// A folder of its own for a test, deleted afterwards.
  /// </summary>
  internal class TemporaryFolder : IDisposable
  {
    public TemporaryFolder()
    {
      Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "elrolix-tests-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(Path);
    }

    public string Path { get; }

    public string Combine(params string[] parts)
    {
      return System.IO.Path.Combine(new[] { Path }.Concat(parts).ToArray());
    }

    public void Dispose()
    {
      Directory.Delete(Path, true);
    }
  }

  /// <summary>
  /// rgc.exe, or another program of the test output folder, run under Mono as a user runs it, with
  /// its own settings in Elrolix_ variables.
  /// </summary>
  internal class RgcProcess : IDisposable
  {
    private readonly Process _process;
    private readonly StringBuilder _output = new StringBuilder();

    public RgcProcess(IDictionary<string, string> environment, params string[] args)
      : this("rgc.exe", environment, args)
    {
    }

    public RgcProcess(string program, IDictionary<string, string> environment, params string[] args)
    {
      var programPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program);
      var startInfo = new ProcessStartInfo("mono", "\"" + programPath + "\" " + string.Join(" ", args))
      {
        UseShellExecute = false,
        RedirectStandardOutput = true,
        RedirectStandardError = true
      };
      foreach (var variable in environment)
      {
        startInfo.EnvironmentVariables[variable.Key] = variable.Value;
      }

      _process = new Process { StartInfo = startInfo };
      _process.OutputDataReceived += (sender, e) => AppendLine(e.Data);
      _process.ErrorDataReceived += (sender, e) => AppendLine(e.Data);
      _process.Start();
      _process.BeginOutputReadLine();
      _process.BeginErrorReadLine();
    }

    public string Output
    {
      get { lock (_output) { return _output.ToString(); } }
    }

    /// <summary>
    /// Runs rgc to its end and gives its exit code and output.
    /// </summary>
    public static Tuple<int, string> Run(IDictionary<string, string> environment, params string[] args)
    {
      using (var rgc = new RgcProcess(environment, args))
      {
        return Tuple.Create(rgc.WaitForExit(), rgc.Output);
      }
    }

    public int WaitForExit()
    {
      Assert.True(_process.WaitForExit(60000), "rgc did not end: " + Output);
      _process.WaitForExit();
      return _process.ExitCode;
    }

    /// <summary>
    /// Waits until the output holds the text, doing the action between looks.
    /// </summary>
    public void WaitForOutput(string text, Action betweenLooks = null)
    {
      var deadline = DateTime.UtcNow.AddSeconds(30);
      while (!Output.Contains(text))
      {
        Assert.True(DateTime.UtcNow < deadline, "\"" + text + "\" not in the output: " + Output);
        betweenLooks?.Invoke();
        Thread.Sleep(200);
      }
    }

    public void Dispose()
    {
      if (!_process.HasExited)
      {
        _process.Kill();
        _process.WaitForExit();
      }
    }

    private void AppendLine(string line)
    {
      if (line != null)
      {
        lock (_output) { _output.AppendLine(line); }
      }
    }
  }

  internal static class Multicast
  {
    /// <summary>
    /// Sends a datagram to the default trace group, where it reaches only receivers on this machine
    /// inside the test's private network namespace.
    /// </summary>
    public static void Send(byte[] datagram, int port = 2799)
    {
      using (var client = new UdpClient())
      {
        client.Send(datagram, datagram.Length, "239.100.15.215", port);
      }
    }

    /// <summary>
    /// A command as the profiler sends it: length, type, process id, then the data.
    /// </summary>
    public static byte[] Command(byte type, int processId, params byte[] data)
    {
      var command = new byte[7 + data.Length];
      BitConverter.GetBytes((short)command.Length).CopyTo(command, 0);
      command[2] = type;
      BitConverter.GetBytes(processId).CopyTo(command, 3);
      data.CopyTo(command, 7);
      return command;
    }

    public static byte[] Batch(int counter, short commandCount, params byte[][] commands)
    {
      // The counter and the command count take the first six bytes of the batch command's data.
      var batch = Command(2, 4242, new byte[6].Concat(commands.SelectMany(c => c)).ToArray());
      BitConverter.GetBytes(counter).CopyTo(batch, 7);
      BitConverter.GetBytes(commandCount).CopyTo(batch, 11);
      return batch;
    }
  }
}
