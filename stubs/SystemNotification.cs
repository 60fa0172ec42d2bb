// Stand-in for the System Notification plug-in (Torritix.GalveVex.Plugins.SystemNotification.*): it keeps the
// handlers that plug-ins register and raises events to them.
namespace Torritix.GalveVex.Plugins.SystemNotification
{
    public interface ISystemNotificationSupport
    {
        void RegisterEvent<T>(Action<T> handler);
    }

    public class SystemNotificationSupport : ISystemNotificationSupport
    {
        private readonly List<Delegate> _handlers = new();

        public void RegisterEvent<T>(Action<T> handler)
        {
            lock (_handlers)
            {
                _handlers.Add(handler);
            }
        }

        public void RaiseEvent<T>(T e)
        {
            Action<T>[] handlers;
            lock (_handlers)
            {
                handlers = _handlers.OfType<Action<T>>().ToArray();
            }
            foreach (var handler in handlers)
            {
                handler(e);
            }
        }
    }
}

namespace Torritix.GalveVex.Plugins.SystemNotification.Events
{
    public enum SuspendResumeType
    {
        Suspend,
        Resume
    }

    public class SuspendResumeNotificationEvent
    {
        public SuspendResumeType Type { get; set; }
    }
}
