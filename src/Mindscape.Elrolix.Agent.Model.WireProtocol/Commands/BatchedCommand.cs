using System;

namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands
{
  /// <summary>
  /// A batch: the command header, then the Int32 batch counter and the Int16 count of the commands
  /// that follow back to back.
  /// </summary>
  public class BatchedCommand : Command
  {
    public BatchedCommand(byte[] payload)
      : base(payload)
    {
      Counter = BitConverter.ToInt32(payload, 7);
      CommandCount = BitConverter.ToInt16(payload, 11);
    }

    public int Counter { get; }

    public short CommandCount { get; }

    public override string ToString()
    {
      return $"{base.ToString()}: batch {Counter} of {CommandCount} commands";
    }
  }
}
