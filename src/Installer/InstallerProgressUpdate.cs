/*
 * Read-only progress message: a stage, status text, an optional percentage where null means
 * indeterminate, and detail text.
 */
namespace Installer
{
    internal sealed class InstallerProgressUpdate
    {
        public InstallerProgressStage Stage { get; private set; }
        public string StatusText { get; private set; }
        public int? Percent { get; private set; }
        public string DetailText { get; private set; }

        public InstallerProgressUpdate(InstallerProgressStage stage, string statusText, int? percent = null, string detailText = "")
        {
            Stage = stage;
            StatusText = statusText;
            Percent = percent;
            // Null detail becomes empty, so consumers need no null check.
            DetailText = detailText ?? string.Empty;
        }
    }
}
