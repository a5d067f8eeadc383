// Part of the Microsoft.Web.Administration stand-in (see ServerManager.cs).
using System.Collections.Generic;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
  /// <summary>
  /// Imitates the IIS pool classes over an applicationPools add element, with pool state kept only
  /// in memory.
  /// </summary>
  public enum ObjectState
  {
    Starting = 0,
    Started = 1,
    Stopping = 2,
    Stopped = 3,
    Unknown = 4
  }

  public enum WorkerProcessState
  {
    Starting = 0,
    Running = 1,
    Stopping = 2,
    Unknown = 3
  }

  public enum ProcessModelIdentityType
  {
    LocalSystem = 0,
    LocalService = 1,
    NetworkService = 2,
    SpecificUser = 3,
    ApplicationPoolIdentity = 4
  }

  /// <summary>
  /// An "add" element of applicationPools. Missing attributes take the IIS defaults.
  /// </summary>
  public class ApplicationPool
  {
    public ApplicationPool(XElement element)
    {
      Name = (string)element.Attribute("name");
      ManagedRuntimeVersion = (string)element.Attribute("managedRuntimeVersion") ?? "v4.0";
      AutoStart = (bool?)element.Attribute("autoStart") ?? true;
      ProcessModel = new ProcessModel(element);
      State = AutoStart ? ObjectState.Started : ObjectState.Stopped;
    }

    public string Name { get; }

    public string ManagedRuntimeVersion { get; }

    public bool AutoStart { get; }

    public ProcessModel ProcessModel { get; }

    public ObjectState State { get; private set; }

    /// <summary>
    /// Always empty: no worker processes run here.
    /// </summary>
    public IEnumerable<WorkerProcess> WorkerProcesses { get; } = new List<WorkerProcess>();

    /// <summary>
    /// Only sets State to Started, while IIS actually starts the pool.
    /// </summary>
    public ObjectState Start()
    {
      State = ObjectState.Started;
      return State;
    }

    /// <summary>
    /// Returns the state and does nothing else, unlike IIS, where Recycle restarts the pool's
    /// worker processes.
    /// </summary>
    public ObjectState Recycle()
    {
      return State;
    }
  }

  /// <summary>
  /// The processModel element of a pool, created when a setting is written to a pool without one.
  /// </summary>
  public class ProcessModel
  {
    private readonly XElement _poolElement;

    public ProcessModel(XElement poolElement)
    {
      _poolElement = poolElement;
    }

    internal bool Changed { get; private set; }

    private XElement Element => _poolElement.Element("processModel");

    public ProcessModelIdentityType IdentityType
    {
      get
      {
        var identityType = (string)Element?.Attribute("identityType");
        return identityType == null ? ProcessModelIdentityType.ApplicationPoolIdentity : (ProcessModelIdentityType)System.Enum.Parse(typeof(ProcessModelIdentityType), identityType, true);
      }
    }

    public string UserName => (string)Element?.Attribute("userName");

    public bool LoadUserProfile
    {
      get { return (bool?)Element?.Attribute("loadUserProfile") ?? false; }
      set
      {
        if (Element == null)
        {
          _poolElement.Add(new XElement("processModel"));
        }
        Element.SetAttributeValue("loadUserProfile", value ? "true" : "false");
        Changed = true;
      }
    }
  }

  public class WorkerProcess
  {
    public int ProcessId { get; }

    public WorkerProcessState State { get; }
  }
}
