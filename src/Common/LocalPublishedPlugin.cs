namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    /// <summary>
    /// A plugin published by this agent, with the object that serves it.
    /// </summary>
    public class LocalPublishedPlugin
    {
        public PublishedPluginInfo PluginInfo { get; set; }
        public object Plugin { get; set; }
    }
}
