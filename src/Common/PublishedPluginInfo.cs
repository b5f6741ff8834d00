using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Torritix.Client.Framework.Common;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    /// <summary>
    /// Describes a published plugin: its Id, the full names of the interfaces it offers, and the
    /// agent that publishes it.
    /// </summary>
    public class PublishedPluginInfo
    {
        public Guid Id { get; set; }
        public List<string> InterfaceTypes { get; set; } = new List<string>();
        public AgentDeets PublishingAgentInformation { get; set; }

        /// <summary>
        /// The interfaces named by InterfaceTypes, as resolved on the publishing agent.
        /// </summary>
        [JsonIgnore]
        public List<Type> RetrievedTypes { get; private set; } = new List<Type>();

        /// <summary>
        /// Resolves each declared name to an interface that the plugin implements; throws
        /// ArgumentException when one is not.
        /// </summary>
        public void ValidateAndRetrieveTypes(object plugin, ILog logger)
        {
            var types = new List<Type>();
            foreach (string name in InterfaceTypes)
            {
                Type type = plugin.GetType().GetInterfaces().FirstOrDefault(i => i.FullName == name);
                if (type is null)
                {
                    logger?.Warning($"Plugin {Id} does not implement the interface {name}.");
                    throw new ArgumentException($"{plugin.GetType().FullName} does not implement the interface {name}.", nameof(plugin));
                }
                types.Add(type);
            }
            RetrievedTypes = types;
        }
    }
}
