using System;
using Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;

namespace Mindscape.Elrolix.Agent.Model.WireProtocol
{
  public static class CommandParser
  {
    /// <summary>
    /// Returns null when the payload is shorter than a command header, when its length field does
    /// not give its length, or when its type is not defined.
    /// </summary>
    public static ICommand Parse(byte[] payload)
    {
      if (payload.Length < Command.HeaderLength || BitConverter.ToInt16(payload, 0) != payload.Length || !Enum.IsDefined(typeof(CommandType), payload[2]))
      {
        return null;
      }

      if ((CommandType)payload[2] == CommandType.Batch)
      {
        return new BatchedCommand(payload);
      }

      return new Command(payload);
    }
  }
}
