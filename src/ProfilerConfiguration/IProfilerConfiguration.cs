using Mindscape.Elrolix.Agent.Common.Model;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration
{
    /// <summary>
    /// The profiler settings of one process that can be profiled, such as an IIS application pool.
    /// </summary>
    public interface IProfilerConfiguration
    {
        string Identifier { get; }

        string Name { get; }

        bool IsEnabled { get; }

        bool IsSuspended { get; }

        bool CanModify { get; }

        string ApiKey { get; }

        int StartupPeriod { get; }

        bool DebugMode { get; }

        ISamplingSettings SamplingSettings { get; }
    }
}
