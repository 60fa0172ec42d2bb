// Does the agent's part with the stand-ins in stubs/: loads the User Process Proxy, starts it in the console
// session, hands its commands on to the user process, delivers what the user process sends back, and stops it.
using Torritix.Client.Framework;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Client.Framework.Interfaces.Properties;
using Torritix.GalveVex.Common.PluginInterfaces.Instrumentation;
using Torritix.GalveVex.Common.Utilities.UserSession;
using Torritix.GalveVex.Plugins.SystemNotification;
using Torritix.GalveVex.Plugins.SystemNotification.Events;
using Torritix.GalveVex.Plugins.UserProcessProxy;
using Torritix.GalveVex.Sdk.Common.Identifiers;
using Torritix.GalveVex.Sdk.Common.Utilities.Helpers;

// The proxy looks for this plug-in when it starts; without it, the start logs that the
// suspend/resume event could not be registered and goes on.
var agent = new StandInAgent();
var notifications = new SystemNotificationSupport();
agent.Plugins.Add(notifications);

var proxy = new UserProcessProxy(agent);
var info = proxy.GetAgentPluginInfo();
Console.WriteLine($"Loaded '{info.PluginName}' {info.PluginVersion} {info.PluginGuid}: {info.PluginDescription}; enabled: {info.PluginEnabled}, API {info.PluginApiVersion}");

// The agent hands the commands on to the user process, which answers a collection later, from its own process
proxy.HostCommandRequested += (_, command) =>
{
    Console.WriteLine($"Agent: command '{command.Name}' to the user process");
    if (command is CollectDataCommand collect)
    {
        // Runs off the handler, so CollectData is already waiting when the items arrive 100 ms
        // later.
        Task.Run(async () =>
        {
            await Task.Delay(100);
            await proxy.PushCollectionItemsAsync(collect.RequestId, [new Item(collect.DatatypeId, collect.ItemId, collect.ExecutionIdentity)]);
        });
    }
};
proxy.DatatypeValueChanged += (_, e) => Console.WriteLine($"Consumer: value of datatype {e.DatatypeId} changed");
proxy.UserProcessMessageEvent += (_, e) => Console.WriteLine($"Consumer: message '{e.Name}': {e.Message}");

// With no console session the start only logs and retries 15s later, and no user process is
// created.
PInvoke.Kernel32.ActiveConsoleSessionId = 1;
proxy.OnStartPlugin();

// IsFunctional turns true only once a heartbeat has come in.
await proxy.PushHeartbeatAsync();
Console.WriteLine($"Consumer: user process is functional: {proxy.IsFunctional}");
// Blocks until the handler above pushes the answer; with no handler attached it throws
// InvalidOperationException.
var items = proxy.CollectData(new DatatypeId("cpu"), new ItemId("load"), UserSessionAttribute.UserIdentity.User, CancellationToken.None);
Console.WriteLine($"Consumer: collected {string.Join(", ", items)}");
await proxy.PushDatatypeValueChangedEventAsync(new DatatypeValueChangedArg { DatatypeId = new DatatypeId("cpu") });
await proxy.PushUserProcessMessageAsync("status", "ready");

// A logon in another session restarts the user process there; the delay lets that run before the
// stop.
agent.RaiseEvent(SessionChangeEvent.Guid, new SessionChangeEventArgs { Description = new SessionChangeDescription { Reason = SessionChangeEventType.WTS_SESSION_LOGON, SessionId = 2 } });
await Task.Delay(1000);
notifications.RaiseEvent(new SuspendResumeNotificationEvent { Type = SuspendResumeType.Suspend });
// The stop goes out as a StopProcessCommand through HostCommandRequested, so the handler above
// prints it.
proxy.OnStopPlugin();

record Item(DatatypeId DatatypeId, ItemId ItemId, UserSessionAttribute.UserIdentity Identity) : ICollectionDatatypeItem;
