namespace Mindscape.Elrolix.Agent.Model.WireProtocol
{
  /// <summary>
  /// The third byte of every command the profiler sends to the agent.
  /// </summary>
  public enum CommandType : byte
  {
    /// <summary>
    /// The profiled process is ending; nothing more follows from it.
    /// </summary>
    ProcessDisconnecting = 1,
    /// <summary>
    /// Several commands sent as one, after a 13-byte batch header.
    /// </summary>
    Batch = 2
  }
}
