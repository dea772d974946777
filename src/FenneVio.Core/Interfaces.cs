/*
 * Declares the services the core calls on. They cover routing-profile preparation, host resolution
 * and direct latency measurement, and proxy latency checks run through a batch that is prepared
 * for a list of targets and disposed asynchronously. They also cover conditional subscription
 * fetching with ETag and Last-Modified values, and loading and saving the vault.
 */
using FenneVio.Contracts;
using System.Net;

namespace FenneVio.Core;

public interface IRoutingProfilePreparer
{
    Task<ProviderRoutingProfile> PrepareAsync(ProviderRoutingProfile profile, CancellationToken token);
}

public interface IServerLatencyNetwork
{
    Task<IPAddress[]> ResolveAsync(string host, CancellationToken token);
    Task<int?> MeasureAsync(IPAddress address, int port, string method, CancellationToken token);
}

public interface IServerLatencyPreparedBatch : IAsyncDisposable
{
    Task<ServerLatencyView> CheckAsync(ServerLatencyTarget target, CancellationToken token, string proxyMode);
}

public interface IServerProxyLatencyBatchFactory
{
    Task<IServerLatencyPreparedBatch> PrepareAsync(IReadOnlyList<ServerLatencyTarget> targets, CancellationToken token);
}

public interface IServerProxyLatencyProbe
{
    Task<int?> MeasureAsync(ServerLatencyTarget target, IPAddress endpoint, CancellationToken token, string proxyMode = "keep_alive");
}

public interface ISubscriptionFetcher
{
    Task<FetchResult> FetchAsync(string url, string deviceId, string? etag, string? lastModified, CancellationToken token);
}

/// <summary>
/// Unknown is distinct from Absent: ZapretCompatibilityPolicy treats Unknown like Present.
/// </summary>
public enum PacketFilterPresence { Absent, Present, Unknown }

public interface IVault
{
    Task<VaultDocument> LoadAsync(CancellationToken token);
    Task SaveAsync(VaultDocument document, CancellationToken token);
}
