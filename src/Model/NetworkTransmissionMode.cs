/*
 * Transport flags: powers of two that combine, with 0 meaning invalid.
 */
using System;

namespace Mindscape.Elrolix.Agent.Common.Model
{
  [Flags]
  public enum NetworkTransmissionMode
  {
    Invalid = 0,
    Udp = 1,
    Tcp = 2,
    NamedPipe = 4,
    File = 8
  }
}
