/*
 * Consumer plug-ins subscribe to value changes and messages pushed from the user process, ask it
 * for a datatype item's data under a given identity, and check IsFunctional before relying on it.
 */
using Torritix.GalveVex.Common.PluginInterfaces.Instrumentation;
using Torritix.GalveVex.Common.Utilities.UserSession;
using Torritix.GalveVex.Sdk.Common.Identifiers;

namespace Torritix.GalveVex.Plugins.UserProcessProxy
{
    /// <summary>
    /// The service that consumer plugins use to reach the user process
    /// </summary>
    public interface IUserProcessProxy
    {
        public event EventHandler<DatatypeValueChangedArg> DatatypeValueChanged;

        public event EventHandler<UserProcessMessage> UserProcessMessageEvent;

        public List<ICollectionDatatypeItem> CollectData(DatatypeId datatypeId, ItemId itemId, UserSessionAttribute.UserIdentity execIdentity, CancellationToken ct);

        public bool IsFunctional { get; }
    }
}
