using Torritix.GalveVex.Sdk.Common.Utilities.Logging;

namespace Torritix.GalveVex.Plugins.UserProcessProxy
{
    /// <summary>
    /// Sends a command and blocks the caller until PutResponse delivers the reply matched by
    /// RequestId, or the wait runs out.
    /// </summary>
    internal class HostCommander
    {
        private class Response
        {
            public DateTime DueTime;
            /// <summary>
            /// Count starts at 0 with a maximum of 1, so Wait blocks until PutResponse releases
            /// exactly once.
            /// </summary>
            public SemaphoreSlim Sync = new(0, 1);
            public object ReturnValue;
        }
        private Dictionary<Guid, Response> _commandRequestResponses = new();
        private IDtpLog _log;
        private Func<BaseUserProcessCommand, Boolean> _commandSender;
        private static readonly TimeSpan MaxCommandWaitLength = TimeSpan.FromSeconds(5);

        public HostCommander(Func<BaseUserProcessCommand, Boolean> commandSender, IDtpLog log)
        {
            _commandSender = commandSender;
            _log = log;
        }

        /// <summary>
        /// Proceed a command and wait for its response
        /// </summary>
        /// <param name="cmdRequest">the command to proceed</param>
        /// <param name="waitTime">the timeout to wait for response</param>
        /// <exception cref="TimeoutException">if no response is received in 'waitTime'</exception>
        /// <exception cref="InvalidOperationException">'commandSender' indicates that the command is not sent out because of agent</exception>
        public void ProceedCommand(BaseUserProcessCommand cmdRequest, TimeSpan waitTime = default, CancellationToken ct = default)
        {
            ProceedCommand<object>(cmdRequest, waitTime, ct);
        }

        /// <summary>
        /// Proceed a command and wait for its response
        /// </summary>
        /// <typeparam name="TResp">THe type of response data</typeparam>
        /// <param name="cmdRequest">the command to proceed</param>
        /// <param name="waitTime">the timeout to wait for response</param>
        /// <returns>the command response</returns>
        /// <exception cref="TimeoutException">if no response is received in 'waitTime'</exception>
        /// <exception cref="InvalidOperationException">'_commandSender' indicates that the command is not sent out because of agent</exception>
        public TResp ProceedCommand<TResp>(BaseUserProcessCommand cmdRequest, TimeSpan waitTime = default, CancellationToken ct = default) where TResp : class
        {
            cmdRequest.RequestId = Guid.NewGuid();
            _log.Info($"{nameof(HostCommander)}: proceed command '{cmdRequest.Name}', request id: {cmdRequest.RequestId}");

            // If respond != null && respond.DueTime > DateTime.Now, PutResponse() should be able to find this outstanding command
            var dueTime = DateTime.Now + waitTime;
            var response = new Response() { DueTime = dueTime };
            lock (_commandRequestResponses)
            {
                // Registered before sending, so a response that arrives while _commandSender is
                // still running is found, not logged as expired.
                _commandRequestResponses.Add(cmdRequest.RequestId, response);
            }

            try
            {
                if (!_commandSender(cmdRequest))
                {
                    throw new InvalidOperationException("unable to send out command");
                }

                if (!cmdRequest.IsResponseRequired)
                {
                    return null;
                }

                // Returns true only after PutResponse releases. A cancelled ct throws
                // OperationCanceledException from here.
                if (response.Sync.Wait(waitTime, ct))
                {
                    _log.Trace($"{nameof(HostCommander)}: command request '{cmdRequest.RequestId}' got response before timeout");
                    // A reply of another type yields null instead of throwing.
                    return response.ReturnValue as TResp;
                }
                throw new TimeoutException();
            }
            finally
            {
                lock (_commandRequestResponses)
                {
                    // Runs on every exit, including send failure and timeout, so a late response
                    // for this id is logged as expired.
                    _commandRequestResponses.Remove(cmdRequest.RequestId);

                    // some request may time out without being removed from _requestResponses (because of some bug in ProceedCommand). Remove it to avoid memory leak
                    var now = DateTime.Now;
                    // Also sweeps other requests whose due time has passed. ToList collects the
                    // keys first, because removing from a Dictionary while enumerating it throws.
                    _commandRequestResponses.Where(i => now >= i.Value.DueTime).Select(i => i.Key).ToList().ForEach(id => _commandRequestResponses.Remove(id));
                }
            }
        }

        // ASSUMPTION: the responses are not expired/invalidated because of the changes on _isAlive
        public void PutResponse(Guid requestId, object value)
        {
            _log.Info($"{nameof(HostCommander)}: the response for request {requestId} is received");
            lock (_commandRequestResponses)
            {
                if (!_commandRequestResponses.TryGetValue(requestId, out Response response))
                {
                    _log.Error($"the request {requestId} has expired but received its response");
                    return;
                }
                response.ReturnValue = value;
                // Done under the lock so the entry cannot be swept between lookup and release. A
                // second response for the same id while it is still registered makes Release throw
                // SemaphoreFullException, since the count is capped at 1.
                response.Sync.Release();
            }
        }
    }
}
