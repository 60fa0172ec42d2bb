// Stand-in for the GalveVex agent, the host program that loads the plug-in: it keeps the handlers
// registered for each event guid, raises events to them, and holds the plug-ins that FindPlugin looks through.
using Torritix.Client.Framework.Interfaces;

namespace Torritix.Client.Framework
{
    public class StandInAgent : IAgent, IPluginManager
    {
        private readonly Dictionary<string, List<EventManagerHandler>> _handlers = new();

        public List<object> Plugins { get; } = new();

        IEnumerable<object> IPluginManager.Plugins => Plugins;

        public IPluginManager PluginManager => this;

        public void RegisterForEvent(string eventGuid, EventManagerHandler handler)
        {
            lock (_handlers)
            {
                if (!_handlers.TryGetValue(eventGuid, out var handlers))
                {
                    _handlers[eventGuid] = handlers = new();
                }
                handlers.Add(handler);
            }
        }

        public void RaiseEvent(string eventGuid, EventArgs e)
        {
            EventManagerHandler[] handlers;
            lock (_handlers)
            {
                handlers = _handlers.TryGetValue(eventGuid, out var list) ? list.ToArray() : [];
            }
            foreach (var handler in handlers)
            {
                handler(this, e);
            }
        }
    }
}
