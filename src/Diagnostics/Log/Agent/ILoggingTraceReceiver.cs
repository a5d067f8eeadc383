/*
 * A disposable component whose work runs in Execute.
 */
using System;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Log.Agent
{
  public interface ILoggingTraceReceiver : IDisposable
  {
    void Execute();
  }
}
