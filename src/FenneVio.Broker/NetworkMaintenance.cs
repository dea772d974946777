/*
 * Decides whether the tunnel's network footprint is gone from the machine by taking snapshots of
 * Windows interfaces and routes. Interfaces come from the managed NetworkInterface API. When a
 * tunnel-named interface exists, its IpBound flag is replaced from an adapter-ID set read natively
 * with GetAdaptersAddresses. Routes and per-interface metrics come from copied native tables that
 * Decode parses and cross-checks. Capture combines both, Clear judges a snapshot, and
 * WaitClearAsync polls a capture function until Clear holds or its attempts run out.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using FenneVio.Core;

namespace FenneVio.Broker;

public static class NetworkMaintenance
{
    /// <summary>
    /// An interface counts if it is bound, up, or has any unicast address, so a tunnel interface
    /// that is down, unbound and without addresses does not block Clear.
    /// </summary>
    public static bool Relevant(InterfaceState item) => item.IpBound || item.Up || item.Addresses.Length > 0;

    /// <summary>
    /// An empty snapshot is clear. Otherwise no tunnel-named interface may be relevant, and no
    /// route may match TunnelRoute against the tunnel-named interfaces.
    /// </summary>
    public static bool Clear(NetworkSnapshot snapshot) => !snapshot.Interfaces.Any(i => Owned(i) && Relevant(i))
        && !snapshot.Routes.Any(r => TunnelRoute(r, snapshot.Interfaces.Where(Owned)));

    /// <summary>The route rule of Clear, over the given owned interfaces; OwnedNetworkLease.ReleaseCode uses it too.</summary>
    internal static bool TunnelRoute(RouteState r, IEnumerable<InterfaceState> owned) => r.NextHop is "172.31.253.2" or "fdfe:6e78:7303::2"
        || owned.Any(i => r.InterfaceIndex > 0 &&
            ((r.DestinationPrefix.Contains(':') ? i.V6Index : i.V4Index) == r.InterfaceIndex))
        || r.DestinationPrefix.StartsWith("172.31.253.", StringComparison.Ordinal)
        || r.DestinationPrefix.StartsWith("fdfe:6e78:7303:", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This is a case-insensitive prefix match, so names with a suffix after
    /// TunnelProtocol.InterfaceName also count as owned.
    /// </summary>
    private static bool Owned(InterfaceState item) => item.Name.StartsWith(TunnelProtocol.InterfaceName, StringComparison.OrdinalIgnoreCase);

    public static InterfaceState[] Interfaces()
    {
        // An index of -1 marks a family the adapter does not support or whose properties are
        // absent. Address and DNS lists are sorted so that equal sets compare in the same order.
        // The final true is the default IpBound.
        var interfaces = NetworkInterface.GetAllNetworkInterfaces().Select(
            item =>
            {
                var properties = item.GetIPProperties();
                return new InterfaceState(
                    item.Id, item.Name, item.Description,
                    item.Supports(NetworkInterfaceComponent.IPv4)
                        ? properties.GetIPv4Properties()?.Index ?? -1
                        : -1,
                    item.Supports(NetworkInterfaceComponent.IPv6)
                        ? properties.GetIPv6Properties()?.Index ?? -1
                        : -1,
                    item.OperationalStatus == OperationalStatus.Up,
                    item.NetworkInterfaceType,
                    properties.UnicastAddresses
                        .Select(a => a.Address.ToString()).Order().ToArray(),
                    properties.DnsAddresses
                        .Select(a => a.ToString()).Order().ToArray(),
                    properties.UnicastAddresses
                        .Select(a => a.Address + "/" + a.PrefixLength).ToArray(),
                    true);
            }).ToArray();
        // The native binding read runs only when a tunnel interface exists. Otherwise every
        // IpBound stays true, which Clear ignores because no interface is owned.
        return interfaces.Any(Owned) ? NativeIpBindings.Apply(interfaces, NativeIpBindings.Read()) : interfaces;
    }

    public static NetworkSnapshot Capture(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Routes are read before interfaces. If a route names an interface missing from the metric
        // table, Decode raises NETWORK_INTERFACE_CHANGED, which WaitClearAsync retries.
        var routes = NativeRouteTable.Read(token);
        token.ThrowIfCancellationRequested();
        return new(Interfaces(), routes);
    }

    public static async Task WaitClearAsync(Func<CancellationToken, Task<NetworkSnapshot>> capture,
        CancellationToken token, Func<CancellationToken, Task>? pause = null, int maxAttempts = 40)
    {
        // With the default pause of 100 ms, 40 attempts add 39 pauses, about 3.9 s plus the time
        // spent capturing.
        if (maxAttempts is < 1 or > 40) throw new ArgumentOutOfRangeException(nameof(maxAttempts));
        pause ??= ct => Task.Delay(100, ct);
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            token.ThrowIfCancellationRequested();
            // NETWORK_INTERFACE_CHANGED comes from a race between two native table reads and is
            // swallowed on every attempt but the last, where it propagates. Any other exception
            // ends the wait at once.
            try
            {
                if (Clear(await capture(token))) return;
            }
            catch (ClientFault fault) when (attempt + 1 < maxAttempts &&
                fault.Code == "NETWORK_INTERFACE_CHANGED")
            {
            }

            // No pause follows the final attempt.
            if (attempt + 1 < maxAttempts) await pause(token);
        }

        // Reached only when every attempt saw tunnel residue.
        throw new InvalidOperationException("OWNED_CLEANUP_NOT_CONFIRMED");
    }
}

public static class NativeIpBindings
{
    public const uint Flags = 0x00000090;
    [System.Runtime.InteropServices.DllImport("iphlpapi.dll", EntryPoint = "GetAdaptersAddresses", ExactSpelling = true)]
    private static extern uint GetAdaptersAddresses(uint family, uint flags, nint reserved,
        nint buffer, ref uint size);

    [SuppressMessage("Reliability", "CA2020:Prevent conversions that can cause overflow or truncation",
        Justification = "The native buffer size is bounded to the 24-8388608 byte range above.")]
    public static HashSet<string> Read()
    {
        // The struct offsets read below assume 8-byte pointers, so only 64-bit Windows is
        // accepted.
        if (!OperatingSystem.IsWindows() || nint.Size != 8) throw Fault();
        // When the call returns 111, it has written the required size into size. The loop then
        // allocates again at that size, with at most four tries.
        uint size = 15000;
        for (var attempt = 0; attempt < 4; attempt++)
        {
            // Bounds the size the API asked for before it is used for an allocation.
            if (size is < 24 or > 8 * 1024 * 1024) throw Fault();
            var length = checked((int)size);
            var pointer = System.Runtime.InteropServices.Marshal.AllocHGlobal(length);
            try
            {
                var code = GetAdaptersAddresses(0, Flags, 0, pointer, ref size);
                // continue still runs the finally block, so each undersized buffer is freed before
                // the next one is allocated.
                if (code == 111) continue; // ERROR_BUFFER_OVERFLOW
                // Code 232, or success with a size of zero, yields an empty set rather than a
                // fault.
                if (code == 232 || (code == 0 && size == 0))
                    return new(StringComparer.OrdinalIgnoreCase);
                if (code != 0 || size > length) throw Fault();
                var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var seen = new HashSet<nint>();
                // Walks the adapter list through the pointer at offset 8. Each node must start
                // inside the buffer with at least 24 bytes left, must not repeat (which stops
                // cycles), and the list may hold at most 4096 nodes.
                for (var current = pointer; current != 0;
                     current = System.Runtime.InteropServices.Marshal.ReadIntPtr(current, 8))
                {
                    var offset = (long)current - pointer;
                    if (offset < 0 || offset > length - 24 || !seen.Add(current) ||
                        seen.Count > 4096)
                        throw Fault();
                    // The node's leading Int32 is its declared length, which must fit in the rest
                    // of the buffer.
                    var adapterSize = System.Runtime.InteropServices.Marshal.ReadInt32(current);
                    if (adapterSize < 24 || adapterSize > length - offset) throw Fault();
                    // The pointer at offset 16 must point into the buffer. Its string is read as
                    // at most 128 ASCII bytes up to a NUL, never past the buffer's end.
                    var idPointer = System.Runtime.InteropServices.Marshal.ReadIntPtr(current, 16);
                    var idOffset = (long)idPointer - pointer;
                    if (idOffset < 0 || idOffset >= length) throw Fault();
                    var bytes = new List<byte>();
                    var terminated = false;
                    for (var i = 0; i < 128 && idOffset + i < length; i++)
                    {
                        var value = System.Runtime.InteropServices.Marshal.ReadByte(idPointer, i);
                        if (value == 0) { terminated = true; break; }
                        if (value > 0x7F) throw Fault();
                        bytes.Add(value);
                    }
                    // An unterminated, empty, non-ASCII or duplicate ID fails the whole read
                    // instead of returning a partial set.
                    if (!terminated || bytes.Count == 0 ||
                        !ids.Add(Encoding.ASCII.GetString(bytes.ToArray()))) throw Fault();
                }

                return ids;
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(pointer);
            }
        }

        throw Fault();
    }

    /// <summary>
    /// Only tunnel-named interfaces get IpBound set from membership of their Id. All others pass
    /// through unchanged.
    /// </summary>
    public static InterfaceState[] Apply(InterfaceState[] interfaces, IReadOnlySet<string> boundIds) =>
        interfaces.Select(item => item.Name.StartsWith(TunnelProtocol.InterfaceName, StringComparison.OrdinalIgnoreCase)
            ? item with { IpBound = boundIds.Contains(item.Id) } : item).ToArray();

    private static ClientFault Fault() => new("NETWORK_BINDING_READ_FAILED",
        "Не удалось проверить привязку интерфейса. Сеть не изменена.");
}

/// <summary>
/// Native tables are copied into managed byte arrays before decoding, so Decode works on spans and
/// can be given bytes directly.
/// </summary>
public static class NativeRouteTable
{
    /// <summary>
    /// The per-row strides that the copy and Decode assume. Rows begin at TableOffset, after the
    /// row-count header.
    /// </summary>
    public const int RouteRowSize = 104;
    public const int InterfaceRowSize = 168;
    public const int TableOffset = 8;
    private const int MaxRows = 65_536;

    [System.Runtime.InteropServices.DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern uint GetIpForwardTable2(ushort family, out nint table);

    [System.Runtime.InteropServices.DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern uint GetIpInterfaceTable(ushort family, out nint table);

    [System.Runtime.InteropServices.DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern void FreeMibTable(nint table);

    public static RouteState[] Read(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!OperatingSystem.IsWindows() || nint.Size != 8) throw Fault("NETWORK_NATIVE_PLATFORM");
        var routes = ReadTable(true, token);
        var interfaces = ReadTable(false, token);
        return Decode(routes, interfaces);
    }

    private static byte[] ReadTable(bool routes, CancellationToken token)
    {
        var root = nint.Zero;
        try
        {
            // Family 0 requests both address families in one table.
            var code = routes ? GetIpForwardTable2(0, out root) : GetIpInterfaceTable(0, out root);
            if (code != 0 || root == 0) throw Fault(routes ? "NETWORK_ROUTE_READ_FAILED" : "NETWORK_METRIC_READ_FAILED");
            token.ThrowIfCancellationRequested();
            var count = System.Runtime.InteropServices.Marshal.ReadInt32(root);
            if (count is < 0 or > MaxRows) throw Fault("NETWORK_NATIVE_TABLE_LIMIT");
            // The multiplication is checked. At most 65,536 rows of 168 bytes plus the header give
            // 11,010,056 bytes, which fits in int.
            var bytes = new byte[checked(TableOffset + count * (routes ? RouteRowSize : InterfaceRowSize))];
            // The count is written back into the header so that Count in Decode sees the same
            // value. Bytes 4 to 7 stay zero.
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(bytes, count);
            if (count > 0) System.Runtime.InteropServices.Marshal.Copy(nint.Add(root, TableOffset), bytes, TableOffset, bytes.Length - TableOffset);
            return bytes;
        }
        finally
        {
            // Runs on faults and cancellation too, so the native table is always released once
            // obtained.
            if (root != 0) FreeMibTable(root);
        }
    }

    /// <summary>
    /// First builds a map from (family, interface index) to interface metric, then attaches that
    /// metric to each route. A duplicate key is invalid. A missing key means the two tables were
    /// read across an interface change.
    /// </summary>
    public static RouteState[] Decode(ReadOnlySpan<byte> routes, ReadOnlySpan<byte> interfaces)
    {
        var interfaceCount = Count(interfaces, InterfaceRowSize);
        var routeCount = Count(routes, RouteRowSize);
        var metric = new Dictionary<(ushort Family, int Index), int>();
        for (var i = 0; i < interfaceCount; i++)
        {
            var row = interfaces.Slice(TableOffset + i * InterfaceRowSize, InterfaceRowSize);
            // An interface row holds its family at offset 0, its index at offset 16 and its metric
            // at offset 148.
            var key = (Family(row), Positive(row[16..])); var value = NonNegative(row[148..]);
            if (!metric.TryAdd(key, value)) throw Fault("NETWORK_NATIVE_TABLE_INVALID");
        }

        var result = new RouteState[routeCount];
        for (var index = 0; index < routeCount; index++)
        {
            var row = routes.Slice(TableOffset + index * RouteRowSize, RouteRowSize);
            // A route row holds the interface index at offset 8, the destination sockaddr at 12,
            // the prefix length byte at 40, the next-hop sockaddr at 44 and the route metric at
            // 84. The next hop must share the destination's family, and an IPv4 prefix of 33 is
            // rejected.
            var interfaceIndex = Positive(row[8..]);
            var destination = Address(row[12..]);
            var family = Family(row[12..]);
            var prefix = row[40];
            if (prefix > (family == 2 ? 32 : 128) || Family(row[44..]) != family)
                throw Fault("NETWORK_NATIVE_TABLE_INVALID");
            if (!metric.TryGetValue((family, interfaceIndex), out var interfaceMetric))
                throw Fault("NETWORK_INTERFACE_CHANGED");
            result[index] = new(destination + "/" + prefix, interfaceIndex, NonNegative(row[84..]),
                interfaceMetric, Address(row[44..]).ToString());
        }

        return result;
    }

    private static int Count(ReadOnlySpan<byte> table, int size)
    {
        if (table.Length < TableOffset) throw Fault("NETWORK_NATIVE_TABLE_INVALID");
        var count = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(table);
        // The table length must equal the header plus count rows exactly. Since count is at most
        // 65,536, the uint product cannot overflow.
        if (count > MaxRows || table.Length != TableOffset + count * size) throw Fault("NETWORK_NATIVE_TABLE_INVALID");
        return (int)count;
    }

    private static ushort Family(ReadOnlySpan<byte> row)
    {
        var family = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(row);
        return family is 2 or 23 ? family : throw Fault("NETWORK_NATIVE_TABLE_INVALID");
    }

    /// <summary>
    /// Family 2 reads four address bytes at offset 4. The other family reads 16 bytes at offset 8
    /// and a scope ID at offset 24.
    /// </summary>
    private static IPAddress Address(ReadOnlySpan<byte> row) => Family(row) == 2
        ? new(row[4..8])
        : new(row[8..24], System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(row[24..]));

    private static int NonNegative(ReadOnlySpan<byte> row)
    {
        var value = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(row);
        // Values above int.MaxValue are rejected instead of wrapping to negative numbers.
        return value <= int.MaxValue ? (int)value : throw Fault("NETWORK_NATIVE_TABLE_INVALID");
    }

    private static int Positive(ReadOnlySpan<byte> row) => NonNegative(row) is var value and > 0 ? value : throw Fault("NETWORK_NATIVE_TABLE_INVALID");
    private static ClientFault Fault(string code) => new(code, "Не удалось подтвердить состояние сетевой таблицы. Сеть не изменена.");
}
