/*
 * Message telling the user process to stop, sent without waiting for any response.
 */
namespace Torritix.GalveVex.Plugins.UserProcessProxy
{
    public class StopProcessCommand : BaseUserProcessCommand
    {
        public const string CmdName = "StopProcess";
        public override string Name => CmdName;
        public override bool IsResponseRequired => false;
    }
}
