using System;
using System.IO;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Log
{
  /// <summary>
  /// A diagnostic session as it is listed. SessionPackage is null until the session is packaged.
  /// </summary>
  public class SessionDetail
  {
    public string SessionId { get; set; }

    public int SessionNumber { get; set; }

    public DateTime CreatedOn { get; set; }

    public FileInfo SessionPackage { get; set; }
  }
}
