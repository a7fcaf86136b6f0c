/*
 * Maps a progress update to what a progress bar shows. With no percentage, the bar is
 * indeterminate and the text is empty. Otherwise the clamped percentage becomes both the bar value
 * and text such as "42%".
 */
using System;

namespace Installer
{
    internal sealed class InstallerProgressPresentation
    {
        public bool IsIndeterminate { get; private set; }
        public double Value { get; private set; }
        public string PercentText { get; private set; }

        private InstallerProgressPresentation(bool isIndeterminate, double value, string percentText)
        {
            IsIndeterminate = isIndeterminate;
            Value = value;
            PercentText = percentText;
        }

        public static InstallerProgressPresentation From(InstallerProgressUpdate update)
        {
            if (update == null)
            {
                throw new ArgumentNullException("update");
            }

            if (!update.Percent.HasValue)
            {
                return new InstallerProgressPresentation(true, 0, string.Empty);
            }

            // Clamping shows a reported 130 as 100% and -5 as 0%.
            int percent = Math.Max(0, Math.Min(100, update.Percent.Value));
            return new InstallerProgressPresentation(false, percent, string.Format("{0}%", percent));
        }
    }
}
