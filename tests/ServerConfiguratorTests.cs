/*
 * Tests ServerConfigurator and the helpers it relies on: ProfilerLocator, RegistryHelper,
 * ProcessExtensions and AzureOverride. The configurator lists, enables, disables, suspends and
 * resumes profiling for IIS pools, Windows services and .NET Core processes. The tests fake the
 * machine with registry keys, environment variables and an applicationHost.config under a
 * temporary folder, then read the registry back to see what changed. CreateKey and SetVariable
 * queue undo actions in _cleanUp, which Dispose runs newest first before deleting the folder.
 * Enable and suspend state also lands in the store, so tests check the store alongside the
 * registry.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Agent.Common.Configuration.Overrides;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Agent.Common.ProfilerConfiguration;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Common.Utilities;
using Xunit;

namespace Mindscape.Elrolix.Agent.Common.Tests
{
  /// <summary>
  /// Every registry key and environment variable that a test sets is removed again.
  /// </summary>
  public class ServerConfiguratorTests : IDisposable
  {
    /// <summary>
    /// The user-hive path of the S-1-5-18 account's environment, where the IIS test reads the
    /// pool's variables.
    /// </summary>
    private const string LocalSystemEnvironment = @"S-1-5-18\Environment";
    private const string ServicesKeyPath = @"SYSTEM\CurrentControlSet\Services";
    /// <summary>
    /// Version 1.6 goes to both the configurator and the profiler locator. In the Azure locator
    /// check it is what makes 1.5 win over 2.0.
    /// </summary>
    private static readonly Version AgentVersion = new Version(1, 6);
    private readonly TemporaryFolder _folder = new TemporaryFolder();
    /// <summary>
    /// Undo actions, kept in the order they were queued.
    /// </summary>
    private readonly List<Action> _cleanUp = new List<Action>();
    private readonly AgentSettingsStore _store;
    private readonly AgentConfiguration _configuration;

    public ServerConfiguratorTests()
    {
      _store = new AgentSettingsStore(new SettingsFileStore(_folder.Combine("settings")), new TextWriterLogger(TextWriter.Null, false));
      // Only the blacklist path is configured, and the IIS test expects that file's path in
      // PROTON_USER_OVERRIDES_FILE.
      _configuration = new AgentConfiguration(new NameValueCollection { { "BlacklistDirectoryPath", _folder.Combine("blacklist") } });
    }

    public void Dispose()
    {
      // The order matters when one name is set twice. In the Azure override test WEBSITE_SKU is
      // first set to Basic, recording the original value, then to PremiumV2, recording Basic.
      // Undoing newest first restores Basic and then the original.
      _cleanUp.Reverse();
      _cleanUp.ForEach(a => a());
      _folder.Dispose();
    }

    private ServerConfigurator CreateConfigurator(bool isAzure = false)
    {
      return new ServerConfigurator(new TextWriterLogger(TextWriter.Null, false), _store, _configuration, AgentVersion, isAzure);
    }

    /// <summary>
    /// Creates the key, and removes the first key of its path that did not exist before.
    /// </summary>
    private RegistryKey CreateKey(RegistryHive hive, string path)
    {
      var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
      var parts = path.Split('\\');
      // i counts path parts from the root. For SOFTWARE\Microsoft\InetStp where only the last part
      // is new, i reaches 3, and the queued delete removes SOFTWARE\Microsoft\InetStp alone.
      for (var i = 1; i <= parts.Length; i++)
      {
        // Mono opens some keys that do not exist yet, so the parent's list of names tells.
        var parent = i == 1 ? baseKey : baseKey.OpenSubKey(string.Join(@"\", parts.Take(i - 1)));
        if (!parent.GetSubKeyNames().Contains(parts[i - 1], StringComparer.OrdinalIgnoreCase))
        {
          var partial = string.Join(@"\", parts.Take(i));
          // Deleting the tree from the first missing part removes everything this call adds. If
          // every part already existed, nothing is queued and the key stays.
          _cleanUp.Add(() => baseKey.DeleteSubKeyTree(partial, false));
          break;
        }
      }
      // CreateSubKey opens the key if it exists and creates any missing parts otherwise.
      return baseKey.CreateSubKey(path);
    }

    private void SetVariable(string name, string value)
    {
      var previous = Environment.GetEnvironmentVariable(name);
      // The old value is captured before the change, so cleanup restores it, or removes the
      // variable if it had none.
      _cleanUp.Add(() => Environment.SetEnvironmentVariable(name, previous));
      Environment.SetEnvironmentVariable(name, value);
    }

    private string WriteApplicationHostConfig(string path, int sitePort, params string[] poolNames)
    {
      // Every pool runs as LocalSystem with the v4.0 runtime.
      var pools = string.Concat(poolNames.Select(name =>
        $"<add name=\"{name}\" managedRuntimeVersion=\"v4.0\"><processModel identityType=\"LocalSystem\" loadUserProfile=\"true\" /></add>"));
      // A pool named Unused gets no application, so the file holds a pool that no site uses.
      var applications = string.Concat(poolNames.Where(name => name != "Unused").Select(name =>
        $"<application path=\"/{name}\" applicationPool=\"{name}\" />"));
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      // A single site with one http binding on all addresses at sitePort.
      File.WriteAllText(path, "<configuration><system.applicationHost>" +
        $"<applicationPools>{pools}</applicationPools>" +
        $"<sites><site name=\"Default Web Site\">{applications}<bindings><binding protocol=\"http\" bindingInformation=\"*:{sitePort}:\" /></bindings></site></sites>" +
        "</system.applicationHost></configuration>");
      return path;
    }

    [Fact]
    public void IISTenPoolIsListedEnabledSuspendedResumedAndDisabled()
    {
      // These values under InetStp describe an IIS 10.0 install for the test.
      var inetStp = CreateKey(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\InetStp");
      inetStp.SetValue("MajorVersion", 10);
      inetStp.SetValue("MinorVersion", 0);
      // windir is set to the temporary folder, and the config file is written below it at
      // system32\inetsrv\config, the layout found under windir.
      SetVariable("windir", _folder.Combine("windows"));
      var site = new TcpListener(IPAddress.Loopback, 0);
      site.Start();
      WriteApplicationHostConfig(_folder.Combine("windows", "system32", "inetsrv", "config", "applicationHost.config"), ((IPEndPoint)site.LocalEndpoint).Port, "Shop", "Unused");
      // Created so that PoolEnvironment can open it; its removal is queued if it did not exist
      // before.
      CreateKey(RegistryHive.Users, LocalSystemEnvironment);
      var configurator = CreateConfigurator();

      // Only Shop comes back, although the file lists two pools, because Unused has no
      // application.
      var pool = Assert.Single(configurator.GetConfigurations(ProcessType.IIS));
      Assert.Equal("Shop", pool.Identifier);
      Assert.True(pool.CanModify);
      // The store keeps the pool under IISWorker, the type the later asserts look up, even though
      // the configurator is called with IIS.
      _store.SetConfiguration(ProcessType.IISWorker, pool);

      Assert.True(configurator.Enable(ProcessType.IIS, pool));
      // Enable writes the profiler variables into the LocalSystem environment, read back here
      // through PoolEnvironment.
      Assert.Equal("1", PoolEnvironment("COR_ENABLE_PROFILING"));
      Assert.Equal("{e2338988-38cc-48cd-a6b6-b441c31f34f1}", PoolEnvironment("COR_PROFILER"));
      Assert.Equal(BlacklistUtils.GetBlacklistFilePath(_configuration, null), PoolEnvironment("PROTON_USER_OVERRIDES_FILE"));
      Assert.True(_store.GetConfiguration(ProcessType.IISWorker, "Shop").Enabled);
      // No worker process runs, so Enable requested the site, bound to all addresses, at localhost.
      var request = site.AcceptTcpClientAsync();
      Assert.True(request.Wait(5000));
      request.Result.Close();
      // xunit waits for the client's requests to end, and those that follow are refused.
      site.Stop();

      // The pool is fetched again with reload, and the fresh object must report IsEnabled.
      pool = configurator.GetConfiguration(ProcessType.IIS, "Shop", reload: true);
      Assert.True(pool.IsEnabled);
      Assert.True(configurator.Suspend(ProcessType.IIS, pool));
      // Suspend removes the enable flag from the environment and marks the store entry suspended;
      // Resume below puts both back.
      Assert.Null(PoolEnvironment("COR_ENABLE_PROFILING"));
      Assert.True(_store.IsSuspended(ProcessType.IISWorker, "Shop"));

      Assert.True(configurator.Resume(ProcessType.IIS, pool));
      Assert.Equal("1", PoolEnvironment("COR_ENABLE_PROFILING"));
      Assert.False(_store.IsSuspended(ProcessType.IISWorker, "Shop"));

      Assert.True(configurator.Disable(ProcessType.IIS, pool));
      // Disable removes COR_PROFILER as well as the enable flag, and clears Enabled in the store.
      Assert.Null(PoolEnvironment("COR_PROFILER"));
      Assert.False(_store.GetConfiguration(ProcessType.IISWorker, "Shop").Enabled);
    }

    [Fact]
    public void WindowsServiceEnvironmentIsEditedByEnableAndDisable()
    {
      // Mono keeps registry key names in lower case.
      var service = CreateKey(RegistryHive.LocalMachine, ServicesKeyPath + @"\elrolixtestservice");
      // Type 0x10 is a service running in its own process and 1 is a kernel driver; only the
      // service is expected in the listing.
      service.SetValue("Type", 0x10);
      // An existing variable that Enable must keep, and that Disable must leave as the only entry.
      service.SetValue("Environment", new[] { "APP_MODE=live" }, RegistryValueKind.MultiString);
      CreateKey(RegistryHive.LocalMachine, ServicesKeyPath + @"\elrolixtestdriver").SetValue("Type", 1);
      var configurator = CreateConfigurator();

      // Filtering on the elrolixtest prefix ignores any real services on the machine.
      var configuration = Assert.Single(configurator.GetConfigurations(ProcessType.WindowsService), c => c.Identifier.StartsWith("elrolixtest"));
      Assert.Equal("elrolixtestservice", configuration.Identifier);
      _store.SetConfiguration(ProcessType.WindowsService, configuration);

      Assert.True(configurator.Enable(ProcessType.WindowsService, configuration));
      var variables = ServiceEnvironment();
      Assert.Contains("APP_MODE=live", variables);
      Assert.Contains("COR_ENABLE_PROFILING=1", variables);
      // The entry was stored without a startup period, yet 60 is expected among the variables.
      Assert.Contains("PROTON_STARTUP_PERIOD=60", variables);
      Assert.True(_store.GetConfiguration(ProcessType.WindowsService, "elrolixtestservice").Enabled);

      Assert.True(configurator.Disable(ProcessType.WindowsService, configuration));
      // After Disable the value is exactly the original single entry, so every variable Enable
      // added has been removed.
      Assert.Equal(new[] { "APP_MODE=live" }, ServiceEnvironment());
      Assert.False(_store.GetConfiguration(ProcessType.WindowsService, "elrolixtestservice").Enabled);
    }

    /// <summary>
    /// Read through a key of their own: under Mono, a key sees no values once another key on the
    /// same path has been closed.
    /// </summary>
    private static string[] ServiceEnvironment()
    {
      // Gives null if the Environment value is gone, since the cast passes null through.
      return (string[])RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(ServicesKeyPath + @"\elrolixtestservice").GetValue("Environment");
    }

    private static object PoolEnvironment(string name)
    {
      // Opens a new key on each call, for the reason given on ServiceEnvironment, and returns null
      // for a variable that is not set.
      return RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64).OpenSubKey(LocalSystemEnvironment).GetValue(name);
    }

    [Fact]
    public void RunningDotNetProcessIsListedUnderItsDllAndEnabled()
    {
      // A shell copied under the name dotnet, with a dll as its last argument.
      var dotnet = _folder.Combine("dotnet");
      // /bin/sh runs with the dll path as its last argument, which becomes the shell's $0 after
      // the -c script.
      File.Copy("/bin/sh", dotnet);
      Process.Start("chmod", "+x " + dotnet).WaitForExit();
      // The 60-second sleep keeps the process alive while the configurator lists running
      // processes.
      using (var process = Process.Start(dotnet, "-c \"sleep 60; :\" " + _folder.Combine("Elrolix.TestApp.dll")))
      {
        try
        {
          var configurator = CreateConfigurator();

          // The configuration is looked up by the dll's file name alone, not its full path.
          var configuration = configurator.GetConfiguration(ProcessType.DotNetCore, "Elrolix.TestApp.dll");
          Assert.Contains(configuration, configurator.GetConfigurations(ProcessType.DotNetCore));
          _store.SetConfiguration(ProcessType.DotNetCore, configuration);
          Assert.True(configurator.Enable(ProcessType.DotNetCore, configuration));
          Assert.True(_store.GetConfiguration(ProcessType.DotNetCore, "Elrolix.TestApp.dll").Enabled);
        }
        finally
        {
          // Killed in finally so that a failed assertion does not leave the shell sleeping.
          process.Kill();
        }
      }
    }

    [Fact]
    public void AzureServesIISAndDotNetCoreFromItsApplicationHostConfig()
    {
      // The file has three pools, two of them with applications, yet only site is listed for
      // either type below; ~1site and Unused are left out.
      SetVariable("APP_POOL_CONFIG", WriteApplicationHostConfig(_folder.Combine("azure", "applicationhost.config"), 80, "site", "~1site", "Unused"));
      var configurator = CreateConfigurator(isAzure: true);

      Assert.Equal("site", Assert.Single(configurator.GetConfigurations(ProcessType.IIS)).Identifier);
      Assert.Equal("site", Assert.Single(configurator.GetConfigurations(ProcessType.DotNetCore)).Identifier);
      // Under Azure, Windows services are not offered for profiling.
      Assert.False(configurator.CanProfile(ProcessType.WindowsService));
    }

    [Fact]
    public void ProfilerLocatorFindsTheLatestFolderOrTheNewestCompatibleAzureVersion()
    {
      var latest = _folder.Combine("Elrolix", "ElrolixProfiler", "latest", "x64", "ElrolixProfiler.dll");
      Directory.CreateDirectory(Path.GetDirectoryName(latest));
      File.WriteAllText(latest, string.Empty);
      // The first search root does not exist and has to be skipped; the second holds
      // Elrolix\ElrolixProfiler\latest\x64.
      var locator = new ProfilerLocator(new[] { _folder.Combine("missing"), _folder.Path }, AgentVersion);
      Assert.Equal(latest, locator.DiscoverLatestProfilerX64DllPath());
      // No x86 dll was written, so the x86 lookup gives null.
      Assert.Null(locator.DiscoverLatestProfilerX86DllPath());

      // Versioned folders under Elrolix\Profiler for the Azure lookup. With agent version 1.6, 2.0
      // is newer than the agent and 1.5 is the newest of the rest.
      foreach (var version in new[] { "1.2", "1.5", "2.0" })
      {
        var dll = _folder.Combine("Elrolix", "Profiler", version, "x64", "ElrolixProfiler.dll");
        Directory.CreateDirectory(Path.GetDirectoryName(dll));
        File.WriteAllText(dll, string.Empty);
      }
      var azureLocator = new ProfilerLocator(AgentVersion, inAzure: true);
      Assert.Equal(_folder.Combine("Elrolix", "Profiler", "1.5", "x64", "ElrolixProfiler.dll"), azureLocator.DiscoverLatestProfilerDllPath(new[] { _folder.Path }, AgentVersion, true, false));
      // With the third argument false, the result is the Profiler\Initial folder, which was never
      // created, rather than a dll path.
      Assert.Equal(_folder.Combine("Elrolix", "Profiler", "Initial"), azureLocator.DiscoverLatestProfilerDllPath(new[] { _folder.Path }, AgentVersion, false, false));
    }

    [Fact]
    public void RegistryHelperMergesEnvironmentVariablesAndDropsEmptyOnes()
    {
      var key = new RegistryKeyWrapper(CreateKey(RegistryHive.CurrentUser, @"Software\ElrolixTests"));
      // BROKEN=x=y holds a second equals sign, and the first assert shows it is kept untouched.
      key.SetValue("Environment", new[] { "A=1", "B=2", "BROKEN=x=y" });
      var helper = new RegistryHelper();

      // As the assert shows, A is replaced with 9, B is removed because its value is empty, C is
      // appended, and the untouched BROKEN entry keeps its place.
      helper.UpdateEnvironmentVariables(key, new Dictionary<string, string> { { "A", "9" }, { "B", "" }, { "C", "3" } });
      Assert.Equal(new[] { "A=9", "BROKEN=x=y", "C=3" }, (string[])key.GetValue("Environment", null));

      // Null and empty values both remove. With A, C and BROKEN gone nothing is left, and the
      // Environment value itself is deleted rather than left empty.
      helper.UpdateEnvironmentVariables(key, new Dictionary<string, string> { { "A", null }, { "C", "" }, { "BROKEN", "" } });
      Assert.Null(key.GetValue("Environment", null));
      Assert.Empty(helper.GetEnvironmentVariables(key));
    }

    [Fact]
    public void ProcessNameIsTheLastDllOrExeThatIsNotDotNet()
    {
      // Null input, and a command line with no dll or exe other than dotnet.exe, both give null.
      Assert.Null(ProcessExtensions.ParseCommandLineForProcessName(null));
      Assert.Null(ProcessExtensions.ParseCommandLineForProcessName("\"dotnet.exe\" --info"));
      // Quotes and the directory are stripped, and arguments after the dll are ignored.
      Assert.Equal("Web.dll", ProcessExtensions.ParseCommandLineForProcessName("/usr/bin/dotnet.exe \"/srv/app/Web.dll\" --urls http://localhost"));
      // With two candidates, the last one wins.
      Assert.Equal("Second.exe", ProcessExtensions.ParseCommandLineForProcessName("dotnet.exe First.dll Second.exe"));
    }

    [Fact]
    public void AzureOverrideSizesThreadsAndTraceBuildersByTier()
    {
      // HOME decides where the log directory goes: HOME\LogFiles\Elrolix\AgentLogs.
      SetVariable("HOME", _folder.Path);
      foreach (var sku in new[] { "Basic", "PremiumV2" })
      {
        SetVariable("WEBSITE_SKU", sku);
        // Each core counts 100 on Basic and 210 on PremiumV2, so with 2 cores the totals are 200
        // and 420.
        var acu = Environment.ProcessorCount * (sku == "Basic" ? 100 : 210);

        var settings = AzureOverride.GetSettings();

        Assert.Equal(acu, AzureConfigurationHelper.DetermineInstanceACU());
        // Traced through the thresholds, 200 gives 20 and 420 gives 50; anything above 420 leaves
        // MaximumActiveTraceBuilders null.
        Assert.Equal(acu <= 100 ? "6" : acu <= 210 ? "20" : acu <= 420 ? "50" : null, settings["MaximumActiveTraceBuilders"]);
        Assert.Equal("File", settings["NetworkTransmissionMode"]);
        Assert.Equal(Path.Combine(_folder.Path, "LogFiles", "Elrolix", "AgentLogs"), settings["LogDirectoryPath"]);
      }
    }
  }
}
