/*
 * Builds a compatibility summary for a node. Protocol, transport, security and mode are mapped
 * onto fixed word lists, the query parameter names are sorted into recognized and unrecognized
 * groups, and the JSON in the "extra" parameter is reduced to the names and value types of its
 * fields. Nodes with an auto selection, and nodes holding an unsupported URI, get a fixed summary
 * without their parameters being inspected. The JSON is parsed under size, depth and field-count
 * limits, and each limit has its own status string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using FenneVio.Contracts;

namespace FenneVio.Core;

internal static class CompatibilityDiagnostics
{
    /// <summary>
    /// Parameter names that are listed by name in the summary; any other name only adds to a count.
    /// Matching is ordinal, so case must match exactly.
    /// </summary>
    private static readonly HashSet<string> QueryVocabulary = new(StringComparer.Ordinal)
    {
        "encryption","security","type","sni","host","path","mode","flow","pbk","sid","fp","alpn",
        "serviceName","authority","multiMode","headerType","spx","extra",
        "allowInsecure","insecure","allow_insecure","obfs","obfs-password","mport","upmbps","downmbps",
        "up","down","hop_interval","pinSHA256","ports",
        "peer","auth","protocol","remarks","name","udp","tfo","congestion","congestion_control",
        "udp_relay_mode","udp_over_stream","zero_rtt_handshake","reduce_rtt","heartbeat","disable_sni",
        "fastOpen","packetEncoding","fragment","padding","mux","plugin",
        "ech","echConfigList","pqv","mldsa65Verify","pcs","pinnedPeerCertSha256","certificate","pinSHA256Cert",
        "password","username","user","pass","method","scy","aid","seed","mtu","publickey","presharedkey",
        "address","reserved","keepalive","idle_timeout","health_check_timeout","permit_without_stream",
        "initial_windows_size","download","upload","support-x25519mlkem768","x_padding_bytes",
    };
    /// <summary>
    /// Top-level field names accepted inside the "extra" JSON object.
    /// </summary>
    private static readonly HashSet<string> ExtraVocabulary = new(StringComparer.Ordinal)
    {
        "host","path","mode","headers","xPaddingBytes","noGRPCHeader","noSSEHeader",
        "scMaxEachPostBytes","scMinPostsIntervalMs","scMaxBufferedPosts","scStreamUpServerSecs","xmux",
        "downloadSettings","extra","xPaddingObfsMode","xPaddingKey","xPaddingHeader","xPaddingPlacement",
        "xPaddingMethod","uplinkHTTPMethod","sessionIDPlacement","sessionIDKey","sessionPlacement","sessionKey",
        "sessionIDTable","sessionIDLength","seqPlacement","seqKey","uplinkDataPlacement","uplinkDataKey",
        "uplinkChunkSize","serverMaxHeaderBytes",
    };
    /// <summary>
    /// Field names accepted inside a top-level "xmux" object of "extra".
    /// </summary>
    private static readonly HashSet<string> XmuxVocabulary = new(StringComparer.Ordinal)
    {
        "maxConcurrency","maxConnections","cMaxReuseTimes",
        "hMaxRequestTimes","hMaxReusableSecs","hKeepAlivePeriod",
    };

    public static CompatibilityView Describe(Node node)
    {
        // The auto check comes first, so an auto node is never classified as unsupported.
        if (node.AutoSelection is not null)
                return new("connection", "auto", "leastPing", "mixed", "auto",
                [],
                [],
                0, new("absent", [], 0, false));
            if (node.UnsupportedUri.Length > 0)
                    return new("unclassified", "unclassified", "not_applicable", "not_applicable",
                    "not_applicable", [], [], 0, new("not_inspected", [], 0, false));
        // Only names in the vocabulary are listed, in ordinal order. Names outside it are counted
        // further down, and unknown "extra" fields are counted separately from these.
        var keys = node.Parameters.Keys.Where(QueryVocabulary.Contains).Order(StringComparer.Ordinal).ToArray();
        return new(
            "connection",
            Label(node.Protocol, "vless","vmess","trojan","shadowsocks","hysteria2","tuic","anytls","wireguard","socks","http"),
            Label(node.Transport, "tcp","raw","ws","grpc","httpupgrade","xhttp","kcp","quic","udp"),
            Label(node.Security, "tls","reality","none"),
            Label(node.Mode, "auto","stream-one","stream-up","packet-up","multi","gun"),
            keys,
            [.. keys.Where(k => !SubscriptionParser.IsKnownParameter(node.Protocol, k))],
            node.Parameters.Keys.Count(k => !QueryVocabulary.Contains(k)),
            Extra(node.Parameters.GetValueOrDefault("extra")));
    }
            /// <summary>
            /// An empty value yields "default" and a listed value is returned unchanged; any other
            /// value becomes "unrecognized". For example "ws" stays "ws", while "WS" becomes
            /// "unrecognized" because the match is ordinal.
            /// </summary>
            private static string Label(string value, params string[] vocabulary)
            => value.Length == 0 ? "default" : vocabulary.Contains(value,StringComparer.Ordinal) ? value : "unrecognized";
        private static ExtraShapeView Extra(string? input)
    {
        if (input is null) return new("absent", [], 0, false);
        // The limit counts UTF-16 characters, not bytes.
        if (input.Length > 8192) return new("size_limit", [], 0, false);
        try
        {
            // Nesting deeper than 8 throws JsonException, which is reported as
            // "invalid_or_too_deep".
            using var document = JsonDocument.Parse(input,new() { MaxDepth=8});
                if (document.RootElement.ValueKind!=JsonValueKind.Object)
                    return new("non_object",[],0,false);
            var fields=new List<ExtraFieldView>();var unknown=0;var duplicate=false;
            // Walks one object. It returns false as soon as that object has more than 32
            // properties, counting duplicate and unknown names toward the 32. Names not in the
            // vocabulary are only counted and are never descended into.
            bool Walk(JsonElement element,HashSet<string> vocab,string prefix)
            {
                var seen=new HashSet<string>(StringComparer.Ordinal);
                var count=0;
                foreach(var property in element.EnumerateObject())
                {
                    if(++count>32)
                        return false;
                    if(!seen.Add(property.Name))
                        duplicate=true;
                    if(!vocab.Contains(property.Name)){unknown++;continue;}
                    fields.Add(new(prefix+property.Name,property.Value.ValueKind switch{JsonValueKind.Object=>"object",JsonValueKind.Array=>"array",JsonValueKind.String=>"string",JsonValueKind.Number=>"number",JsonValueKind.True or JsonValueKind.False=>"boolean",_=>"null"}));
                    // Only the top-level "xmux" field is descended into. A non-object "xmux" is
                    // still recorded with its type but is not walked.
                    if(prefix.Length==0&&property.Name=="xmux")
                    {
                        if(property.Value.ValueKind==JsonValueKind.Object&&!Walk(property.Value,XmuxVocabulary,"xmux."))
                            return false;
                    }
                }
                return true;
            }
            // If any level is over the limit, every field collected so far is discarded.
            if(!Walk(document.RootElement,ExtraVocabulary,""))
                return new("field_limit",[],0,false);
            // The second ordering by type keeps the output stable when a duplicate name appears
            // with different value types.
            return new("object",[.. fields.OrderBy(f=>f.Name,StringComparer.Ordinal).ThenBy(f=>f.Type,StringComparer.Ordinal)],unknown,duplicate);
        }
        catch (JsonException) { return new("invalid_or_too_deep", [], 0, false); }
    }
    }
