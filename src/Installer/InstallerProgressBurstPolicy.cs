/*
 * Decides which progress updates reach the screen, so the bar moves in uneven jumps rather than at
 * every reported value. Required steps and maximum pauses come from two fixed nine-entry cycles,
 * advanced after each shown update. A new stage, or an update without a percentage, resets the
 * cycle.
 */
using System;

namespace Installer
{
    internal sealed class InstallerProgressBurstPolicy
    {
        private static readonly int[] PercentageSteps = { 2, 4, 1, 3, 5, 2, 3, 1, 4 };
        private static readonly int[] MaximumPauseMilliseconds = { 650, 1050, 500, 850, 1200, 700, 950, 550, 1100 };

        private InstallerProgressStage? _stage;
        private int _lastPresentedPercent = -1;
        private TimeSpan _lastPresentedAt;
        private int _patternIndex;

        public bool ShouldPresent(InstallerProgressUpdate update, TimeSpan elapsed)
        {
            if (update == null)
            {
                throw new ArgumentNullException("update");
            }

            if (!update.Percent.HasValue)
            {
                ResetForStage(update.Stage, elapsed);
                return true;
            }

            int percent = Math.Max(0, Math.Min(100, update.Percent.Value));
            if (_stage != update.Stage)
            {
                ResetForStage(update.Stage, elapsed);
                _lastPresentedPercent = percent;
                return true;
            }
            // Within a stage, equal or lower percentages are dropped, so the shown value never
            // goes back.
            if (percent <= _lastPresentedPercent)
            {
                return false;
            }

            // Shows an update that reaches 100, climbs the current step, or arrives once the
            // current pause has passed. For example, after a stage starts at 10%, 11% is held
            // (step 2) unless 650 ms have passed, while 12% shows and the step becomes 4.
            if (percent == 100 || percent - _lastPresentedPercent >= CurrentPercentageStep || elapsed - _lastPresentedAt >= CurrentMaximumPause)
            {
                _lastPresentedPercent = percent;
                _lastPresentedAt = elapsed;
                _patternIndex += 1;
                return true;
            }
            return false;
        }

        private int CurrentPercentageStep
        {
            get { return PercentageSteps[_patternIndex % PercentageSteps.Length]; }
        }

        private TimeSpan CurrentMaximumPause
        {
            get { return TimeSpan.FromMilliseconds(MaximumPauseMilliseconds[_patternIndex % MaximumPauseMilliseconds.Length]); }
        }

        private void ResetForStage(InstallerProgressStage stage, TimeSpan elapsed)
        {
            _stage = stage;
            _lastPresentedPercent = -1;
            _lastPresentedAt = elapsed;
            _patternIndex = 0;
        }
    }
}
