/*
 * Turns command-line arguments into read-only launch settings. Two flags are matched exactly,
 * ignoring case. There is also an optional manifest URL that must be absolute HTTPS, and an
 * optional preview length in milliseconds. Parse is the only way to build an instance.
 */
using System;
using System.Linq;

namespace Installer
{
    internal sealed class InstallerLaunchOptions
    {
        internal const string DefaultManifestUrl = "https://downloads.example/AvailableVersionInfo.json";

        public string ManifestUrl { get; private set; }
        public bool ForceDownload { get; private set; }
        public bool NoLaunch { get; private set; }
        public bool IsPreview { get; private set; }
        public TimeSpan? PreviewDuration { get; private set; }

        public static InstallerLaunchOptions Parse(string[] args)
        {
            // A null array counts as no arguments, so every option keeps its default.
            string[] normalizedArgs = args ?? Array.Empty<string>();
            InstallerLaunchOptions options = new InstallerLaunchOptions
            {
                ManifestUrl = DefaultManifestUrl,
                ForceDownload = normalizedArgs.Any(arg => string.Equals(arg, "--force-download", StringComparison.OrdinalIgnoreCase)),
                NoLaunch = normalizedArgs.Any(arg => string.Equals(arg, "--no-launch", StringComparison.OrdinalIgnoreCase))
            };

            string manifestUrl = FindArgument(normalizedArgs, "--manifest-url=");
            if (!string.IsNullOrWhiteSpace(manifestUrl))
            {
                Uri parsedManifestUrl;
                // A supplied URL that is relative or not HTTPS throws instead of falling back to
                // the default. An empty or whitespace value after the prefix keeps the default.
                if (!Uri.TryCreate(manifestUrl, UriKind.Absolute, out parsedManifestUrl) || !string.Equals(parsedManifestUrl.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException("The installer manifest URL must use HTTPS.");
                }
                options.ManifestUrl = parsedManifestUrl.AbsoluteUri;
            }

            string previewDuration = FindArgument(normalizedArgs, "--preview-duration=");
            int milliseconds;
            // Values that are not numbers or fall outside the range are ignored without error. For
            // example, --preview-duration=500 leaves IsPreview false, while =1500 sets a
            // 1.5-second preview.
            if (previewDuration != null && int.TryParse(previewDuration, out milliseconds) && milliseconds >= 1000 && milliseconds <= 60000)
            {
                options.IsPreview = true;
                options.PreviewDuration = TimeSpan.FromMilliseconds(milliseconds);
            }

            return options;
        }

        private static string FindArgument(string[] args, string prefix)
        {
            // Only the first argument with the prefix is used, and the prefix match ignores case.
            string argument = args.FirstOrDefault(arg => arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            return argument == null ? null : argument.Substring(prefix.Length);
        }
    }
}
