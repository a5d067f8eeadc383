/*
 * Gives IIS 10 and later exactly the IIS 7.5 provider's behaviour: the constructor hands its four
 * arguments straight to the base class, and no member is overridden.
 */
using System;
using Mindscape.Elrolix.Agent.Common.Logging;
using Mindscape.Elrolix.Agent.Common.Providers;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation
{
    /// <summary>
    /// IIS 10 and later configure profiling as IIS 7.5 does.
    /// </summary>
    public class IISTenConfigurationProvider : IISSevenFiveConfigurationProvider
    {
        public IISTenConfigurationProvider(ILogger logger, IAgentSettingsStore agentSettingsStore, IAgentPathConfiguration agentConfiguration, Version agentVersion)
            : base(logger, agentSettingsStore, agentConfiguration, agentVersion)
        {
        }
    }
}
