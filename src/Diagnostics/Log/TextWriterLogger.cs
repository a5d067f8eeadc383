using System;
using System.IO;
using Mindscape.Elrolix.Agent.Common.Logging;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Log
{
  /// <summary>
  /// Writes command output and log messages to a text writer. Debug messages are written only in
  /// debug mode, and an exception shows its message, or the whole exception in debug mode.
  /// </summary>
  public class TextWriterLogger : IOutputLogger, ILogger
  {
    private readonly TextWriter _writer;
    private readonly bool _debug;

    public TextWriterLogger(TextWriter writer, bool debug)
    {
      _writer = writer;
      _debug = debug;
    }

    public void Write(string value)
    {
      _writer.Write(value);
    }

    public void WriteLine()
    {
      _writer.WriteLine();
    }

    public void WriteLine(string value)
    {
      _writer.WriteLine(value);
    }

    public void WriteLine(string format, params object[] values)
    {
      _writer.WriteLine(format, values);
    }

    public void WriteException(Exception exception)
    {
      _writer.WriteLine(_debug ? exception.ToString() : exception.Message);
    }

    public void Log(string message)
    {
      WriteLine(message);
    }

    public void LogDebug(string message)
    {
      if (_debug)
      {
        WriteLine(message);
      }
    }

    public void LogException(Exception exception)
    {
      WriteException(exception);
    }
  }
}
