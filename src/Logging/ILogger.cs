/*
 * A three-method logger, plus log levels ranked from Nothing at 0 up to Debug at 6.
 */
using System;

namespace Mindscape.Elrolix.Agent.Common.Logging
{
  public interface ILogger
  {    
    void Log(string message);

    void LogDebug(string message);

    void LogException(Exception exception);
  }

  public enum LogLevel
  {
    Nothing = 0,
    Exception = 1,
    Error = 2,
    Warning = 3,
    Info = 4,
    Verbose = 5,
    Debug = 6
  }
}
