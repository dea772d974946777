/*
 * Converts an auto-selection group of proxy nodes to and from a single link made of the fixed
 * prefix plus base64 JSON, and compiles the group into an xray leastPing balancer profile. Encode
 * validates the group with CheckShape and rewrites each candidate as a URI. Each URI is checked by
 * parsing it back. The result is serialized as a version-1 Wire record. FromXray maps an existing
 * xray balancer profile plus caller-supplied tagged URIs onto the same Wire form and runs Decode
 * on the result before returning it. Decode reverses the encoding and rebuilds the Node, and
 * Compile emits index-tagged outbounds with routing and observatory sections. Serialized byte
 * buffers are zeroed once used because they hold candidate credentials.
 */
using System.Security.Cryptography;
using System.Text;
using System.Globalization;
using System.Text.Json;
using FenneVio.Contracts;

namespace FenneVio.Core;

public static partial class AutoSelectionCodec
{
  /// <summary>
  /// Decode rejects any link without this exact prefix, and both Encode and Decode cap the whole
  /// link at 393216 characters.
  /// </summary>
  public const string Prefix = "seltenia-auto://v1/";
  public const int MaxCandidates = 32;

  /// <summary>
  /// One shared fault code is used for every structural failure, and Decode also maps parser and
  /// JSON exceptions onto it.
  /// </summary>
  private static ClientFault Fault() => new("AUTO_PROFILE_UNSUPPORTED", "Автовыбор содержит неподдерживаемую структуру. Нужны leastPing, явные кандидаты, HTTPS-проверка и корректный резервный сервер.");

  public static string Encode(Node node)
  {
    var group = node.AutoSelection ?? throw Fault();
    CheckShape(group);
    // The Name comes from the outer node, and every candidate passes through CandidateUri, so one
    // candidate that cannot round-trip aborts the whole encode.
    var bytes = JsonSerializer.SerializeToUtf8Bytes(new Wire(1, node.Name, [.. group.Candidates.Select(CandidateUri)], group.ProbeUrl, group.IntervalSeconds, group.Concurrent, group.FallbackIndex), Protocol.Json);
    try
    {
      var encoded = Prefix + Convert.ToBase64String(bytes);
      // The cap equals Decode's length limit, so any link returned here also passes that first
      // check in Decode.
      return encoded.Length <= 393216 ? encoded : throw Fault();
    }
    finally { CryptographicOperations.ZeroMemory(bytes); }
  }

