using System.Net;
using System.Net.Sockets;

namespace FenneVio.Core;

/// <summary>
/// Resolves a node's server name to the public addresses the engines are pinned to. For an
/// auto-selection node the result holds one address per candidate, in candidate order, with null
/// where that candidate could not be resolved or is not public.
/// </summary>
public static class NodeEndpointResolver
{
    public static async Task<IPAddress[]> ResolveAsync(Node node, CancellationToken token, Func<string, CancellationToken, Task<IPAddress[]>>? resolve = null)
    {
        resolve ??= static (host, ct) => Dns.GetHostAddressesAsync(host, ct);
        if (node.AutoSelection is null) return [(await PublicAsync(node.Host, resolve, token))[0]];
        // Candidates are looked up together; each one pins to its first address, IPv4 first.
        return (await Task.WhenAll(node.AutoSelection.Candidates.Select(async candidate =>
        {
            try { return (await PublicAsync(candidate.Host, resolve, token))[0]; }
            catch (ClientFault) { return null; }
        })))!;
    }

    /// <summary>
    /// One non-public answer blocks the whole name. Addresses are distinct, IPv4 first.
    /// </summary>
    private static async Task<IPAddress[]> PublicAsync(string host, Func<string, CancellationToken, Task<IPAddress[]>> resolve, CancellationToken token)
    {
        IPAddress[] addresses;
        try { addresses = await resolve(host.Trim('[', ']'), token); }
        catch (Exception error) when (error is SocketException or ArgumentException || error is OperationCanceledException && !token.IsCancellationRequested)
        { throw new ClientFault("ENDPOINT_RESOLVE_FAILED", "Не удалось определить адрес сервера."); }
        if (addresses.Length == 0) throw new ClientFault("ENDPOINT_RESOLVE_FAILED", "Не удалось определить адрес сервера.");
        if (addresses.Any(a => !SubscriptionFetcher.IsPublic(a))) throw new ClientFault("ENDPOINT_ADDRESS_BLOCKED", "Адрес сервера относится к локальной сети или служебному диапазону.");
        return [.. addresses.Distinct().OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1)];
    }
}
