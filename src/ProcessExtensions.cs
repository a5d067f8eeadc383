using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Management;
using System.ServiceProcess;

namespace Mindscape.Elrolix.Agent.Common
{
  public static class ProcessExtensions
  {
    public static Process GetProcess(this ServiceController service)
    {
      // A pid of 0 means the service is not running or could not be queried, so no process is
      // returned.
      var pid = GetProcessId(service.ServiceName);

      if (pid == 0)
      {
        return null;
      }

      // Can still throw if the process exits between the lookup and this call.
      return Process.GetProcessById(pid);
    }

    public static int GetProcessId(string serviceName)
    {
      try
      {
        // Backslashes are doubled first, then quotes escaped, so the escape added for a quote is
        // not itself doubled; this keeps the name inside the WMI object path's quotes.
        var escapedServiceName = (serviceName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
        var service = new ManagementObject("Win32_Service.Name='" + escapedServiceName + "'");
        var processIdValue = service.GetPropertyValue("ProcessId");

        if (processIdValue == null)
        {
          return 0;
        }

        // WMI gives ProcessId as uint; it is cast to int for the Process API.
        var processId = (uint)processIdValue;

        if (processId == 0)
        {
          return 0;
        }

        return (int)processId;
      }
      catch (Exception)
      {
        //swallow the error out, we just don't have a pid
        return 0;
      }
    }

    /// <summary>
    /// Returns null when the command line cannot be read because access is denied or the process
    /// has exited; other errors propagate.
    /// </summary>
    public static string GetDotNetCoreProcessName(this Process process)
    {
      string commandLine = null;

      try
      {
        commandLine = GetCommandLine(process);
      }
      catch (Win32Exception e) when (e.HResult == -2147467259)
      {
        return null;
      }
      catch (InvalidOperationException e) when (e.HResult == -2146233079)
      {
        return null;
      }

      return ParseCommandLineForProcessName(commandLine);
    }

    private static string GetCommandLine(Process process)
    {
      string commandLine = null;

      using (ManagementObjectSearcher searcher = new ManagementObjectSearcher($"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {process.Id}"))
      {
        ManagementObjectCollection.ManagementObjectEnumerator enumerator = searcher.Get().GetEnumerator();

        if (enumerator.MoveNext())
        {
          commandLine = enumerator.Current["CommandLine"] as string;
        }
      }

      // Can't find a command line for the process, fallback to the assembly path
      if (commandLine == null)
      {
        // Don't `ToString` this to trigger an exception - finding the path of the main module is sufficient.
        _ = process.MainModule;
      }

      return commandLine;
    }

    /// <summary>
    /// Scans tokens from last to first so the app dll after "dotnet.exe" wins over the host;
    /// dotnet.exe itself is never returned.
    /// </summary>
    internal static string ParseCommandLineForProcessName(string commandLine)
    {
      if (string.IsNullOrEmpty(commandLine))
      {
        return null;
      }

      // Splitting on spaces breaks quoted paths that contain spaces; such a path yields no match
      // from its pieces unless the last piece ends in .dll or .exe.
      string[] splitCommandLine = commandLine.Split(' ');
      // reverse them so we get the last if we happen to contain another entry
      foreach (string token in splitCommandLine.Reverse()) {
        string testToken = token.Replace("\"", string.Empty);
        if (testToken.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || testToken.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) {
          try {
            // GetFileName throws ArgumentException for paths with invalid characters; that token
            // is skipped.
            string tokenFileName = Path.GetFileName(testToken);
            if (tokenFileName.Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase) == false) {
              return tokenFileName;
            }
          }
          catch (ArgumentException) {
            // ignore and see if the next arg is a valid app name
          }
        }
      }

      return null;
    }
  }
}
