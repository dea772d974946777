using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FenneVio.Updates;

/// <summary>
/// Reads {"schemaVersion":1,"release":{...}|null,"signature":"..."|null}. The signature is ECDSA P-256 with SHA-256
/// over the UTF-8 text of the release object exactly as it stands in the manifest, base64 of the 64-byte r||s form;
/// the key is SubjectPublicKeyInfo bytes. No key is built in: without one, every signed release is refused.
/// </summary>
public static class WindowsUpdateManifest
{
    public static string InstallerUrl(string version) => $"https://fennevio.example/updates/windows/FENNEVIO-Setup-{version}.exe";

    public static UpdateRelease? ParseAndVerify(byte[] manifest, byte[]? publicKey)
    {
        try
        {
            using var document = JsonDocument.Parse(manifest);
            var root = document.RootElement;
            if (root.GetProperty("schemaVersion").GetInt32() != 1)
            {
                throw new UpdateFault("UPDATE_MANIFEST_INVALID");
            }
            var release = root.GetProperty("release");
            // A null release is the feed saying "no update"; there is nothing to sign.
            if (release.ValueKind == JsonValueKind.Null)
            {
                return null;
            }
            // The signature is checked before any field is read.
            if (!Verify(Encoding.UTF8.GetBytes(release.GetRawText()), root.GetProperty("signature"), publicKey))
            {
                throw new UpdateFault("UPDATE_SIGNATURE_INVALID");
            }
            var version = Text(release, "version");
            UpdateVersion.Parse(version);
            var url = Text(release, "url");
            var size = release.GetProperty("size").GetInt64();
            var sha256 = Text(release, "sha256");
            if (url != InstallerUrl(version) || size <= 0 || sha256.Length != 64 || !sha256.All(Uri.IsHexDigit))
            {
                throw new UpdateFault("UPDATE_MANIFEST_INVALID");
            }
            return new UpdateRelease(version, url, size, sha256, Text(release, "published"),
                release.GetProperty("changelog").EnumerateArray().Select(line => line.GetString() ?? throw new UpdateFault("UPDATE_MANIFEST_INVALID")).ToArray());
        }
        // Missing properties, wrong value kinds and a bad version all become one code, so no
        // FormatException or JsonException reaches the app.
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException or FormatException
                                   or UpdateFault { Code: "UPDATE_VERSION_INVALID" })
        {
            throw new UpdateFault("UPDATE_MANIFEST_INVALID");
        }
    }

    private static string Text(JsonElement element, string name) =>
        element.GetProperty(name).GetString() ?? throw new UpdateFault("UPDATE_MANIFEST_INVALID");

    private static bool Verify(byte[] signed, JsonElement signature, byte[]? publicKey)
    {
        if (publicKey is null || signature.ValueKind != JsonValueKind.String)
        {
            return false;
        }
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(publicKey, out _);
            return ecdsa.VerifyData(signed, Convert.FromBase64String(signature.GetString()!), HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return false;
        }
    }
}
