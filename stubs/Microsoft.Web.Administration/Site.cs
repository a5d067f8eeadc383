// Part of the Microsoft.Web.Administration stand-in (see ServerManager.cs).
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
  /// <summary>
  /// A site element with its applications and bindings.
  /// </summary>
  public class Site
  {
    public Site(XElement element)
    {
      Applications = element.Elements("application").Select(e => new Application { ApplicationPoolName = (string)e.Attribute("applicationPool") }).ToList();
      Bindings = element.Element("bindings")?.Elements("binding").Select(e => new Binding((string)e.Attribute("protocol"), (string)e.Attribute("bindingInformation"))).ToList() ?? new List<Binding>();
    }

    public IList<Application> Applications { get; }

    public IList<Binding> Bindings { get; }
  }

  public class Application
  {
    public string ApplicationPoolName { get; set; }
  }

  /// <summary>
  /// A binding whose information has the form "ip:port:host", where "*" is any address and the
  /// host is empty when there is no host header. Other forms, such as net.tcp's "808:*", have no
  /// end point.
  /// </summary>
  public class Binding
  {
    public Binding(string protocol, string bindingInformation)
    {
      Protocol = protocol;
      var parts = (bindingInformation ?? string.Empty).Split(':');
      var address = parts[0] == "*" ? IPAddress.Any : null;
      int port;
      if (parts.Length == 3 && int.TryParse(parts[1], out port) && (address != null || IPAddress.TryParse(parts[0], out address)))
      {
        EndPoint = new IPEndPoint(address, port);
        Host = parts[2];
      }
    }

    public string Protocol { get; }

    public IPEndPoint EndPoint { get; }

    public string Host { get; }
  }
}
