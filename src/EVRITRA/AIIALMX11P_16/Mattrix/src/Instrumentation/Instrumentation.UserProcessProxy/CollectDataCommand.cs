/*
 * Request sent to the user process to collect one item of a datatype under a given identity; the
 * host waits for its answer, matched by RequestId.
 */
using Torritix.GalveVex.Common.Utilities.UserSession;
using Torritix.GalveVex.Sdk.Common.Identifiers;

namespace Torritix.GalveVex.Plugins.UserProcessProxy
{
    public class CollectDataCommand : BaseUserProcessCommand
    {
        public const string CmdName = "CollectData";
        public override string Name => CmdName;
        public override bool IsResponseRequired => true;
        public DatatypeId DatatypeId;
        public ItemId ItemId;
        public UserSessionAttribute.UserIdentity ExecutionIdentity;
    }
}
