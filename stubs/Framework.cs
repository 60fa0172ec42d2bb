// Stand-in for the GalveVex agent framework (Torritix.Client.Framework.*): the types that the plug-in uses.

namespace Torritix.Client.Framework.Common
{
    public class AgentPluginInfo
    {
        public string PluginName { get; set; }
        public string PluginGuid { get; set; }
        public string PluginVersion { get; set; }
        public string PluginDescription { get; set; }
        public bool PluginEnabled { get; set; }
        public string PluginApiVersion { get; set; }
    }
}

namespace Torritix.Client.Framework.Common.Annotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
        public string Name { get; set; }
        public string Version { get; set; } = "1.0.0.0";
        public string Description { get; set; }
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    public delegate void EventManagerHandler(object sender, EventArgs e);

    public interface IPluginManager
    {
        IEnumerable<object> Plugins { get; }
    }

    public interface IAgent
    {
        IPluginManager PluginManager { get; }

        void RegisterForEvent(string eventGuid, EventManagerHandler handler);
    }
}

namespace Torritix.Client.Framework.Interfaces.AgentEvents
{
    using Torritix.Client.Framework.Interfaces.Properties;

    public static class SessionChangeEvent
    {
        public const string Guid = "{B1F1608F-D309-4190-BDC0-80EBF85FD4BD}";
    }

    public class SessionChangeEventArgs : EventArgs
    {
        public SessionChangeDescription Description { get; set; }
    }

    public enum SessionChangeEventType
    {
        WTS_CONSOLE_DISCONNECT = 2,
        WTS_SESSION_LOGON = 5,
        WTS_SESSION_LOGOFF = 6,
        WTS_SESSION_UNLOCK = 8
    }
}

namespace Torritix.Client.Framework.Interfaces.Properties
{
    using Torritix.Client.Framework.Interfaces.AgentEvents;

    public class SessionChangeDescription
    {
        public SessionChangeEventType Reason { get; set; }
        public int SessionId { get; set; }
    }
}
