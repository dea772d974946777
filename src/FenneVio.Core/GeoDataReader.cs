/*
 * Decodes protobuf geo lists with a small wire-format cursor. Read walks the top-level list and
 * peeks at each entry's country code through a copy of the cursor. It skips entries whose tag was
 * not requested and decodes the rest into domain or CIDR rule values, grouped by rule kind.
 * Reader.Message returns a sub-reader for a length-delimited field and moves the parent past it,
 * so nested messages share one byte array without copying. Malformed bytes raise
 * ROUTING_GEODATA_INVALID, and a requested tag that never appears raises ROUTING_GEO_TAG_MISSING.
 */
using System.Net;
using System.Text;

namespace FenneVio.Core;

/// <summary>
/// Reads the v2ray geosite.dat / geoip.dat files: protobuf GeoSiteList / GeoIPList, each entry a
/// country_code (field 1) with its domains or CIDRs (field 2). The result maps every requested tag
/// to rule values per provider rule kind.
/// </summary>
internal static class GeoDataReader
{
    /// <summary>
    /// The second flag makes invalid UTF-8 throw DecoderFallbackException, an ArgumentException,
    /// which Read converts into the geodata fault.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    // Domain.Type order: Plain (a keyword), Regex, Domain (the name and its subdomains), Full.
    private static readonly string[] DomainKinds = ["domain_keyword", "domain_regex", "domain_suffix", "domain"];

    /// <summary>
    /// kind "geoip" selects CIDR decoding; any other kind decodes domains. Tags are compared
    /// ordinally, so they must already be lower case.
    /// </summary>
    public static Dictionary<string, Dictionary<string, string[]>> Read(byte[] data, string kind, string[] tags)
    {
        var found = new Dictionary<string, Dictionary<string, List<string>>>(StringComparer.Ordinal);
        try
        {
            var list = new Reader(data, 0, data.Length);
            while (!list.End)
            {
                var (field, wire) = list.Key();
                // Anything other than a length-delimited field 1 is skipped at the top level.
                if (field != 1 || wire != 2) { list.Skip(wire); continue; }
                var entry = list.Message();
                // Tags are lower case; the files usually write upper-case codes. Only requested
                // entries have their values decoded.
                var code = Code(entry.Copy())?.ToLowerInvariant();
                // Code read from a copy, so entry still starts at its beginning; the loop below
                // passes over field 1 again through Skip.
                if (code is null || !tags.Contains(code, StringComparer.Ordinal)) continue;
                // Repeated entries with the same code merge into the same buckets.
                if (!found.TryGetValue(code, out var values)) found[code] = values = [];
                while (!entry.End)
                {
                    (field, wire) = entry.Key();
                    if (field == 2 && wire == 2)
                    {
                        var (ruleKind, value) = kind == "geoip" ? Cidr(entry.Message()) : Domain(entry.Message());
                        if (!values.TryGetValue(ruleKind, out var bucket)) values[ruleKind] = bucket = [];
                        bucket.Add(value);
                    }
                    // GeoIP.reverse_match would invert the list, which a rule cannot express.
                    else if (field == 3 && wire == 0 && kind == "geoip") { if (entry.Varint() != 0) throw Invalid(); }
                    else entry.Skip(wire);
                }
            }
        }
        catch (ArgumentException) { throw Invalid(); }
        // The check runs after the whole file is read, so every requested tag must appear at least
        // once.
        if (tags.Any(t => !found.ContainsKey(t))) throw SubscriptionRoutingReader.Fault("ROUTING_GEO_TAG_MISSING");
        return found.ToDictionary(t => t.Key, t => t.Value.ToDictionary(v => v.Key, v => v.Value.ToArray()));
    }

    private static string? Code(Reader entry)
    {
        while (!entry.End)
        {
            var (field, wire) = entry.Key();
            // The first field 1 wins; later ones are never read.
            if (field == 1 && wire == 2) return entry.Text();
            entry.Skip(wire);
        }
        return null;
    }

