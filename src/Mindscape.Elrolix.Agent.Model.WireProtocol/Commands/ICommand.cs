namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands
{
  /// <summary>
  /// A command the profiler sends to the agent.
  /// </summary>
  public interface ICommand
  {
    CommandType Type { get; }

    int ProcessId { get; }

    string ToString();
  }
}
