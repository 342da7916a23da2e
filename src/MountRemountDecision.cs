/*
 * Decides, over repeated Tick calls, whether to ask for the player to be put back on a mount after
 * a teleport or to give up with a reason. The caller builds it with the start time and calls
 * OnArrived once the arrival happens. It then passes Tick the current time and a fresh observation
 * each step, and sends a remount request whenever Tick returns RequestRemount. Abort and the
 * checks in Tick end it in Fallback, and once Remounted or Fallback every later call does nothing.
 * All times are seconds on the caller's clock.
 */
namespace TeleportCreatures
{
    internal readonly struct MountRemountObservation
    {
        public MountRemountObservation(
            bool instanceFound,
            bool viewValid,
            bool saddleActive,
            bool inRange,
            bool playerControllingMount,
            bool playerControllingOther,
            bool playerDead,
            bool playerTeleporting)
        {
            InstanceFound = instanceFound;
            ViewValid = viewValid;
            SaddleActive = saddleActive;
            InRange = inRange;
            PlayerControllingMount = playerControllingMount;
            PlayerControllingOther = playerControllingOther;
            PlayerDead = playerDead;
            PlayerTeleporting = playerTeleporting;
        }

        public bool InstanceFound { get; }
        public bool ViewValid { get; }
        public bool SaddleActive { get; }
        public bool InRange { get; }
        public bool PlayerControllingMount { get; }
        public bool PlayerControllingOther { get; }
        public bool PlayerDead { get; }
        public bool PlayerTeleporting { get; }
    }

    internal sealed class MountRemountDecision
    {
        public const float DefaultArrivalTimeoutSeconds = 6f;
        public const float DefaultPendingTimeoutSeconds = 60f;
        public const float DefaultRetrySeconds = 1f;
        public const int DefaultMaximumRequests = 3;

        private readonly float _arrivalTimeout;
        private readonly float _pendingTimeout;
        private readonly float _retrySeconds;
        private readonly int _maximumRequests;
        private float _startedAt;
        /// <summary>
        /// Set by OnArrived and counted from the arrival, while the pending timeout is counted from
        /// _startedAt.
        /// </summary>
        private float _deadline;
        private float _lastRequestAt;
        /// <summary>
        /// Sticky flags, each needing the one before, that record how far the mount ever got; they
        /// choose the most specific timeout reason.
        /// </summary>
        private bool _sawInstance;
        private bool _sawSaddle;
        private bool _sawInRange;

        public MountRemountDecision(
            float startedAt,
            float arrivalTimeout = DefaultArrivalTimeoutSeconds,
            float pendingTimeout = DefaultPendingTimeoutSeconds,
            float retrySeconds = DefaultRetrySeconds,
            int maximumRequests = DefaultMaximumRequests)
        {
            _startedAt = startedAt;
            _arrivalTimeout = arrivalTimeout;
            _pendingTimeout = pendingTimeout;
            _retrySeconds = retrySeconds;
            _maximumRequests = maximumRequests;
        }

        public MountRemountState State { get; private set; }

        public MountFallbackReason FallbackReason { get; private set; }

        public int RequestCount { get; private set; }

        public bool IsFinished => State == MountRemountState.Remounted || State == MountRemountState.Fallback;

        public void OnArrived(float now)
        {
            // Only the first arrival counts, so later calls cannot push the deadline back.
            if (State != MountRemountState.Pending)
            {
                return;
            }

            State = MountRemountState.WaitingForInstance;
            _deadline = now + _arrivalTimeout;
        }

        public void Abort(MountFallbackReason reason)
        {
            Fail(reason);
        }

        public MountRemountAction Tick(float now, in MountRemountObservation observation)
        {
            if (IsFinished)
            {
                return MountRemountAction.None;
            }

            // Death is checked before the Pending branch, so it ends the decision even before
            // arrival.
            if (observation.PlayerDead)
            {
                Fail(MountFallbackReason.PlayerDead);
                return MountRemountAction.None;
            }

            if (State == MountRemountState.Pending)
            {
                // Strictly greater: started at 10 with the 60 s default, a Tick at 70 still waits
                // and one at 70.1 fails.
                if (now - _startedAt > _pendingTimeout)
                {
                    Fail(MountFallbackReason.Timeout);
                }

                return MountRemountAction.None;
            }

            // Being in control of the mount counts as success whether or not a request was sent,
            // and wins over the teleport and other-control checks below.
            if (observation.PlayerControllingMount)
            {
                State = MountRemountState.Remounted;
                return MountRemountAction.None;
            }

            if (observation.PlayerTeleporting)
            {
                Fail(MountFallbackReason.NewTeleport);
                return MountRemountAction.None;
            }

            if (observation.PlayerControllingOther)
            {
                Fail(MountFallbackReason.ControllingOther);
                return MountRemountAction.None;
            }

            var validInstance = observation.InstanceFound && observation.ViewValid;
            _sawInstance |= validInstance;
            _sawSaddle |= validInstance && observation.SaddleActive;
            _sawInRange |= validInstance && observation.SaddleActive && observation.InRange;

            // The first request goes out as soon as the mount is found, saddled and in range;
            // later ones wait the retry interval, so a request at 5.0 allows the next at 6.0.
            if (validInstance
                && observation.SaddleActive
                && observation.InRange
                && RequestCount < _maximumRequests
                && (RequestCount == 0 || now - _lastRequestAt >= _retrySeconds))
            {
                RequestCount++;
                _lastRequestAt = now;
                State = MountRemountState.RemountRequested;
                return MountRemountAction.RequestRemount;
            }

            // After the last allowed request, one more retry interval passes before giving up:
            // with requests at 5, 6 and 7 and no remount, the Tick at 8 fails.
            if (RequestCount >= _maximumRequests && now - _lastRequestAt >= _retrySeconds)
            {
                Fail(MountFallbackReason.RemountRefused);
                return MountRemountAction.None;
            }

            // Arrived at 4 with the 6 s default, this fires from 10 on and names the first stage
            // never reached.
            if (now >= _deadline)
            {
                Fail(!_sawInstance ? MountFallbackReason.InstanceTimeout
                    : !_sawSaddle ? MountFallbackReason.SaddleTimeout
                    : !_sawInRange ? MountFallbackReason.RangeTimeout
                    : MountFallbackReason.RemountRefused);
            }

            return MountRemountAction.None;
        }

        private void Fail(MountFallbackReason reason)
        {
            // The first reason sticks, and a Remounted result is never turned into Fallback.
            if (IsFinished)
            {
                return;
            }

            State = MountRemountState.Fallback;
            FallbackReason = reason;
        }
    }
}
