/*
 * Captures a snapshot of one IIS application pool at construction: name, runtime version, profile
 * and auto-start flags, state, a worker process id, and the pool identity's name and SID. The IIS
 * provider uses IdentitySid to locate that identity's Environment key under HKEY_USERS. Profiler
 * settings such as ApiKey, StartupPeriod and DebugMode start at defaults and are filled in by the
 * provider from the settings store.
 */
using Microsoft.Web.Administration;
using System;
using System.Linq;
using System.Security.Principal;
using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix.Agent.Common.Utilities;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation
{
    /// <summary>
    /// A profiler configuration managing the specific rules and configuration
    /// logic for Internet Information Services, particularly focused on IIS 7.0 -> 7.5
    /// </summary>
    public class IISApplicationConfiguration : IProfilerConfiguration
    {
        public IISApplicationConfiguration(ApplicationPool applicationPool, bool fromSpecifiedApplicationHostConfig = false)
        {
            Name = applicationPool.Name;

            LoadUserProfile = applicationPool.ProcessModel.LoadUserProfile;
            AutoStart = applicationPool.AutoStart;
            ManagedRuntimeVersion = applicationPool.ManagedRuntimeVersion;

            // In this mode the pool's live state and worker processes are not read, so State is
            // Unknown and WorkerProcessId is 0.
            if (fromSpecifiedApplicationHostConfig)
            {
                State = ObjectState.Unknown;
                WorkerProcessId = 0;
            }
            else
            {
                State = applicationPool.State;

                // Find the first worker process in Running state, or if not, Starting state
                var existingWorkerProcess = applicationPool.WorkerProcesses
                    .Where(wp => wp.State == WorkerProcessState.Running)
                    .FirstOrDefault();
                // A Running worker is preferred over a Starting one; if neither exists,
                // WorkerProcessId stays 0.
                if (existingWorkerProcess == null)
                    existingWorkerProcess = applicationPool.WorkerProcesses
                        .Where(wp => wp.State == WorkerProcessState.Starting)
                        .FirstOrDefault();

                if (existingWorkerProcess != null)
                    WorkerProcessId = existingWorkerProcess.ProcessId;
            }

            // Only IdentityNotMappedException is caught, so an unresolvable account leaves
            // IdentitySid null; for a specific user, IdentityUsername is already set before the
            // failed lookup.
            try
            {
                switch (applicationPool.ProcessModel.IdentityType)
                {
                    case ProcessModelIdentityType.SpecificUser:
                        IdentityUsername = applicationPool.ProcessModel.UserName;
                        IdentitySid = new NTAccount(IdentityUsername).Translate(typeof(SecurityIdentifier)).ToString();
                        break;
                    case ProcessModelIdentityType.ApplicationPoolIdentity:
                        // For example, a pool named "DefaultAppPool" maps to the account "IIS
                        // AppPool\DefaultAppPool".
                        IdentityUsername = @"IIS AppPool\" + applicationPool.Name;
                        IdentitySid = new NTAccount(IdentityUsername).Translate(typeof(SecurityIdentifier)).ToString();
                        break;
                    case ProcessModelIdentityType.LocalService:
                        IdentityUsername = "LocalService";
                        // Well-known SIDs are built directly and need no account lookup.
                        IdentitySid = new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null).ToString();
                        break;
                    case ProcessModelIdentityType.LocalSystem:
                        IdentityUsername = "LocalSystem";
                        IdentitySid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null).ToString();
                        break;
                    case ProcessModelIdentityType.NetworkService:
                        IdentityUsername = "NetworkService";
                        IdentitySid = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null).ToString();
                        break;

                    default: // Other
                        // This plain Exception is not caught by the handler below, so constructing
                        // a configuration for such a pool fails.
                        throw new Exception("Unknown IdentityType for application pool identity.");
                }
            }
            catch (IdentityNotMappedException)
            { }

            IsEnabled = false;
            IsSuspended = false;
            StartupPeriod = 60;
        }

        public string Name { get; set; }

        public bool IsEnabled { get; set; }

        public bool IsSuspended { get; set; }

        public bool LoadUserProfile { get; set; }

        public bool AutoStart { get; set; }

        public ObjectState State { get; set; }

        public string ManagedRuntimeVersion { get; set; }

        public string IdentityUsername { get; set; }

        public string IdentitySid { get; set; }

        public int WorkerProcessId { get; set; }

        /// <summary>
        /// Any runtime version other than "v4.0" or "v2.0", including an empty one, makes the pool
        /// read-only; the base IIS provider refuses to suspend such pools.
        /// </summary>
        public bool CanModify
        {
            get { return ManagedRuntimeVersion == "v4.0" || ManagedRuntimeVersion == "v2.0"; }
        }

        /// <summary>
        /// Settings store entries and lookups therefore key on the pool name.
        /// </summary>
        public string Identifier
        {
            get { return Name; }
        }

        public string ApiKey { get; set; }

        public int StartupPeriod { get; set; }

        public bool DebugMode { get; set; }

        public ISamplingSettings SamplingSettings { get; set; }
    }
}
