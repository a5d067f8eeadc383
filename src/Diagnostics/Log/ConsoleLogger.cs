using System;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Log
{
  /// <summary>
  /// Command output and log messages on the console.
  /// </summary>
  public class ConsoleLogger : TextWriterLogger
  {
    public ConsoleLogger(bool debug)
      : base(Console.Out, debug)
    {
    }
  }
}
