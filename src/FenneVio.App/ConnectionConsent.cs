/*
 * Tracks which connection modes, 0 through 2, have been accepted, so that each mode needs consent
 * only until it is accepted.
 */
namespace FenneVio.App;

internal sealed class ConnectionConsent
{
    readonly HashSet<int> modes = [];

    internal bool Requires(int mode) => !modes.Contains(mode);

    internal void Accept(int mode)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(mode);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(mode, 2);
        modes.Add(mode);
    }
}
