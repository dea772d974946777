/*
 * Keeps appearance preferences in a small JSON file under the user's local application data.
 * AppearanceSettings.Checked is the shared validation gate: Load applies it after deserializing
 * and Save applies it before writing. Both Load and Save first pass the target path through
 * RequireOrdinaryPath, and Save replaces the file through a uniquely named temporary file in the
 * same folder.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FenneVio.App;

/// <summary>Мягкие предпочтения внешнего вида без имён, локаторов, ключей и сообщений ОС.</summary>
internal sealed record AppearanceSettings(string Theme = "graphite", string? Background = null, double BackgroundOpacity = .18, bool SidebarCollapsed = false)
{
    /// <summary>
    /// Accepts only the five palette names, a finite opacity from 0 to 0.3 inclusive, and a
    /// background that is either null or a bare file name made of "background-", 32 lowercase hex
    /// digits and ".png". Any other value throws IOException.
    /// </summary>
    internal AppearanceSettings Checked() =>
        Theme is not ("graphite" or "purple" or "blue" or "green" or "light") ||
        !double.IsFinite(BackgroundOpacity) || BackgroundOpacity is < 0 or > .3 ||
        Background is not null && !Regex.IsMatch(Background, "^background-[a-f0-9]{32}\\.png$", RegexOptions.CultureInvariant)
        ? throw new IOException("APPEARANCE_INVALID")
        : this;
}
internal static class AppearanceStore
{
    internal static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FENNEVIO", "Preferences", "Appearance");

    internal static void RequireOrdinaryPath(string path)
    {
        // Настройки только пользователя; промежуточные reparse points запрещены.
        if (!Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal)) throw new IOException("APPEARANCE_LOCAL_PATH_REQUIRED");
        // Walks from the file up through every ancestor directory to the root. Parts that do not
        // exist yet are skipped, so a missing file or folder still passes.
        for (FileSystemInfo? item = new FileInfo(path); item != null; item = item is FileInfo file ? file.Directory : ((DirectoryInfo)item).Parent)
            if (item.Exists && item.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException("APPEARANCE_PATH_UNTRUSTED");
    }
    internal static AppearanceSettings Load(string? folder = null)
    {
        var file = Path.Combine(folder ?? Folder, "appearance.json");
        RequireOrdinaryPath(file);
        // A missing file yields the defaults: graphite, no background, opacity 0.18 and an
        // expanded sidebar.
        if (!File.Exists(file)) return new();
        if (new FileInfo(file).Length > 4096) throw new IOException("APPEARANCE_LIMIT");
        // A JSON literal null deserializes to null and is reported as invalid.
        return (JsonSerializer.Deserialize<AppearanceSettings>(File.ReadAllBytes(file)) ?? throw new IOException("APPEARANCE_INVALID")).Checked();
    }
    internal static void Save(AppearanceSettings settings, string? folder = null)
    {
        // Атомарная схема: полная запись, flush и замена.
        settings.Checked();
        var directory = folder ?? Folder;
        var file = Path.Combine(directory, "appearance.json");
        RequireOrdinaryPath(file);
        // The check runs again because the folders that now exist can be inspected for reparse
        // points.
        Directory.CreateDirectory(directory); RequireOrdinaryPath(file);
        var temp = Path.Combine(directory, "appearance-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(output, settings); output.Flush(true); }
            // Overwrites any existing file. If serialization or the move fails, the finally block
            // deletes the leftover temporary file.
            File.Move(temp, file, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
