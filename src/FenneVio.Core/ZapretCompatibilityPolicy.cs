/*
 * Picks the TUN stack and a status: proxy mode gives none, an explicit off or on setting wins, and
 * otherwise packet filter detection decides.
 */
using FenneVio.Contracts;
namespace FenneVio.Core;
public sealed record TunStackSelection(string Stack, string Status);
public static class ZapretCompatibilityPolicy
{
    public static TunStackSelection Select(NetworkSettings settings, bool useTun, PacketFilterPresence presence)
    {
        settings.Checked(useTun);
        if (!useTun) return new("none", "PROXY_UNCHANGED");
        if (settings.ZapretCompatibilityMode == "off") return new(settings.Stack, "DISABLED");
        if (settings.ZapretCompatibilityMode == "on") return new("system", "FORCED_SYSTEM");
        // Any other mode value reaches detection; only Absent keeps the configured stack.
        return presence switch
        {
            PacketFilterPresence.Present => new("system", "DETECTED_SYSTEM"),
            PacketFilterPresence.Unknown => new("system", "INSPECTION_UNAVAILABLE_SYSTEM"),
            _ => new(settings.Stack, "NOT_DETECTED")
        };
    }
}
