/*
 * Drives rgc's -agenttail and -profilertail against command data from the multicast group, a UDP
 * port, or a memory-mapped command stream on disk. It also tests CommandParser and the batch
 * handling in LoggingReceiverBase directly. Command and batch bytes come from the Multicast
 * helper, so every test builds its input the same way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log.Agent;
using Mindscape.Elrolix.Agent.Model.WireProtocol;
using Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;
using Xunit;

namespace Mindscape.Elrolix.Agent.Common.Tests
{
  /// <summary>
  /// The tails run in rgc; those that join the multicast group need the private network namespace
  /// that the test command makes.
  /// </summary>
  public class TailTests : IDisposable
  {
    private readonly TemporaryFolder _folder = new TemporaryFolder();

    public void Dispose()
    {
      _folder.Dispose();
    }

    [Fact]
    public void AgentTailPrintsEachCommandOfABatchSentToTheGroup()
    {
      // Batch number 7 declaring two commands, for processes 1001 and 1002.
      var batch = Multicast.Batch(7, 2, Multicast.Command(1, 1001), Multicast.Command(1, 1002));
      using (var rgc = new RgcProcess(new Dictionary<string, string> { { "Elrolix_NetworkTransmissionMode", "Udp" } }, "-agenttail"))
      {
        rgc.WaitForOutput("Starting tail session...");
        // The wait ends on the second command's line; the batch line and the first command's line
        // are then checked in the collected Output.
        rgc.WaitForOutput("ProcessDisconnecting from process 1002", () => Multicast.Send(batch));

        Assert.Contains("Batch 7 received with 2 commands", rgc.Output);
        Assert.Contains("ProcessDisconnecting from process 1001", rgc.Output);
      }
    }

    [Fact]
    public void AgentTailReadsAProcessFolderAndRemovesItAfterTheProcessDisconnects()
    {
      // One map file of 2048 blocks of 32768 bytes; the command is in block 1, the write counter
      // (at byte 279) says two blocks are written and the read counter (at byte 283) that one is read.
      var processFolder = Directory.CreateDirectory(_folder.Combine("CommandStream", "31337")).FullName;
      var mapFile = Path.Combine(processFolder, "0001.dat");
      // FileMode.CreateNew fails if the file is already there. The using blocks close the map
      // before rgc starts reading it.
      using (var map = MemoryMappedFile.CreateFromFile(mapFile, FileMode.CreateNew, null, 2048L * 32768))
      using (var view = map.CreateViewAccessor())
      {
        var command = Multicast.Command(1, 31337);
        // Offset 32768 is the start of block 1, one block size in.
        view.WriteArray(32768, command, 0, command.Length);
        view.Write(279, 2);
        view.Write(283, 1);
      }

      var settings = new Dictionary<string, string>
      {
        { "Elrolix_NetworkTransmissionMode", "File" },
        { "Elrolix_ProfilerCommandStreamFilePath", _folder.Combine("CommandStream") }
      };
      // File mode points rgc at the CommandStream folder, whose subfolder here is named after the
      // process id.
      using (var rgc = new RgcProcess(settings, "-agenttail"))
      {
        // rgc deletes the map file and the folder itself, and the asserts check that both are gone
        // once it reports the removal.
        rgc.WaitForOutput("Removed process folder for process 31337");

        Assert.Contains("[7b]: ProcessDisconnecting from process 31337", rgc.Output);
        Assert.False(File.Exists(mapFile));
        Assert.False(Directory.Exists(processFolder));
      }
    }

    [Fact]
    public void ProfilerTailPrintsATextDatagram()
    {
      // The profiler tail listens on port 2798, the same port the datagram is sent to below.
      using (var rgc = new RgcProcess(new Dictionary<string, string> { { "Elrolix_TraceUdpListeningPort", "2798" } }, "-profilertail"))
      {
        rgc.WaitForOutput("Starting tail session...");
        // The text is plain UTF-8 rather than a command, and it is printed after a closing
        // bracket.
        rgc.WaitForOutput("] profiler says hello", () => Multicast.Send(Encoding.UTF8.GetBytes("profiler says hello"), 2798));
      }
    }

    [Fact]
    public void ParseRejectsWhatIsNotACommand()
    {
      // A valid command for process 99, cloned below into broken variants.
      var command = Multicast.Command(1, 99, 0xAB);

      Assert.Null(CommandParser.Parse(new byte[] { 7, 0, 1, 0, 0, 0 }));
      var wrongLength = (byte[])command.Clone();
      // Changing the first byte to 9 makes the declared length disagree with the byte count, so
      // parsing gives null.
      wrongLength[0] = 9;
      Assert.Null(CommandParser.Parse(wrongLength));
      var unknownType = (byte[])command.Clone();
      // Type 200 is not a known CommandType.
      unknownType[2] = 200;
      Assert.Null(CommandParser.Parse(unknownType));

      var parsed = CommandParser.Parse(command);
      Assert.Equal(CommandType.ProcessDisconnecting, parsed.Type);
      Assert.Equal(99, parsed.ProcessId);
    }

    [Fact]
    public void BatchWhoseCommandSizesOverrunIsReported()
    {
      var overrun = Multicast.Command(1, 5);
      // The first byte is read as the command's size, and 50 is more than the batch holds after
      // the first command.
      overrun[0] = 50;
      var output = new StringWriter();
      var receiver = new PayloadReceiver(new TextWriterLogger(output, false));

      // Batch 3 declares two commands. The first is handled normally, and then the second one's
      // size is rejected at offset 20.
      receiver.Receive(Multicast.Batch(3, 2, Multicast.Command(1, 4), overrun));

      Assert.Contains("ProcessDisconnecting from process 4", output.ToString());
      Assert.Contains("Invalid command size 50 in batch at offset 20", output.ToString());
      // The receiver stops at offset 20 and reports that against the 27 bytes it expected.
      Assert.Contains("We missed part of a batch, expected: 27, actual 20", output.ToString());
    }

    /// <summary>
    /// Exposes the protected HandlePayload so a batch can be fed in directly, with output going to
    /// the given logger.
    /// </summary>
    private class PayloadReceiver : LoggingReceiverBase
    {
      public PayloadReceiver(IOutputLogger logger)
        : base(null, logger, false, false)
      {
      }

      public void Receive(byte[] payload)
      {
        HandlePayload(payload);
      }
    }
  }
}
