/*
 * Loads and saves the network settings as JSON in a per-user local application data folder. Both
 * directions refuse any reparse point on the folder chain or on the file, remove ProviderRouting,
 * and pass the value through Checked. Save writes a uniquely named temporary file, flushes it to
 * disk, and then moves it over the settings file.
 */
using System.IO;
using System.Text.Json;
using FenneVio.Contracts;

namespace FenneVio.App;

internal static class NetworkSettingsStore
{
    static string Folder => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "FENNEVIO", "Preferences");
    static string FilePath => Path.Combine(Folder, "network.json");

    static void RequireOrdinaryPath()
    {
        // The check walks from the Preferences folder up to the drive root. Folders that do not
        // exist yet are skipped.
        for (DirectoryInfo? folder = new DirectoryInfo(Folder); folder != null; folder = folder.Parent)
            if (folder.Exists && folder.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("SETTINGS_PATH_UNTRUSTED");
        if (File.Exists(FilePath) &&
            File.GetAttributes(FilePath).HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("SETTINGS_PATH_UNTRUSTED");
    }

    internal static NetworkSettings Load()
    {
        RequireOrdinaryPath();
        if (!File.Exists(FilePath)) return new NetworkSettings();
        var stored = new FileInfo(FilePath);
        // Files larger than 64 KiB are rejected before any bytes are read.
        if (stored.Length > 65536) throw new IOException("SETTINGS_LIMIT");
        var value = JsonSerializer.Deserialize<NetworkSettings>(File.ReadAllBytes(FilePath), Protocol.Json)
            ?? throw new IOException("SETTINGS_INVALID");
        // ProviderRouting is never taken from the stored file.
        value = value with { ProviderRouting = null };
        return value.Checked();
    }

    internal static void Save(NetworkSettings value)
    {
        // ProviderRouting is never written, and an invalid value throws before any file is
        // touched.
        value = value with { ProviderRouting = null };
        value = value.Checked();
        RequireOrdinaryPath();
        Directory.CreateDirectory(Folder);
        // The check is repeated because folders skipped earlier now exist.
        RequireOrdinaryPath();
        string temporaryPath = Path.Combine(Folder, "network-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (FileStream stream = new(temporaryPath, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, value, Protocol.Json);
                // Flushing to disk before the move means the renamed file already holds the full
                // content.
                stream.Flush(true);
            }
            // The move overwrites any existing settings file.
            File.Move(temporaryPath, FilePath, true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists. If any step failed, the
            // leftover file is removed.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }
}
