/*
 * Checks that AgentSettingsStore keeps its state in agent-configuration.json inside a temporary
 * folder. The tests cover defaults on first use, round trips into a second store, recovery from
 * unreadable or partial files, and sampling settings rebuilt from stored JSON. Every test builds
 * stores through CreateStore, so a second call reads whatever the first left on disk.
 */
using System;
using System.IO;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation;
using Mindscape.Elrolix.Agent.Common.Providers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Mindscape.Elrolix.Agent.Common.Tests
{
  public class AgentSettingsStoreTests : IDisposable
  {
    private readonly TemporaryFolder _folder = new TemporaryFolder();

    private string SettingsFile => _folder.Combine("agent-configuration.json");

    private AgentSettingsStore CreateStore()
    {
      // TextWriter.Null discards log output, and the settings file lands directly in the temporary
      // folder.
      return new AgentSettingsStore(new SettingsFileStore(_folder.Path), new TextWriterLogger(TextWriter.Null, false));
    }

    public void Dispose()
    {
      _folder.Dispose();
    }

    [Fact]
    public void NewStoreWritesDefaultSettings()
    {
      var store = CreateStore();

      // Constructing the store is all it takes for the file to exist with an id and an empty
      // ProcessConfiguration array.
      var saved = JObject.Parse(File.ReadAllText(SettingsFile));
      Assert.NotEqual(Guid.Empty, store.AgentId);
      Assert.Equal(store.AgentId, saved["AgentId"].ToObject<Guid>());
      Assert.Empty((JArray)saved["ProcessConfiguration"]);
    }

    [Fact]
    public void SettingsSurviveAReload()
    {
      var store = CreateStore();
      store.DefaultApiKey = "default-key";
      store.RegistrationStatus = RegistrationStatus.Registered;
      // The entry is stored first so that SetEnabled and SetSuspendedStatus can find it by type
      // and dll name.
      store.SetConfiguration(ProcessType.DotNetCore, new DotNetCoreConfiguration("app.dll") { ApiKey = "app-key", StartupPeriod = 90 });
      store.SetEnabled(ProcessType.DotNetCore, "app.dll", true);
      store.SetSuspendedStatus(ProcessType.DotNetCore, "app.dll", true);

      // No SaveChanges call comes before this, so the asserts only pass if the setters above wrote
      // the file themselves.
      var reloaded = CreateStore();

      Assert.Equal(store.AgentId, reloaded.AgentId);
      Assert.Equal("default-key", reloaded.DefaultApiKey);
      Assert.Equal(RegistrationStatus.Registered, reloaded.RegistrationStatus);
      var configuration = reloaded.GetConfiguration(ProcessType.DotNetCore, "app.dll");
      Assert.Equal("app-key", configuration.ApiKey);
      Assert.Equal(90, configuration.StartupPeriod);
      Assert.True(configuration.Enabled);
      Assert.True(reloaded.IsSuspended(ProcessType.DotNetCore, "app.dll"));
      // Assert.Same requires lookup by API key to return the very instance GetConfiguration
      // returned, not an equal copy.
      Assert.Same(configuration, reloaded.GetConfigurationByApiKey("app-key"));
    }

    [Fact]
    public void SamplingSettingsComeBackThroughTheFactory()
    {
      var store = CreateStore();
      store.SetConfiguration(ProcessType.DotNetCore, new DotNetCoreConfiguration("simple.dll"));
      store.SetConfiguration(ProcessType.DotNetCore, new DotNetCoreConfiguration("thumbprint.dll"));
      store.SetSamplingConfiguration(store.GetConfiguration(ProcessType.DotNetCore, "simple.dll"), new SimpleSamplingSettings { SampleAmount = 3, SampleBucketSize = 20 }, null);
      store.SetSamplingConfiguration(store.GetConfiguration(ProcessType.DotNetCore, "thumbprint.dll"), new TraceThumbprintSamplingSettings { SampleAmount = 2, SampleIntervalAmount = 5, SampleIntervalOption = SamplingOption.Minutes }, null);
      // SaveChanges followed by Reload sends both settings through the file, so the factory below
      // reads stored data rather than the objects passed in.
      store.SaveChanges();
      store.Reload();

      var factory = SamplingSettingsFactory.GetInstance();
      var simple = Assert.IsType<SimpleSamplingSettings>(factory.GetSettings(store.GetConfiguration(ProcessType.DotNetCore, "simple.dll")));
      // The description is built from the values. SampleAmount 3 and SampleBucketSize 20 give 3 of
      // every 20 traces, and the thumbprint entry's 2, 5 and Minutes give 2 of every 5 minutes.
      Assert.Equal("3 of every 20 traces", simple.Description);
      var thumbprint = Assert.IsType<TraceThumbprintSamplingSettings>(factory.GetSettings(store.GetConfiguration(ProcessType.DotNetCore, "thumbprint.dll")));
      Assert.Equal("2 of every 5 minutes", thumbprint.Description);
      // An entry with no sampling settings gets the default: one trace per second.
      var unset = Assert.IsType<TraceThumbprintSamplingSettings>(factory.GetSettings(null));
      Assert.Equal(SamplingOption.Seconds, unset.SampleIntervalOption);
    }

    [Fact]
    public void MalformedFileFallsBackToDefaults()
    {
      // A truncated object that no JSON parser accepts.
      File.WriteAllText(SettingsFile, "{ \"DefaultApiKey\": ");

      var store = CreateStore();

      Assert.Null(store.DefaultApiKey);
      Assert.Empty(store.GetAllConfigurations());
      // The store rewrites the file, and the id the file now holds matches the new store's
      // AgentId.
      Assert.Equal(store.AgentId, JObject.Parse(File.ReadAllText(SettingsFile))["AgentId"].ToObject<Guid>());
    }

    [Fact]
    public void DefaultApiKeyIsBackfilledAsAnEnabledEntry()
    {
      // ProcessConfiguration is explicitly null while a default key is set.
      File.WriteAllText(SettingsFile, "{ \"DefaultApiKey\": \"default-key\", \"ProcessConfiguration\": null }");

      var configuration = CreateStore().GetConfigurationByApiKey("default-key");

      // The entry made for the default key carries no known process type.
      Assert.Equal(ProcessType.Unknown, configuration.ProcessType);
      Assert.True(configuration.Enabled);
    }

    [Fact]
    public void JsonSamplingSettingsGiveNullForWhatTheyCannotRead()
    {
      // Unparseable JSON yields null instead of throwing.
      Assert.Null(new JsonSamplingSettingsProvider(DataSamplingMethod.Simple, "{ SampleAmount: ").GetSamplingSetting<int>(SamplingSettingName.SampleAmount));

      // SampleBucketSize is null, SampleIntervalAmount is a string that is not a number, and
      // SampleIntervalOption is absent. Each of the three reads below gives null, while
      // SampleAmount reads as 4.
      var provider = new JsonSamplingSettingsProvider(DataSamplingMethod.Simple, "{ \"SampleAmount\": 4, \"SampleBucketSize\": null, \"SampleIntervalAmount\": \"abc\" }");
      Assert.Equal(4, provider.GetSamplingSetting<int>(SamplingSettingName.SampleAmount));
      Assert.Null(provider.GetSamplingSetting<int>(SamplingSettingName.SampleIntervalOption));
      Assert.Null(provider.GetSamplingSetting<int>(SamplingSettingName.SampleBucketSize));
      Assert.Null(provider.GetSamplingSetting<int>(SamplingSettingName.SampleIntervalAmount));
    }
  }
}
