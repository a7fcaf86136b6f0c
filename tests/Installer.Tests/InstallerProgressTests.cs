/*
 * Checks how update progress is shown. InstallerProgressBurstPolicy decides from the stage, the
 * percent and the elapsed time whether an update is worth showing.
 * InstallerProgressPresentation.From maps a percent to a clamped value and text, and
 * InstallerPayloadWorkflow.FormatTransferDetail writes byte counts as whole megabytes. Each policy
 * test walks one policy instance through a sequence, because the policy remembers what it showed
 * last.
 */
using System;
using Xunit;

namespace Installer
{
    public sealed class InstallerProgressTests
    {
        [Fact]
        public void ShouldPresent_ShowsNewStagesAndUpdatesWithoutPercentButDropsNoRise()
        {
            InstallerProgressBurstPolicy policy = new InstallerProgressBurstPolicy();

            Assert.True(policy.ShouldPresent(Update(InstallerProgressStage.Downloading, 40), TimeSpan.Zero));
            // After 5 seconds an equal percent of 40 and a drop to 30 are both held, so elapsed
            // time alone never shows a percent that has not risen.
            Assert.False(policy.ShouldPresent(Update(InstallerProgressStage.Downloading, 40), TimeSpan.FromSeconds(5)));
            Assert.False(policy.ShouldPresent(Update(InstallerProgressStage.Downloading, 30), TimeSpan.FromSeconds(5)));
            // A new stage is shown even at 1 percent, and updates with no percent are shown each
            // time, even when repeated.
            Assert.True(policy.ShouldPresent(Update(InstallerProgressStage.VerifyingDownloadedPayload, 1), TimeSpan.FromSeconds(5)));
            Assert.True(policy.ShouldPresent(Update(InstallerProgressStage.VerifyingPublisher, null), TimeSpan.FromSeconds(5)));
            Assert.True(policy.ShouldPresent(Update(InstallerProgressStage.VerifyingPublisher, null), TimeSpan.FromSeconds(5)));
        }

        [Fact]
        public void ShouldPresent_HoldsASmallRiseUntilTheStepOrThePauseIsReachedAndAlwaysShows100()
        {
            InstallerProgressBurstPolicy policy = new InstallerProgressBurstPolicy();

            Assert.True(policy.ShouldPresent(Update(InstallerProgressStage.Downloading, 10), TimeSpan.Zero));
            // From 10 at 0 ms, a rise to 11 after 100 ms is held, but 12 at 200 ms is shown.
            Assert.False(policy.ShouldPresent(Update(InstallerProgressStage.Downloading, 11), TimeSpan.FromMilliseconds(100)));
            Assert.True(policy.ShouldPresent(Update(InstallerProgressStage.Downloading, 12), TimeSpan.FromMilliseconds(200)));
            // 13 is held at 1249 ms and shown at 1250 ms, so the pause boundary falls exactly
            // between them.
            Assert.False(policy.ShouldPresent(Update(InstallerProgressStage.Downloading, 13), TimeSpan.FromMilliseconds(1249)));
            Assert.True(policy.ShouldPresent(Update(InstallerProgressStage.Downloading, 13), TimeSpan.FromMilliseconds(1250)));
            // A large rise to 99 and the final 100 are shown at once, only a millisecond apart.
            Assert.True(policy.ShouldPresent(Update(InstallerProgressStage.Downloading, 99), TimeSpan.FromMilliseconds(1251)));
            Assert.True(policy.ShouldPresent(Update(InstallerProgressStage.Downloading, 100), TimeSpan.FromMilliseconds(1252)));
        }

        [Fact]
        public void From_ShowsNoPercentAsIndeterminateAndClampsAPercent()
        {
            InstallerProgressPresentation unknown = InstallerProgressPresentation.From(Update(InstallerProgressStage.Connecting, null));
            Assert.True(unknown.IsIndeterminate);
            Assert.Equal(string.Empty, unknown.PercentText);

            // 150 is clamped to a value of 100 with the text "100%", and -5 becomes "0%".
            InstallerProgressPresentation over = InstallerProgressPresentation.From(Update(InstallerProgressStage.Downloading, 150));
            Assert.False(over.IsIndeterminate);
            Assert.Equal(100, over.Value);
            Assert.Equal("100%", over.PercentText);
            Assert.Equal("0%", InstallerProgressPresentation.From(Update(InstallerProgressStage.Downloading, -5)).PercentText);
        }

        [Fact]
        public void FormatTransferDetail_ShowsWholeMegabytesOfAKnownOrUnknownTotal()
        {
            // 5 MiB plus one byte with no total rounds down to "5 MB downloaded".
            Assert.Equal("5 MB downloaded", InstallerPayloadWorkflow.FormatTransferDetail(5 * 1024 * 1024 + 1, null));
            // 1.5 MiB of a total of 3 MiB plus one byte gives "1 of 4 MB": the bytes done round
            // down and the total rounds up.
            Assert.Equal("1 of 4 MB", InstallerPayloadWorkflow.FormatTransferDetail(3 * 512 * 1024, 3 * 1024 * 1024 + 1));
        }

        private static InstallerProgressUpdate Update(InstallerProgressStage stage, int? percent)
        {
            return new InstallerProgressUpdate(stage, "Working", percent);
        }
    }
}
