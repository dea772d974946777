using System;
using System.Diagnostics;
using FenneVio.Core;

namespace FenneVio.Broker;

/// <summary>
/// Observes whether a known DPI-filter host process (winws/winws2) exists.
/// </summary>
internal static class ZapretProcessDetection
{
    /// <summary>
    /// Reads detection into <c>FenneVio.Core.PacketFilterPresence</c>:
    ///   Absent  — no known process matched.
    ///   Present — a known process matched.
    ///   Unknown — detection could not query process state (e.g. insufficient privileges).
    /// </summary>
    internal static PacketFilterPresence Read()
    {
        try
        {
            foreach (var processName in new[] { "winws", "winws2" })
            {
                var matches = Process.GetProcessesByName(processName);
                var hasAny = matches.Length > 0;
                // Dispose every match before the early return, so no process handles are held once
                // the result is known.
                foreach (var process in matches) process.Dispose();
                if (hasAny) return PacketFilterPresence.Present;
            }

            return PacketFilterPresence.Absent;
        }
        catch (Exception)
        {
            // A failed query reports Unknown, never Absent, so callers cannot mistake it for no
            // filter.
            return PacketFilterPresence.Unknown;
        }
    }
}
