using System.Globalization;

namespace FenneVio.Updates;

/// <summary>
/// A strict numeric major.minor.patch version; any other text is an UpdateFault, never a FormatException.
/// </summary>
internal readonly record struct UpdateVersion(int Major, int Minor, int Patch)
{
    internal static UpdateVersion Parse(string text)
    {
        var parts = text.Split('.');
        var numbers = new int[3];
        // NumberStyles.None admits digits only: no sign, no spaces, no "1e3".
        if (parts.Length != 3 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[0])
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[1])
            || !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[2]))
        {
            throw new UpdateFault("UPDATE_VERSION_INVALID");
        }
        return new UpdateVersion(numbers[0], numbers[1], numbers[2]);
    }

    public int CompareTo(UpdateVersion other) => (Major, Minor, Patch).CompareTo((other.Major, other.Minor, other.Patch));
}
