// Stand-in for System.Management (WMI), whose Mono implementation throws NotImplementedException.
// Built as an unsigned assembly named System.Management, it is loaded from the program's folder in
// place of Mono's. It answers the two queries that the agent's code makes, from what Linux offers:
// a process's CommandLine (Win32_Process) from /proc/<pid>/cmdline, and a service's ProcessId
// (Win32_Service), which is always absent because no Windows services run here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
  public class ManagementObject
  {
    private readonly Dictionary<string, object> _properties;

    /// <summary>
    /// An object path such as "Win32_Service.Name='w3svc'". No Windows service exists here, so the
    /// object has no property values.
    /// </summary>
    public ManagementObject(string path)
      : this(new Dictionary<string, object>())
    {
    }

    internal ManagementObject(Dictionary<string, object> properties)
    {
      _properties = properties;
    }

    public object this[string propertyName] => GetPropertyValue(propertyName);

    public object GetPropertyValue(string propertyName)
    {
      _properties.TryGetValue(propertyName, out var value);
      return value;
    }
  }

  public class ManagementObjectSearcher : IDisposable
  {
    private static readonly Regex ProcessQuery = new Regex(@"^SELECT\s+CommandLine\s+FROM\s+Win32_Process\s+WHERE\s+ProcessId\s*=\s*(\d+)$", RegexOptions.IgnoreCase);
    private readonly string _query;

    public ManagementObjectSearcher(string query)
    {
      _query = query;
    }

    /// <summary>
    /// The command line is the process's arguments joined by spaces; a process that has gone gives
    /// no object.
    /// </summary>
    public ManagementObjectCollection Get()
    {
      var match = ProcessQuery.Match(_query);
      if (!match.Success)
      {
        throw new NotSupportedException("Query not supported by the System.Management stand-in: " + _query);
      }

      var results = new List<ManagementObject>();
      var commandLinePath = Path.Combine("/proc", match.Groups[1].Value, "cmdline");
      if (File.Exists(commandLinePath))
      {
        var commandLine = File.ReadAllText(commandLinePath).TrimEnd('\0').Replace('\0', ' ');
        results.Add(new ManagementObject(new Dictionary<string, object> { { "CommandLine", commandLine } }));
      }
      return new ManagementObjectCollection(results);
    }

    public void Dispose()
    {
    }
  }

  public class ManagementObjectCollection
  {
    private readonly IList<ManagementObject> _objects;

    internal ManagementObjectCollection(IList<ManagementObject> objects)
    {
      _objects = objects;
    }

    public ManagementObjectEnumerator GetEnumerator()
    {
      return new ManagementObjectEnumerator(_objects.GetEnumerator());
    }

    public class ManagementObjectEnumerator
    {
      private readonly IEnumerator<ManagementObject> _enumerator;

      internal ManagementObjectEnumerator(IEnumerator<ManagementObject> enumerator)
      {
        _enumerator = enumerator;
      }

      public ManagementObject Current => _enumerator.Current;

      public bool MoveNext()
      {
        return _enumerator.MoveNext();
      }
    }
  }
}