  /// <summary>
  /// Builds a URI for one candidate and then proves it is lossless: the URI is parsed back, and the
  /// result must keep the same Fingerprint and compile to byte-identical static config, otherwise
  /// TUNNEL_MODEL_MISMATCH is thrown.
  /// </summary>
  private static string CandidateUri(Node node)
  {
    if (node.AutoSelection is not null || node.Protocol is not ("vless" or "vmess" or "socks" or "trojan" or "shadowsocks" or "hysteria2" or "wireguard" or "http") || node.UnsupportedUri.Length != 0) throw Fault();
    // IPv6 literals are bracketed whether or not they already were, e.g. "2001:db8::1" and
    // "[2001:db8::1]" both become "[2001:db8::1]".
    var host = node.Host.Contains(':') ? "[" + node.Host.Trim('[', ']') + "]" : node.Host;
    string uri;
    if (node.Protocol == "shadowsocks")
    {
      var method = node.Parameters.GetValueOrDefault("method", "");
      // Userinfo is base64 of "method:credential", e.g. method "aes-256-gcm" with credential "pw"
      // encodes "aes-256-gcm:pw". A missing method still leaves the leading colon.
      var userInfo = Convert.ToBase64String(Encoding.UTF8.GetBytes(method + ":" + node.Credential));
      uri = $"ss://{userInfo}@{host}:{node.Port}";
    }
    else if (node.Protocol is "socks" or "http")
    {
      var scheme = node.Protocol == "socks" ? "socks5" : "seltenia-http";
      var user = node.Parameters.GetValueOrDefault("user", "");
      // The credential is written only when a user parameter exists, and both parts are
      // percent-escaped.
      var userInfo = user.Length == 0 ? "" : Uri.EscapeDataString(user) + ":" + Uri.EscapeDataString(node.Credential) + "@";
      // user and pass are left out because they travel in the userinfo. Ordinal key order keeps
      // the URI identical for identical parameters.
      var query = string.Join('&', node.Parameters.Where(p => p.Key is not ("user" or "pass")).OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
      uri = $"{scheme}://{userInfo}{host}:{node.Port}" + (query.Length == 0 ? "" : "?" + query);
    }
    else uri = $"{node.Protocol}://{Uri.EscapeDataString(node.Credential)}@{host}:{node.Port}?" + string.Join('&', node.Parameters.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
    // Single throws unless the parser yields exactly one node.
    var parsed = SubscriptionParser.Parse(Encoding.UTF8.GetBytes(uri)).Nodes.Single();
    using var expected = CoreConfigCompiler.CompileStatic(node, true);
    using var actual = CoreConfigCompiler.CompileStatic(parsed, true);
    if (node.Fingerprint != parsed.Fingerprint || !expected.Content.Span.SequenceEqual(actual.Content.Span)) throw new ClientFault("TUNNEL_MODEL_MISMATCH", "Модель кандидата автовыбора повреждена.");
    return uri;
  }

  /// <summary>
  /// Requires 1 to 32 candidates, a FallbackIndex inside that range, and an interval of 10 to 3600
  /// seconds. The probe URL must be at most 2048 characters with no control characters. It must be
  /// an absolute https URL on port 443 with no user info, query or fragment, and a recognisable
  /// host.
  /// </summary>
  public static void CheckShape(AutoSelection group)
  {
    if (group.Candidates is null || group.Candidates.Count is < 1 or > MaxCandidates || group.FallbackIndex < 0 || group.FallbackIndex >= group.Candidates.Count || group.IntervalSeconds is < 10 or > 3600 || group.ProbeUrl is null || group.ProbeUrl.Length > 2048 || group.ProbeUrl.Any(char.IsControl) || !Uri.TryCreate(group.ProbeUrl, UriKind.Absolute, out var probe) || probe.Scheme != "https" || probe.UserInfo != "" || probe.Query != "" || probe.Fragment != "" || probe.Port != 443 || Uri.CheckHostName(probe.IdnHost) == UriHostNameType.Unknown || probe.HostNameType == UriHostNameType.IPv4 && !SubscriptionFetcher.IsPublic(System.Net.IPAddress.Parse(probe.Host)))
      throw Fault();
    // Any IP literal, IPv6 included once brackets are stripped, must be public, and a host name
    // must contain a dot, so single-label names such as "localhost" fail.
    if (System.Net.IPAddress.TryParse(probe.Host.Trim('[', ']'), out var address) ? !SubscriptionFetcher.IsPublic(address) : !probe.IdnHost.Contains('.')) throw Fault();
    // Nested groups are refused. The protocol list must stay identical to the one in CandidateUri.
    if (group.Candidates.Any(c => c.AutoSelection is not null || c.Protocol is not ("vless" or "vmess" or "socks" or "trojan" or "shadowsocks" or "hysteria2" or "wireguard" or "http") || c.UnsupportedUri.Length != 0)) throw Fault();
  }

  /// <summary>
  /// The profile needs exactly one balancer, an observatory object and a leastPing strategy.
  /// Selector and subjectSelector must hold the same 1 to 8 prefixes in the same order. Candidate
  /// tags must be unique, non-empty and each start with one of those prefixes.
  /// </summary>
  public static string FromXray(JsonElement profile, IReadOnlyList<(string Tag, string Uri)> candidates)
  {
    var routing = profile.GetProperty("routing");
    var balancers = routing.GetProperty("balancers");
    if (balancers.ValueKind != JsonValueKind.Array || balancers.GetArrayLength() != 1 || !profile.TryGetProperty("observatory", out var observatory)) throw Fault();
    var balancer = balancers[0];
    if (balancer.ValueKind != JsonValueKind.Object || observatory.ValueKind != JsonValueKind.Object) throw Fault();
    var strategy = balancer.GetProperty("strategy");
    if (strategy.ValueKind != JsonValueKind.Object || strategy.GetProperty("type").GetString() != "leastPing") throw Fault();
    var prefixes = Strings(balancer.GetProperty("selector"));
    var subject = Strings(observatory.GetProperty("subjectSelector"));
    if (prefixes.Length == 0 || !prefixes.SequenceEqual(subject) || candidates.Count is < 1 or > MaxCandidates || candidates.Select(c => c.Tag).Distinct(StringComparer.Ordinal).Count() != candidates.Count || candidates.Any(c => c.Tag.Length == 0 || !prefixes.Any(prefix => c.Tag.StartsWith(prefix, StringComparison.Ordinal)))) throw Fault();
    var tag = balancer.GetProperty("tag").GetString();
    // Without fallbackTag the first candidate is the fallback. A fallbackTag naming no candidate
    // leaves the index at -1 and faults below.
    var fallback = balancer.TryGetProperty("fallbackTag", out var fallbackTag) ? fallbackTag.GetString() : candidates[0].Tag;
    var fallbackIndex = candidates.ToList().FindIndex(c => c.Tag == fallback);
    if (fallbackIndex < 0 && !balancer.TryGetProperty("fallbackTag", out _)) fallbackIndex = 0;
    // At least one routing rule must target this balancer, and the following loop refuses rules
    // that target any other balancer.
    if (string.IsNullOrEmpty(tag) || fallbackIndex < 0 || !routing.GetProperty("rules").EnumerateArray().Any(rule => rule.TryGetProperty("balancerTag", out var target) && target.GetString() == tag)) throw Fault();
    foreach (var rule in routing.GetProperty("rules").EnumerateArray()) if (rule.TryGetProperty("balancerTag", out var target) && target.GetString() != tag) throw Fault();
    var intervalText = observatory.GetProperty("probeInterval").GetString() ?? "";
    // Only whole seconds or minutes are understood: "30s" gives 30 and "5m" gives 300. Forms like
    // "1h", "30" or "+30s" give 0, which CheckShape rejects.
    int interval = intervalText.EndsWith('s') && int.TryParse(intervalText[..^1], NumberStyles.None, CultureInfo.InvariantCulture, out var seconds) ? seconds : intervalText.EndsWith('m') && int.TryParse(intervalText[..^1], NumberStyles.None, CultureInfo.InvariantCulture, out var minutes) ? minutes * 60 : 0;
    var wire = new Wire(1, profile.TryGetProperty("remarks", out var remarks) ? remarks.GetString() ?? "Автовыбор" : "Автовыбор", [.. candidates.Select(c => c.Uri)], observatory.GetProperty("probeUrl").GetString() ?? "", interval, observatory.TryGetProperty("enableConcurrency", out var concurrency) && concurrency.GetBoolean(), fallbackIndex);
    var bytes = JsonSerializer.SerializeToUtf8Bytes(wire, Protocol.Json);
    // Decode is run only as validation and its Node is discarded, so every CheckShape and parse
    // failure surfaces here before the link is returned.
    try { var encoded = Prefix + Convert.ToBase64String(bytes); Decode(encoded); return encoded; } finally { CryptographicOperations.ZeroMemory(bytes); }
  }

  /// <summary>
  /// The inverse of Encode: every candidate URI is parsed again and the group must pass CheckShape.
  /// Host and Port are the fallback candidate's, so the same link always gives the same endpoint.
  /// Any fault, whatever its cause, becomes AUTO_PROFILE_UNSUPPORTED.
  /// </summary>
  public static Node Decode(string link)
  {
    if (!link.StartsWith(Prefix, StringComparison.Ordinal) || link.Length > 393216) throw Fault();
    byte[] bytes;
    try { bytes = Convert.FromBase64String(link[Prefix.Length..]); } catch (FormatException) { throw Fault(); }
    try
    {
      var wire = JsonSerializer.Deserialize<Wire>(bytes, Protocol.Json) ?? throw Fault();
      if (wire.Version != 1 || wire.Candidates is null || wire.Candidates.Length is < 1 or > MaxCandidates) throw Fault();
      // Each stored URI is reparsed rather than trusted, and a non-single parse throws
      // InvalidOperationException, which the filter below converts.
      var group = new AutoSelection { Candidates = [.. wire.Candidates.Select(uri => SubscriptionParser.Parse(Encoding.UTF8.GetBytes(uri)).Nodes.Single())], ProbeUrl = wire.ProbeUrl, IntervalSeconds = wire.IntervalSeconds, Concurrent = wire.Concurrent, FallbackIndex = wire.FallbackIndex };
      CheckShape(group);
      var fallback = group.Candidates[group.FallbackIndex];
      var name = Limits.Text(wire.Name, 200);
      // ContentHash depends on the exact link text. Identity depends on candidate identities in
      // order, so reordering candidates yields a different Identity.
      return new Node { Protocol = "auto", Name = name.Length == 0 ? "Автовыбор" : name, Host = fallback.Host, Port = fallback.Port, AutoSelection = group, ContentHash = Node.Hash(link), Identity = Node.Hash("auto\n" + string.Join('\n', group.Candidates.Select(c => c.Identity))) };
    }
    catch (Exception ex) when (ex is ClientFault or JsonException or InvalidOperationException or ArgumentException or NotSupportedException) { throw Fault(); }
    finally { CryptographicOperations.ZeroMemory(bytes); }
  }

  /// <summary>
  /// Accepts an array of 1 to 8 strings, each 1 to 128 characters with no control characters, and
  /// faults otherwise.
  /// </summary>
  private static string[] Strings(JsonElement element) => element.ValueKind != JsonValueKind.Array || element.GetArrayLength() is < 1 or > 8 ? throw Fault() : [.. element.EnumerateArray().Select(e => e.GetString() is { Length: > 0 and <= 128 } value && !value.Any(char.IsControl) ? value : throw Fault())];

  public static CompiledOutbound Compile(Node node)
  {
    var group = node.AutoSelection ?? throw Fault();
    CheckShape(group);
    var outbounds = new System.Text.Json.Nodes.JsonArray();
    for (var i = 0; i < group.Candidates.Count; i++)
    {
      var candidate = group.Candidates[i];
      using var compiled = CoreConfigCompiler.CompileStatic(candidate, true);
      System.Text.Json.Nodes.JsonObject outbound;
      if (candidate.Protocol != "hysteria2")
        outbound = System.Text.Json.Nodes.JsonNode.Parse(compiled.Content.Span)!.AsObject();
      else
      {
        var tlsSettings = new System.Text.Json.Nodes.JsonObject
        {
          ["allowInsecure"] = ConnectionCompatibility.IsInsecureTls(candidate),
        };
        if (candidate.ServerName != "") tlsSettings["serverName"] = candidate.ServerName;
        if (candidate.Fingerprint != "") tlsSettings["fingerprint"] = candidate.Fingerprint;
        // A comma-separated Alpn such as "h3,h2" becomes the array ["h3","h2"].
        if (candidate.Alpn != "") tlsSettings["alpn"] = new System.Text.Json.Nodes.JsonArray([.. candidate.Alpn.Split(',').Select(v => System.Text.Json.Nodes.JsonValue.Create(v))]);
        var streamSettings = new System.Text.Json.Nodes.JsonObject
        {
          ["network"] = "hysteria",
          ["security"] = "tls",
          ["tlsSettings"] = tlsSettings,
          ["hysteriaSettings"] = new System.Text.Json.Nodes.JsonObject
          {
            ["version"] = 2,
            ["auth"] = candidate.Credential,
          },
        };
        if (candidate.Obfs == "salamander")
          streamSettings["finalmask"] = System.Text.Json.JsonSerializer.SerializeToNode(new { udp = new[] { new { type = "salamander", settings = new { password = candidate.ObfsPassword } } } });
        outbound = new System.Text.Json.Nodes.JsonObject
        {
          ["protocol"] = "hysteria",
          ["settings"] = System.Text.Json.JsonSerializer.SerializeToNode(new { version = 2, address = candidate.Host, port = candidate.Port }),
          ["streamSettings"] = streamSettings,
        };
      }
      // Index-based tags must match the "seltenia-auto-" selector and the fallbackTag built from
      // FallbackIndex.
      outbound["tag"] = "seltenia-auto-" + i;
      outbounds.Add(outbound);
    }
    var profile = new System.Text.Json.Nodes.JsonObject { ["outbounds"] = outbounds };
    // The single prefix selector matches every index tag, and all TCP and UDP traffic is routed to
    // the balancer, giving exactly the shape FromXray accepts.
    profile["routing"] = System.Text.Json.JsonSerializer.SerializeToNode(new
    {
      rules = new[] { new { type = "field", network = "tcp,udp", balancerTag = "seltenia-auto" } },
      balancers = new[] { new { tag = "seltenia-auto", selector = new[] { "seltenia-auto-" }, strategy = new { type = "leastPing" }, fallbackTag = "seltenia-auto-" + group.FallbackIndex } },
    });
    profile["observatory"] = System.Text.Json.JsonSerializer.SerializeToNode(new
    {
      subjectSelector = new[] { "seltenia-auto-" },
      probeUrl = group.ProbeUrl,
      probeInterval = group.IntervalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture) + "s",
      enableConcurrency = group.Concurrent,
    });
    var bytes = JsonSerializer.SerializeToUtf8Bytes(profile);
    // The serialized profile is zeroed before faulting because it contains candidate credentials.
    // On success the buffer is handed to CompiledOutbound.
    if (bytes.Length > 60000)
    {
      System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
      throw Fault();
    }
    return new CompiledOutbound("xray", CoreConfigCompiler.XrayVersion, bytes);
  }

  /// <summary>
  /// The JSON payload inside the link. Decode accepts only Version 1.
  /// </summary>
  private sealed record Wire(int Version, string Name, string[] Candidates, string ProbeUrl, int IntervalSeconds, bool Concurrent, int FallbackIndex);
}
