using System.Text;

namespace FenneVio.App;

/// <summary>
/// Asset names of an emoji in Assets/Emoji: its code points in lower-case hex joined by '-', e.g.
/// "1f1eb-1f1ee" for the Finnish flag.
/// </summary>
internal static class EmojiName
{
    /// <summary>
    /// Candidates for one text element, most exact first: every code point, then the same without
    /// the variation selector U+FE0F when it has one.
    /// </summary>
    internal static IEnumerable<string> Keys(string element)
    {
        var points = element.EnumerateRunes().Select(rune => rune.Value).ToArray();
        yield return string.Join('-', points.Select(point => point.ToString("x")));
        if (points.Contains(0xFE0F)) yield return string.Join('-', points.Where(point => point != 0xFE0F).Select(point => point.ToString("x")));
    }
}
