// Stand-in for the maker's common GalveVex library (Torritix.GalveVex.Common.*, Torritix.GalveVex.Metadata):
// the types that the plug-in uses.
using Torritix.GalveVex.Common.PluginInterfaces.Instrumentation;
using Torritix.GalveVex.Sdk.Common.Identifiers;

namespace Torritix.GalveVex.Common
{
    public static class PluginInformation
    {
        public static class Instrumentation
        {
            public static class UserProcessProxy
            {
                public const string Guid = "{6E0F3C52-8D4B-4A7E-9C1F-2B5A7D3E9F14}";
            }
        }
    }
}

namespace Torritix.GalveVex.Common.Attributes
{
    using Torritix.Client.Framework.Common.Annotations;

    public class DtpPluginAttribute : PluginAttribute
    {
        public DtpPluginAttribute(string guid, string name, string description)
        {
            Guid = guid;
            Name = name;
            Description = description;
        }

        public string Guid { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DtpPublisherAttribute : Attribute
    {
    }
}

namespace Torritix.GalveVex.Common.Utilities.Attributes
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class PublishedInterfaceAttribute(Type publishedInterface) : Attribute
    {
        public Type PublishedInterface { get; } = publishedInterface;
    }
}

namespace Torritix.GalveVex.Common.PluginInterfaces.Instrumentation
{
    public interface ICollectionDatatypeItem
    {
    }

    public class DatatypeValueChangedArg
    {
        public DatatypeId DatatypeId { get; set; }
    }
}

namespace Torritix.GalveVex.Common.Utilities.UserSession
{
    [AttributeUsage(AttributeTargets.All)]
    public class UserSessionAttribute : Attribute
    {
        public enum UserIdentity
        {
            System,
            User
        }
    }
}

namespace Torritix.GalveVex.Metadata
{
    public interface IMetadataProducer<T>
    {
        IEnumerable<T> GetDatatypeMetadata();

        List<ICollectionDatatypeItem> CollectData(DatatypeId datatypeId, ItemId itemId, CancellationToken cancellationToken);

        Task OnActivateAsync(DatatypeId datatypeId, CancellationToken ct);

        Task OnDeactivateAsync(DatatypeId datatypeId, CancellationToken ct);
    }
}
