using System.Security.Cryptography;
using System.Text.Json;
using FenneVio.Contracts;
using FenneVio.Core;

namespace FenneVio.Service;

/// <summary>
/// The subscription vault in the host's folder, encrypted for the current Windows user. The first
/// load creates and saves a document with a new device id, so every later load sees the same id.
/// </summary>
internal sealed class EncryptedVault(string directory) : IVault
{
    private readonly string path = Path.Combine(directory, "vault.dat");

    public Task<VaultDocument> LoadAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var document = ProtectedFile.Read<VaultDocument>(path);
        if (document is null)
        {
            document = new VaultDocument { DeviceId = Guid.NewGuid().ToString("N") };
            ProtectedFile.Write(path, document);
        }
        return Task.FromResult(document);
    }

    public Task SaveAsync(VaultDocument document, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        ProtectedFile.Write(path, document);
        return Task.CompletedTask;
    }
}

/// <summary>
/// A file encrypted with DPAPI for the current user and replaced atomically: the data goes to a
/// new temporary file, is flushed to disk, then moved over the old one, so a failure leaves the
/// previous file whole.
/// </summary>
internal static class ProtectedFile
{
    /// <summary>The decrypted document, or null when there is no file.</summary>
    public static T? Read<T>(string path) where T : class
    {
        if (!File.Exists(path)) return null;
        byte[] plain;
        try { plain = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser); }
        catch (CryptographicException) { throw new InvalidDataException("PROTECTED_FILE_INVALID"); }
        try { return JsonSerializer.Deserialize<T>(plain, Protocol.Json) ?? throw new InvalidDataException("PROTECTED_FILE_INVALID"); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    public static void Write<T>(string path, T value)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(value, Protocol.Json);
        byte[] sealedBytes;
        try { sealedBytes = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser); }
        finally { CryptographicOperations.ZeroMemory(plain); }
        var folder = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(folder);
        var temporaryPath = Path.Combine(folder, Path.GetFileNameWithoutExtension(path) + "-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(sealedBytes);
                stream.Flush(true);
            }
            File.Move(temporaryPath, path, true);
        }
        finally
        {
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }
}
