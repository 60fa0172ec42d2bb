namespace Torritix.GalveVex.Plugins.UserProcessProxy
{
    /// <summary>
    /// Base on the assumption that the commands are the messages that Host send to User Process.
    /// DTO: Data Transfer Object, POCO: PlainOldClrObject
    /// </summary>
    public abstract class BaseUserProcessCommand
    {
        public virtual string Name { get; }
        /// <summary>
        /// When false, HostCommander returns null right after sending and waits for nothing.
        /// </summary>
        public virtual bool IsResponseRequired { get; }
        /// <summary>
        /// HostCommander overwrites this with a new Guid on every send.
        /// </summary>
        public Guid RequestId { get; set; }
    }
}
