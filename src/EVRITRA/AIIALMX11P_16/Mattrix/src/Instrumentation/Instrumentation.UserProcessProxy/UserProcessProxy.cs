/*
 * Agent plugin that launches the user-process executable in the active console session and relays
 * messages between that process and the agent. An AlivenessMonitor drives StartUserProcess and
 * restarts the process when heartbeats stop or the active session changes. Session-change events
 * update the shared _activeSessionId that StartUserProcess reads. Commands go out through
 * HostCommander, which raises HostCommandRequested for the agent to forward, and answers come back
 * through the Push methods, each of which also counts as a heartbeat. OnStartPlugin begins
 * monitoring; OnStopPlugin ends it and asks the process to stop.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Client.Framework.Interfaces.Properties;
using Torritix.GalveVex.Common;
using Torritix.GalveVex.Common.Attributes;
using Instrumentation = Torritix.GalveVex.Common.PluginInformation.Instrumentation;
using Torritix.GalveVex.Common.PluginInterfaces.Instrumentation;
using Torritix.GalveVex.Common.Utilities.Attributes;
using Torritix.GalveVex.Common.Utilities.UserSession;
using Torritix.GalveVex.Metadata;
using Torritix.GalveVex.Plugins.SystemNotification;
using Torritix.GalveVex.Plugins.SystemNotification.Events;
using Torritix.GalveVex.Sdk.Common.PluginInterfaces;
using Torritix.GalveVex.Sdk.Common.Utilities.Helpers;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using Torritix.GalveVex.Sdk.Exceptions;
using Torritix.GalveVex.Sdk.ClientCoreExtensions;
using Identifiers = Torritix.GalveVex.Sdk.Common.Identifiers;

namespace Torritix.GalveVex.Plugins.UserProcessProxy
{
    /// <summary>
    /// Implementation of DTP agent plugin supporting metadata producer.
    /// </summary>
    [DtpPlugin(Instrumentation.UserProcessProxy.Guid, Name, Description)]
    [DtpPublisher]
    [PublishedInterface(typeof(IUserProcessHost))]
    public class UserProcessProxy : IUserProcessHost, IUserProcessProxy,
        IMetadataProducer<ICollectionDatatypeMetadata>
    {
        #region Frame work plug-in registration

        private const string Name = "User Process Proxy";
        private const string Description = "Proxying the access to instrumentation's user process";
        /// <summary>
        /// Looked up in the directory of the assembly holding this class, and its signature is
        /// checked before every launch.
        /// </summary>
        public const string UserProcessExecutableName = "Torritix.GalveVex.Instrumentation.UserProcess.exe";

        private readonly AgentPluginInfo _pluginInfo;

        public AgentPluginInfo GetAgentPluginInfo()
        {
            return _pluginInfo;
        }

        #endregion

        public UserProcessProxy(IAgent agent)
        {
            _agent = agent ?? throw new ArgumentNullException(nameof(agent));
            _log = DtpLog.Create("UsrSess");

            // Both helpers receive private methods of this instance: SendCommand carries commands
            // out, and StartUserProcess is the delegate the monitor calls on each start or
            // restart.
            _commander = new HostCommander(SendCommand, _log);
            _monitor = new AlivenessMonitor("UserProcess", StartUserProcess, _log);

            // Only attributes declared on this class itself are searched; the first
            // PluginAttribute supplies name, version and description, and without one the plugin
            // cannot be constructed.
            var attr = GetType().GetCustomAttributes(false)?.FirstOrDefault(attr => attr is PluginAttribute) as PluginAttribute;
            if (attr is null)
            {
                throw new DtpException("PluginAttribute is not applied to class");
            }
            _pluginInfo = new AgentPluginInfo
            {
                PluginName = attr.Name,
                PluginGuid = Instrumentation.UserProcessProxy.Guid,
                PluginVersion = attr.Version,
                PluginDescription = attr.Description,
                PluginEnabled = true,
                PluginApiVersion = "2.2.2.7456"
            };
        }

        /// <summary>
        /// Wait before retrying when no console session is active or the session's token cannot be
        /// obtained.
        /// </summary>
        private readonly TimeSpan QueryActiveSessionRetryInterval = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Wait before retrying after CreateProcessAsUser fails.
        /// </summary>
        private readonly TimeSpan StartProcessRetryInterval = TimeSpan.FromMinutes(5);

        private bool StartUserProcess(out TimeSpan retryInterval)
        {
            // MaxValue tells the monitor not to retry; it is still set when the signature check
            // fails, so that failure ends all start attempts.
            retryInterval = TimeSpan.MaxValue;

            // The session id is kept between attempts; it is queried here only when it was never
            // set or was cleared by a disconnect or logoff of that session.
            if (!_activeSessionId.HasValue)
            {
                var id = PInvoke.Kernel32.WTSGetActiveConsoleSessionId();
                if (id == InvalidSessionId)
                {
                    _log.Error("No active console is present");
                    retryInterval = QueryActiveSessionRetryInterval;
                    return false;
                }
                else
                {
                    _log.Info($"Active console session (user session) is found: session id = {id}");
                    _activeSessionId = id;
                }
            }

            var path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), UserProcessExecutableName);
            try
            {
                SignatureValidator.ValidateAnySignature(path);
            }
            catch (Exception ex)
            {
                _log.Error("failed to validate signature").Debug(ex);
                return false;
            }

            // the session's user may not be logged on yet: a failure to get its token is retried
            retryInterval = QueryActiveSessionRetryInterval;
            // An exception here propagates to the monitor, which then waits the 15 s interval set
            // just above.
            var (token, sa) = UserImpersonator.DuplicateToken(UserImpersonator.GetTokenFromSession(_activeSessionId.Value, true));

            // Quoted so that a space in the install directory does not split the executable path
            // when the command line is parsed.
            var commandline = "\"" + path + "\"";
            _log.Info("Creating user process, command line: " + commandline);
            // cb must hold the structure's size for CreateProcessAsUser to accept it.
            var si = new PInvoke.STARTUPINFO() { cb = Marshal.SizeOf(typeof(PInvoke.STARTUPINFO)) };
            // The security attributes that come with the duplicated token are passed for both the
            // process and the thread; the new process inherits no handles.
            if (!PInvoke.Advapi32.CreateProcessAsUser(token, default, commandline, ref sa, ref sa, bInheritHandles: false, 0, IntPtr.Zero, default, ref si, out var pi))
            {
                _log.Error($"failed to create user process, err = {Marshal.GetLastWin32Error()}");
                retryInterval = StartProcessRetryInterval;

                return false;
            }

            _log.Info($"user process is created. Process id = {pi.ProcessId}");
            return true;
        }


        /// <summary>
        /// Agent receives this event and forwards this command to user process
        /// </summary>
        public event EventHandler<BaseUserProcessCommand> HostCommandRequested;

        /// <summary>
        /// Returns false when nobody subscribes to HostCommandRequested or a handler throws;
        /// HostCommander then throws InvalidOperationException to its caller.
        /// </summary>
        private bool SendCommand(BaseUserProcessCommand cmd)
        {
            if (HostCommandRequested != null)
            {
                try
                {
                    // Handlers run synchronously here; true means the invocation returned without
                    // throwing, not that the user process got the command.
                    HostCommandRequested(this, cmd);
                    return true;
                }
                catch (Exception ex)
                {
                    _log.Error("failed to send command to user session").Debug(ex);
                }
            }

            return false;
        }

        /// <summary>
        /// Keeps _activeSessionId on the session the user works in. Example: session 1 logs off
        /// while active, so the id is cleared; when session 2 logs on, 2 differs from null, becomes
        /// the active id, and the monitor restarts the process there.
        /// </summary>
        private void OnSessionChanged(SessionChangeEventArgs args)
        {
            var eventType = args.Description.Reason;
            var sessionId = (uint)args.Description.SessionId;
            _log.Info($"Received {nameof(SessionChangeEvent)}, session id: {sessionId}, reason: {eventType}");
            

            switch (eventType)
            {
                case SessionChangeEventType.WTS_CONSOLE_DISCONNECT:
                case SessionChangeEventType.WTS_SESSION_LOGOFF:
                    if (sessionId == _activeSessionId)
                    {
                        _activeSessionId = null;
                        // Only the flag drops, so IsFunctional is false until the next push from
                        // the user process; the monitor loop itself is not woken here.
                        _monitor.Died();

                        _log.Info($"Invalidate the functionality of user-process in session {sessionId} which is just {(eventType == SessionChangeEventType.WTS_CONSOLE_DISCONNECT ? "disconnected" : "destructed")}");
                    }
                    break;

                case SessionChangeEventType.WTS_SESSION_UNLOCK:
                case SessionChangeEventType.WTS_SESSION_LOGON:
                    // A null id never equals sessionId, so a logon or unlock with no active
                    // session always selects the new session.
                    if (sessionId != _activeSessionId)
                    {
                        var originalActiveSession = _activeSessionId;
                        _activeSessionId = sessionId;
                        _log.Info(originalActiveSession.HasValue ? $"Start new user-process in session {_activeSessionId} and abandon the user-process running in session {originalActiveSession}" : $"Start user-process in session {_activeSessionId}");
                        // A running watch ends and StartUserProcess is called again; it launches
                        // into the new session without querying, because the id is already set.
                        _monitor.ForceRestart();
                    }
                    break;
            }
        }

        
        
        public void OnStartPlugin()
        {
            try
            {
                // Session changes arrive as agent events under this id; a registration failure is
                // only logged, and the process still starts without session tracking.
                _agent.RegisterForEvent("{B1F1608F-D309-4190-BDC0-80EBF85FD4BD}", new EventManagerHandler((_, e) =>
                {
                    if (e is SessionChangeEventArgs sessionEvent)
                    {
                        OnSessionChanged(sessionEvent);
                    }
                }));
                _log.Info($"successfully registered event for {nameof(SessionChangeEvent)}");
            }
            catch (Exception ex)
            {
                _log.Error(ex, $"failed to register event for {nameof(SessionChangeEvent)}");
            }

            try
            {
                // A missing notification plugin is turned into an exception so it lands in the
                // same log path; suspend and resume events are only logged.
                var sns = (_agent.PluginManager.FindPlugin<ISystemNotificationSupport>() ?? throw new Exception($"cannot find SNS plugin"));
                
                sns.RegisterEvent<SuspendResumeNotificationEvent>(e =>
                {
                    _log.Info($"Received event: {e.Type}");
                });
            }
            catch (Exception ex)
            {
                _log.Error(ex, $"failed to register event for {nameof(SuspendResumeNotificationEvent)}");
            }

            _log.Info("starting user process...");
            // Makes the first start attempt synchronously; monitoring and restarts then continue
            // in the background.
            _monitor.Start();
        }

        public void OnStopPlugin()
        {
            // Stopped before the process is told to exit, so the ending heartbeats cannot lead to
            // a restart.
            _monitor.Stop();
            try
            {
                // StopProcessCommand needs no response, so this returns once the command is handed
                // to HostCommandRequested; with no subscriber it throws, and the error is logged.
                _commander.ProceedCommand(new StopProcessCommand());
            }
            catch (Exception ex)
            {
                _log.Error(ex, "failed to send command to stop user process");
            }
        }

        /// <summary>
        /// Every message from the user process counts as a heartbeat; Task.Yield makes the rest of
        /// the caller run as a continuation.
        /// </summary>
        private async Task TellMonitorUserProcessIsAlive()
        {
            _monitor.Alive();
            await Task.Yield();
        }

        /*
         * Internal events and methods
         */
        private HostCommander _commander;
        private AlivenessMonitor _monitor;
        readonly IAgent _agent;
        readonly IDtpLog _log;

        /*
         * Public services exposed through DtpPublishedInterface, they are required by contract by consumer plugins.
         * Please be noted, non-interface methods are also required to annotate by [DtpPublishedMethod] explicitly, otherwise it's invisible to consumer plugins.
         * Do not change the name of methods and the order of parameters of these methods unless you know what you are doing.
         */

        // called by user process  to send back response of collecting data
        public async Task PushCollectionItemsAsync(Guid requestId, List<ICollectionDatatypeItem> result)
        {
            await TellMonitorUserProcessIsAlive();
            // The requestId matches the one HostCommander stamped on the CollectDataCommand, and
            // this releases the waiting CollectData call; a response that arrives after the
            // timeout is only logged.
            _commander.PutResponse(requestId, result);
        }

        /*
            * Public events
            */
        /// called by user process to notify the datatype value
        public async Task PushDatatypeValueChangedEventAsync(DatatypeValueChangedArg arg)
        {
            await TellMonitorUserProcessIsAlive();
            _log.Debug($"value changed event of datatype {arg.DatatypeId} is received from user session");

            // Because the data TheOneAndOnlyHost provided is just the dict of DatatypeEventPublisher
            // It's processed locally
            DatatypeValueChanged?.Invoke(this, arg);
        }

        public async Task PushHeartbeatAsync()
        {
            _log.Trace("received heartbeat from user process");
            await TellMonitorUserProcessIsAlive();
        }

        public event EventHandler<UserProcessMessage> UserProcessMessageEvent;
        public async Task PushUserProcessMessageAsync(string name, string message)
        {
            await TellMonitorUserProcessIsAlive();
            _log.Info($"received '{name}' message from user process");
            _log.Trace($"'{name}' message: {message}");
            try
            {
                // Subscriber exceptions are logged and not passed back to the user process.
                UserProcessMessageEvent?.Invoke(this, new UserProcessMessage() { Name = name, Message = message });
            }
            catch(Exception ex)
            {
                _log.Error("failed to invoke UserProcessMessageEvent").Debug(ex);
            }
        }


        /*
         * Public services for IUserProcessProxy
         */
        /// <summary>
        /// DataHub receives this event and forwards the event to consumer plugins which subscribe this event
        /// </summary>
        public event EventHandler<DatatypeValueChangedArg> DatatypeValueChanged;


        /// <summary>
        /// This overload returns null without contacting the user process.
        /// </summary>
        public List<ICollectionDatatypeItem> CollectData(Identifiers.DatatypeId datatypeId, Identifiers.ItemId itemId, CancellationToken cancellationToken)
        {
            return null;
        }

        public IEnumerable<ICollectionDatatypeMetadata> GetDatatypeMetadata()
        {
            // No metadata is produced; callers get null.
            return null;
        }

        public List<ICollectionDatatypeItem> CollectData(Identifiers.DatatypeId datatypeId, Identifiers.ItemId itemId, UserSessionAttribute.UserIdentity execIdentity, CancellationToken ct)
        {
            var request = new CollectDataCommand() { DatatypeId = datatypeId, ItemId = itemId, ExecutionIdentity = execIdentity };

            // Blocks for up to 60 s and throws TimeoutException if PushCollectionItemsAsync brings
            // no answer in time; the result is null if the answer is not a
            // List<ICollectionDatatypeItem>.
            return _commander.ProceedCommand<List<ICollectionDatatypeItem>>(request, TimeSpan.FromSeconds(60), ct);
        }

        public Task OnActivateAsync(Identifiers.DatatypeId datatypeId, CancellationToken ct)
        {
            // Throw exception here because host manages activation
            throw new InvalidOperationException();
        }

        public Task OnDeactivateAsync(Identifiers.DatatypeId datatypeId, CancellationToken ct)
        {
            // Throw exception here because host manages deactivation
            throw new InvalidOperationException();
        }

        /// <summary>
        /// True only between an Alive signal and the next death, forced restart, Stop, or
        /// disconnect or logoff of the active session.
        /// </summary>
        public bool IsFunctional => _monitor.IsAlive;

        /// <summary>
        /// uint.MaxValue is what WTSGetActiveConsoleSessionId returns when no session is attached
        /// to the console.
        /// </summary>
        private const uint InvalidSessionId = uint.MaxValue;

        /// <summary>
        /// Null until a console session is found, and again after the active session disconnects or
        /// logs off; set by both OnSessionChanged and StartUserProcess.
        /// </summary>
        private uint? _activeSessionId;
    }
}
