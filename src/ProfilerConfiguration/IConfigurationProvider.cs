using System.Collections.Generic;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration
{
    /// <summary>
    /// Finds the processes of one kind and turns profiling on and off for them.
    /// </summary>
    public interface IConfigurationProvider
    {
        IProfilerConfiguration GetConfiguration(string identifier);

        void LoadConfigurationData();

        IList<IProfilerConfiguration> GetAllConfigurations();

        bool Enable(IProfilerConfiguration configuration);

        bool Disable(IProfilerConfiguration configuration);

        bool Suspend(IProfilerConfiguration configuration);

        bool Resume(IProfilerConfiguration configuration);

        bool Restart(IProfilerConfiguration configuration);

        bool SupportsEnableDisable { get; }

        bool SupportsSuspendResume { get; }

        bool SupportsRestart { get; }
    }
}
