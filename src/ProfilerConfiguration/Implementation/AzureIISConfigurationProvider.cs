using Microsoft.Web.Administration;
using System;
using Mindscape.Elrolix.Agent.Common.Logging;
using Mindscape.Elrolix.Agent.Common.Providers;
using AppPool = Microsoft.Web.Administration.ApplicationPool;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation
{
    //  class that allows agent to enable and disable processes for Azure only
    public class AzureIISConfigurationProvider : IISConfigurationProviderBase
    {
        /// <summary>
        /// Resolved once in the constructor, so a change to APP_POOL_CONFIG after construction has
        /// no effect on this instance.
        /// </summary>
        private readonly string _applicationHostConfigurationPath;

        public AzureIISConfigurationProvider(ILogger logger, IAgentSettingsStore agentSettingsStore, Version agentVersion)
            : base(logger, agentSettingsStore, agentVersion, true)
        {
            //  sets the application host configuration path
            _applicationHostConfigurationPath = GetApplicationHostConfiguration();
        }

        /// <summary>
        /// Makes every pool configuration skip live state and worker process lookup, because the
        /// pools come from a file rather than the running server.
        /// </summary>
        protected override bool IsApplicationHostConfigSpecified { get { return true; } }

        //  overrides the base implementation to restrict within azure
        protected override bool ShouldLoadApplicationPoolConfiguration(ServerManager localServer, AppPool applicationPool)
        {
            // Pools whose names begin with "~" are excluded on top of the base rule that a pool
            // must host at least one application.
            var appPoolIsSystem = applicationPool.Name.StartsWith("~");
            return base.ShouldLoadApplicationPoolConfiguration(localServer, applicationPool) && !appPoolIsSystem;
        }

        //  since the custom applicationHost.config is specifically for
        //  the Azure tarball, we know that always gets instrumented
        protected override bool IsEnabled(IISApplicationConfiguration appPoolConfig)
        {
            // Every loaded pool counts as enabled the first time it is discovered, and that value
            // is then written to the settings store by the base loader.
            return true;
        }

        //  provides the location of the applicationHost.config file
        private string GetApplicationHostConfiguration()
        {
            // Falls back to the fixed path when the variable is unset, empty or only whitespace.
            var applicationHostConfigurationPath = Environment.GetEnvironmentVariable("APP_POOL_CONFIG");
            if (string.IsNullOrWhiteSpace(applicationHostConfigurationPath))
            {
                applicationHostConfigurationPath = "D:\\Local\\Config\\applicationhost.config";
            }
            return applicationHostConfigurationPath;
        }

        //  overrides the base to ensure the custom configuration is
        //  targeted instead of that of the system
        protected override ServerManager GetServerManager()
        {
            // Every caller of GetServerManager in the base class, including Restart and
            // LoadConfigurationData, reads this file instead of the system configuration.
            return new ServerManager(_applicationHostConfigurationPath);
        }

        //  enable always reports success and disable always reports failure
        //  because there is no server manager to change the processes on
        public override bool Enable(IProfilerConfiguration configuration)
        {
            return true;
        }

        /// <summary>
        /// Returning false makes the base Suspend return false without recording a suspended
        /// status.
        /// </summary>
        public override bool Disable(IProfilerConfiguration configuration)
        {
            return false;
        }
    }
}
