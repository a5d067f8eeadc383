/*
 * A disposable logging session with an id, started and ended explicitly.
 */
using System;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Log
{
  public interface ILoggingSession : IDisposable
  {
    string SessionId { get; }

    void Start();

    void End();
  }
}
