// Stand-in for Microsoft.Web.Administration, the IIS configuration API, which is not served here.
// It holds only the members that the profiler configuration providers call: application pools,
// sites, their applications and bindings, read from an applicationHost.config file. Changed
// settings are written back by CommitChanges. A pool's state lives in memory (there is no IIS to
// run worker processes), so a pool is Started unless its autoStart is false.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
  public class ServerManager : IDisposable
  {
    private readonly string _applicationHostConfigurationPath;
    private readonly XDocument _document;

    /// <summary>
    /// Reads the system configuration, %windir%\system32\inetsrv\config\applicationHost.config.
    /// </summary>
    public ServerManager()
      : this(Path.Combine(Environment.GetEnvironmentVariable("windir"), "system32", "inetsrv", "config", "applicationHost.config"))
    {
    }

    public ServerManager(string applicationHostConfigurationPath)
    {
      _applicationHostConfigurationPath = applicationHostConfigurationPath;
      _document = XDocument.Load(applicationHostConfigurationPath);

      var applicationHost = _document.Root.Element("system.applicationHost");
      ApplicationPools = applicationHost?.Element("applicationPools")?.Elements("add").Select(e => new ApplicationPool(e)).ToList() ?? new List<ApplicationPool>();
      Sites = applicationHost?.Element("sites")?.Elements("site").Select(e => new Site(e)).ToList() ?? new List<Site>();
    }

    public IList<ApplicationPool> ApplicationPools { get; }

    public IList<Site> Sites { get; }

    /// <summary>
    /// Writes the file back only when a setting was changed.
    /// </summary>
    public void CommitChanges()
    {
      if (ApplicationPools.Any(p => p.ProcessModel.Changed))
      {
        _document.Save(_applicationHostConfigurationPath);
      }
    }

    public void Dispose()
    {
    }
  }
}
