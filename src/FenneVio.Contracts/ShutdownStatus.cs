namespace FenneVio.Contracts;

public static class ShutdownStatus
{
    /// <summary>
    /// The proxy flag must be false, and with a tunnel cleanup released or not required; then either the tunnel is
    /// disconnected, or the service is reported missing or outdated, which also counts as shut
    /// down.
    /// </summary>
    public static bool Confirmed(CatalogView catalog, bool noTunnel, bool proxyFault) =>
        noTunnel && !proxyFault || !proxyFault && catalog.CleanupCode is "NOT_REQUIRED" or "RELEASED"
        && (catalog.ConnectionState == "disconnected"
            && catalog.ConnectionCode is "READY" or "DISCONNECTED" or "LEASE_EXPIRED"
            || catalog.ConnectionState == "unavailable"
            && catalog.ConnectionCode is "SYSTEM_SERVICE_MISSING" or "SYSTEM_SERVICE_UPGRADE_REQUIRED");
}

public static class DisconnectStatus
{
    /// <summary>
    /// Accepts a finished stop with cleanup done, or a stop still under way whose cleanup is
    /// settling; incomplete cleanup never passes.
    /// </summary>
    public static bool Accepted(CatalogView catalog, bool proxyFault) =>
        !proxyFault && catalog.ConnectionCode != "CLEANUP_INCOMPLETE"
        && (catalog.ConnectionState is "disconnected" or "faulted"
            && catalog.CleanupCode is "NOT_REQUIRED" or "RELEASED"
            || catalog.ConnectionState == "disconnecting"
            && catalog.ConnectionCode == "STOPPING"
            && catalog.CleanupCode == "SETTLING");
}
