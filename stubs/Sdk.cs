// Stand-in for the maker's GalveVex SDK (Torritix.GalveVex.Sdk.*): identifiers, logging, helpers and exceptions
// that the plug-in uses. The Windows calls of the SDK's helpers stand in PInvoke.cs.
using Torritix.Client.Framework.Interfaces;

namespace Torritix.GalveVex.Sdk.Common.Identifiers
{
    public record DatatypeId(string Value)
    {
        public override string ToString() => Value;
    }

    public record ItemId(string Value)
    {
        public override string ToString() => Value;
    }
}

namespace Torritix.GalveVex.Sdk.Common.PluginInterfaces
{
    public interface ICollectionDatatypeMetadata
    {
    }
}

namespace Torritix.GalveVex.Sdk.Common.Utilities.Logging
{
    public interface IDtpLog
    {
        IDtpLog Error(string message);
        IDtpLog Error(Exception ex, string message);
        IDtpLog Info(string message);
        IDtpLog Debug(string message);
        IDtpLog Debug(Exception ex);
        IDtpLog Trace(string message);
    }

    /// <summary>
    /// Writes each line with its level and the log's name to the console
    /// </summary>
    public class DtpLog : IDtpLog
    {
        private readonly string _name;

        private DtpLog(string name)
        {
            _name = name;
        }

        public static IDtpLog Create(string name) => new DtpLog(name);

        private IDtpLog Write(string level, string message)
        {
            Console.WriteLine($"{level} [{_name}] {message}");
            return this;
        }

        public IDtpLog Error(string message) => Write("ERROR", message);
        public IDtpLog Error(Exception ex, string message) => Write("ERROR", $"{message}: {ex.Message}");
        public IDtpLog Info(string message) => Write("INFO", message);
        public IDtpLog Debug(string message) => Write("DEBUG", message);
        public IDtpLog Debug(Exception ex) => Write("DEBUG", ex.ToString());
        public IDtpLog Trace(string message) => Write("TRACE", message);
    }
}

namespace Torritix.GalveVex.Sdk.Common.Utilities.Extensions
{
    public static class SemaphoreSlimExtensions
    {
        /// <summary>
        /// Waits for the semaphore, and releases it when the result is disposed
        /// </summary>
        public static IDisposable DisposableWait(this SemaphoreSlim semaphore)
        {
            semaphore.Wait();
            return new Releaser(semaphore);
        }

        private sealed class Releaser(SemaphoreSlim semaphore) : IDisposable
        {
            public void Dispose() => semaphore.Release();
        }
    }
}

namespace Torritix.GalveVex.Sdk.Exceptions
{
    public class DtpException(string message) : Exception(message)
    {
    }
}

namespace Torritix.GalveVex.Sdk.ClientCoreExtensions
{
    public static class PluginManagerExtensions
    {
        public static T FindPlugin<T>(this IPluginManager pluginManager) where T : class
        {
            return pluginManager.Plugins.OfType<T>().FirstOrDefault();
        }
    }
}
