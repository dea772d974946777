namespace FenneVio.Core;

public static class Limits
{
    /// <summary>Trimmed text without control characters, cut to max characters; null gives "".</summary>
    public static string Text(string? value, int max)
    {
        var clean = new string((value ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (clean.Length <= max) return clean;
        // A cut never leaves half of a surrogate pair behind.
        return clean[..(char.IsHighSurrogate(clean[max - 1]) ? max - 1 : max)].TrimEnd();
    }
}
