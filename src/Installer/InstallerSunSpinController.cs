/*
 * Spins one or more elements about their centers in step, driven by the per-frame Rendering event
 * and a stopwatch. After Start, speed stays zero for a short still period, then rises
 * quadratically to a steady rate of one turn per 107 ms. After BeginDeceleration it decays
 * exponentially. Each frame adds speed times the capped frame time to a shared angle and writes it
 * to every rotation. Start does nothing when client-area animation is off, and Dispose detaches
 * the frame handler.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Installer
{
    internal sealed class InstallerSunSpinController : IDisposable
    {
        internal const double RevolutionMilliseconds = 107;
        /// <summary>
        /// Caps one frame's time step at 50 ms, so a stalled frame turns the elements by no more
        /// than that much.
        /// </summary>
        private const double MaximumFrameSeconds = 0.05;
        /// <summary>
        /// About 3364 degrees per second: 360 × 1000 / 107.
        /// </summary>
        private static readonly double SteadyDegreesPerSecond = 360 * 1000.0 / RevolutionMilliseconds;

        internal static readonly TimeSpan StillDuration = TimeSpan.FromMilliseconds(120);
        internal static readonly TimeSpan AccelerationDuration = TimeSpan.FromMilliseconds(650);
        internal static readonly TimeSpan DecelerationTimeConstant = TimeSpan.FromMilliseconds(1600);

        private readonly RotateTransform[] _rotations;
        private readonly System.Diagnostics.Stopwatch _clock = new System.Diagnostics.Stopwatch();
        private TimeSpan _lastFrameAt;
        private TimeSpan _decelerationStartedAt;
        private double _decelerationStartVelocity;
        private double _currentVelocity;
        private double _angle;
        private bool _isRunning;
        private bool _isDecelerating;
        private bool _isDisposed;

        public InstallerSunSpinController(params FrameworkElement[] suns)
        {
            if (suns == null || Array.Exists(suns, delegate(FrameworkElement sun) { return sun == null; }))
            {
                throw new ArgumentNullException("suns");
            }

            // Each element gets a new centered RotateTransform, replacing any RenderTransform it
            // had.
            _rotations = Array.ConvertAll(suns, CreateRotation);
        }

        public void Start()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException("InstallerSunSpinController");
            }
            // Returns before subscribing. A second Start has no effect, and with animation off the
            // elements stay still and BeginDeceleration also returns early.
            if (_isRunning || !SystemParameters.ClientAreaAnimation)
            {
                return;
            }

            _clock.Restart();
            _lastFrameAt = TimeSpan.Zero;
            _isRunning = true;
            CompositionTarget.Rendering += CompositionTarget_Rendering;
        }

        public void BeginDeceleration()
        {
            if (!_isRunning || _isDecelerating)
            {
                return;
            }

            // Decay starts from the last frame's speed, which may still be mid-acceleration.
            _decelerationStartVelocity = _currentVelocity;
            _decelerationStartedAt = _clock.Elapsed;
            _isDecelerating = true;
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }
            if (_isRunning)
            {
                CompositionTarget.Rendering -= CompositionTarget_Rendering;
                _isRunning = false;
            }
            _clock.Stop();
            _isDisposed = true;
        }

        internal static double CalculateAccelerationFactor(TimeSpan elapsed)
        {
            if (elapsed <= StillDuration)
            {
                return 0;
            }

            // Squared linear progress: at 445 ms, halfway through acceleration, the factor is
            // 0.25, and from 770 ms on it is 1.
            double progress = Math.Min(1, (elapsed - StillDuration).TotalMilliseconds / AccelerationDuration.TotalMilliseconds);
            return progress * progress;
        }

        internal static double CalculateDecelerationVelocity(double startingVelocity, TimeSpan elapsed)
        {
            if (startingVelocity <= 0)
            {
                return 0;
            }
            double decay = Math.Max(0, elapsed.TotalMilliseconds / DecelerationTimeConstant.TotalMilliseconds);
            // After one time constant (1600 ms) the speed is about 37% of its start. It never
            // reaches exactly zero, so frames keep running until Dispose.
            return startingVelocity * Math.Exp(-decay);
        }

        private void CompositionTarget_Rendering(object sender, EventArgs e)
        {
            TimeSpan now = _clock.Elapsed;
            double frameSeconds = Math.Min(MaximumFrameSeconds, Math.Max(0, (now - _lastFrameAt).TotalSeconds));
            _lastFrameAt = now;
            _currentVelocity = _isDecelerating
                ? CalculateDecelerationVelocity(_decelerationStartVelocity, now - _decelerationStartedAt)
                : SteadyDegreesPerSecond * CalculateAccelerationFactor(now);
            // Speed is never negative, so the remainder keeps the angle in [0, 360).
            _angle = (_angle + (_currentVelocity * frameSeconds)) % 360;
            foreach (RotateTransform rotation in _rotations)
            {
                rotation.Angle = _angle;
            }
        }

        private static RotateTransform CreateRotation(FrameworkElement sun)
        {
            sun.RenderTransformOrigin = new Point(0.5, 0.5);
            RotateTransform rotation = new RotateTransform();
            sun.RenderTransform = rotation;
            return rotation;
        }
    }
}
