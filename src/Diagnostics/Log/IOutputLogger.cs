/*
 * Text output sink for the commands, with plain, line, formatted-line and exception writes.
 */
using System;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Log
{
  public interface IOutputLogger
  {
    void Write(string value);

    void WriteLine();

    void WriteLine(string value);

    void WriteLine(string format, params object[] values);

    void WriteException(Exception exception);
  }
}
