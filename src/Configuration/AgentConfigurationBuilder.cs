/*
 * Merges settings from several sources into one NameValueCollection, with each call overwriting
 * keys set by earlier ones. Build then creates the configuration from the merged settings and an
 * optional API key. Each Add method returns the same builder so calls can be chained. AddAzure
 * also merges the Azure defaults and switches Build to produce AzureConfiguration instead of
 * AgentConfiguration.
 */
using System.Collections.Specialized;

namespace Mindscape.Elrolix.Agent.Common.Configuration
{
  public class AgentConfigurationBuilder
  {
    private readonly IEnvironment _environment;
    private readonly NameValueCollection _configuration = new NameValueCollection();

    public AgentConfigurationBuilder(IEnvironment environment)
    {
      _environment = environment;
    }

    public AgentConfigurationBuilder AddSettings(NameValueCollection settings)
    {
      foreach (var key in settings.AllKeys)
      {
        // A key with several values arrives as one comma-joined string, and it replaces any
        // earlier value for that key.
        _configuration[key] = settings[key];
      }
      return this;
    }

    public AgentConfigurationBuilder AddEnvironmentVariables(params string[] environmentVariablePrefixes)
    {
      var environmentVariables = _environment.GetEnvironmentVariables();

      foreach (string variableMapName in environmentVariables.Keys)
      {
        // Every matching prefix is applied, so when prefixes overlap, each one's stripped key is
        // written.
        for (var i = 0; i < environmentVariablePrefixes.Length; i++)
        {
          if (variableMapName.StartsWith(environmentVariablePrefixes[i]))
          {
            // The prefix is removed to form the key, so Elrolix_LogLevel becomes LogLevel.
            // StartsWith uses the current culture and is case-sensitive.
            var mappedName = variableMapName.Substring(environmentVariablePrefixes[i].Length);
            // A null value is stored as an empty string.
            _configuration[mappedName] = (environmentVariables[variableMapName] ?? "").ToString();
          }
        }
      }
      return this;
    }

    private bool _isAzure = false;

    public AgentConfigurationBuilder AddAzure()
    {
      _isAzure = true;
      return AddSettings(Overrides.AzureOverride.GetSettings());
    }

    private string _apiKey;

    public AgentConfigurationBuilder AddApiKey(string apiKey)
    {
      _apiKey = apiKey;
      return this;
    }

    public IAgentConfiguration Build()
    {
      if (!_isAzure)
      {
        return new AgentConfiguration(_configuration, _apiKey);
      }
      return new AzureConfiguration(_configuration, _apiKey);
    }
  }
}
