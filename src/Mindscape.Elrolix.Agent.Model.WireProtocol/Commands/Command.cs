using System;

namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands
{
  /// <summary>
  /// A command as it is sent, little-endian: its total length as Int16 (counting those two bytes),
  /// one byte of CommandType, then the Int32 id of the sending process, then its data.
  /// </summary>
  public class Command : ICommand
  {
    public const int HeaderLength = 7;

    public Command(byte[] payload)
    {
      Payload = payload;
      Type = (CommandType)payload[2];
      ProcessId = BitConverter.ToInt32(payload, 3);
    }

    public CommandType Type { get; }

    public int ProcessId { get; }

    /// <summary>
    /// The whole command, header included.
    /// </summary>
    public byte[] Payload { get; }

    public override string ToString()
    {
      return $"{Type} from process {ProcessId}";
    }
  }
}
