/*
 * Downloads a JSON manifest, then returns the path of a cached payload executable in the user's
 * local application data. The payload must match the manifest's SHA-512 hash and pass the
 * publisher signature check. A cached copy is reused when both checks pass and forceDownload is
 * false. Otherwise the payload is streamed to a .download file, verified, and only then renamed
 * into place. Each stage reports through IProgress, with transfer updates throttled by byte count.
 * One shared HttpClient serves both requests.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Installer
{
    /// <summary>
    /// Member names must match the JSON keys exactly. Hash must be 128 characters long and is
    /// compared, ignoring case, with the hex SHA-512 digest.
    /// </summary>
    [DataContract]
    internal sealed class InstallerPayloadManifest
    {
        [DataMember(Name = "Version")]
        public string Version { get; set; }

        [DataMember(Name = "DownloadUrl")]
        public string DownloadUrl { get; set; }

        [DataMember(Name = "Hash")]
        public string Hash { get; set; }
    }

    internal sealed class InstallerPayloadWorkflow
    {
        /// <summary>
        /// 128 KiB, used for both the file stream buffers and the read buffers.
        /// </summary>
        private const int BufferSize = 131072;
        /// <summary>
        /// One client for the process lifetime, shared by the manifest and payload requests.
        /// </summary>
        private static readonly HttpClient HttpClient = CreateHttpClient();

        public async Task<string> PrepareAsync(string manifestUrl, bool forceDownload, IProgress<InstallerProgressUpdate> progress, CancellationToken cancellationToken)
        {
            progress.Report(new InstallerProgressUpdate(InstallerProgressStage.Connecting, "Connecting securely…"));
            InstallerPayloadManifest manifest = await DownloadManifestAsync(manifestUrl, cancellationToken);
            ValidateManifest(manifest);
            string cacheDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BradaVik", "InstallerCache");
            Directory.CreateDirectory(cacheDirectory);
            string payloadPath = Path.Combine(cacheDirectory, "BradaVikInstallerPayload.exe");
            string partialPath = payloadPath + ".download";

            // A cached file that fails either the hash or the signature check falls through to a
            // fresh download, so a cached copy is returned only after both pass.
            if (!forceDownload && File.Exists(payloadPath))
            {
                if (await VerifyHashAsync(payloadPath, manifest.Hash, InstallerProgressStage.VerifyingCachedPayload, progress, cancellationToken))
                {
                    progress.Report(new InstallerProgressUpdate(InstallerProgressStage.VerifyingPublisher, "Verifying publisher signature…"));
                    if (AuthenticodeVerifier.IsTrustedBradaVikBinary(payloadPath))
                    {
                        progress.Report(new InstallerProgressUpdate(InstallerProgressStage.Ready, "Finishing up…", 100));
                        return payloadPath;
                    }
                }
            }

            // Removing payloadPath lets File.Move below succeed, since File.Move fails when the
            // destination already exists. Deletion errors are ignored here.
            TryDeleteFile(payloadPath);
            TryDeleteFile(partialPath);
            try
            {
                // The payload is written to the .download file, so payloadPath only ever receives
                // a file that passed both checks.
                await DownloadPayloadAsync(manifest.DownloadUrl, partialPath, progress, cancellationToken);
                if (!await VerifyHashAsync(partialPath, manifest.Hash, InstallerProgressStage.VerifyingDownloadedPayload, progress, cancellationToken))
                {
                    throw new InvalidDataException("The downloaded installer did not pass its integrity check.");
                }
                progress.Report(new InstallerProgressUpdate(InstallerProgressStage.VerifyingPublisher, "Verifying publisher signature…"));
                if (!AuthenticodeVerifier.IsTrustedBradaVikBinary(partialPath))
                {
                    throw new InvalidDataException("The downloaded installer signature could not be verified.");
                }
                File.Move(partialPath, payloadPath);
                progress.Report(new InstallerProgressUpdate(InstallerProgressStage.Ready, "Finishing up…", 100));
                return payloadPath;
            }
            catch
            {
                // Any failure, including cancellation, removes the partial file and rethrows to
                // the caller.
                TryDeleteFile(partialPath);
                throw;
            }
        }

        /// <summary>
        /// Reads the full body before deserializing, and a non-success status throws. If the
        /// as-cast leaves null, ValidateManifest rejects it next.
        /// </summary>
        private static async Task<InstallerPayloadManifest> DownloadManifestAsync(string manifestUrl, CancellationToken cancellationToken)
        {
            using (HttpResponseMessage response = await HttpClient.GetAsync(manifestUrl, HttpCompletionOption.ResponseContentRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                using (Stream content = await response.Content.ReadAsStreamAsync())
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(InstallerPayloadManifest));
                    return serializer.ReadObject(content) as InstallerPayloadManifest;
                }
            }
        }

        /// <summary>
        /// ResponseHeadersRead streams the body instead of buffering it in memory. ContentLength
        /// may be missing, and then percent is null and the detail shows only megabytes received.
        /// </summary>
        private static async Task DownloadPayloadAsync(string downloadUrl, string destinationPath, IProgress<InstallerProgressUpdate> progress, CancellationToken cancellationToken)
        {
            using (HttpResponseMessage response = await HttpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                long? totalBytes = response.Content.Headers.ContentLength;
                using (Stream source = await response.Content.ReadAsStreamAsync())
                using (FileStream destination = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, true))
                {
                    byte[] buffer = new byte[BufferSize];
                    long downloadedBytes = 0;
                    long lastReportedBytes = -1;
                    while (true)
                    {
                        int bytesRead = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
                        if (bytesRead == 0)
                        {
                            break;
                        }
                        await destination.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                        downloadedBytes += bytesRead;
                        // Reports after each 512 KiB and when the count reaches the declared
                        // length. With full 131072-byte reads of a 1,000,000-byte body, it reports
                        // at 524,288 and at 1,000,000. With no length, the equality is never true.
                        if (downloadedBytes - lastReportedBytes >= 512 * 1024 || downloadedBytes == totalBytes)
                        {
                            progress.Report(CreateTransferUpdate(InstallerProgressStage.Downloading, "Downloading Installer", downloadedBytes, totalBytes));
                            lastReportedBytes = downloadedBytes;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Hashes the file in chunks, reporting after each 1 MiB and at the end, then compares the
        /// hex digest with the expected value ignoring case. A zero-length file reports nothing and
        /// is compared as the digest of empty input.
        /// </summary>
        private static async Task<bool> VerifyHashAsync(string filePath, string expectedHash, InstallerProgressStage stage, IProgress<InstallerProgressUpdate> progress, CancellationToken cancellationToken)
        {
            long totalBytes = new FileInfo(filePath).Length;
            long processedBytes = 0;
            long lastReportedBytes = -1;
            using (SHA512 sha512 = SHA512.Create())
            using (FileStream source = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, true))
            {
                byte[] buffer = new byte[BufferSize];
                while (true)
                {
                    int bytesRead = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
                    if (bytesRead == 0)
                    {
                        break;
                    }
                    sha512.TransformBlock(buffer, 0, bytesRead, null, 0);
                    processedBytes += bytesRead;
                    if (processedBytes - lastReportedBytes >= 1024 * 1024 || processedBytes == totalBytes)
                    {
                        progress.Report(CreateTransferUpdate(stage, "Verifying Installer", processedBytes, totalBytes));
                        lastReportedBytes = processedBytes;
                    }
                }
                // Finalizing with no further bytes completes the digest so Hash can be read.
                sha512.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                // BitConverter gives dash-separated byte pairs, so removing the dashes leaves 128
                // hex characters for the 64-byte digest.
                string actualHash = BitConverter.ToString(sha512.Hash).Replace("-", string.Empty);
                return string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The completed size rounds down and the total rounds up, with at least 1 MB. For example,
        /// 1,500,000 of 3,000,000 bytes gives "1 of 3 MB". An unknown or non-positive total gives
        /// "N MB downloaded".
        /// </summary>
        internal static string FormatTransferDetail(long completedBytes, long? totalBytes)
        {
            long completedMegabytes = Math.Max(0, (long)Math.Floor(completedBytes / 1024.0 / 1024.0));
            if (!totalBytes.HasValue || totalBytes.Value <= 0)
            {
                return string.Format("{0} MB downloaded", completedMegabytes);
            }

            long totalMegabytes = Math.Max(1, (long)Math.Ceiling(totalBytes.Value / 1024.0 / 1024.0));
            return string.Format("{0} of {1} MB", completedMegabytes, totalMegabytes);
        }

        private static InstallerProgressUpdate CreateTransferUpdate(InstallerProgressStage stage, string operation, long completedBytes, long? totalBytes)
        {
            int? percent = null;
            // Percent stays below 100 until the count reaches the total. For example, 999,600 of
            // 1,000,000 is 99.96, which rounds to 100 but is capped at 99.
            if (totalBytes.HasValue && totalBytes.Value > 0)
            {
                percent = completedBytes >= totalBytes.Value
                    ? 100
                    : Math.Min(99, (int)Math.Round(completedBytes * 100.0 / totalBytes.Value, MidpointRounding.AwayFromZero));
            }
            return new InstallerProgressUpdate(stage, operation, percent, FormatTransferDetail(completedBytes, totalBytes));
        }

        private static void ValidateManifest(InstallerPayloadManifest manifest)
        {
            Uri downloadUri;
            // Rejects a missing manifest, or a download URL that is not absolute HTTPS. The hash
            // check below only tests length, so bad characters fail later at the digest
            // comparison.
            if (manifest == null || string.IsNullOrWhiteSpace(manifest.DownloadUrl)
                || !Uri.TryCreate(manifest.DownloadUrl, UriKind.Absolute, out downloadUri)
                || !string.Equals(downloadUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The installer download information is unavailable.");
            }
            if (string.IsNullOrWhiteSpace(manifest.Hash) || manifest.Hash.Length != 128)
            {
                throw new InvalidDataException("The installer integrity information is unavailable.");
            }
        }

        private static HttpClient CreateHttpClient()
        {
            HttpClient client = new HttpClient
            {
                Timeout = TimeSpan.FromMinutes(30)
            };
            // Every request from this client carries this fixed user-agent token.
            client.DefaultRequestHeaders.UserAgent.ParseAdd("JalmeTec/1.0");
            return client;
        }

        /// <summary>
        /// Best effort: any exception from checking or deleting is swallowed, so callers continue
        /// even if the file is locked.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }
    }
}
