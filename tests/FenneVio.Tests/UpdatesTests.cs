/*
 * Tests the Windows update client against an in-memory HTTP feed. The cases cover manifest and
 * signature checks, the stored version floor, download size and hash checks, and the PowerShell
 * start info for the install handoff. Each test instance gets its own temp directory for client
 * state and per-download cache folders, plus a fresh P-256 signing key; Dispose removes both.
 * Manifests are built as JSON text and signed over the release object's exact UTF-8 bytes. The
 * served dictionary maps absolute URLs to bodies for both feed and installer requests.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FenneVio.Updates;

namespace FenneVio.Tests;

public sealed class UpdatesTests : IDisposable
{
    private const string FeedUrl = "https://fennevio.example/updates/windows/latest.json";
    /// <summary>
    /// Eight bytes, matching the size 8 written into every release manifest.
    /// </summary>
    private static readonly byte[] Installer = [0x4D, 0x5A, 1, 2, 3, 4, 5, 6];
    private readonly string root = Directory.CreateTempSubdirectory("fennevio-updates-").FullName;
    private readonly ECDsa signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// Shared with the Feed handler; tests add or replace entries before each request, including
    /// the installer body once its URL is known.
    /// </summary>
    private readonly Dictionary<string, byte[]> served = [];

    public void Dispose()
    {
        signer.Dispose();
        Directory.Delete(root, true);
    }

    [Fact]
    public async Task EmptyFeedAnswersNoUpdateAndWritesState()
    {
        // With no release and no signature, the check answers null even though no public key is
        // configured, and still writes state.json.
        Serve("{\"schemaVersion\":1,\"release\":null,\"signature\":null}");
        using var client = Client(null);
        Assert.Null(await client.CheckAsync("0.6.54", CancellationToken.None));
        Assert.True(File.Exists(Path.Combine(root, "state", "state.json")));
    }

    [Fact]
    public async Task NewerSignedReleaseIsReturned()
    {
        Serve(Signed(Release("0.7.0")));
        using var client = Client(signer.ExportSubjectPublicKeyInfo());
        var release = await client.CheckAsync("0.6.54", CancellationToken.None);
        // The URL must equal the one WindowsUpdateManifest derives for the version, and the size
        // is the installer's 8 bytes.
        Assert.Equal(("0.7.0", WindowsUpdateManifest.InstallerUrl("0.7.0"), 8L), (release!.Version, release.Url, release.Size));
        Assert.Equal(["Исправления"], release.Changelog);
    }

    [Theory]
    [InlineData("other-key", "UPDATE_SIGNATURE_INVALID")]
    [InlineData("no-key", "UPDATE_SIGNATURE_INVALID")]
    [InlineData("version", "UPDATE_MANIFEST_INVALID")]
    [InlineData("sha256", "UPDATE_MANIFEST_INVALID")]
    [InlineData("url", "UPDATE_MANIFEST_INVALID")]
    [InlineData("size", "UPDATE_MANIFEST_INVALID")]
    public async Task BadReleasesAreRefused(string fault, string code)
    {
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Each altered release is signed after the change, so its signature still matches and only
        // the manifest checks can refuse it. The two key cases leave the release intact and break
        // the signature instead.
        var release = fault switch
        {
            "version" => Release("0.7"),
            "sha256" => Release("0.7.0").Replace(Hash(Installer), "zz" + Hash(Installer)[2..]),
            "url" => Release("0.7.0").Replace("fennevio.example", "elsewhere.example"),
            "size" => Release("0.7.0").Replace("\"size\":8", "\"size\":\"8\""),
            _ => Release("0.7.0"),
        };
        Serve(Signed(release, fault == "other-key" ? other : signer));
        using var client = Client(fault == "no-key" ? null : signer.ExportSubjectPublicKeyInfo());
        var error = await Assert.ThrowsAsync<UpdateFault>(() => client.CheckAsync("0.6.54", CancellationToken.None));
        Assert.Equal(code, error.Code);
    }

    [Fact]
    public async Task ReleaseBelowTheStoredFloorIsRefused()
    {
        using var client = Client(signer.ExportSubjectPublicKeyInfo());
        // The installed version is already 0.7.0: nothing is offered, but the floor rises.
        Serve(Signed(Release("0.7.0")));
        Assert.Null(await client.CheckAsync("0.7.0", CancellationToken.None));
        // 0.6.60 is newer than the installed 0.6.54 but below the 0.7.0 floor stored by the
        // previous check.
        Serve(Signed(Release("0.6.60")));
        var error = await Assert.ThrowsAsync<UpdateFault>(() => client.CheckAsync("0.6.54", CancellationToken.None));
        Assert.Equal("UPDATE_ROLLBACK_REJECTED", error.Code);
    }

    [Fact]
    public async Task DownloadIsVerifiedAndReopenedVerified()
    {
        Serve(Signed(Release("0.7.0")));
        using var client = Client(signer.ExportSubjectPublicKeyInfo());
        var release = (await client.CheckAsync("0.6.54", CancellationToken.None))!;
        // The installer can only be served after the check, because its URL comes from the
        // manifest.
        served[release.Url] = Installer;
        var update = await client.DownloadAsync(release, null, CancellationToken.None);
        Assert.Equal(Path.Combine(update.Directory, "FENNEVIO-Setup-0.7.0.exe"), update.InstallerPath);
        using (var stream = WindowsUpdateClient.OpenVerified(update))
        {
            // OpenVerified hands back the stream at position 0, ready to be read from the start.
            Assert.Equal(0, stream.Position);
        }
        // A changed installer is refused when it is opened again.
        File.WriteAllBytes(update.InstallerPath, [0x4D, 0x5A, 9, 9, 9, 9, 9, 9]);
        // Same length but different bytes, so this refusal comes from the hash, not the size.
        Assert.Equal("UPDATE_HASH_MISMATCH", Assert.Throws<UpdateFault>(() => WindowsUpdateClient.OpenVerified(update)).Code);
    }

    [Theory]
    [InlineData(new byte[] { 0x4D, 0x5A, 1, 2, 3 }, "UPDATE_SIZE_MISMATCH")]
    [InlineData(new byte[] { 0x4D, 0x5A, 1, 2, 3, 4, 5, 7 }, "UPDATE_HASH_MISMATCH")]
    public async Task DownloadMismatchIsRefusedAndRemoved(byte[] body, string code)
    {
        using var client = Client(null);
        // The release is built directly, so the download needs no signature key.
        var release = new UpdateRelease("0.7.0", WindowsUpdateManifest.InstallerUrl("0.7.0"), Installer.Length, Hash(Installer), "2026-12-01T00:00:00Z", []);
        served[release.Url] = body;
        var error = await Assert.ThrowsAsync<UpdateFault>(() => client.DownloadAsync(release, null, CancellationToken.None));
        Assert.Equal(code, error.Code);
        // Both failures must leave the cache empty, including the per-download folder the factory
        // created.
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(root, "cache")));
    }

    [Fact]
    public void StartInfoCarriesTheHelperScriptAndItsArguments()
    {
        var release = new UpdateRelease("0.7.0", WindowsUpdateManifest.InstallerUrl("0.7.0"), 8, Hash(Installer), "2026-12-01T00:00:00Z", []);
        var update = new DownloadedUpdate(release, Path.Combine(root, "pkg", "FENNEVIO-Setup-0.7.0.exe"), Path.Combine(root, "pkg"));
        // 42 is the parent process id the script receives, as checked below.
        var info = UpdateInstallHandoff.BuildStartInfo(update, "C:\\Program Files\\FENNEVIO\\FENNEVIO.exe", 42, 638000000000000000, "ready.flag");
        Assert.Equal("powershell.exe", Path.GetFileName(info.FileName));
        // PowerShell's -EncodedCommand takes Base64 of UTF-16LE text, hence Encoding.Unicode to
        // decode it.
        Assert.Equal("-EncodedCommand", info.ArgumentList[^2]);
        var command = Encoding.Unicode.GetString(Convert.FromBase64String(info.ArgumentList[^1]));
        Assert.Contains("SELTENIA_SHUTDOWN_CONFIRMED", command);
        Assert.Contains("Start-Process -FilePath $Installer", command);
        // The parameters are a second Base64 JSON block inside FromBase64String('...'). 18 is the
        // length of that marker, and the block ends at the next quote.
        var parameters = command[(command.IndexOf("FromBase64String('") + 18)..];
        using var json = JsonDocument.Parse(Convert.FromBase64String(parameters[..parameters.IndexOf('\'')]));
        Assert.Equal(update.InstallerPath, json.RootElement.GetProperty("Installer").GetString());
        Assert.Equal(Hash(Installer), json.RootElement.GetProperty("Sha256").GetString());
        Assert.Equal(42, json.RootElement.GetProperty("ParentId").GetInt32());
        Assert.Equal("ready.flag", json.RootElement.GetProperty("Ready").GetString());
    }

    /// <summary>
    /// Each client gets the state folder, the in-memory feed, the optional public key and a factory
    /// that makes a new GUID-named folder under cache for every download.
    /// </summary>
    private WindowsUpdateClient Client(byte[]? publicKey) =>
        new(Path.Combine(root, "state"), new Feed(served), publicKey,
            () => Directory.CreateDirectory(Path.Combine(root, "cache", Guid.NewGuid().ToString("N"))).FullName);

    private void Serve(string manifest) => served[FeedUrl] = Encoding.UTF8.GetBytes(manifest);

    /// <summary>
    /// Uppercase hex SHA-256, 64 characters for any input.
    /// </summary>
    private static string Hash(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    private static string Release(string version) =>
        $"{{\"version\":\"{version}\",\"url\":\"{WindowsUpdateManifest.InstallerUrl(version)}\",\"size\":8,\"sha256\":\"{Hash(Installer)}\",\"published\":\"2026-12-01T00:00:00Z\",\"changelog\":[\"Исправления\"]}}";

    /// <summary>
    /// Signs the release text exactly as embedded, using ECDSA with SHA-256 and Base64 encoding;
    /// the default key is the test's own signer.
    /// </summary>
    private string Signed(string release, ECDsa? key = null) =>
        $"{{\"schemaVersion\":1,\"release\":{release},\"signature\":\"{Convert.ToBase64String((key ?? signer).SignData(Encoding.UTF8.GetBytes(release), HashAlgorithmName.SHA256))}\"}}";

    private sealed class Feed(Dictionary<string, byte[]> served) : HttpMessageHandler
    {
        /// <summary>
        /// Unknown URLs get 404; known ones get 200 with the body and the request attached to the
        /// response.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
            Task.FromResult(served.TryGetValue(request.RequestUri!.AbsoluteUri, out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body), RequestMessage = request }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}
