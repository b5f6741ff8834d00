using System;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    /// <summary>
    /// Identifies an agent; its Id is also the endpoint on which it serves its plugins to peers.
    /// </summary>
    public class AgentDeets
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}
