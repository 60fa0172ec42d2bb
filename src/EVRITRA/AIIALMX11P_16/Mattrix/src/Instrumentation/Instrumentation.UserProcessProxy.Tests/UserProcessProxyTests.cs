using System.Text.RegularExpressions;
using Torritix.Client.Framework;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Client.Framework.Interfaces.Properties;
using Torritix.GalveVex.Common.PluginInterfaces.Instrumentation;
using Torritix.GalveVex.Common.Utilities.UserSession;
using Torritix.GalveVex.Plugins.SystemNotification;
using Torritix.GalveVex.Plugins.SystemNotification.Events;
using Torritix.GalveVex.Sdk.Common.Identifiers;
using Torritix.GalveVex.Sdk.Common.Utilities.Helpers;

// The console session and the log's console are the process's own: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torritix.GalveVex.Plugins.UserProcessProxy.Tests
{
    public class UserProcessProxyTests : IDisposable
    {
        /// <summary>
        /// An empty item: tests only check that the item pushed back is the one CollectData
        /// returns.
        /// </summary>
        private class Item : ICollectionDatatypeItem
        {
        }

        /// <summary>
        /// Taken before the constructor redirects the console, so that Dispose can restore it after
        /// each test.
        /// </summary>
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _log = new();
        private readonly StandInAgent _agent = new();
        private readonly SystemNotificationSupport _notifications = new();
        private readonly UserProcessProxy _proxy;
        /// <summary>
        /// Each command the proxy hands on through HostCommandRequested, in order, for tests that
        /// count or inspect them.
        /// </summary>
        private readonly List<BaseUserProcessCommand> _commands = new();

        public UserProcessProxyTests()
        {
            // Redirected before the proxy is built, so anything logged from construction onward
            // lands in Log.
            Console.SetOut(_log);
            // The agent must hold the notification plug-in before the proxy starts; the
            // suspend/resume test shows that an agent without it gets a logged registration
            // failure.
            _agent.Plugins.Add(_notifications);
            _proxy = new UserProcessProxy(_agent);
            // These statics outlive a test, so each test starts from console session 1 with a user
            // logged on, whatever the previous test set.
            PInvoke.Kernel32.ActiveConsoleSessionId = 1;
            UserImpersonator.IsUserLoggedOn = true;
        }

        public void Dispose() => Console.SetOut(_console);

        private string Log => _log.ToString();

        /// <summary>
        /// Answers every command, whatever its type, with one Item under that command's RequestId.
        /// </summary>
        private void AnswerCollections()
        {
            _proxy.HostCommandRequested += (_, command) =>
            {
                _commands.Add(command);
                // the user process answers from its own process, after the request is sent
                Task.Run(async () =>
                {
                    // The delay makes the answer arrive while CollectData is already waiting,
                    // unlike the quick case below, where it arrives before the send returns.
                    await Task.Delay(100);
                    await _proxy.PushCollectionItemsAsync(command.RequestId, [new Item()]);
                });
            };
        }

        private void ChangeSession(SessionChangeEventType reason, int sessionId)
        {
            _agent.RaiseEvent(SessionChangeEvent.Guid, new SessionChangeEventArgs { Description = new SessionChangeDescription { Reason = reason, SessionId = sessionId } });
        }

        [Fact]
        public void Load_GivesPluginInfo_AndRefusesNullAgent()
        {
            var info = _proxy.GetAgentPluginInfo();

            Assert.Equal("User Process Proxy", info.PluginName);
            Assert.Equal(Common.PluginInformation.Instrumentation.UserProcessProxy.Guid, info.PluginGuid);
            Assert.Equal("Proxying the access to instrumentation's user process", info.PluginDescription);
            Assert.Equal("1.0.0.0", info.PluginVersion);
            Assert.True(info.PluginEnabled);
            Assert.Equal("2.2.2.7456", info.PluginApiVersion);
            // The agent is required, so a null one is refused at construction.
            Assert.Throws<ArgumentNullException>(() => new UserProcessProxy(null));
        }

        [Fact]
        public void CollectData_SendsCommand_AndReturnsItemsOfItsAnswer()
        {
            AnswerCollections();

            var items = _proxy.CollectData(new DatatypeId("cpu"), new ItemId("load"), UserSessionAttribute.UserIdentity.User, CancellationToken.None);

            var command = Assert.IsType<CollectDataCommand>(Assert.Single(_commands));
            Assert.Equal(new DatatypeId("cpu"), command.DatatypeId);
            Assert.Equal(new ItemId("load"), command.ItemId);
            Assert.Equal(UserSessionAttribute.UserIdentity.User, command.ExecutionIdentity);
            Assert.IsType<Item>(Assert.Single(items));

            // an answer that comes before the command is handed on is kept too
            var quick = new UserProcessProxy(_agent);
            // The push runs inside the handler and Wait blocks until it is done, so the answer is
            // in before HostCommandRequested returns to CollectData.
            quick.HostCommandRequested += (_, command) => quick.PushCollectionItemsAsync(command.RequestId, [new Item()]).Wait();
            Assert.IsType<Item>(Assert.Single(quick.CollectData(new DatatypeId("cpu"), new ItemId("load"), UserSessionAttribute.UserIdentity.User, CancellationToken.None)));
        }

        [Fact]
        public void CollectData_Fails_WhenCommandIsNotSent()
        {
            // With no handler subscribed, the command cannot be handed on and CollectData throws
            // instead of waiting.
            Assert.Throws<InvalidOperationException>(() => _proxy.CollectData(new DatatypeId("cpu"), new ItemId("load"), UserSessionAttribute.UserIdentity.User, CancellationToken.None));

            _proxy.HostCommandRequested += (_, _) => throw new IOException("agent is gone");
            // An exception from the handler comes out as InvalidOperationException, and the
            // failure is logged.
            Assert.Throws<InvalidOperationException>(() => _proxy.CollectData(new DatatypeId("cpu"), new ItemId("load"), UserSessionAttribute.UserIdentity.User, CancellationToken.None));
            Assert.Contains("failed to send command to user session", Log);
        }

        [Fact]
        public void CollectData_StopsOnCancelledToken()
        {
            // The command counts as sent but is never answered, so only the token can end the
            // wait.
            _proxy.HostCommandRequested += (_, _) => { };

            Assert.Throws<OperationCanceledException>(() => _proxy.CollectData(new DatatypeId("cpu"), new ItemId("load"), UserSessionAttribute.UserIdentity.User, new CancellationToken(true)));
        }

        [Fact]
        public async Task AnswerForUnknownRequest_IsLoggedAndDropped()
        {
            var requestId = Guid.NewGuid();

            // No CollectData is pending, so this RequestId matches nothing; the answer is logged
            // as expired and not thrown.
            await _proxy.PushCollectionItemsAsync(requestId, [new Item()]);

            Assert.Contains($"the request {requestId} has expired but received its response", Log);
        }

        [Fact]
        public async Task Pushes_ReachConsumers_AndMakeUserProcessFunctional()
        {
            var changes = new List<DatatypeValueChangedArg>();
            var messages = new List<UserProcessMessage>();
            _proxy.DatatypeValueChanged += (_, e) => changes.Add(e);
            _proxy.UserProcessMessageEvent += (_, e) => messages.Add(e);
            // The throwing consumer is added after the recording one; the push still completes,
            // and the failure is logged.
            _proxy.UserProcessMessageEvent += (_, _) => throw new InvalidOperationException("consumer failed");
            var arg = new DatatypeValueChangedArg { DatatypeId = new DatatypeId("cpu") };

            // The proxy is not functional until the user process has sent its first heartbeat.
            Assert.False(_proxy.IsFunctional);
            await _proxy.PushHeartbeatAsync();
            Assert.True(_proxy.IsFunctional);
            await _proxy.PushDatatypeValueChangedEventAsync(arg);
            await _proxy.PushUserProcessMessageAsync("status", "ready");

            Assert.Same(arg, Assert.Single(changes));
            var message = Assert.Single(messages);
            Assert.Equal(("status", "ready"), (message.Name, message.Message));
            Assert.Contains("failed to invoke UserProcessMessageEvent", Log);
        }

        [Fact]
        public void Start_CreatesUserProcessInConsoleSession_Once()
        {
            _proxy.OnStartPlugin();

            Assert.Contains("session id = 1", Log);
            Assert.Matches(@"user process is created\. Process id = [1-9]\d*", Log);
            // A started proxy refuses a second start.
            Assert.Throws<InvalidOperationException>(_proxy.OnStartPlugin);
        }

        [Fact]
        public void Start_WithoutConsoleSessionOrItsUser_RetriesLater()
        {
            PInvoke.Kernel32.ActiveConsoleSessionId = PInvoke.Kernel32.NoConsoleSessionId;

            _proxy.OnStartPlugin();
            PInvoke.Kernel32.ActiveConsoleSessionId = 1;
            UserImpersonator.IsUserLoggedOn = false;
            // A second proxy tries the other failure: a console session with no user logged on.
            // Each failure logs its own 15 s retry, hence the count of 2.
            new UserProcessProxy(_agent).OnStartPlugin();

            Assert.Contains("No active console is present", Log);
            Assert.Contains("no user is logged on to the session", Log);
            Assert.Equal(2, Regex.Matches(Log, "will retry to start it 15s later").Count);
            Assert.DoesNotContain("user process is created", Log);
        }

        [Fact]
        public async Task LogonOfAnotherSession_RestartsUserProcessThere()
        {
            _proxy.OnStartPlugin();

            ChangeSession(SessionChangeEventType.WTS_SESSION_LOGON, 2);

            Assert.Contains("Start new user-process in session 2 and abandon the user-process running in session 1", Log);
            // The restart in session 2 happens off this thread, so the test polls the log for up
            // to 100 × 50 ms = 5 s for the restart followed by a creation.
            var restarted = new Regex(@"force UserProcess to restart\s+INFO \[UsrSess\] Creating user process");
            for (var i = 0; i < 100 && !restarted.IsMatch(Log); i++)
            {
                await Task.Delay(50);
            }
            Assert.Matches(restarted, Log);
        }

        [Fact]
        public async Task LogoffOfActiveSession_MakesUserProcessNotFunctional()
        {
            _proxy.OnStartPlugin();
            await _proxy.PushHeartbeatAsync();

            // Session 3 is not the one the user process runs in, so its logoff changes nothing.
            ChangeSession(SessionChangeEventType.WTS_SESSION_LOGOFF, 3);
            Assert.True(_proxy.IsFunctional);
            // A logoff of session 1, the console session the process was started in, makes it not
            // functional.
            ChangeSession(SessionChangeEventType.WTS_SESSION_LOGOFF, 1);
            Assert.False(_proxy.IsFunctional);
        }

        [Fact]
        public void SuspendResume_IsLogged_AndItsAbsenceDoesNotStopStart()
        {
            _proxy.OnStartPlugin();
            _notifications.RaiseEvent(new SuspendResumeNotificationEvent { Type = SuspendResumeType.Resume });
            Assert.Contains("Received event: Resume", Log);

            // An agent without the notification plug-in cannot take the suspend/resume
            // registration; Singleline lets ".*" span lines, so the failure must be logged before
            // the process is created.
            var alone = new UserProcessProxy(new StandInAgent());
            alone.OnStartPlugin();
            Assert.Matches(new Regex("failed to register event for SuspendResumeNotificationEvent.*user process is created", RegexOptions.Singleline), Log);
        }

        [Fact]
        public async Task Stop_SendsStopProcessCommand_AndUserProcessIsNotRestarted()
        {
            _proxy.HostCommandRequested += (_, command) => _commands.Add(command);
            _proxy.OnStartPlugin();
            await _proxy.PushHeartbeatAsync();

            _proxy.OnStopPlugin();
            ChangeSession(SessionChangeEventType.WTS_SESSION_LOGON, 2);
            // Time for a restart to show in the log if the logon had caused one.
            await Task.Delay(500);

            // Starting sends no command through HostCommandRequested, so the only command recorded
            // is the stop.
            Assert.IsType<StopProcessCommand>(Assert.Single(_commands));
            Assert.False(_proxy.IsFunctional);
            // A single creation means the logon after the stop started nothing.
            Assert.Single(Regex.Matches(Log, "Creating user process"));

            // with no agent to hand the command on, the stop is logged
            new UserProcessProxy(_agent).OnStopPlugin();
            Assert.Contains("failed to send command to stop user process", Log);
        }
    }
}
