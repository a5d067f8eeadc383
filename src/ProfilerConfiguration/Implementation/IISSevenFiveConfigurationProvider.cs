/*
 * Adds nothing to IISSevenConfigurationProvider; every behavior comes from that base.
 */
using System;
using Mindscape.Elrolix.Agent.Common.Logging;
using Mindscape.Elrolix.Agent.Common.Providers;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation
{
    /// <summary>
    /// IIS 7.5 to 9 configure profiling as IIS 7.0 does.
    /// </summary>
    public class IISSevenFiveConfigurationProvider : IISSevenConfigurationProvider
    {
        /// <summary>
        /// All four arguments go unchanged to the base constructor, so this provider takes the same
        /// dependencies as IISSevenConfigurationProvider.
        /// </summary>
        public IISSevenFiveConfigurationProvider(ILogger logger, IAgentSettingsStore agentSettingsStore, IAgentPathConfiguration agentConfiguration, Version agentVersion)
            : base(logger, agentSettingsStore, agentConfiguration, agentVersion)
        {
        }
    }
}