    private static (string Kind, string Value) Domain(Reader domain)
    {
        ulong type = 0; string? value = null;
        while (!domain.End)
        {
            var (field, wire) = domain.Key();
            if (field == 1 && wire == 0) type = domain.Varint();
            else if (field == 2 && wire == 2) value = domain.Text();
            else domain.Skip(wire);
        }
        // The type indexes DomainKinds. For example, type 2 with "example.com" gives
        // ("domain_suffix", "example.com"). Types above 3 and empty values are rejected.
        if (type > 3 || string.IsNullOrEmpty(value)) throw Invalid();
        return (DomainKinds[type], value);
    }

    /// <summary>
    /// A CIDR is 4 or 16 address bytes (field 1) and a prefix length (field 2), e.g. "10.0.0.0/8".
    /// </summary>
    private static (string Kind, string Value) Cidr(Reader cidr)
    {
        byte[]? ip = null; ulong prefix = 0;
        while (!cidr.End)
        {
            var (field, wire) = cidr.Key();
            if (field == 1 && wire == 2) ip = cidr.Bytes();
            else if (field == 2 && wire == 0) prefix = cidr.Varint();
            else cidr.Skip(wire);
        }
        // The prefix may not exceed the address width: at most 32 for IPv4 and 128 for IPv6, so a
        // 16-byte address with prefix 129 is rejected.
        if (ip is not { Length: 4 or 16 } || prefix > (ulong)ip.Length * 8) throw Invalid();
        return ("ip_cidr", $"{new IPAddress(ip)}/{prefix}");
    }

    private static ClientFault Invalid() => SubscriptionRoutingReader.Fault("ROUTING_GEODATA_INVALID");

    /// <summary>Protobuf wire reader over data[position..end).</summary>
    private sealed class Reader(byte[] data, int start, int end)
    {
        private int position = start;
        private readonly int end = end;
        public bool End => position >= end;
        public Reader Copy() => new(data, position, end);
        public ulong Varint()
        {
            ulong value = 0;
            // At most ten bytes are read (shifts 0 to 63). For example, bytes 0x96 0x01 give 0x16
            // | (1 << 7) = 150.
            for (var shift = 0; shift < 64; shift += 7)
            {
                if (position >= end) throw Invalid();
                var b = data[position++];
                value |= (ulong)(b & 0x7F) << shift;
                if (b < 0x80) return value;
            }
            throw Invalid();
        }
        /// <summary>
        /// A key packs field &lt;&lt; 3 | wire, so the byte 0x0A decodes to field 1 with wire type
        /// 2.
        /// </summary>
        public (long Field, int Wire) Key() { var key = Varint(); return ((long)(key >> 3), (int)(key & 7)); }
        /// <summary>A length-delimited field as a reader of its own bytes.</summary>
        public Reader Message()
        {
            var length = Varint();
            // The length must fit in the bytes left, which also keeps the int casts below in
            // range.
            if (length > (ulong)(end - position)) throw Invalid();
            var inner = new Reader(data, position, position + (int)length);
            position += (int)length;
            return inner;
        }
        public string Text() { var inner = Message(); return StrictUtf8.GetString(data, inner.position, inner.end - inner.position); }
        /// <summary>
        /// The range expression copies the bytes out of the shared array.
        /// </summary>
        public byte[] Bytes() { var inner = Message(); return data[inner.position..inner.end]; }
        public void Skip(int wire)
        {
            // Wire types 0 (varint), 1 (8 bytes), 2 (length-delimited) and 5 (4 bytes) can be
            // skipped; group types 3 and 4 and any other value are invalid.
            var size = wire switch { 0 => 0, 1 => 8, 2 => -1, 5 => 4, _ => throw Invalid() };
            if (size == 0) Varint();
            else if (size < 0) Message();
            else if (end - position < size) throw Invalid();
            else position += size;
        }
    }
}
