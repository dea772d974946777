using System.IO;
using System.Text.Json;

namespace FenneVio.App;

/// <summary>
/// The user's local journal: at most 1000 entries kept for the chosen hours, written in the
/// background to a history file, with the recording level and retention in a settings file. A
/// null path keeps that part in memory only.
/// </summary>
internal sealed class AppJournal
{
    private const int MaxEntries = 1000;
    private const int MaxFileBytes = 512 * 1024;
    private static readonly int[] RetentionChoices = [1, 24, 72, 168];
    private readonly string? historyFile, settingsFile;
    private readonly object gate = new();
    private List<JournalEntry> entries = [];
    private Task saving = Task.CompletedTask;
    private bool dirty;

    internal JournalLevel MinimumLevel { get; private set; } = JournalLevel.Information;
    internal int RetentionHours { get; private set; } = 24;
    /// <summary>Changes whenever the entries change, so a view knows when to rebuild.</summary>
    internal long Revision { get; private set; }
    internal bool PersistenceFailed { get; private set; }

    internal AppJournal(string? historyFile, string? settingsFile)
    {
        this.historyFile = historyFile;
        this.settingsFile = settingsFile;
        try
        {
            if (settingsFile is not null && File.Exists(settingsFile) && new FileInfo(settingsFile).Length <= 4096
                && JsonSerializer.Deserialize<JournalSettings>(File.ReadAllBytes(settingsFile)) is { } settings
                && Enum.IsDefined(settings.MinimumLevel) && RetentionChoices.Contains(settings.RetentionHours))
                (MinimumLevel, RetentionHours) = (settings.MinimumLevel, settings.RetentionHours);
        }
        catch (JsonException) { }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { PersistenceFailed = true; }
        try
        {
            if (historyFile is null || !File.Exists(historyFile)) return;
            // A file over either limit, unreadable JSON or one invalid entry discards the whole
            // history; the next save replaces the file.
            var loaded = new FileInfo(historyFile).Length > MaxFileBytes ? null : JsonSerializer.Deserialize<List<JournalEntry>>(File.ReadAllBytes(historyFile));
            if (loaded is null || loaded.Count > MaxEntries || loaded.Any(e => e is null)) throw new JsonException();
            entries = loaded.Select(e => e.Checked()).ToList();
            if (Prune()) Schedule();
        }
        catch (JsonException)
        {
            entries = [new JournalEntry(DateTimeOffset.UtcNow, JournalKind.RecoveredHistory)];
            Schedule();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { PersistenceFailed = true; }
    }

    /// <summary>
    /// Events below the minimum level are not recorded; the oldest entry gives way past 1000.
    /// </summary>
    internal void Add(JournalKind kind, JournalAction action, string? code, string mode = "none")
    {
        var entry = new JournalEntry(DateTimeOffset.UtcNow, kind, action, code, mode).Checked();
        lock (gate)
        {
            if (MinimumLevel == JournalLevel.Off || entry.Level < MinimumLevel) return;
            entries.Add(entry);
            if (entries.Count > MaxEntries) entries.RemoveRange(0, entries.Count - MaxEntries);
            Prune();
            Revision++;
        }
        Schedule();
    }

    internal JournalEntry[] Snapshot()
    {
        bool pruned;
        JournalEntry[] result;
        lock (gate) { pruned = Prune(); result = [.. entries]; }
        if (pruned) Schedule();
        return result;
    }

    internal void SetMinimumLevel(JournalLevel level) { lock (gate) MinimumLevel = level; Schedule(); }

    internal void SetRetentionHours(int hours)
    {
        lock (gate) { RetentionHours = hours; Prune(); }
        Schedule();
    }

    /// <summary>Empties the history; the next flush deletes its file.</summary>
    internal void Clear()
    {
        lock (gate) { entries = []; Revision++; }
        Schedule();
    }

    internal Task FlushAsync() => Schedule();

    internal static string Export(IEnumerable<JournalEntry> rows) => string.Concat(rows.Select(e => e.Text + Environment.NewLine));

    /// <summary>Drops entries at or before now minus the retention; caller holds the lock.</summary>
    private bool Prune()
    {
        var cutoff = DateTimeOffset.UtcNow.AddHours(-RetentionHours);
        if (entries.RemoveAll(e => e.Time <= cutoff) == 0) return false;
        Revision++;
        return true;
    }

    /// <summary>
    /// Saves run one after another off the UI thread; a save finding nothing new does nothing.
    /// </summary>
    private Task Schedule()
    {
        lock (gate)
        {
            dirty = true;
            return saving = saving.ContinueWith(_ => Save(), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }
    }

    private void Save()
    {
        JournalEntry[] rows;
        JournalSettings settings;
        lock (gate)
        {
            if (!dirty) return;
            dirty = false;
            rows = [.. entries];
            settings = new(MinimumLevel, RetentionHours);
        }
        try
        {
            if (settingsFile is not null) Write(settingsFile, JsonSerializer.SerializeToUtf8Bytes(settings));
            if (historyFile is not null)
            {
                if (rows.Length == 0) { if (File.Exists(historyFile)) File.Delete(historyFile); }
                else Write(historyFile, JsonSerializer.SerializeToUtf8Bytes(rows));
            }
            PersistenceFailed = false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { PersistenceFailed = true; }
    }

    /// <summary>Full write, flush, then replace, so a failure leaves the previous file whole.</summary>
    private static void Write(string file, byte[] bytes)
    {
        var directory = Path.GetDirectoryName(file)!;
        Directory.CreateDirectory(directory);
        var temp = Path.Combine(directory, Path.GetFileNameWithoutExtension(file) + "-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(bytes); output.Flush(true); }
            File.Move(temp, file, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    private sealed record JournalSettings(JournalLevel MinimumLevel, int RetentionHours);
}
