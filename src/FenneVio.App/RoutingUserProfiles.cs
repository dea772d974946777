/*
 * Persists at most 16 named personal routing settings as a single JSON array under local
 * application data. Load and Save refuse to work when the folder chain or the file is a reparse
 * point, and both enforce the same name rules (1–80 characters, no control characters, no "://")
 * and require ProviderRouting to be absent. Save loads the existing list, replaces any entry with
 * the same name, writes a temporary file and moves it over the target.
 */
using System.Text.Json;
using FenneVio.Contracts;

namespace FenneVio.App;

internal sealed record RoutingUserProfile(string Name, NetworkSettings Settings)
{
    public override string ToString() => Name;
}

internal static class RoutingUserProfiles
{
    private static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FENNEVIO", "Preferences");
    private static string FilePath => Path.Combine(Folder, "routing-profiles.json");
    private static void RequireOrdinaryPath()
    {
        // Walks from Folder up to the drive root; levels that do not exist yet are skipped.
        for (var directory = new DirectoryInfo(Folder); directory is not null; directory = directory.Parent)
            if (directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("PROFILE_PATH_UNTRUSTED");
        if (File.Exists(FilePath) && (File.GetAttributes(FilePath) & FileAttributes.ReparsePoint) != 0) throw new IOException("PROFILE_PATH_UNTRUSTED");
    }
    internal static RoutingUserProfile[] Load()
    {
        RequireOrdinaryPath();
        if (!File.Exists(FilePath)) return Array.Empty<RoutingUserProfile>();
        // The file size is capped at 1 MiB before anything is read.
        if (new FileInfo(FilePath).Length > 1024 * 1024) throw new IOException("PROFILE_LIMIT");
        var values = JsonSerializer.Deserialize<RoutingUserProfile[]>(File.ReadAllBytes(FilePath), Protocol.Json) ?? throw new IOException("PROFILE_INVALID");
        if (values.Length > 16 || values.Any(p => p.Name.Length is 0 or > 80 || p.Name.Any(char.IsControl) || p.Name.Contains("://", StringComparison.Ordinal) || p.Settings.ProviderRouting is not null)) throw new IOException("PROFILE_INVALID");
        foreach (var value in values) value.Settings.Checked(true);
        return values;
    }
    internal static void Save(string name, NetworkSettings settings)
    {
        name = name.Trim();
        if (name.Length is 0 or > 80 || name.Any(char.IsControl) || name.Contains("://", StringComparison.Ordinal)) throw new ArgumentException("PROFILE_NAME");
        // A same-named entry is replaced, not duplicated. For example, saving "Home" when 16
        // profiles already include "Home" keeps the count at 16, but a new 17th name throws
        // PROFILE_LIMIT.
        var values = Load().Where(p => p.Name != name).Append(new RoutingUserProfile(name, (settings with { ProviderRouting = null }).Checked(true))).ToArray();
        if (values.Length > 16) throw new IOException("PROFILE_LIMIT");
        Directory.CreateDirectory(Folder);
        // The check runs again here because CreateDirectory may have just created part of the
        // chain.
        RequireOrdinaryPath();
        var temp = Path.Combine(Folder, "routing-" + Guid.NewGuid().ToString("N") + ".tmp");
        // CreateNew with a GUID name avoids reusing an existing file, and Flush(true) writes the
        // data to disk before the move replaces the target.
        try { using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(stream, values, Protocol.Json); stream.Flush(true); } File.Move(temp, FilePath, true); }
        finally
        {
            // The temporary file remains at this point only if writing or moving failed.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
