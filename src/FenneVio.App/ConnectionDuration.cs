namespace FenneVio.App;

/// <summary>
/// Time connected: the host's count at the last status, advanced by the local clock between
/// polls. Null while not connected or when the host gave no count.
/// </summary>
internal sealed class ConnectionDuration(TimeProvider? time = null)
{
    private readonly TimeProvider clock = time ?? TimeProvider.System;
    private long? seconds;
    private long since;

    internal void Update(string state, long? connectedSeconds)
    {
        seconds = state == "connected" ? connectedSeconds : null;
        since = clock.GetTimestamp();
    }

    /// <summary>"m:ss" under an hour, then "h:mm:ss" with hours not wrapped at a day.</summary>
    internal string? Text
    {
        get
        {
            if (seconds is not { } value) return null;
            var total = TimeSpan.FromSeconds(value) + clock.GetElapsedTime(since);
            return total.TotalHours >= 1 ? $"{(long)total.TotalHours}:{total:mm\\:ss}" : $"{total:m\\:ss}";
        }
    }
}
