/*
 * Gathers, per ProcessType, the profiler configurations on this server and the actions on them.
 * Callers check CanProfile and the matching Supports method before an action, as the example
 * program does, and each action returns whether it was done.
 */
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Agent.Common.Providers;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration
{
    /// <summary>
    /// Profiler configuration of every kind of process on this server.
    /// </summary>
    public interface IServerConfigurator
    {
        IAgentSettingsStore AgentSettingsStore { get; }

        bool CanProfile(ProcessType processType);

        /// <summary>
        /// reload defaults to false; the example program never passes it.
        /// </summary>
        IList<IProfilerConfiguration> GetConfigurations(ProcessType processType, bool reload = false);

        /// <summary>
        /// The example program passes the identifier from its arguments and treats null as not
        /// found.
        /// </summary>
        IProfilerConfiguration GetConfiguration(ProcessType processType, string identifier, bool reload = false);

        bool Enable(ProcessType processType, IProfilerConfiguration configuration);

        bool Disable(ProcessType processType, IProfilerConfiguration configuration);

        bool Restart(ProcessType processType, IProfilerConfiguration configuration);

        bool Suspend(ProcessType processType, IProfilerConfiguration configuration);

        bool Resume(ProcessType processType, IProfilerConfiguration configuration);

        bool SupportsEnableDisable(ProcessType processType);

        bool SupportsSuspendResume(ProcessType processType);

        bool SupportsRestart(ProcessType processType);
    }
}
