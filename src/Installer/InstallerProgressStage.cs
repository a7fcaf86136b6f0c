/*
 * Names the stages an installer run reports, from connecting through being ready.
 */
namespace Installer
{
    internal enum InstallerProgressStage
    {
        Connecting = 0,
        Downloading = 1,
        VerifyingCachedPayload = 2,
        VerifyingDownloadedPayload = 3,
        VerifyingPublisher = 4,
        Ready = 5
    }
}
