/*
 * Network and routing settings with defaults, validated by Checked, which throws ArgumentException
 * on any out-of-range field or bad rule. AllVpn clears the rules and provider routing and sets the
 * default action to vpn.
 */
using System.Net; using System.Text.RegularExpressions;
namespace FenneVio.Contracts;
public sealed record NetworkSettings{
 public int Mtu{get;init;}=1400;
 public string Stack{get;init;}="gvisor";
 public string DnsProvider{get;init;}="cloudflare";
 public bool ZapretCompatibility{get;init;}
 public string ZapretCompatibilityMode{get;init;}="auto";
 public string PingTestMethod{get;init;}="proxy_get";
 public string PingProxyMode{get;init;}="keep_alive";
 public string IpMode{get;init;}="ipv4";
 public string DefaultAction{get;init;}="vpn";
 public RouteRule[] Rules{get;init;}=[];
 public ProviderRoutingPolicy? ProviderRouting{get;init;}
 public NetworkSettings AllVpn()=>this with{DefaultAction="vpn",Rules=[],ProviderRouting=null};
 /// <summary>
 /// With useTun false, every process_name or process_path rule fails validation.
 /// </summary>
 public NetworkSettings Checked(bool useTun=true){
  if(Mtu is<1280 or>9000||Stack is not("system" or"mixed" or"gvisor")||DnsProvider is not("cloudflare"or"quad9"or"google")||ZapretCompatibilityMode is not("auto"or"on"or"off")||PingTestMethod is not("proxy_get"or"tcp")||PingProxyMode is not("keep_alive"or"fresh")||IpMode is not("ipv4"or"dual")||DefaultAction is not("vpn"or"direct")||Rules is null||Rules.Length>128)
   throw new ArgumentException("Проверьте MTU (1280–9000), стек и режим маршрутизации.");
  foreach(var rule in Rules){if(rule is null||rule.Action is not("vpn"or"direct"or"block")||string.IsNullOrWhiteSpace(rule.Value)||rule.Value.Length>260||rule.Value!=rule.Value.Trim())
   throw new ArgumentException("Некорректное правило маршрутизации.");
  // Unknown kinds hit the default arm and fail, and domain values must be DNS host names without
  // '*' or '_'.
  if(rule.Kind switch{"domain"or"domain_suffix"=>Uri.CheckHostName(rule.Value)!=UriHostNameType.Dns||rule.Value.Contains('*')||rule.Value.Contains('_'),"ip_cidr"=>!ValidCidr(rule.Value),"process_name"=>!useTun||!Regex.IsMatch(rule.Value,@"^[\p{L}\p{N} _().-]{1,240}\.exe$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant),"process_path"=>!useTun||!Regex.IsMatch(rule.Value,@"^[A-Za-z]:\\[^\r\n<>""|?*]+\.exe$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant),_=>true})
   throw new ArgumentException("Проверьте тип и значение правила. Правила приложений работают только с TUN.");}
  // The cap counts UTF-8 bytes: 128 ASCII values of 125 characters total exactly 16,000 and pass.
  // The result holds a new array.
  if(Rules.Sum(r=>System.Text.Encoding.UTF8.GetByteCount(r.Value))>16_000)throw new ArgumentException("Слишком большой список правил. Сократите значения или число правил.");ProviderRouting?.Checked();return this with{Rules=Rules.Select(r=>r with{}).ToArray()};}
 static bool ValidCidr(string value){var parts=value.Split('/');return parts.Length==2&&IPAddress.TryParse(parts[0],out var address)&&!parts[0].Contains('%')&&int.TryParse(parts[1],out var prefix)&&prefix>=0&&prefix<=(address.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork?32:128);}
 public override string ToString()=>"Network settings [redacted]";}
