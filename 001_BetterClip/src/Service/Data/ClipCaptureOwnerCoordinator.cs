/*
 * Keeps the capture-allowed flag in step with a shared ownership lease. Start runs Reconcile once,
 * and then a 250 ms timer queues further runs through the dispatch callback, at most one pending
 * at a time. Each run checks the user preference, a latched fault and the lease states, and either
 * turns capture on or disables and releases. A release happens only after capture is switched off
 * and queued writes are confirmed; when either step fails, the lease is kept in a static bag and
 * is not disposed.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace BetterClip.Service.Data {
    /// <summary>
    /// Decides on a timer whether this instance may capture the clipboard, holding capture through
    /// the lease. A Main role takes main intent; other roles give way while main intent is not
    /// Free.
    /// </summary>
    public sealed class ClipCaptureOwnerCoordinator : IDisposable {
        /// <summary>
        /// Nothing removes entries, so a lease added here stays referenced for the life of the
        /// process.
        /// </summary>
        private static readonly ConcurrentBag<ClipCaptureOwnershipLease>
            UnsafeReleaseQuarantine = new ConcurrentBag<ClipCaptureOwnershipLease>();
        private readonly ClipCaptureOwnershipLease _lease;
        private readonly ClipCaptureHostRole _role;
        private readonly Func<bool> _isUserMonitorEnabled;
        private readonly Action<bool> _setCaptureAllowed;
        private readonly Action<Action> _dispatch;
        private readonly Action<Exception> _reportFailure;
        private readonly Action _confirmQueuedWritesCommitted;
        private readonly Func<bool> _hasTerminalCaptureSubscriptionFailure;
        private Timer _timer;
        /// <summary>
        /// Volatile because timer and dispatched callbacks read it on other threads.
        /// </summary>
        private volatile bool _started;
        private bool _captureAllowed;
        /// <summary>
        /// Keeps capture off across reconciles after the subscription ended or enabling failed.
        /// Only disabling monitoring or Stop clears it.
        /// </summary>
        private volatile bool _captureSubscriptionFaultLatched;
        /// <summary>
        /// Once set, Reconcile and DisableThenRelease do nothing, and Dispose leaves the lease
        /// alone.
        /// </summary>
        private bool _quarantined;
        private bool _leaseRetained;
        /// <summary>
        /// Holds 0 or 1 and is set by Interlocked.Exchange, so overlapping timer ticks collapse
        /// into one queued Reconcile.
        /// </summary>
        private int _reconcileQueued;

        public ClipCaptureOwnerCoordinator(ClipCaptureOwnershipLease lease, ClipCaptureHostRole role,
            Func<bool> isUserMonitorEnabled, Action<bool> setCaptureAllowed, Action<Action> dispatch,
            Action<Exception> reportFailure, Action confirmQueuedWritesCommitted = null,
            Func<bool> hasTerminalCaptureSubscriptionFailure = null) {
            _lease = lease;
            _role = role;
            _isUserMonitorEnabled = isUserMonitorEnabled;
            _setCaptureAllowed = setCaptureAllowed;
            _dispatch = dispatch;
            _reportFailure = reportFailure;
            _confirmQueuedWritesCommitted = confirmQueuedWritesCommitted;
            _hasTerminalCaptureSubscriptionFailure = hasTerminalCaptureSubscriptionFailure;
        }

        /// <summary>
        /// The first Reconcile runs synchronously on the caller's thread; the timer first fires 250
        /// ms later.
        /// </summary>
        public void Start() {
            if (_started) return;
            _started = true;
            Reconcile();
            _timer = new Timer(_ => RequestReconcile(), null, 250, 250);
        }

        public void RequestReconcile() {
            if (!_started || Interlocked.Exchange(ref _reconcileQueued, 1) != 0) return;
            try {
                _dispatch(() => {
                    // The flag is cleared before reconciling, so a request that arrives during
                    // this run queues another one.
                    Interlocked.Exchange(ref _reconcileQueued, 0);
                    if (_started) Reconcile();
                });
            } catch (Exception error) {
                // The flag is reset so that later ticks can try to dispatch again.
                Interlocked.Exchange(ref _reconcileQueued, 0);
                ReportFailure(error);
            }
        }

        public void OnMonitorPreferenceChanged(bool enabled) {
            if (!enabled) _captureSubscriptionFaultLatched = false;
            RequestReconcile();
        }

        /// <summary>
        /// If turning capture off failed, the flag is still true and the lease is retained rather
        /// than released.
        /// </summary>
        public void Stop() {
            _started = false;
            _timer?.Dispose();
            _timer = null;
            DisableThenRelease();
            _captureSubscriptionFaultLatched = false;
            if (_captureAllowed) RetainLease();
        }

        /// <summary>
        /// The lease is disposed only when capture ended off and the lease was not quarantined.
        /// </summary>
        public void Dispose() {
            Stop();
            if (!_captureAllowed && !_quarantined) _lease.Dispose();
        }

        private void Reconcile() {
            if (_quarantined) return;
            bool monitorEnabled;
            // A preference that cannot be read is treated as monitoring being off.
            try { monitorEnabled = _isUserMonitorEnabled(); }
            catch (Exception error) { ReportFailure(error); DisableThenRelease(); return; }

            if (!monitorEnabled) {
                _captureSubscriptionFaultLatched = false;
                DisableThenRelease();
                return;
            }
            if (_captureSubscriptionFaultLatched) {
                DisableThenRelease();
                return;
            }
            // Checked only while capture is on. A check that throws counts as a failure.
            if (_captureAllowed && _hasTerminalCaptureSubscriptionFailure != null) {
                bool failed;
                try { failed = _hasTerminalCaptureSubscriptionFailure(); }
                catch (Exception error) { ReportFailure(error); failed = true; }
                if (failed) {
                    _captureSubscriptionFaultLatched = true;
                    ReportFailure(new InvalidOperationException(
                        "Clipboard capture subscription terminated; capture ownership is being released until monitoring is restarted."));
                    DisableThenRelease();
                    return;
                }
            }

            if (_role == ClipCaptureHostRole.Main) {
                if (!_lease.TryAcquireMainIntent(ReportFailure)) {
                    DisableThenRelease();
                    return;
                }
            } else {
                var mainIntent = _lease.ProbeMainIntent(ReportFailure);
                if (mainIntent != ClipCaptureMainIntentState.Free) {
                    DisableThenRelease();
                    return;
                }
            }

            // Without the capture lock, capture is turned off but main intent is kept.
            if (!_lease.TryAcquireCapture(ReportFailure)) {
                SetCaptureAllowed(false);
                return;
            }
            // A Main instance may have claimed intent between the probe and the acquisition, so
            // Legacy probes again and backs off.
            if (_role == ClipCaptureHostRole.Legacy &&
                    _lease.ProbeMainIntent(ReportFailure) != ClipCaptureMainIntentState.Free) {
                DisableThenRelease();
                return;
            }
            // Latching stops every tick from retrying a failing enable until monitoring is
            // toggled.
            if (!SetCaptureAllowed(true)) {
                _captureSubscriptionFaultLatched = true;
                DisableThenRelease();
            }
        }

        /// <summary>
        /// The order is: turn capture off, confirm queued writes, then release capture and main
        /// intent. If turning off fails, the lease is retained and stays held. If confirmation
        /// throws, it is quarantined.
        /// </summary>
        private void DisableThenRelease() {
            if (_quarantined) return;
            if (!SetCaptureAllowed(false)) {
                RetainLease();
                return;
            }
            if (_lease.HasCaptureOwnership) {
                try { _confirmQueuedWritesCommitted?.Invoke(); }
                catch (Exception error) { ReportFailure(error); QuarantineLease(); return; }
            }
            _lease.ReleaseCapture();
            _lease.ReleaseMainIntent();
        }

        private void QuarantineLease() {
            if (_quarantined) return;
            RetainLease();
            _quarantined = true;
        }

        private void RetainLease() {
            if (_leaseRetained) return;
            UnsafeReleaseQuarantine.Add(_lease);
            _leaseRetained = true;
        }

        /// <summary>
        /// Returns true when the flag already matches. The flag is set to true before the call so
        /// that the rollback after a failure sees a change and really calls the callback with
        /// false. If the rollback also fails, the flag stays true.
        /// </summary>
        private bool SetCaptureAllowed(bool value) {
            if (_captureAllowed == value) return true;
            if (value) _captureAllowed = true;
            try {
                _setCaptureAllowed(value);
                _captureAllowed = value;
                return true;
            } catch (Exception error) {
                ReportFailure(error);
                if (value) SetCaptureAllowed(false);
                return false;
            }
        }

        /// <summary>
        /// Exceptions from the reporter are swallowed so that reporting a failure cannot break
        /// reconciling or releasing.
        /// </summary>
        private void ReportFailure(Exception error) {
            try { _reportFailure(error); }
            catch { }
        }
    }
}
