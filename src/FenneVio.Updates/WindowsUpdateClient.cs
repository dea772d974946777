/*
 * Checks for, downloads and rechecks Windows installer releases with a dedicated HttpClient.
 * CheckAsync fetches a size-capped manifest and verifies it through WindowsUpdateManifest. It
 * rejects versions below the highest one recorded in state.json and returns a release only when it
 * is newer than the installed version. DownloadAsync streams the installer into a fresh cache
 * folder while counting and hashing the bytes, and it removes the folder on any failure.
 * OpenVerified and Discard later recheck and delete such a package. CheckAsync and DownloadAsync
 * call Initialize first, so the state file exists before it is read.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace FenneVio.Updates;

public sealed class WindowsUpdateClient : IDisposable
{
    private readonly HttpClient http;
    private readonly string directory;
    private readonly byte[]? key;
    /// <summary>
    /// Produces a new package folder path. The public constructor passes UpdateCache.Create, and
    /// the internal one lets another factory be supplied.
    /// </summary>
    private readonly Func<string> createCache;

    public WindowsUpdateClient(string directory, HttpMessageHandler? handler = null, byte[]? publicKey = null)
        : this(directory, handler, publicKey, UpdateCache.Create)
    {
    }

    internal WindowsUpdateClient(string directory, HttpMessageHandler? handler, byte[]? publicKey,
        Func<string> createCache)
    {
        this.directory = Path.GetFullPath(directory);
        key = publicKey;
        this.createCache = createCache;
        // The default handler follows no redirects and uses no cookies, proxy or credentials. A
        // redirect therefore arrives as a non-200 status, which RequireResponse rejects.
        handler ??= new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = false,
            Credentials = null,
            ConnectTimeout = TimeSpan.FromSeconds(10),
        };
        // The client has no overall timeout because each call links its own deadline: 20 seconds
        // for the manifest and 30 minutes for the installer.
        http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
    }

    public void Initialize()
    {
        var directoryInfo = Directory.CreateDirectory(directory);
        if (directoryInfo.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            throw new UpdateFault("UPDATE_STORAGE_INVALID");
        }
        // A first run seeds the state with a null highest version, which ReadState returns as
        // having no rollback floor.
        if (!File.Exists(Path.Combine(directory, "state.json")))
        {
            WriteState(null);
        }
    }

    public async Task<UpdateRelease?> CheckAsync(string currentVersion, CancellationToken token)
    {
        Initialize();
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(20));
        using var request = Request("https://fennevio.example/updates/windows/latest.json");
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        RequireResponse(response, "https://fennevio.example/updates/windows/latest.json");
        // The advertised length is checked first. The loop then enforces the same cap for
        // responses whose Content-Length is missing or wrong.
        if (response.Content.Headers.ContentLength is > 1_000_000)
        {
            throw new UpdateFault("UPDATE_MANIFEST_INVALID");
        }
        using var input = await response.Content.ReadAsStreamAsync(deadline.Token);
        using var bytes = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await input.ReadAsync(buffer, deadline.Token)) > 0)
        {
            // The check runs before each write, so a body of exactly 1,000,000 bytes is accepted
            // and one byte more fails.
            if (bytes.Length + read > 1_000_000)
            {
                throw new UpdateFault("UPDATE_MANIFEST_INVALID");
            }
            bytes.Write(buffer, 0, read);
        }
        var release = WindowsUpdateManifest.ParseAndVerify(bytes.ToArray(), key);
        // A null result means there is no release, and the state file is left unchanged.
        if (release is null)
        {
            return null;
        }
        var version = UpdateVersion.Parse(release.Version);
        var installed = UpdateVersion.Parse(currentVersion);
        var highest = ReadState();
        // The rollback floor comes before the installed-version test. A manifest older than the
        // recorded highest version fails even if it is newer than what is installed.
        if (highest is not null && version.CompareTo(UpdateVersion.Parse(highest)) < 0)
        {
            throw new UpdateFault("UPDATE_ROLLBACK_REJECTED");
        }
        // The offered version is recorded even when it is not newer than the installed one. After
        // the check above, this value never goes below the stored one.
        WriteState(release.Version);
        return version.CompareTo(installed) > 0 ? release : null;
    }

    public async Task<DownloadedUpdate> DownloadAsync(UpdateRelease release, IProgress<int>? progress,
        CancellationToken token)
    {
        Initialize();
        // The URL must equal the one InstallerUrl derives from the version, and the size must be
        // between 1 byte and 1 GiB. This bound also keeps total * 100 far from overflowing a long.
        if (release.Url != WindowsUpdateManifest.InstallerUrl(release.Version) || release.Size <= 0
            || release.Size > 1_073_741_824)
        {
            throw new UpdateFault("UPDATE_DOWNLOAD_INVALID");
        }
        // The folder is created only after validation, so a rejected release leaves nothing on
        // disk.
        var folder = createCache();
        var installer = Path.Combine(folder, $"FENNEVIO-Setup-{release.Version}.exe");
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(TimeSpan.FromMinutes(30));
            using var request = Request(release.Url);
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            RequireResponse(response, release.Url);
            // A Content-Length that differs from the manifest size fails before any body byte is
            // read. A missing Content-Length is allowed, and the loop checks the count.
            if (response.Content.Headers.ContentLength is { } advertised && advertised != release.Size)
            {
                throw new UpdateFault("UPDATE_SIZE_MISMATCH");
            }
            using var input = await response.Content.ReadAsStreamAsync(deadline.Token);
            // CreateNew throws if the file already exists instead of overwriting it.
            using (var output = new FileStream(installer, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65_536, FileOptions.Asynchronous))
            using (var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[65_536];
                long total = 0;
                int previousPercent = -1;
                int read;
                while ((read = await input.ReadAsync(buffer, deadline.Token)) > 0)
                {
                    total += read;
                    // Failing as soon as the count passes the expected size stops an oversized
                    // body from filling the disk.
                    if (total > release.Size)
                    {
                        throw new UpdateFault("UPDATE_SIZE_MISMATCH");
                    }
                    digest.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), deadline.Token);
                    // The percent is truncated and reported only when it changes. For example,
                    // with Size 200 it reaches 25 after 50 bytes and 100 only at the final byte.
                    int percent = (int)(total * 100 / release.Size);
                    if (percent != previousPercent)
                    {
                        previousPercent = percent;
                        progress?.Report(percent);
                    }
                }
                if (total != release.Size)
                {
                    throw new UpdateFault("UPDATE_SIZE_MISMATCH");
                }
                // Convert.FromHexString throws on a malformed hash string, and the catch below
                // then cleans up as it does for any other failure.
                var actual = digest.GetHashAndReset();
                if (!CryptographicOperations.FixedTimeEquals(actual, Convert.FromHexString(release.Sha256)))
                {
                    throw new UpdateFault("UPDATE_HASH_MISMATCH");
                }
                await output.FlushAsync(deadline.Token);
                // Flush(true) also asks the OS to write the data through to disk before the file
                // is reopened.
                output.Flush(true);
            }
            using (var check = File.OpenRead(installer))
            {
                // Windows executables begin with 0x4D 0x5A ("MZ"), so any other start is rejected
                // even when the hash matches.
                if (check.ReadByte() != 0x4D || check.ReadByte() != 0x5A)
                {
                    throw new UpdateFault("UPDATE_DOWNLOAD_INVALID");
                }
            }
            return new DownloadedUpdate(release, installer, folder);
        }
        catch
        {
            // Runs for cancellation and every fault alike. The folder holds at most the installer,
            // so the non-recursive delete can succeed, and the original exception is rethrown.
            File.Delete(installer);
            Directory.Delete(folder);
            throw;
        }
    }

    public static FileStream OpenVerified(DownloadedUpdate update)
    {
        // Static and independent of Initialize. The caller owns the returned stream, which is
        // positioned at 0, and FileShare.Read keeps writers out while it stays open.
        if (File.GetAttributes(update.Directory).HasFlag(FileAttributes.ReparsePoint)
            || File.GetAttributes(update.InstallerPath).HasFlag(FileAttributes.ReparsePoint))
        {
            throw new UpdateFault("UPDATE_STORAGE_INVALID");
        }
        var stream = new FileStream(update.InstallerPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            // The length is compared first, and || short-circuits, so a file of the wrong size
            // fails without being hashed.
            if (stream.Length != update.Release.Size
                || !CryptographicOperations.FixedTimeEquals(SHA256.HashData(stream), Convert.FromHexString(update.Release.Sha256)))
            {
                throw new UpdateFault("UPDATE_HASH_MISMATCH");
            }
            stream.Position = 0;
            return stream;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    public static void Discard(DownloadedUpdate update)
    {
        // Only a GUID-named folder directly under the cache root that passes its ACL checks may be
        // deleted, and the installer must sit directly inside it.
        UpdateCache.ValidatePackage(update.Directory);
        if (Path.GetDirectoryName(Path.GetFullPath(update.InstallerPath)) != Path.GetFullPath(update.Directory))
        {
            throw new UpdateFault("UPDATE_STORAGE_INVALID");
        }
        File.Delete(update.InstallerPath);
        File.Delete(Path.Combine(update.Directory, "shutdown-confirmed.flag"));
        // Non-recursive, so any unexpected leftover file makes this call throw rather than being
        // removed.
        Directory.Delete(update.Directory, false);
    }

    private static HttpRequestMessage Request(string url)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url)
        {
            Headers = { CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true } },
        };
        // Identity encoding turns off transfer compression, so Content-Length and the body bytes
        // are those that Size and Sha256 describe.
        request.Headers.AcceptEncoding.ParseAdd("identity");
        return request;
    }

    private static void RequireResponse(HttpResponseMessage response, string url)
    {
        // Only status 200 is accepted. Because && binds tighter than ||, the URI test applies only
        // when a request URI is present, and that URI must match the requested URL exactly.
        if (response.StatusCode != HttpStatusCode.OK
            || response.RequestMessage?.RequestUri is { } requestUri && requestUri.AbsoluteUri != url)
        {
            throw new UpdateFault("UPDATE_HTTP_FAILED");
        }
    }

    private string? ReadState()
    {
        var path = Path.Combine(directory, "state.json");
        // The 4,096-byte cap bounds what gets parsed.
        if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint) || new FileInfo(path).Length > 4096)
        {
            throw new UpdateFault("UPDATE_STORAGE_INVALID");
        }
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            // A missing property throws KeyNotFoundException and a wrong JSON kind throws
            // InvalidOperationException. The filter below turns both into a storage fault.
            if (document.RootElement.GetProperty("schemaVersion").GetInt32() != 1)
            {
                throw new UpdateFault("UPDATE_STORAGE_INVALID");
            }
            var value = document.RootElement.GetProperty("highestVersion").GetString();
            if (value is not null)
            {
                // Parsed only to check the stored text; the result is discarded.
                UpdateVersion.Parse(value);
            }
            return value;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException)
        {
            throw new UpdateFault("UPDATE_STORAGE_INVALID");
        }
    }

    private void WriteState(string? version)
    {
        var path = Path.Combine(directory, "state.json");
        if (File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
        {
            throw new UpdateFault("UPDATE_STORAGE_INVALID");
        }
        // A GUID-named temporary file in the same folder is moved over state.json. Readers
        // therefore see the old or the new content, never a partial write.
        var temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(new
            {
                schemaVersion = 1,
                highestVersion = version,
            }));
            File.Move(temporary, path, true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, and File.Delete does
            // nothing for a missing file. After a failed write it removes the leftover.
            File.Delete(temporary);
        }
    }

    public void Dispose()
    {
        http.Dispose();
    }
}
