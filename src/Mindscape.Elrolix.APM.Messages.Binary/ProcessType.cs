namespace Mindscape.Elrolix.APM.Messages.Binary
{
  /// <summary>
  /// Kinds of profiled process. IIS names the server as a whole; the settings of its application
  /// pools are stored as IISWorker.
  /// </summary>
  public enum ProcessType
  {
    Unknown = 0,
    IIS = 1,
    IISWorker = 2,
    WindowsService = 3,
    DotNetCore = 4
  }
}
