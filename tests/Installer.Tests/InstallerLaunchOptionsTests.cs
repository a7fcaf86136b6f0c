/*
 * Checks how InstallerLaunchOptions.Parse turns a command line into settings. Option names match
 * in any case, a missing manifest option falls back to DefaultManifestUrl, a manifest URL without
 * https throws ArgumentException, and a preview duration that is not a number or is out of range
 * turns preview off instead of failing. Every argument array starts with ProgramPath, so Parse
 * gets the program path ahead of the options.
 */
using System;
using Xunit;

namespace Installer
{
    public sealed class InstallerLaunchOptionsTests
    {
        private const string ProgramPath = "/opt/Installer/Installer.dll";

        [Fact]
        public void Parse_TakesEveryOptionInAnyCase()
        {
            // Each option name uses different casing to show that name matching ignores case,
            // while the manifest value keeps its casing, as the exact "Manifest.json" assert
            // shows.
            InstallerLaunchOptions options = InstallerLaunchOptions.Parse(new[]
            {
                ProgramPath, "--Manifest-Url=https://updates.example/Manifest.json", "--FORCE-DOWNLOAD", "--No-Launch", "--preview-duration=5000"
            });

            Assert.Equal("https://updates.example/Manifest.json", options.ManifestUrl);
            Assert.True(options.ForceDownload);
            Assert.True(options.NoLaunch);
            // The preview duration alone sets IsPreview, and 5000 becomes a TimeSpan of 5000 ms.
            Assert.True(options.IsPreview);
            Assert.Equal(TimeSpan.FromMilliseconds(5000), options.PreviewDuration);
        }

        [Fact]
        public void Parse_WithoutOptionsUsesTheDefaultManifestAndNoPreview()
        {
            InstallerLaunchOptions options = InstallerLaunchOptions.Parse(new[] { ProgramPath });

            Assert.Equal(InstallerLaunchOptions.DefaultManifestUrl, options.ManifestUrl);
            Assert.False(options.ForceDownload);
            Assert.False(options.NoLaunch);
            Assert.False(options.IsPreview);
            Assert.Null(options.PreviewDuration);
        }

        [Fact]
        public void Parse_RefusesAManifestUrlWithoutHttps()
        {
            Assert.Throws<ArgumentException>(() => InstallerLaunchOptions.Parse(new[] { ProgramPath, "--manifest-url=http://updates.example/Manifest.json" }));
        }

        /// <summary>
        /// "999" and "60001" are rejected while 5000 is accepted in the first test, so these values
        /// fall on either side of the accepted range.
        /// </summary>
        [Theory]
        [InlineData("soon")]
        [InlineData("999")]
        [InlineData("60001")]
        public void Parse_GivesNoPreviewForADurationThatIsNotANumberOrOutOfRange(string duration)
        {
            InstallerLaunchOptions options = InstallerLaunchOptions.Parse(new[] { ProgramPath, "--preview-duration=" + duration });

            Assert.False(options.IsPreview);
            Assert.Null(options.PreviewDuration);
        }
    }
}
