using Torritix.GalveVex.Common.PluginInterfaces.Instrumentation;

namespace Torritix.GalveVex.Plugins.UserProcessProxy
{
    /// <summary>
    /// Contract with the user process: it pushes results, value changes, heartbeats and messages
    /// in, and commands go out through HostCommandRequested.
    /// </summary>
    public interface IUserProcessHost
    {
        /*
         * Public events
         */

        /// <summary>
        /// Agent receives this event and forwards this command to user process
        /// </summary>
        public event EventHandler<BaseUserProcessCommand> HostCommandRequested;

        /*
         * Public services
         */
        // called by user process to respond the request of executing collection command
        public Task PushCollectionItemsAsync(Guid requestId, List<ICollectionDatatypeItem> result);

        // called by user process to notify the datatype value
        public Task PushDatatypeValueChangedEventAsync(DatatypeValueChangedArg arg);

        // called by user process for heartbeat
        public Task PushHeartbeatAsync();

        public Task PushUserProcessMessageAsync(string name, string message);
    }
}
