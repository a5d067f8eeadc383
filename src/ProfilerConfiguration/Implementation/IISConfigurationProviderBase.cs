using Microsoft.Web.Administration;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Agent.Common.Logging;
using Mindscape.Elrolix.Agent.Common.Providers;
using System;
using System.Collections.Generic;
using System.Linq;
using AppPool = Microsoft.Web.Administration.ApplicationPool;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation
{
	/// <summary>
	/// The base class for all IIS configuration providers
	/// </summary>
	public abstract class IISConfigurationProviderBase : ConfigurationProviderBase
	{
		protected readonly IAgentSettingsStore AgentSettingsStore;
		protected readonly List<IISApplicationConfiguration> Configurations;
		protected readonly ILogger Logger;

		/// <summary>
		/// Set before loading, so a load that throws is not retried through
		/// EnsureConfigurationLoaded.
		/// </summary>
		private bool _hasConfigurationBeenLoaded;

		protected IISConfigurationProviderBase(ILogger logger, IAgentSettingsStore agentSettingsStore, Version agentVersion, bool inAzure = false)
			: base (agentVersion, inAzure)
		{
			AgentSettingsStore = agentSettingsStore;
			Logger = logger;
			Configurations = new List<IISApplicationConfiguration>();
		}

		protected virtual ServerManager GetServerManager()
		{
			return new ServerManager();
		}
	    protected virtual bool IsApplicationHostConfigSpecified { get { return false; } }
		/// <summary>
		/// Rebuilds the pool list from scratch on each call, so pools that have been removed
		/// disappear from it.
		/// </summary>
		public override void LoadConfigurationData()
		{
			Configurations.Clear();

			using (var localServer = GetServerManager())
			{
				var appPools = localServer.ApplicationPools;
				foreach (AppPool appPool in appPools)
				{
                    // By default a pool is skipped unless at least one site application uses it.
                    if (ShouldLoadApplicationPoolConfiguration(localServer, appPool))
				    {
                        var appPoolConfig = new IISApplicationConfiguration(appPool, IsApplicationHostConfigSpecified);

                        var settings = AgentSettingsStore.GetConfiguration(ProcessType.IISWorker, appPoolConfig.Identifier);
                        // Pools with no stored settings are still added, but they keep the
                        // defaults: disabled, not suspended and a startup period of 60.
                        if (settings != null)
                        {
                            appPoolConfig.ApiKey = settings.ApiKey;
                            appPoolConfig.IsSuspended = settings.Suspended;
                            appPoolConfig.StartupPeriod = settings.StartupPeriod;
                            appPoolConfig.DebugMode = settings.DebugModeEnabled;

                            // A null Enabled marks a pool seen for the first time. Its current
                            // state is detected once and stored, so later loads use the stored
                            // value.
                            if (settings.Enabled == null)
                            {
                                // We need to figure out if this app pool is enabled.  We do this once when we
                                // first discover it, and from then on the user must enable/disable from here.
                                var enabled = IsEnabled(appPoolConfig);
                                appPoolConfig.IsEnabled = enabled;
                                AgentSettingsStore.SetEnabled(ProcessType.IISWorker, appPoolConfig.Identifier, enabled);
                            }
                            else
                            {
                                appPoolConfig.IsEnabled = settings.Enabled.Value;
                            }
                        }

                        // Called even when settings is null, so the factory decides the sampling
                        // settings in that case.
                        appPoolConfig.SamplingSettings = SamplingSettingsFactory.GetInstance().GetSettings(settings);

                        Configurations.Add(appPoolConfig);
				    }
				}
			}
		}

        protected virtual bool ShouldLoadApplicationPoolConfiguration(ServerManager localServer, AppPool applicationPool)
	    {
	        return AppPoolHasAnyApplications(localServer, applicationPool);
	    }

	    /// <summary>
	    /// Loads lazily the first time only; later changes on the server are not picked up unless
	    /// LoadConfigurationData is called directly.
	    /// </summary>
	    protected void EnsureConfigurationLoaded()
		{
			if (!_hasConfigurationBeenLoaded)
			{
				_hasConfigurationBeenLoaded = true;
				LoadConfigurationData();
			}
		}

		/// <summary>
		/// Check if an application pool has any applications
		/// </summary>
		private bool AppPoolHasAnyApplications(ServerManager localServer, AppPool applicationPool)
		{
			// Check each site in the collection
			return localServer.Sites.Any(site =>
				// Check to see if there are any applications that are assigned with this node APP pool
				site.Applications.Any(app => app.ApplicationPoolName == applicationPool.Name));
		}

		/// <summary>
		/// Get a list of all URIs that point to an app pool's applications
		/// </summary>
		protected List<Uri> GetApplicationBindingUris(ServerManager localServer, AppPool applicationPool)
		{
			var uris = new List<Uri>();
			// Only sites that contain an application using this pool contribute bindings.
			var sites = localServer.Sites.Where(site =>
				site.Applications.Any(app => app.ApplicationPoolName == applicationPool.Name)
			).ToList(); //ensure we have calculated the list once and for all

			var bindings = sites.SelectMany(s => s.Bindings);

			foreach (var binding in bindings)
			{
                if (binding.EndPoint != null)
                {
					try
					{
						UriBuilder uri;
						// A binding to any address has no usable IP, so its host header is used
						// instead, or localhost when there is none.
						if (!System.Net.IPAddress.Any.Equals(binding.EndPoint.Address))
						{
							uri = new UriBuilder(binding.Protocol, binding.EndPoint.Address.ToString(), binding.EndPoint.Port);
						}
						else
						{
							uri = new UriBuilder(binding.Protocol, string.IsNullOrEmpty(binding.Host) ? "localhost" : binding.Host, binding.EndPoint.Port);
						}
						var applicationUri = uri.Uri;
						// Duplicate URIs from several bindings are kept only once.
						if (!uris.Contains(applicationUri))
						{
							uris.Add(applicationUri);
						}
					}
					catch (Exception)
					{
						// Ignore any non-uri compatible binding information
					}
                }
			}

			return uris;
		}

		protected abstract bool IsEnabled(IISApplicationConfiguration appPoolConfig);

		// Overrides
		public override IList<IProfilerConfiguration> GetAllConfigurations()
		{
			EnsureConfigurationLoaded();
			return Configurations.Cast<IProfilerConfiguration>().ToList();
		}

		public override bool Suspend(IProfilerConfiguration configuration)
		{
			// Suspending requires an enabled and modifiable configuration; the suspended flag is
			// stored only after Disable succeeds.
			if (!configuration.IsEnabled || !configuration.CanModify)
				return false;

			var disabled = Disable(configuration);
			if (!disabled)
				return false;

			AgentSettingsStore.SetSuspendedStatus(ProcessType.IISWorker, configuration.Identifier, true);

			return true;
		}

		public override bool Resume(IProfilerConfiguration configuration)
		{
			// Only a suspended configuration can be resumed
			var suspended = AgentSettingsStore.IsSuspended(ProcessType.IISWorker, configuration.Identifier);

			if (!suspended) return false;

			// The suspended flag is cleared only after Enable succeeds, so a failed enable can be
			// retried.
			var enabled = Enable(configuration);
			if (!enabled)
				return false;

			AgentSettingsStore.SetSuspendedStatus(ProcessType.IISWorker, configuration.Identifier, false);

			return true;
		}

		public override bool Restart(IProfilerConfiguration configuration)
		{
			using (var localServer = GetServerManager())
			{
				var foundAppPool = localServer.ApplicationPools.FirstOrDefault(ap => ap.Name == configuration.Identifier);
				// Only a started pool is recycled; stopped, missing or transitioning pools return
				// false.
				if (foundAppPool != null && foundAppPool.State == ObjectState.Started)
				{
					var state = foundAppPool.Recycle();

					// Recycle may report Starting before the pool is fully up; both states count
					// as success.
					return (state == ObjectState.Starting || state == ObjectState.Started);
				}
			}

			return false;
		}
	}
}
