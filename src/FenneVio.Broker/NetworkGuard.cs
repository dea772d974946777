/*
 * Decides whether the host network allows a tunnel connection to start, and whether a later
 * teardown restored it. Interface and route snapshots come from NetworkMaintenance. Preflight
 * rejects leftover own adapters and collisions with the tunnel's fixed address ranges, then asks
 * HasForeignConflict whether another VPN would win traffic. Route choice copies longest-prefix
 * matching with the lowest combined metric, on addresses turned into unsigned integers. Clean
 * compares a before and an after snapshot to confirm recovery.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Numerics;
using FenneVio.Core;
namespace FenneVio.Broker;
public static class NetworkGuard {
 public static bool RecoveryClear(NetworkSnapshot snapshot)=>NetworkMaintenance.Clear(snapshot);
 public static bool NetworkRelevant(InterfaceState item)=>NetworkMaintenance.Relevant(item);
 public static InterfaceState[] Interfaces()=>NetworkMaintenance.Interfaces();
 public static void Preflight(InterfaceState[] interfaces){
  if(interfaces.Any(i=>i.Name.StartsWith(TunnelProtocol.InterfaceName,StringComparison.OrdinalIgnoreCase) && NetworkRelevant(i)))throw Fault("UNEXPECTED_SELTENIA_ADAPTER");
  if(interfaces.SelectMany(i=>i.Addresses).Any(a=>a.StartsWith("172.31.253.",StringComparison.Ordinal)||a.StartsWith("fdfe:6e78:7303:",StringComparison.OrdinalIgnoreCase)))throw Fault("TUN_ADDRESS_CONFLICT");
  // A prefix of length 0 also counts, because PrefixMatch then returns 0.
  if(interfaces.SelectMany(i=>i.Prefixes??Array.Empty<string>()).Any(prefix=>PrefixMatch(prefix,IPAddress.Parse("172.31.253.1"))>=0||PrefixMatch(prefix,IPAddress.Parse("fdfe:6e78:7303::1"))>=0))throw Fault("TUN_ADDRESS_CONFLICT");
 }
 public static bool ForeignTunnel(InterfaceState item)=>ForeignTunnel(item,null);
 /// <summary>
 /// An interface counts as foreign when it is up, is not the owned name, and is either PPP/tunnel
 /// typed or has a listed keyword in its name or description.
 /// </summary>
 public static bool ForeignTunnel(InterfaceState item,string? ownedName)=>item.Up && item.Name!=ownedName && (item.Type is NetworkInterfaceType.Ppp or NetworkInterfaceType.Tunnel || new[]{"wintun","wireguard","throne","sing-tun","radmin","tap-windows","openvpn","tailscale","zerotier","vpn"}.Any(word=>(item.Name+" "+item.Description).Contains(word,StringComparison.OrdinalIgnoreCase)));
 public static bool HasForeignConflict(NetworkSnapshot snapshot,string? ownedName=null,params IPAddress[] destinations){
  var routes=ActiveRoutes(snapshot,ownedName);
  foreach(var address in destinations){
   var selected=Winners(routes,address.AddressFamily,Number(address));
   if(selected.Any(route=>ForeignTunnel(route.Interface,ownedName))) return true;
  }
   // A default-like route (/0 or /1) can capture traffic without winning for any listed
   // destination. So each such foreign route is probed at every point inside it where an
   // overlapping route starts or ends; if it wins at any probe, it captures part of the address
   // space.
   foreach(var candidate in routes.Where(r=>r.Bits<=1 && ForeignTunnel(r.Interface,ownedName))){
    var points=new SortedSet<BigInteger>{candidate.Start};
    // Start is clamped to the candidate's range, and End+1 is added only while it stays inside
    // that range.
    foreach(var winner in routes.Where(r=>r.Family==candidate.Family && r.End>=candidate.Start && r.Start<=candidate.End)){points.Add(BigInteger.Max(winner.Start,candidate.Start));if(winner.End<candidate.End)points.Add(winner.End+1);}
    if(points.Any(point=>Winners(routes,candidate.Family,point).Contains(candidate)))return true;
  }
  return false;
 }
 static BigInteger Number(IPAddress address)=>new(address.GetAddressBytes(),true,true);
 static ActiveRoute[] ActiveRoutes(NetworkSnapshot snapshot,string? excludedName=null){
  var routes=new List<ActiveRoute>();
  foreach(var route in snapshot.Routes){
   // A malformed prefix, an out-of-range length or a negative metric aborts the whole inspection
   // rather than being skipped.
   var parts=route.DestinationPrefix.Split('/');if(parts.Length!=2||!IPAddress.TryParse(parts[0],out var address)||!int.TryParse(parts[1],out var bits)||bits<0||bits>address.GetAddressBytes().Length*8||route.RouteMetric<0||route.InterfaceMetric<0)throw Fault("NETWORK_INSPECTION_FAILED");
   // Routes are bound through the family-specific index. SingleOrDefault throws if two up
   // interfaces share an index, and routes with no live interface are dropped.
   var item=snapshot.Interfaces.SingleOrDefault(i=>i.Up&&i.Name!=excludedName&&(address.AddressFamily==AddressFamily.InterNetwork?i.V4Index:i.V6Index)==route.InterfaceIndex&&route.InterfaceIndex>0);
    if(item is null)continue;
    int total=address.GetAddressBytes().Length*8,host=total-bits;BigInteger mask=Number(address)>>host<<host,count=BigInteger.One<<host;
    routes.Add(new(route,item,address.AddressFamily,bits,mask,mask+count-1));
  }
  return routes.ToArray();
 }
 static ActiveRoute[] Winners(ActiveRoute[] routes,AddressFamily family,BigInteger point){
  var candidates=routes.Where(r=>r.Family==family&&r.Start<=point&&r.End>=point).ToArray();
  if(candidates.Length==0)return Array.Empty<ActiveRoute>();
  int bits=candidates.Max(r=>r.Bits);
  // Among the longest prefixes only the lowest metric wins, and ties return several routes.
  long metric=candidates.Where(r=>r.Bits==bits).Min(r=>r.Metric);
  return candidates.Where(r=>r.Bits==bits&&r.Metric==metric).ToArray();
 }
 /// <summary>
 /// The metric is summed as long so two large int metrics cannot overflow.
 /// </summary>
 sealed record ActiveRoute(RouteState Route,InterfaceState Interface,AddressFamily Family,int Bits,BigInteger Start,BigInteger End){internal long Metric=>(long)Route.RouteMetric+Route.InterfaceMetric;}
 /// <summary>
 /// The checks run in a fixed order, so the first matching fault code is the one reported.
 /// </summary>
 public static void Preflight(NetworkSnapshot snapshot,params IPAddress[] destinations){Preflight(snapshot.Interfaces);if(!RecoveryClear(snapshot))throw Fault("UNEXPECTED_SELTENIA_ADAPTER");if(HasForeignConflict(snapshot,null,destinations))throw Fault("FOREIGN_TUNNEL_ACTIVE");}
 public static Task<NetworkSnapshot> CaptureAsync(CancellationToken token)=>Task.FromResult(NetworkMaintenance.Capture(token));
 /// <summary>
 /// It is false when no route covers the address or any tied winner uses another interface.
 /// </summary>
 public static bool RoutesThrough(NetworkSnapshot snapshot,IPAddress address,InterfaceState expected)
   => Winners(ActiveRoutes(snapshot),address.AddressFamily,Number(address)) is {Length:>0} selected && selected.All(r=>r.Interface.Id==expected.Id);
 static int PrefixMatch(string prefix,IPAddress address){var parts=prefix.Split('/');if(parts.Length!=2||!IPAddress.TryParse(parts[0],out var network)||network.AddressFamily!=address.AddressFamily||!int.TryParse(parts[1],out var bits))return -1;var raw=address.GetAddressBytes();var mask=network.GetAddressBytes();if(bits<0||bits>raw.Length*8)return -1;for(int i=0;i<bits;i++)if(((raw[i/8]&(1<<(7-i%8)))!=(mask[i/8]&(1<<(7-i%8)))))return -1;return bits;}
 public static bool Clean(NetworkSnapshot before,NetworkSnapshot after){
  // Recovery requires no residue and the complete original route plane. Concurrent foreign VPN routes change the set and fail.
  if(after.Interfaces.Where(i=>i.Name.StartsWith(TunnelProtocol.InterfaceName,StringComparison.OrdinalIgnoreCase)).ToArray().Length!=0)return false;
  // DNS lists must match in order, not just in content.
  foreach(var original in before.Interfaces){var copy=after.Interfaces.SingleOrDefault(i=>i.Id==original.Id);if(copy is null||!copy.Dns.SequenceEqual(original.Dns))return false;}
  // Record equality compares every route field, and duplicate routes collapse in the set.
  return before.Routes.ToHashSet().SetEquals(after.Routes);
 }
 /// <summary>
 /// Every code carries the same user-facing message.
 /// </summary>
 static ClientFault Fault(string code)=>new(code,"Проверка сетевого окружения не разрешила подключение. Чужие VPN и настройки не изменены.");
}
/// <summary>
/// V4Index and V6Index are matched against RouteState.InterfaceIndex per address family. A null
/// Prefixes is treated as empty.
/// </summary>
public sealed record InterfaceState(string Id,string Name,string Description,int V4Index,int V6Index,bool Up,NetworkInterfaceType Type,string[] Addresses,string[] Dns,string[]? Prefixes=null,bool IpBound=true);
public sealed record NetworkSnapshot(InterfaceState[] Interfaces,RouteState[] Routes);
public sealed record RouteState(string DestinationPrefix,int InterfaceIndex,int RouteMetric,int InterfaceMetric,string NextHop);
