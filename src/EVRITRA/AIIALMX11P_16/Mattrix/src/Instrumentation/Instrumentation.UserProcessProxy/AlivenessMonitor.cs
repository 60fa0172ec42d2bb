/*
 * Starts a target through a caller-supplied delegate and restarts it until Stop is called. After a
 * successful start, a background loop waits on an auto-reset event that Alive, ForceRestart and
 * Stop set. A wait of 120 s with no signal, or a forced restart, ends the watch, and the delegate
 * runs again. A failed start is retried after the interval the delegate reports, unless that
 * interval is TimeSpan.MaxValue. Start may run once; the other members are called from other
 * threads and share plain flag fields.
 */
#pragma warning disable CA1822 // Mark members as static, becaue some of methods are not unnecessary but legacy

using Torritix.GalveVex.Sdk.Common.Utilities.Extensions;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;

namespace Torritix.GalveVex.Plugins.UserProcessProxy
{
    internal class AlivenessMonitor
    {
        /// <summary>
        /// True means the target started; on false, retryInterval is the wait before the next try,
        /// and TimeSpan.MaxValue means give up.
        /// </summary>
        public delegate bool StartTargetDelegate(out TimeSpan retryInterval);
        private readonly TimeSpan MaxAllowedSignalLostInterval = TimeSpan.FromSeconds(120);
        
        private bool _isAlive = false;
        private DateTime _aliveTimestamp;
        private bool _isMonitorStarted = false;
        private SemaphoreSlim _sem = new(1);
        /// <summary>
        /// Auto-reset: a Set made while nobody waits is kept for the next wait, and several such
        /// Sets count as one.
        /// </summary>
        private AutoResetEvent _signal = new(false);
        private IDtpLog _log;
        private StartTargetDelegate _startTarget;
        private bool _forceRestart = false;
        private bool _isStopped = false;
        private string _targetName;

        public AlivenessMonitor(string targetName, StartTargetDelegate startTarget, IDtpLog log)
        {
            _targetName = targetName;
            _startTarget = startTarget;
            _log = log;
        }

        public void Start()
        {
            using (_sem.DisposableWait())
            {
                if (_isMonitorStarted)
                {
                    throw new InvalidOperationException("AlivenessMonitor could not be started twice");
                }
                _isMonitorStarted = true;
                // Not awaited: the first delegate call runs before Start returns, and the rest
                // continues in the background after the semaphore is released.
                StartTargetAndMonitor();
            }
        }

        private void Signal()
        {
            _signal.Set();
        }

        private async Task<bool> SignalWaitAsync(TimeSpan interval)
        {
            return await Task.Run(()=> _signal.WaitOne(interval));
        }

        public void Alive()
        {
            _isAlive = true;
            _aliveTimestamp = DateTime.Now;
            Signal();
        }

        /// <summary>
        /// force the target (which is running) to restart immediately, in case that
        /// the context that target is running on is changed
        /// </summary>
        public void ForceRestart()
        {
            _forceRestart = true;
            Signal();
        }

        /// <summary>
        /// stop monitoring the target for good: it is not restarted any more
        /// </summary>
        public void Stop()
        {
            _isStopped = true;
            Died();
            Signal();
        }

        public void Died()
        {
            _isAlive = false;
        }

        public bool IsAlive { get { return _isAlive; } }

        private async Task MonitorAliveness()
        {
            // Reset for each watch so the 120 s gap counts from this start and an earlier
            // ForceRestart does not end the new watch.
            _aliveTimestamp = DateTime.Now;
            _forceRestart = false;
            do
            {
                // Each signal, a heartbeat included, opens a new 120 s window; the loop ends only
                // on timeout, ForceRestart or Stop.
                if (!await SignalWaitAsync(MaxAllowedSignalLostInterval))
                {
                    _log.Error($"{nameof(AlivenessMonitor)}: {_targetName} is assumed dead because its aliveness is not signaled in the past {(DateTime.Now - _aliveTimestamp).TotalSeconds}s");
                    _isAlive = false;
                    // Returning lets StartTargetAndMonitor call the delegate again.
                    return;
                }
            }
            while (!_forceRestart && !_isStopped);

            if (_isStopped)
            {
                return;
            }

            _log.Info($"{nameof(AlivenessMonitor)}: force {_targetName} to restart");
            // Stays false until the restarted target calls Alive.
            _isAlive = false;
            _forceRestart = false;
        }

        private async Task StartTargetAndMonitor()
        {
            // If the delegate throws, the value it wrote to retryInterval before throwing, or else
            // the previous value, decides whether to retry.
            var retryInterval = TimeSpan.MaxValue;
            while(!_isStopped)
            {
                var success = false;
                try
                {
                    if (_startTarget(out retryInterval))
                    {
                        success = true;
                    }
                } 
                catch (Exception ex)
                {
                    _log.Error(ex.Message);
                }

                if (success)
                {
                    await MonitorAliveness();
                }
                else
                {
                    if (retryInterval == TimeSpan.MaxValue)
                    {
                        _log.Error("Failed to start " + _targetName + " due to unrecoverable error; will not retry again");
                        break;
                    }
                    _log.Info($"Failed to start {_targetName}; will retry to start it {retryInterval.TotalSeconds}s later");
                    // The while condition is checked after the delay, so a Stop during it prevents
                    // the next attempt.
                    await Task.Delay(retryInterval);
                }
            }
        }
    }
}
#pragma warning restore CA1822 // Mark members as static
