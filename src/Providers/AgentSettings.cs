using System;
using System.Collections.Generic;
using Mindscape.Elrolix.Agent.Common.Model;

namespace Mindscape.Elrolix.Agent.Common.Providers
{
    /// <summary>
    /// The document saved as agent-configuration.json. New settings get a new agent id.
    /// </summary>
    public class AgentSettings
    {
        private List<ProcessConfiguration> _processConfiguration = new List<ProcessConfiguration>();

        public Guid AgentId { get; set; } = Guid.NewGuid();

        public string DefaultApiKey { get; set; }

        public RegistrationStatus RegistrationStatus { get; set; }

        /// <summary>
        /// Never null, also when the file holds null.
        /// </summary>
        public List<ProcessConfiguration> ProcessConfiguration
        {
            get => _processConfiguration;
            set => _processConfiguration = value ?? new List<ProcessConfiguration>();
        }
    }
}
