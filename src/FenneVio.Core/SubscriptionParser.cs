/*
 * Turns a subscription body, given as bytes plus optional HTTP headers, into a ParsedSubscription
 * holding nodes, metadata, routing, local state and a notice. Parse decodes strict UTF-8 and
 * merges recognised '#' comment metadata into a copy of the headers. It sends JSON or YAML-like
 * text to the manifest or config readers, and Base64-decodes the body when no line holds "://".
 * Each remaining line goes to the routing reader, the auto-selection codec, or ParseNode.
 * ParseNode dispatches by scheme to ParseVmess, ParseShadowsocks or ParseStandardUri, which use
 * Query and CanonicalQueryKey and end in FinalizeNode. ScrubMetadata runs last so that secrets
 * found in any node are removed from the metadata and from every node name.
 */
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using FenneVio.Contracts;

namespace FenneVio.Core;

public static partial class SubscriptionParser
{
    /// <summary>
    /// Strict decoder: passing true as the second argument makes invalid byte sequences throw
    /// DecoderFallbackException, which Parse and DecodeBase64 turn into client faults instead of
    /// silently inserting replacement characters.
    /// </summary>
    static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// Parameter names recognised for vless, vmess and trojan links. The ordinal comparer makes
    /// lookups case-sensitive, so "SNI" is not found here and instead reaches the lower-cased alias
    /// table in CanonicalQueryKey.
    /// </summary>
    static readonly HashSet<string> StreamKeys = new(StringComparer.Ordinal)
    {
        "encryption","security","type","sni","host","path","mode","flow","pbk","sid","fp",
        "alpn","serviceName","authority","multiMode","headerType","spx","extra","allowInsecure",
        "insecure","allow_insecure","support-x25519mlkem768","x_padding_bytes","pqv","ech","pcs",
        "vcn","seed","scy","aid","idle_timeout","health_check_timeout","permit_without_stream",
        "initial_windows_size","udp","tfo","packetEncoding"
    };
    /// <summary>
    /// Each per-protocol set below is consulted only through IsKnownParameter, keyed by the
    /// normalised protocol name rather than the scheme alias, so "hy2" links use HyKeys and "wg"
    /// links use WgKeys.
    /// </summary>
    static readonly HashSet<string> HyKeys = new(StringComparer.Ordinal)
    {
        "sni","insecure","allowInsecure","allow_insecure","obfs","obfs-password","alpn","mport",
        "upmbps","downmbps","hop_interval","pinSHA256","security","fp","fastOpen"
    };
    static readonly HashSet<string> TuicKeys = new(StringComparer.Ordinal)
    {
        "sni","alpn","congestion_control","udp_relay_mode","udp_over_stream","zero_rtt_handshake",
        "heartbeat","disable_sni","allowInsecure","insecure","allow_insecure","password"
    };
    static readonly HashSet<string> AnyTlsKeys = new(StringComparer.Ordinal)
    {
        "sni","alpn","fp","insecure","allowInsecure","allow_insecure","idle_session_check_interval",
        "idle_session_timeout","min_idle_session"
    };
    static readonly HashSet<string> SsKeys = new(StringComparer.Ordinal)
        { "method","plugin","udp","tfo" };
    static readonly HashSet<string> WgKeys = new(StringComparer.Ordinal)
        { "publickey","presharedkey","address","mtu","reserved","keepalive" };
    static readonly HashSet<string> ProxyKeys = new(StringComparer.Ordinal)
        { "user","pass","sni","allowInsecure","insecure","security","pcs","vcn" };
    /// <summary>
    /// Keys for which Query tolerates a repeated parameter when one of the two values is empty; any
    /// other conflicting duplicate is refused.
    /// </summary>
    static readonly HashSet<string> EmptyPlaceholderSafeKeys = new(StringComparer.Ordinal)
    {
        "host","path","fp","alpn","flow","mode","serviceName","authority",
        "sid","spx","headerType","extra","seed"
    };
    /// <summary>
    /// Maps a normalised protocol to its key set; any other protocol string yields false.
    /// CanonicalQueryKey returns a key unchanged whenever this is true.
    /// </summary>
    internal static bool IsKnownParameter(string protocol,string key)=>protocol switch{
        "vless" or "vmess" or "trojan"=>StreamKeys.Contains(key),"hysteria2"=>HyKeys.Contains(key),
        "tuic"=>TuicKeys.Contains(key),"anytls"=>AnyTlsKeys.Contains(key),"shadowsocks"=>SsKeys.Contains(key),
        "wireguard"=>WgKeys.Contains(key),"socks" or "http"=>ProxyKeys.Contains(key),_=>false};
    /// <summary>
    /// Reads one subscription response or pasted text: strict UTF-8, display comments over the
    /// headers, the routing header, a raw config or manifest, else a URI list (Base64 when no line
    /// holds "://"). Routing links go to SubscriptionRoutingReader and auto-selection links to
    /// AutoSelectionCodec. Lines of an unsupported scheme are kept as blocked entries when
    /// preserveUnsupportedUris is set and refuse the whole import otherwise.
    /// </summary>
    public static ParsedSubscription Parse(byte[] body,IReadOnlyDictionary<string,string>? headers=null,bool preserveUnsupportedUris=false)
    {
        string text;
        // Trim removes a leading or trailing U+FEFF and surrounding whitespace, so a body saved
        // with a byte-order mark still starts with '{' or a scheme. Invalid UTF-8 stops the import
        // here.
        try{text=StrictUtf8.GetString(body).Trim('\uFEFF',' ','\r','\n','\t');}
        catch(DecoderFallbackException){throw Fault("INVALID_UTF8","Подписка должна быть в кодировке UTF-8.");}
        // Case-insensitive copy, so the caller's dictionary is never modified. Comment metadata is
        // added with TryAdd, so a real HTTP header of the same name wins over a body comment.
        var merged=new Dictionary<string,string>(headers??new Dictionary<string,string>(),StringComparer.OrdinalIgnoreCase);
        // Comments are read before any Base64 decoding because the raw body may carry them next to
        // an encoded block. The second call, after decoding, can only add keys that are still
        // missing.
        ReadDisplayComments(text,merged);
        var notice=false;
        // JSON, YAML markers or a leading "key:" line route to the config readers.
        // ConfigOrManifest returns a URI list as text, so the rest of Parse treats every format
        // the same way.
        if(text.StartsWith('{')||IsRawConfig(text))text=ConfigOrManifest(text,ref notice);
        else if(WithoutComments(text) is var uncommented&&!uncommented.Contains("://",StringComparison.Ordinal))
        {
            // Comment lines are removed before decoding so that '#' metadata lines are not fed
            // into the Base64 decoder together with the payload.
            text=DecodeBase64(uncommented).Trim('\uFEFF',' ','\r','\n','\t');
            ReadDisplayComments(text,merged);
            // A decoded body can itself be a config or manifest, so the same dispatch is applied
            // once more, but no further Base64 layer is tried.
            if(text.StartsWith('{')||IsRawConfig(text))text=ConfigOrManifest(text,ref notice);
        }
        // Metadata is read only after both comment passes, so comments found inside a Base64
        // payload are included.
        var parsed=new ParsedSubscription{Metadata=ReadMetadata(merged)};
        // A routing header is read before any body lines, tagged with the source "header"; routing
        // lines in the body are read later with the reader's default source.
        if(merged.TryGetValue("routing",out var routing)&&routing.Trim().Length>0)SubscriptionRoutingReader.Read(routing.Trim(),parsed,"header");
        var unsupported=new List<string>();string? code=null;
        // WithoutComments runs again here to split on CR or LF, trim lines, drop blank and '#'
        // lines, and enforce the per-line length limit on the final text.
        foreach(var line in WithoutComments(text).Split('\n',StringSplitOptions.RemoveEmptyEntries))
        {
            // Routing and auto-selection lines are checked before ParseNode, so they never reach
            // its scheme dispatch.
            if(SubscriptionRoutingReader.Recognizes(line)){SubscriptionRoutingReader.Read(line,parsed);continue;}
            if(line.StartsWith(AutoSelectionCodec.Prefix,StringComparison.Ordinal)){parsed.Nodes.Add(AutoSelectionCodec.Decode(line));continue;}
            // Only the two unsupported-scheme codes are caught; any other ClientFault, such as a
            // bad port or a duplicate parameter, propagates and fails the whole import.
            try{parsed.Nodes.Add(ParseNode(line));}
            catch(ClientFault fault) when(fault.Code is "PROTOCOL_UNSUPPORTED" or "HYSTERIA1_UNSUPPORTED")
            {
                // code keeps the first unsupported code seen, so a mixed list reports the code of
                // its earliest offending line.
                unsupported.Add(line);code??=fault.Code;
                // The label comes from the text before the first colon only when that colon sits
                // within the first 32 characters; otherwise SafeLabel receives null. ContentHash
                // and Identity both hash the full line, so repeated copies of one line share an
                // identity.
                var colon=line.IndexOf(':');
                if(preserveUnsupportedUris)parsed.Nodes.Add(new Node{Name="Нераспознанная запись · "+SubscriptionDiagnostics.SafeLabel(colon>0&&colon<=32?line[..colon]:null),UnsupportedUri=line,
                    ContentHash=Node.Hash(line),Identity=Node.Hash(line),Issues=[new IssueView(fault.Code,"scheme",fault.Message)]});
            }
        }
        // An auto-selection link counts once per candidate, as the vault's total does.
        if(parsed.Nodes.Sum(n=>n.AutoSelection?.Candidates.Count??1)>2048)throw Fault("NODE_LIMIT","Подписка содержит слишком много узлов.");
        // Without preserveUnsupportedUris any single unsupported line refuses the import. code is
        // non-null here because it is set whenever a line is added to unsupported.
        if(unsupported.Count>0&&!preserveUnsupportedUris)throw SubscriptionDiagnostics.UriList([.. unsupported],code!);
        // This cap can only trigger when unsupported entries are preserved, because the previous
        // check throws first otherwise. The node-count limit above already counted those preserved
        // entries.
        if(unsupported.Count>256)throw Fault("COMPATIBILITY_LIMIT","Слишком много нераспознанных записей.");
        // State is computed only after all nodes, including preserved unsupported entries, are
        // collected.
        parsed.State=SubscriptionManager.LocalState(parsed.Nodes);
        var notices=new List<string>();
        // The config notice comes first, then the compatibility notice, joined with a single
        // space; with neither, Notice stays null.
        if(notice)notices.Add(ConfigSubscriptionReader.Notice);
        if(unsupported.Count>0)notices.Add(SubscriptionDiagnostics.CompatibilityNotice([.. unsupported],unsupported.Count));
        parsed.Notice=notices.Count>0?string.Join(' ',notices):null;
        // Scrubbing runs after every node exists, so a secret from any node is hidden in the
        // title, the announcement and all node names, not only its own.
        ScrubMetadata(parsed);
        return parsed;
    }
    /// <summary>
    /// A manifest is {"kind":"subscription","version":1,"links":[...]}: its links are read as the
    /// lines of a URI list. Other fields, kinds or versions are refused.
    /// </summary>
    static string ParseManifest(string text)
    {
        // MaxDepth 16 limits nesting. RequireUnique checks only the root object, because
        // JsonDocument itself accepts repeated property names.
        using var doc=JsonDocument.Parse(text,new JsonDocumentOptions{MaxDepth=16});
        var root=doc.RootElement;RequireUnique(root);
        // The caller invokes this only when "kind" exists, so GetProperty cannot miss here. Any
        // extra top-level field, or a kind other than the string "subscription", is refused.
        if(root.EnumerateObject().Any(p=>p.Name is not ("kind" or "version" or "links"))||root.GetProperty("kind").ValueKind!=JsonValueKind.String||root.GetProperty("kind").GetString()!="subscription")
            throw Fault("CONFIG_UNSUPPORTED","Неизвестный формат manifest.");
        // The version must be a JSON number readable as the Int32 value 1; a string "1" is
        // refused.
        if(!root.TryGetProperty("version",out var version)||version.ValueKind!=JsonValueKind.Number||!version.TryGetInt32(out var number)||number!=1)
            throw Fault("MANIFEST_VERSION","Версия manifest не поддерживается.");
        if(!root.TryGetProperty("links",out var links)||links.ValueKind!=JsonValueKind.Array||links.EnumerateArray().Any(l=>l.ValueKind!=JsonValueKind.String))
            throw Fault("CONFIG_SHAPE","Manifest должен содержать список ссылок.");
        // Links become newline-separated lines and are then parsed like any URI list; an empty
        // array produces text with no lines and therefore no nodes.
        return string.Join('\n',links.EnumerateArray().Select(l=>l.GetString()));
    }
    static string WithoutComments(string text){
        // Splitting on both CR and LF with RemoveEmptyEntries and TrimEntries also handles CRLF
        // endings and indented lines.
        var lines=text.Split(['\n','\r'],StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries);
        // Only lines holding "://" are length-checked. For example, a 20 KiB node URI faults,
        // while a long Base64 blob without "://", a routing line or an auto-selection line does
        // not.
        if(lines.Any(line=>line.Length>16 * 1024 && line.Contains("://",StringComparison.Ordinal) &&
            !SubscriptionRoutingReader.Recognizes(line) && !line.StartsWith(AutoSelectionCodec.Prefix,StringComparison.Ordinal))) throw Fault("LINE_LIMIT","Одна строка подписки слишком длинная.");
        // Comment lines are dropped after trimming, so an indented "#" line is also removed.
        return string.Join('\n',lines.Where(line=>!line.StartsWith('#')));
    }
    static bool IsRawConfig(string text)=>text.StartsWith('[')||text.StartsWith("%YAML",StringComparison.Ordinal)||
        text.StartsWith("---",StringComparison.Ordinal)||YamlField().IsMatch(text)||
        (text.StartsWith('#')&&text.Split('\n').Any(line=>YamlField().IsMatch(line.TrimStart())));
    static string ConfigOrManifest(string text,ref bool notice)
    {
        // A text starting with '{' that parses is a JSON object, so TryGetProperty is safe to call
        // on its root.
        if(text.StartsWith('{'))
        {
            try
            {
                using var doc=JsonDocument.Parse(text,new JsonDocumentOptions{MaxDepth=16});
                // A top-level "kind" field marks a manifest. This path returns without setting
                // notice, because links from a manifest are treated as a plain URI list.
                if(doc.RootElement.TryGetProperty("kind",out _))return ParseManifest(text);
                // Sing-box is detected by an outbound object that has "type" but no "protocol".
                // For example, {"outbounds":[{"type":"vless"}]} goes to SingBox, while
                // {"outbounds":[{"protocol":"vless"}]} falls through to Xray.
                if(doc.RootElement.TryGetProperty("outbounds",out var outbounds)&&
                    outbounds.ValueKind==JsonValueKind.Array&&outbounds.EnumerateArray().Any(o=>
                    o.ValueKind==JsonValueKind.Object&&o.TryGetProperty("type",out _)&&
                    !o.TryGetProperty("protocol",out _)))
                {notice=true;return ConfigSubscriptionReader.SingBox(text);}
            }
            catch(JsonException){throw Fault("CONFIG_PARSE","Некорректный JSON профиль.");}
        }
        // Every path that reaches this line sets the notice: JSON objects and arrays go to the
        // Xray reader, and all other text goes to the Mihomo reader.
        notice=true;
        return text.StartsWith('{')||text.StartsWith('[')?ConfigSubscriptionReader.Xray(text):ConfigSubscriptionReader.Mihomo(text);
    }
    static void RequireUnique(JsonElement element)
    {
        var names=new HashSet<string>(StringComparer.Ordinal);
        // Duplicate names are compared ordinally, so "Kind" and "kind" count as different fields.
        foreach(var property in element.EnumerateObject()) if(!names.Add(property.Name)) throw Fault("DUPLICATE_FIELD","Повторяющееся поле manifest.");
    }
    public static string DecodeBase64(string input)
    {
        // Whitespace is stripped and the URL-safe characters '-' and '_' are mapped to '+' and
        // '/', so both Base64 alphabets are accepted.
        var normalized=new string(input.Where(c=>!char.IsWhiteSpace(c)).ToArray()).Replace('-','+').Replace('_','/');
        if(normalized.Length>4 * 1024 * 1024) throw Fault("BODY_LIMIT","Base64 превышает лимит.");
        // Missing padding is restored. For example, 10 characters get (4-2)%4 = 2 '=' and 12 get
        // none. A length of 4n+1 cannot be repaired and ends as BASE64_INVALID.
        normalized+=new string('=',(4-normalized.Length%4)%4);
        try
        {
            var bytes=Convert.FromBase64String(normalized);
            // This BODY_LIMIT fault escapes the catch below because the filter matches only
            // FormatException and DecoderFallbackException.
            if(bytes.Length>2 * 1024 * 1024) throw Fault("BODY_LIMIT","Декодированный ответ превышает лимит.");
            return StrictUtf8.GetString(bytes);
        }
        catch(Exception ex) when(ex is FormatException or DecoderFallbackException)
        {throw Fault("BASE64_INVALID","Не удалось разобрать URI-список/Base64.");}
    }
    static Node ParseNode(string line)
    {
        // Every '%' must start a two-hex-digit escape. For example, "a%2Fb" passes and "a%zz" is
        // refused, before any call to Uri.UnescapeDataString.
        if(BadPercent().IsMatch(line)) throw Fault("URI_INVALID","Некорректная URI-строка в подписке.");
        var schemeEnd=line.IndexOf("://",StringComparison.Ordinal);
        if(schemeEnd<=0 || schemeEnd>32) throw Fault("URI_INVALID","Некорректная URI-строка в подписке.");
        var scheme=line[..schemeEnd].ToLowerInvariant();
        return scheme switch
        {
            "vless" or "socks" or "trojan" or "anytls" or "socks5" or "hysteria2" or "wireguard" or "hy2" or "tuic" or "wg" or "seltenia-http"=>ParseStandardUri(line,scheme),
            "vmess"=>ParseVmess(line),
            "ss"=>ParseShadowsocks(line),
            "hysteria"=>throw Fault("HYSTERIA1_UNSUPPORTED","Hysteria 1 отличается от Hysteria 2 и не поддерживается."),
            _=>throw Fault("PROTOCOL_UNSUPPORTED","Подписка содержит неподдерживаемый протокол.")
        };
    }
    static Node ParseVmess(string line)
    {
        var rest=line["vmess://".Length..].Trim();
        // A vmess link containing '@' is read as a standard URI unless it starts with the prefix
        // checked here. Otherwise the part before '#' is Base64 JSON and the part after it is a
        // URL-escaped fallback name.
        if(rest.Contains('@') && !rest.StartsWith("eyJ",StringComparison.Ordinal))
            return ParseStandardUri(line,"vmess");
        var hash=rest.IndexOf('#');
        var fragmentName=hash>=0 ? Uri.UnescapeDataString(rest[(hash+1)..]) : "";
        var json=DecodeBase64(hash>=0?rest[..hash]:rest).Trim('\uFEFF',' ','\r','\n','\t');
        try
        {
            using var doc=JsonDocument.Parse(json,new JsonDocumentOptions{MaxDepth=8});
            var root=doc.RootElement;
            // Only a JSON object is accepted; an array or scalar root is URI_INVALID.
            if(root.ValueKind!=JsonValueKind.Object)throw Fault("URI_INVALID","Некорректная VMess-ссылка.");
            // Reads a field as text. Strings are returned as-is, numbers as raw JSON text, and
            // booleans as "true" or "false"; missing fields and other kinds give the fallback. For
            // example, {"port":443} and {"port":"443"} both yield "443".
            string S(string key,string fallback="")
            {
                if(!root.TryGetProperty(key,out var value))return fallback;
                return value.ValueKind==JsonValueKind.String?value.GetString()??"":
                    value.ValueKind==JsonValueKind.Number?value.GetRawText():
                    value.ValueKind is JsonValueKind.True or JsonValueKind.False?value.GetBoolean()?"true":"false":fallback;
            }
            // Surrounding brackets are removed, so an IPv6 address given as "[::1]" is stored
            // bare.
            var server=S("add").Trim().Trim('[',']');
            if(server.Length==0||server.Any(char.IsControl))throw Fault("URI_INVALID","VMess: отсутствует адрес сервера.");
            // NumberStyles.None refuses signs, spaces and decimals. For example, "443" passes,
            // while " 443" and "443.0" give PORT_INVALID.
            if(!int.TryParse(S("port"),NumberStyles.None,CultureInfo.InvariantCulture,out var port)||port<1||port>65_535)
                throw Fault("PORT_INVALID","Нужен порт от 1 до 65535.");
            var id=NormalizeUuidOrId(S("id"));
            var transport=NormalizeTransport(S("net","tcp"));
            var fakeType=S("type","none");
            // Only "tls" and "reality", in any case, are kept; every other value, including an
            // empty one, becomes "none".
            var tls=S("tls").ToLowerInvariant()=="tls"?"tls":S("tls").ToLowerInvariant()=="reality"?"reality":"none";
            var path=S("path");
            var host=S("host");
            var sni=S("sni");
            var alpn=S("alpn");
            var fp=S("fp");
            var scy=S("scy","auto");if(string.IsNullOrEmpty(scy))scy="auto";
            // type, security and scy are always present, so later stages can read them without a
            // default.
            var p=new Dictionary<string,string>(StringComparer.Ordinal)
            {
                ["type"]=transport,["security"]=tls,["scy"]=scy
            };
            if(host!="")p["host"]=host;
            // For gRPC the path field is the service name. It is stored as serviceName, Node.Path
            // is left empty, and type "multi" in any case enables multiMode.
            if(transport=="grpc")
            {
                if(path!="")p["serviceName"]=path;
                if(fakeType.Equals("multi",StringComparison.OrdinalIgnoreCase))p["multiMode"]="true";
            }
            else
            {
                if(path!="")p["path"]=path;
                if(fakeType!=""&&fakeType!="none")p["headerType"]=fakeType;
            }
            if(sni!="")p["sni"]=sni;
            if(alpn!="")p["alpn"]=alpn;
            if(fp!="")p["fp"]=fp;
            // aid is stored only when it is non-empty and not "0".
            var aid=S("aid");if(aid is{Length:>0}&&aid!="0")p["aid"]=aid;
            // Either "allowInsecure" or "insecure" being true in the JSON is recorded under the
            // single key allowInsecure.
            if(ConnectionCompatibility.IsTrue(S("allowInsecure"))||ConnectionCompatibility.IsTrue(S("insecure")))
                p["allowInsecure"]="true";
            // "ps" wins over the '#' fragment name, and a missing name falls back to a protocol
            // label.
            var name=Limits.Text(S("ps",fragmentName),200);if(string.IsNullOrEmpty(name))name="Узел VMESS";
            return FinalizeNode(new Node
            {
                Protocol="vmess",Host=server,Port=port,Credential=id,Name=name,
                Transport=transport,Security=tls,ServerName=sni,HttpHost=host,
                Path=transport=="grpc"?"":path,Fingerprint=fp,Alpn=alpn,Parameters=p,
                ContentHash=Node.Hash(line)
            });
        }
        catch(ClientFault){throw;}
        catch(JsonException){throw Fault("URI_INVALID","Некорректная VMess JSON-ссылка.");}
    }
    static Node ParseShadowsocks(string line)
    {
        // Two layouts are handled: userinfo@host:port with optional ?query and #name, and a Base64
        // block that decodes to method:password@host:port.
        var body=line[("ss://".Length)..];
        string name="";
        var hash=body.IndexOf('#');
        // The fragment is cut before the query and the '@', so a '#' in the name cannot be
        // mistaken for part of the server.
        if(hash>=0){name=Limits.Text(Uri.UnescapeDataString(body[(hash+1)..]),200);body=body[..hash];}
        string query="";
        var question=body.IndexOf('?');
        if(question>=0){query=body[question..];body=body[..question];}
        string method,password,server;
        // The last '@' is used, so a password containing '@' stays intact in the credential part.
        var at=body.LastIndexOf('@');
        if(at>=0)
        {
            var credential=body[..at];
            server=body[(at+1)..].TrimEnd('/');
            // Userinfo with a ':' is read as URL-escaped method:password; without one it is
            // Base64-decoded first.
            var decoded=credential.Contains(':') ? Uri.UnescapeDataString(credential) : DecodeBase64(credential);
            var separator=decoded.IndexOf(':');
            if(separator<=0)throw Fault("CREDENTIAL_INVALID","Shadowsocks требует method:password.");
            // Only the first ':' splits, so a password may itself contain ':'. For example,
            // "aes-256-gcm:p:q" gives the method "aes-256-gcm" and the password "p:q".
            method=decoded[..separator].Trim();password=decoded[(separator+1)..];
        }
        else
        {
            // Legacy form: the whole body is decoded, and the decoded text must hold '@' after at
            // least one character.
            var decoded=DecodeBase64(body.TrimEnd('/'));
            var userinfoAt=decoded.LastIndexOf('@');
            if(userinfoAt<=0)throw Fault("URI_INVALID","Некорректная Shadowsocks-ссылка.");
            var credential=decoded[..userinfoAt];
            server=decoded[(userinfoAt+1)..].TrimEnd('/');
            var separator=credential.IndexOf(':');
            if(separator<=0)throw Fault("CREDENTIAL_INVALID","Shadowsocks требует method:password.");
            method=credential[..separator].Trim();password=credential[(separator+1)..];
        }
        var (host,port)=ParseHostPort(server);
        // Both method and password must be non-empty and free of control characters; the password
        // may be up to 4096 characters and the method up to 64.
        if(password.Length>4096 || password.Length==0 || password.Any(char.IsControl) ||
            method.Length>64 || method.Length==0 || method.Any(char.IsControl))
            throw Fault("CREDENTIAL_INVALID","Некорректные данные авторизации Shadowsocks.");
        var parameters=query.Length>0 ? Query(query,"shadowsocks") : new Dictionary<string,string>(StringComparer.Ordinal);
        // The method from userinfo overwrites any "method" query parameter and is stored
        // lower-cased.
        parameters["method"]=method.ToLowerInvariant();
        if(string.IsNullOrEmpty(name))name="Узел SS";
        return FinalizeNode(new Node
        {
            Protocol="shadowsocks",Host=host,Port=port,Credential=password,Name=name,
            Transport="tcp",Security="none",Parameters=parameters,ContentHash=Node.Hash(line)
        });
    }
    static Node ParseStandardUri(string line,string scheme)
    {
        // BadPercent is checked again because ParseVmess calls this method directly. A URI without
        // a host is refused.
        if(BadPercent().IsMatch(line)||!Uri.TryCreate(line,UriKind.Absolute,out var uri)||string.IsNullOrEmpty(uri.Host))
            throw Fault("URI_INVALID","Некорректная URI-строка в подписке.");
        if(!string.IsNullOrEmpty(uri.AbsolutePath)&&uri.AbsolutePath!="/")
            throw Fault("URI_PATH","Параметр транспорта должен находиться в query, а не в endpoint path.");
        var protocol=scheme switch{"hy2"=>"hysteria2","wg"=>"wireguard","socks5"=>"socks","seltenia-http"=>"http",_=>scheme};
        var fallbackPort=protocol switch{"hysteria2" or "tuic" or "anytls" or "trojan"=>443,"socks"=>1080,"http"=>8080,_=>-1};
        var port=uri.Port<0?fallbackPort:uri.Port;
        if(port<1||port>65_535)throw Fault("PORT_INVALID","Нужен порт от 1 до 65535.");
        var userinfo=uri.UserInfo;
        // The query is parsed before the credentials, so the TUIC password and the proxy user can
        // be written into the same dictionary.
        var q=Query(uri.Query,protocol);
        string credential;
        if(protocol=="tuic")
        {
            // TUIC userinfo is uuid:password; the uuid is normalised, and the password is kept in
            // q["password"] rather than in Credential.
            var sep=userinfo.IndexOf(':');
            if(sep<=0)throw Fault("CREDENTIAL_INVALID","TUIC требует uuid:password.");
            credential=NormalizeUuidOrId(Uri.UnescapeDataString(userinfo[..sep]));
            var pass=Uri.UnescapeDataString(userinfo[(sep+1)..]);
            if(pass.Length>4096||pass.Any(char.IsControl))throw Fault("CREDENTIAL_INVALID","Некорректный пароль TUIC.");
            q["password"]=pass;
        }
        else if(protocol=="socks"||protocol=="http")
        {
            // SOCKS supports RFC username:password and the common single-field
            // Base64/password-only forms. HTTP allows absent credentials.
            credential="";
            if(userinfo.Length>0)
            {
                // Uri.UserInfo is still escaped, so the split happens before unescaping, and an
                // escaped "%3A" in the user name does not split. A single field without ':' is
                // tried as Base64 "user:pass"; if that fails, it becomes the user with an empty
                // credential.
                var raw=userinfo.Contains(':')?userinfo:TryDecodeBase64UserPass(userinfo)??userinfo;
                var sep=raw.IndexOf(':');
                if(sep>=0){q["user"]=Uri.UnescapeDataString(raw[..sep]);credential=Uri.UnescapeDataString(raw[(sep+1)..]);}
                else q["user"]=Uri.UnescapeDataString(raw);
            }
        }
        else
        {
            // Every other protocol needs a non-empty credential; vless and vmess credentials are
            // normalised to canonical UUID text when they parse as a GUID.
            credential=Uri.UnescapeDataString(userinfo);
            if(credential.Length>4096||credential.Length==0||credential.Any(char.IsControl))
                throw Fault("CREDENTIAL_INVALID","Отсутствуют или некорректны данные авторизации.");
            if(protocol=="vless"||protocol=="vmess")credential=NormalizeUuidOrId(credential);
        }
        // IdnHost gives the ASCII form of an international host name, and brackets are trimmed
        // from IPv6 literals.
        var host=uri.IdnHost.Trim('[',']');
        var name=Limits.Text(Uri.UnescapeDataString(uri.Fragment.TrimStart('#')),200);
        if(string.IsNullOrEmpty(name))name="Узел "+protocol.ToUpperInvariant();
        var hasExplicitSecurity=q.ContainsKey("security");
        // Security defaults: hysteria2, tuic and anytls are always tls; trojan defaults to tls;
        // vless and vmess default to none; http is tls only for "tls". Other trojan, vless or
        // vmess values such as "reality" are kept lower-cased.
        var security=protocol switch
        {
            "hysteria2" or "tuic" or "anytls"=>"tls",
            "trojan"=>q.GetValueOrDefault("security","tls").ToLowerInvariant() is var v&&v==""?"tls":v,
            "vless" or "vmess"=>q.GetValueOrDefault("security","none").ToLowerInvariant() is var v&&v==""?"none":v,
            "http"=>q.GetValueOrDefault("security","none").ToLowerInvariant()=="tls"?"tls":"none",
            _=>"none"
        };
        var transport=protocol switch
        {
            "hysteria2" or "tuic"=>"quic",
            "wireguard"=>"udp",
            "anytls" or "socks" or "http"=>"tcp",
            _=>NormalizeTransport(q.GetValueOrDefault("type","tcp"))
        };
        // For example, a trojan link with no query ends with Parameters holding type=tcp and
        // security=tls.
        if(protocol=="vless" || protocol=="vmess" || protocol=="trojan")
        {
            // Omitted parameters in a copied share URI mean Xray defaults, not
            // "ignored". Canonicalize them before candidates/imports run.
            q["type"]=transport;
            q["security"]=security;
        }
        // Parameters is the same dictionary as q, so it also carries the TUIC password, the proxy
        // user and the canonicalised type and security.
        var node=new Node
        {
            Protocol=protocol,Host=host,Port=port,Credential=credential,Name=name,
            Transport=transport,Security=security,ServerName=q.GetValueOrDefault("sni",""),
            HttpHost=q.GetValueOrDefault("host",""),Path=q.GetValueOrDefault("path",""),
            Mode=q.GetValueOrDefault("mode",""),Flow=q.GetValueOrDefault("flow",""),
            RealityPublicKey=q.GetValueOrDefault("pbk",""),ShortId=q.GetValueOrDefault("sid",""),
            Fingerprint=q.GetValueOrDefault("fp",""),Alpn=q.GetValueOrDefault("alpn",""),
            Obfs=q.GetValueOrDefault("obfs",""),ObfsPassword=q.GetValueOrDefault("obfs-password",""),
            Parameters=q,ContentHash=Node.Hash(line)
        };
        if(protocol is "vless" or "vmess" or "trojan")
        {
            // xhttp gets an informational issue, and transports outside the listed set get an
            // unsupported issue; in both cases the node is still returned.
            if(node.Transport=="xhttp")
                Add(node,"XHTTP_CORE_PENDING","query.type","Информация: XHTTP проходит проверку Xray.");
            else if(node.Transport is not ("tcp" or "ws" or "grpc" or "httpupgrade" or "kcp"))
                Add(node,"TRANSPORT_UNSUPPORTED","query.type","Транспорт не поддерживается ядром Xray.");
            // Reality needs an SNI, a public key that decodes to 32 bytes, and a short ID of zero
            // to eight hex byte pairs, where an empty ID passes.
            if(node.Security=="reality" && (string.IsNullOrEmpty(node.ServerName)||!ValidKey(node.RealityPublicKey)||!ShortId().IsMatch(node.ShortId)))
                Add(node,"REALITY_FIELDS_INVALID","security.reality","Проверьте SNI, public key и short ID у поставщика.");
        }
        else if(protocol=="hysteria2")
        {
            if(node.Obfs!="" && node.Obfs!="salamander")Add(node,"OBFS_UNSUPPORTED","query.obfs","Поддерживается только Salamander obfuscation.");
            if(node.Obfs=="salamander" && node.ObfsPassword=="")Add(node,"OBFS_PASSWORD_MISSING","query.obfs-password","Отсутствует пароль Salamander.");
        }
        return FinalizeNode(node);
    }
    static Node FinalizeNode(Node node)
    {
        node.Issues=ConnectionCompatibility.Issues(node).ToList();
        // Hosts named "invalid" or ending in ".invalid", with a trailing dot ignored, use the
        // reserved top-level domain and are flagged as placeholders.
        if(IsReserved(node.Host))Add(node,"RESERVED_ENDPOINT","endpoint","Обезличенный пример или серверный placeholder; подключаться нельзя.");
        // Identity hashes only connection fields, newline-separated, without Name, Security or
        // Parameters. Two links that differ only in their '#' name therefore share an Identity,
        // while their ContentHash differs.
        node.Identity=Node.Hash($"{node.Protocol}\n{node.Host}\n{node.Port}\n{node.Credential}\n{node.Transport}\n{node.ServerName}\n{node.HttpHost}\n{node.Path}\n{node.Mode}");
        // Sensitive material must never be echoed into previews/diagnostics/URLs.
        foreach(var secret in Secrets(node))if(!string.IsNullOrEmpty(secret))node.Name=node.Name.Replace(secret,"[скрыто]",StringComparison.Ordinal);
        return node;
    }
    static string NormalizeUuidOrId(string value)
    {
        if(value.Length>4096||value.Length==0||value.Any(char.IsControl))
            throw Fault("CREDENTIAL_INVALID","Отсутствуют или некорректны данные авторизации.");
        // Any GUID text Guid.TryParse accepts, such as braced or unhyphenated upper-case forms,
        // becomes lower-case hyphenated "D" format; other IDs are kept unchanged.
        return Guid.TryParse(value,out var g)?g.ToString("D"):value;
    }
    static string NormalizeTransport(string value)
    {
        // Copied A/B/C links use Xray's xhttp alias. Renaming it to python-xray's
        // accepted name at import time changes a safe invite into a new validation
        // failure and points the user at the wrong field.
        var normalized=value.Trim().ToLowerInvariant();
        // For example, "WebSocket" becomes "ws", "splithttp" becomes "xhttp", and "" or "raw"
        // becomes "tcp"; unknown names pass through lower-cased and are flagged later in
        // ParseStandardUri.
        return normalized is "tcp" or "raw" or "" ? "tcp" :
               normalized is "xhttp" or "splithttp" ? "xhttp" :
               normalized is "websocket" or "ws" ? "ws" :
               normalized is "grpc" ? "grpc" :
               normalized is "httpupgrade" ? "httpupgrade" :
               normalized is "kcp" or "mkcp" ? "kcp" : normalized;
    }
    static string CanonicalQueryKey(string key, string protocol)
    {
        // Known keys keep their exact case. Otherwise a lower-cased alias lookup applies; for
        // example, "SNI" and "peer" both become "sni", and a vless "publicKey" becomes "pbk".
        // Unmatched keys return in their original case.
        if (IsKnownParameter(protocol, key)) return key;
        return key.ToLowerInvariant() switch
        { "servicename" => "serviceName", "multimode" => "multiMode",
          "headertype" => "headerType", "allowinsecure" or "allow_insecure" => "allowInsecure",
          "obfspassword" => "obfs-password", "pinsha256" => "pinSHA256",
          "servername" or "peer" => "sni", "fingerprint" => "fp",
          "publickey" => protocol == "wireguard" ? "publickey" : "pbk",
          "pbk" => protocol == "wireguard" ? "publickey" : "pbk", "presharedkey" or "psk" => "presharedkey",
          "ip" when protocol == "wireguard" => "address", "shortid" => "sid", "spiderx" => "spx",
          "mldsa65verify" => "pqv", "echconfiglist" => "ech", "pinnedpeercertsha256" => "pcs",
          "up" when protocol == "hysteria2" => "upmbps", "down" when protocol == "hysteria2" => "downmbps",
          "ports" when protocol == "hysteria2" => "mport",
          "cc" when protocol == "tuic" => "congestion_control",
          "reduce_rtt" when protocol == "tuic" => "zero_rtt_handshake",
          // Exact, already-wired client keys must never be collapsed into unrelated
          // aliases. This keeps SNI, path and type/network stable even for unusual
          // inputs that all-in imports pass through the generated Result block.
          "type" => "type", "security" => "security", "encryption" => "encryption",
          "sni" => "sni", "host" => "host", "path" => "path", "mode" => "mode",
          "flow" => "flow", "sid" => "sid", "fp" => "fp", "alpn" => "alpn",
          "authority" => "authority", "spx" => "spx", "extra" => "extra",
          "insecure" => "insecure", "obfs" => "obfs", "mport" => "mport",
          "upmbps" => "upmbps", "downmbps" => "downmbps", "hop_interval" => "hop_interval",
          "seed" => "seed", "scy" => "scy", "aid" => "aid",
          _ => key };
    }
    static Dictionary<string,string> Query(string input,string protocol)
    {
        var result=new Dictionary<string,string>(StringComparer.Ordinal);int pairs=0;
        // Each pair splits at its first '=' only, so values may contain '='. A key without '='
        // gets an empty value, and '+' is not turned into a space by UnescapeDataString.
        foreach(var raw in input.TrimStart('?').Split('&',StringSplitOptions.RemoveEmptyEntries))
        {
            var pieces=raw.Split('=',2);
            var k=Uri.UnescapeDataString(pieces[0]); var v=pieces.Length==2?Uri.UnescapeDataString(pieces[1]):"";
            // Limits are checked after unescaping: at most 64 pairs, non-empty keys of up to 64
            // characters, values of up to 16384 characters, and no control characters.
            if(++pairs>64||k.Length>64||k.Length==0||v.Length>16_384||k.Any(char.IsControl)||v.Any(char.IsControl))
                throw Fault("QUERY_LIMIT","Параметры URI превышают безопасные ограничения.");
            var canonical=CanonicalQueryKey(k,protocol);
            // Duplicates are detected after canonicalisation, so "sni=a&peer=a" is accepted, while
            // "sni=a&peer=b" is a DUPLICATE_PARAMETER.
            if(!result.TryAdd(canonical,v) && !StringComparer.Ordinal.Equals(result[canonical],v))
            {
                if(EmptyPlaceholderSafeKeys.Contains(canonical))
                {
                    // Some providers include the same routing/camouflage field twice:
                    // once as an empty placeholder and once with the real value. That
                    // shape is unambiguous, so preserve the meaningful value instead of
                    // rejecting a link for an empty duplicate. Non-empty conflicts remain
                    // hard errors and are never silently one value over another.
                    if(result[canonical].Length==0 || v.Length==0)
                    {
                        // For example, "path=&path=/ws" keeps "/ws" whichever order the two appear
                        // in, because an empty value never replaces a filled one.
                        if(v.Length==0)continue;
                        result[canonical]=v;continue;
                    }
                }
                throw Fault("DUPLICATE_PARAMETER",
                    "В ссылке один параметр указан несколько раз с разными значениями. " +
                    "Исправьте конфликт в исходном конфиге. Значения автоматически не подменяются.");
            }
        }
        return result;
    }
    static (string Host,int Port) ParseHostPort(string hostPort)
    {
        string host;string portText;
        if(hostPort.StartsWith('['))
        {
            // A bracketed IPv6 host must be followed by "]:" and at least one port character. For
            // example, "[::1]:8388" gives ("::1", 8388).
            var end=hostPort.IndexOf(']');if(end<=1||end+2>=hostPort.Length||hostPort[end+1]!=':')throw Fault("URI_INVALID","Некорректный IPv6 адрес.");
            host=hostPort[1..end];portText=hostPort[(end+2)..];
        }
        else
        {
            // Without brackets the last ':' splits host from port, and a missing ':' is reported
            // as a port error.
            var idx=hostPort.LastIndexOf(':');if(idx<=0)throw Fault("PORT_INVALID","Нужен порт от 1 до 65535.");
            host=hostPort[..idx];portText=hostPort[(idx+1)..];
        }
        if(!int.TryParse(portText,NumberStyles.None,CultureInfo.InvariantCulture,out var port)||port<1||port>65_535)
            throw Fault("PORT_INVALID","Нужен порт от 1 до 65535.");
        // The host may not be blank or hold control characters, '/', '\', '@', '?', '#' or spaces.
        if(string.IsNullOrWhiteSpace(host)||host.Any(char.IsControl)||host.IndexOfAny(new[]{'/','\\','@','?','#',' '})>=0)
            throw Fault("URI_INVALID","Некорректный адрес сервера.");
        return (host,port);
    }
    static string? TryDecodeBase64UserPass(string input)
    {
        // Returns null instead of faulting when the text is not Base64, not UTF-8, lacks ':' or
        // holds control characters, so the caller can fall back to the raw text.
        try{var decoded=DecodeBase64(input);return decoded.Contains(':')&&!decoded.Any(char.IsControl)?decoded:null;}
        catch(ClientFault){return null;}
    }
    static Metadata ReadMetadata(IReadOnlyDictionary<string, string>? headers)
    {
        var metadata=new Metadata();
        if(headers is null)return metadata;
        // Limits apply to everything merged, HTTP headers and body comments together: at most 32
        // entries and 16384 characters of keys plus values.
        if(headers.Count>32||headers.Sum(p=>p.Key.Length+p.Value.Length)>16_384)
            throw Fault("HEADER_LIMIT","Метаданные подписки превышают лимит.");
        var h=new Dictionary<string,string>(headers,StringComparer.OrdinalIgnoreCase);
        string Header(string key,int max=1000){
            var v=h.GetValueOrDefault(key,"");
            // A "base64:" prefix in any case marks an encoded value. It is decoded before
            // Limits.Text applies the per-field maximum.
            if(v.StartsWith("base64:",StringComparison.OrdinalIgnoreCase))v=DecodeBase64(v[7..]);
            return Limits.Text(v,max);
        }
        metadata.Title=Header("Profile-Title",120);
        metadata.Announcement=Header("Announce");
        metadata.SupportUrl=SafeHttpsLink(h.GetValueOrDefault("Support-Url",""));
        metadata.ProfileWebPageUrl=SafeHttpsLink(h.GetValueOrDefault("Profile-Web-Page-Url",""));
        // Hours are clamped to 1 to 168. For example, 0 becomes 1 and 500 becomes 168; non-numeric
        // text leaves RefreshHours unset.
        if(int.TryParse(h.GetValueOrDefault("Profile-Update-Interval",""),NumberStyles.None,CultureInfo.InvariantCulture,out var hours))
            metadata.RefreshHours=Math.Clamp(hours,1,168);
        // AlwaysHwid becomes a plain bool, where absent or unrecognised values mean false, while
        // the other hints stay null when unset.
        metadata.AlwaysHwid=HeaderFlag(h.GetValueOrDefault("subscription-always-hwid-enable",""))is true;
        metadata.PingOnOpen=HeaderFlag(h.GetValueOrDefault("subscription-ping-onopen-enabled",""));
        metadata.UpdateOnOpen=HeaderFlag(h.GetValueOrDefault("subscription-auto-update-open-enable",""));
        metadata.AutoConnect=HeaderFlag(h.GetValueOrDefault("subscription-autoconnect",""));
        metadata.ExpiryNotification=HeaderFlag(h.GetValueOrDefault("notification-subs-expire",""));
        metadata.HideSettings=HeaderFlag(h.GetValueOrDefault("hide-settings",""));
        metadata.AutoConnectType=h.GetValueOrDefault("subscription-autoconnect-type","")=="lowestdelay"?"lowestdelay":null;
        // Entries such as "upload=1; download=2; total=10" are read as non-negative integers.
        // Unknown names and non-numeric values are skipped, and a repeated name overwrites the
        // earlier value.
        foreach(var part in h.GetValueOrDefault("Subscription-Userinfo","").Split(';',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries))
        {
            var pair=part.Split('=',2,StringSplitOptions.TrimEntries);
            if(pair.Length!=2||!long.TryParse(pair[1],NumberStyles.None,CultureInfo.InvariantCulture,out var n))continue;
            switch(pair[0].ToLowerInvariant()){case "upload":metadata.Upload=n;break;case "download":metadata.Download=n;break;case "total":metadata.Total=n;break;case "expire":metadata.Expire=n;break;}
        }
        // The receipt time is stamped only when at least one usage or expiry value was parsed.
        if(metadata.Upload is not null || metadata.Download is not null || metadata.Total is not null || metadata.Expire is not null)
            metadata.UserInfoReceivedAt=DateTimeOffset.UtcNow;
        return metadata;
    }
    // Body comments may carry the provider's display metadata. They are display
    // metadata only, and unknown comments stay inert.
    static void ReadDisplayComments(string text, Dictionary<string,string> headers)
    {
        // The seen set compares case-insensitively, so "#Profile-Title:" and "#profile-title:" in
        // one text count as a duplicate and fault.
        var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var raw in text.Split(['\r','\n'],StringSplitOptions.RemoveEmptyEntries))
        {
            var line=raw.TrimStart(); if(!line.StartsWith('#'))continue;
            var pair=line[1..].Split(':',2,StringSplitOptions.TrimEntries); if(pair.Length!=2)continue;
            var key=pair[0].ToLowerInvariant();
            if(key is not ("profile-title" or "subscription-userinfo" or "support-url" or "profile-web-page-url"))continue;
            if(!seen.Add(pair[0]))throw Fault("DUPLICATE_FIELD","Метаданные подписки содержат повторяющееся поле.");
            if(pair[1].Length>4096)throw Fault("HEADER_LIMIT","Метаданные подписки превышают лимит.");
            headers.TryAdd(pair[0],pair[1]);
        }
    }
    internal static void MergeDisplayMetadata(Metadata target,IReadOnlyDictionary<string,string> headers,bool includeClientHints=false)
    {
        // Header names match case-insensitively. A field is copied only when its header is
        // present, so absent headers leave the saved target values untouched.
        bool Has(string name)=>headers.Keys.Any(k=>k.Equals(name,StringComparison.OrdinalIgnoreCase));
        // ReadMetadata applies the same size limits, so oversized headers fault here too.
        var parsed=ReadMetadata(headers);
        if(Has("Subscription-Userinfo"))
        {
            // A present but unparseable Subscription-Userinfo clears all four usage values and the
            // timestamp, because the parsed copy holds nulls.
            target.Upload=parsed.Upload;target.Download=parsed.Download;
            target.Total=parsed.Total;target.Expire=parsed.Expire;target.UserInfoReceivedAt=parsed.UserInfoReceivedAt;
        }
        if(Has("Support-Url"))target.SupportUrl=parsed.SupportUrl;
        if(Has("Profile-Web-Page-Url"))target.ProfileWebPageUrl=parsed.ProfileWebPageUrl;
        if(Has("Profile-Title"))target.Title=parsed.Title;
        if(Has("Announce"))target.Announcement=parsed.Announcement;
        // Client behavior hints are safe to expose, but usage refreshes must not
        // silently change an operator's manually saved refresh schedule.
        if(!includeClientHints)return;
        if(Has("Profile-Update-Interval"))target.RefreshHours=parsed.RefreshHours;
        if(Has("subscription-always-hwid-enable"))target.AlwaysHwid=parsed.AlwaysHwid;
        if(Has("subscription-ping-onopen-enabled"))target.PingOnOpen=parsed.PingOnOpen;
        if(Has("subscription-auto-update-open-enable"))target.UpdateOnOpen=parsed.UpdateOnOpen;
        if(Has("subscription-autoconnect"))target.AutoConnect=parsed.AutoConnect;
        if(Has("subscription-autoconnect-type"))target.AutoConnectType=parsed.AutoConnectType;
        if(Has("notification-subs-expire"))target.ExpiryNotification=parsed.ExpiryNotification;
        if(Has("hide-settings"))target.HideSettings=parsed.HideSettings;
    }
    static void ScrubMetadata(ParsedSubscription parsed)
    {
        // Secrets are gathered from all nodes, with empty strings removed and duplicates
        // collapsed. Each one is then hidden wherever it appears.
        foreach(var secret in parsed.Nodes.SelectMany(Secrets).Where(s=>s.Length>0).Distinct())
        {
            parsed.Metadata.Title=parsed.Metadata.Title.Replace(secret,"[скрыто]",StringComparison.Ordinal);
            parsed.Metadata.Announcement=parsed.Metadata.Announcement.Replace(secret,"[скрыто]",StringComparison.Ordinal);
            foreach(var node in parsed.Nodes)node.Name=node.Name.Replace(secret,"[скрыто]",StringComparison.Ordinal);
            // Links cannot be partially masked, so a URL containing a secret is dropped entirely.
            if(parsed.Metadata.SupportUrl?.Contains(secret,StringComparison.Ordinal)==true)parsed.Metadata.SupportUrl=null;
            if(parsed.Metadata.ProfileWebPageUrl?.Contains(secret,StringComparison.Ordinal)==true)parsed.Metadata.ProfileWebPageUrl=null;
        }
    }
    static IEnumerable<string> Secrets(Node n) => n.PrivateValues();
    /// <summary>
    /// Tri-state flag: for example, " TRUE" gives true, "0" gives false, and "yes" or "" gives
    /// null.
    /// </summary>
    static bool? HeaderFlag(string value)=>value.Trim().ToLowerInvariant() switch { "1" or "true" => true, "0" or "false" => false, _ => null };
    /// <summary>
    /// Only absolute https URLs of up to 2048 characters, without userinfo or control characters,
    /// are kept; anything else becomes null.
    /// </summary>
    static string? SafeHttpsLink(string value)=>value.Length<=2048&&!value.Any(char.IsControl) && Uri.TryCreate(value,UriKind.Absolute,out var u)&&u.Scheme=="https"&&u.UserInfo==""?value:null;
    /// <summary>
    /// Accepts standard or URL-safe Base64 that decodes to exactly 32 bytes. Padding comes from the
    /// original length; for example, a 43-character key gets one '=' and yields 32 bytes.
    /// </summary>
    internal static bool ValidKey(string key)
    { try { return Convert.FromBase64String(key.Replace('-','+').Replace('_','/') + new string('=',(4-key.Length%4)%4)).Length==32; } catch(FormatException){return false;} }
    static bool IsReserved(string host)=>host.TrimEnd('.').Equals("invalid",StringComparison.OrdinalIgnoreCase)||host.TrimEnd('.').EndsWith(".invalid",StringComparison.OrdinalIgnoreCase);
    static void Add(Node n,string code,string path,string message)=>n.Issues.Add(new IssueView(code,path,message));
    static ClientFault Fault(string code,string message)=>new(code,message);

    /// <summary>
    /// Matches a '%' that is not followed by two hex digits.
    /// </summary>
    [GeneratedRegex(@"%(?![0-9A-Fa-f]{2})", RegexOptions.CultureInvariant)] private static partial Regex BadPercent();
    /// <summary>
    /// Zero to eight hex byte pairs, so "", "ab" and up to sixteen hex characters match, while an
    /// odd length does not.
    /// </summary>
    [GeneratedRegex(@"^(?:[0-9a-fA-F]{2}){0,8}$", RegexOptions.CultureInvariant)] internal static partial Regex ShortId();
    /// <summary>
    /// A letter-led name, optional spaces or tabs, then ':' not followed by "//", which is what
    /// separates a YAML field from a scheme.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9_-]*[ \t]*:(?!//)", RegexOptions.CultureInvariant)] private static partial Regex YamlField();
}
