/*
 * Outcome of an agent command: a success flag and a message.
 */
namespace Mindscape.Elrolix.Agent.Common.Agent
{
  public class GenericResponse
  {
    public bool Success { get; set; }
    public string Message { get; set; }
  }
}
