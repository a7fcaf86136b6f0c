/*
 * Runs InstallerPayloadWorkflow.PrepareAsync against a real HTTPS server on loopback and checks
 * the stages it reports, where it stops and what it leaves in the cache folder. The
 * InstallerPayloadServer fixture is shared across the class; tests swap its Manifest before each
 * run and read PayloadRequests to see whether a download happened. Every run is expected to throw,
 * at the latest at VerifyingPublisher because the payload is random bytes. A RecordingProgress
 * captures each update in order, and Stages reduces them to the sequence of stages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Installer
{
    public sealed class InstallerPayloadWorkflowTests : IClassFixture<InstallerPayloadServer>
    {
        private readonly InstallerPayloadServer _server;

        /// <summary>
        /// xUnit builds a new test class instance for each test, so deleting the cache folder here
        /// gives every test an empty cache even though the fixture is shared.
        /// </summary>
        public InstallerPayloadWorkflowTests(InstallerPayloadServer server)
        {
            _server = server;
            if (Directory.Exists(server.CacheDirectory))
            {
                Directory.Delete(server.CacheDirectory, true);
            }
        }

        [Fact]
        public async Task PrepareAsync_DownloadsAndVerifiesThePayloadThenChecksItsPublisher()
        {
            _server.Manifest = _server.CreateManifest(_server.BaseUrl + "/payload", _server.PayloadHash);

            List<InstallerProgressUpdate> updates = await PrepareAsync<Exception>();

            Assert.Equal(new[] { InstallerProgressStage.Connecting, InstallerProgressStage.Downloading, InstallerProgressStage.VerifyingDownloadedPayload, InstallerProgressStage.VerifyingPublisher }, Stages(updates));
            InstallerProgressUpdate downloaded = updates.Last(update => update.Stage == InstallerProgressStage.Downloading);
            Assert.Equal(100, downloaded.Percent);
            // The payload is 3 MiB, so the final Downloading detail reads "3 of 3 MB" at 100
            // percent.
            Assert.Equal("3 of 3 MB", downloaded.DetailText);
            Assert.Equal(100, updates.Last(update => update.Stage == InstallerProgressStage.VerifyingDownloadedPayload).Percent);
            // The cache is empty even though the run failed at the publisher check, so the
            // downloaded file is not left behind.
            Assert.Empty(Directory.GetFiles(_server.CacheDirectory));
        }

        [Fact]
        public async Task PrepareAsync_RefusesAPayloadWhoseHashDoesNotMatchAndKeepsNoPartialFile()
        {
            // 128 'A' characters form a hex string of full SHA-512 length that cannot match the
            // payload, so the run gets past the length check and fails only after the download.
            _server.Manifest = _server.CreateManifest(_server.BaseUrl + "/payload", new string('A', 128));

            InvalidDataException error = await Assert.ThrowsAsync<InvalidDataException>(() => new InstallerPayloadWorkflow().PrepareAsync(_server.ManifestUrl, false, new RecordingProgress(), CancellationToken.None));

            Assert.Contains("did not pass its integrity check", error.Message);
            Assert.Empty(Directory.GetFiles(_server.CacheDirectory));
        }

        [Theory]
        [InlineData("http", 128)]
        [InlineData("https", 127)]
        public async Task PrepareAsync_RefusesAManifestWithoutAnHttpsDownloadOrAFullHashBeforeDownloading(string scheme, int hashLength)
        {
            int payloadRequests = _server.PayloadRequests;
            // Substring(5) drops "https" from BaseUrl, leaving "://localhost:port", and the chosen
            // scheme is put back in front. A length of 127 removes the last hex digit from an
            // otherwise correct hash.
            _server.Manifest = _server.CreateManifest(scheme + _server.BaseUrl.Substring(5) + "/payload", _server.PayloadHash.Substring(0, hashLength));

            List<InstallerProgressUpdate> updates = await PrepareAsync<InvalidDataException>();

            // Only the Connecting stage and an unchanged request count show that the manifest was
            // rejected before any payload request was made.
            Assert.Equal(new[] { InstallerProgressStage.Connecting }, Stages(updates));
            Assert.Equal(payloadRequests, _server.PayloadRequests);
        }

        [Fact]
        public async Task PrepareAsync_DownloadsAgainWhenTheCachedPayloadDoesNotMatch()
        {
            Directory.CreateDirectory(_server.CacheDirectory);
            // A 3-byte file is planted at the path the workflow checks for a cached payload, so
            // the hash check of the cached file fails and forces a new download.
            string payloadPath = Path.Combine(_server.CacheDirectory, "BradaVikInstallerPayload.exe");
            File.WriteAllBytes(payloadPath, new byte[] { 1, 2, 3 });
            _server.Manifest = _server.CreateManifest(_server.BaseUrl + "/payload", _server.PayloadHash);
            int payloadRequests = _server.PayloadRequests;

            List<InstallerProgressUpdate> updates = await PrepareAsync<Exception>();

            Assert.Equal(new[] { InstallerProgressStage.Connecting, InstallerProgressStage.VerifyingCachedPayload, InstallerProgressStage.Downloading, InstallerProgressStage.VerifyingDownloadedPayload, InstallerProgressStage.VerifyingPublisher }, Stages(updates));
            Assert.Equal(payloadRequests + 1, _server.PayloadRequests);
            // The mismatched cached file is removed rather than reused.
            Assert.False(File.Exists(payloadPath));
        }

        /// <summary>
        /// Runs a fresh workflow and expects TException or any subtype, since ThrowsAnyAsync
        /// accepts derived types. It returns every update reported before the throw.
        /// </summary>
        private async Task<List<InstallerProgressUpdate>> PrepareAsync<TException>() where TException : Exception
        {
            RecordingProgress progress = new RecordingProgress();
            await Assert.ThrowsAnyAsync<TException>(() => new InstallerPayloadWorkflow().PrepareAsync(_server.ManifestUrl, false, progress, CancellationToken.None));
            return progress.Updates;
        }

        /// <summary>
        /// Collapses consecutive repeats, so Connecting, Downloading, Downloading,
        /// VerifyingPublisher becomes three entries. A stage that comes back after a different one
        /// is listed again.
        /// </summary>
        private static InstallerProgressStage[] Stages(IEnumerable<InstallerProgressUpdate> updates)
        {
            List<InstallerProgressStage> stages = new List<InstallerProgressStage>();
            foreach (InstallerProgressUpdate update in updates)
            {
                if (stages.Count == 0 || stages[stages.Count - 1] != update.Stage)
                {
                    stages.Add(update.Stage);
                }
            }
            return stages.ToArray();
        }

        private sealed class RecordingProgress : IProgress<InstallerProgressUpdate>
        {
            public readonly List<InstallerProgressUpdate> Updates = new List<InstallerProgressUpdate>();

            public void Report(InstallerProgressUpdate value)
            {
                Updates.Add(value);
            }
        }
    }

    // Serves a manifest and a 3 MB payload over HTTPS on loopback, with a self-signed localhost
    // certificate trusted for the run, and points LocalApplicationData at a temporary folder.
    public sealed class InstallerPayloadServer : IAsyncLifetime
    {
        /// <summary>
        /// A unique temp folder for each fixture, so runs do not share a cache.
        /// </summary>
        private readonly string _dataHome = Path.Combine(Path.GetTempPath(), "InstallerTests-" + Guid.NewGuid().ToString("N"));
        private readonly byte[] _payload = RandomNumberGenerator.GetBytes(3 * 1024 * 1024);
        private X509Certificate2 _certificate;
        private X509Certificate2 _trustedRoot;
        private WebApplication _app;
        private int _payloadRequests;

        /// <summary>
        /// XDG_DATA_HOME must be set before LocalApplicationData is read. On Unix .NET resolves
        /// that folder from the variable, which places CacheDirectory inside _dataHome.
        /// </summary>
        public InstallerPayloadServer()
        {
            Directory.CreateDirectory(_dataHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
            CacheDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BradaVik", "InstallerCache");
            // Uppercase hex of the SHA-512 digest, 128 characters long, in the form the manifest's
            // Hash field takes.
            PayloadHash = Convert.ToHexString(SHA512.HashData(_payload));
        }

        public string CacheDirectory { get; private set; }
        public string PayloadHash { get; private set; }
        public string BaseUrl { get; private set; }
        public string ManifestUrl { get { return BaseUrl + "/manifest.json"; } }
        public string Manifest { get; set; }
        /// <summary>
        /// Volatile.Read pairs with the Interlocked.Increment in the payload handler, which runs on
        /// server threads.
        /// </summary>
        public int PayloadRequests { get { return Volatile.Read(ref _payloadRequests); } }

        public string CreateManifest(string downloadUrl, string hash)
        {
            return "{\"Version\":\"1.0.0\",\"DownloadUrl\":\"" + downloadUrl + "\",\"Hash\":\"" + hash + "\"}";
        }

        public async Task InitializeAsync()
        {
            // Builds a self-signed localhost certificate, trusts it for the current user, then
            // starts Kestrel with it. BaseUrl is set only once the server is listening.
            using (ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            {
                CertificateRequest request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
                SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
                names.AddDnsName("localhost");
                request.CertificateExtensions.Add(names.Build());
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                // The validity runs from a day before now to a day after, which covers the whole
                // test run.
                using (X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1)))
                {
                    // Exporting to PFX and reloading gives _certificate a usable private key for
                    // Kestrel, while _trustedRoot, built from RawData, holds only the public
                    // certificate for the root store.
                    _certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
                    _trustedRoot = X509CertificateLoader.LoadCertificate(created.RawData);
                }
            }
            // Adding the certificate to the CurrentUser Root store lets the workflow's HTTPS
            // client accept the localhost server. DisposeAsync removes it again.
            using (X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(_trustedRoot);
            }

            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            // Port 0 lets the OS pick a free port, which is read back from _app.Urls after start.
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(_certificate)));
            _app = builder.Build();
            // Manifest is read on every request, so a test can replace it before each run.
            _app.MapGet("/manifest.json", () => Results.Text(Manifest, "application/json"));
            _app.MapGet("/payload", () =>
            {
                Interlocked.Increment(ref _payloadRequests);
                return Results.Bytes(_payload, "application/octet-stream");
            });
            await _app.StartAsync();
            // The URL names localhost rather than the listening address because the certificate is
            // issued for localhost.
            BaseUrl = "https://localhost:" + new Uri(_app.Urls.First()).Port;
        }

        /// <summary>
        /// Stops the server before untrusting the certificate and deleting the temp folder that
        /// holds the cache.
        /// </summary>
        public async Task DisposeAsync()
        {
            await _app.DisposeAsync();
            using (X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(_trustedRoot);
            }
            _certificate.Dispose();
            _trustedRoot.Dispose();
            Directory.Delete(_dataHome, true);
        }
    }
}
