/*
 * Validates a JSON object of XHTTP settings and copies the accepted settings into a
 * caller-supplied dictionary in normalized form. Read walks each property once and dispatches by
 * name to string, boolean, integer, range or nested xmux checks, and any single failure rejects
 * the whole object. Spans are parsed by Range, which takes a JSON integer or an "n" or "n-m"
 * string. Unrecognized top-level keys are skipped and reported through ignoredUnknown, while
 * unknown xmux keys are rejected.
 */
using System.Globalization;
using System.Text.Json;

namespace FenneVio.Core;

internal static class XhttpOptions
{
    /// <summary>
    /// Lists the top-level setting keys, including sessionPlacement and sessionKey, which Read
    /// stores under their sessionID names.
    /// </summary>
    internal static readonly string[] Fields =
    [
        "headers", "xPaddingBytes", "xPaddingObfsMode", "xPaddingKey", "xPaddingHeader", "xPaddingPlacement",
        "xPaddingMethod", "uplinkHTTPMethod", "sessionIDPlacement", "sessionIDKey", "sessionPlacement",
        "sessionKey", "sessionIDTable", "sessionIDLength", "seqPlacement", "seqKey", "uplinkDataPlacement",
        "uplinkDataKey", "uplinkChunkSize", "noGRPCHeader", "noSSEHeader", "scMaxEachPostBytes",
        "scMinPostsIntervalMs", "scMaxBufferedPosts", "scStreamUpServerSecs", "serverMaxHeaderBytes", "xmux"
    ];
    /// <summary>
    /// Upper bounds for keys parsed by Range with a lower bound of 0; for example, xPaddingBytes
    /// "100-1000" is kept as the string "100-1000".
    /// </summary>
    private static readonly Dictionary<string, int> Ranges = new(StringComparer.Ordinal)
    {
        ["xPaddingBytes"] = 65536, ["scMaxEachPostBytes"] = 16_777_216, ["scMinPostsIntervalMs"] = 60_000,
        ["scStreamUpServerSecs"] = 86_400, ["uplinkChunkSize"] = 1_048_576, ["sessionIDLength"] = 256
    };
    internal static bool Read(JsonElement extra, string mode, Dictionary<string, object?> result) => Read(extra, mode, result, out _);
    /// <summary>
    /// Returns false at the first invalid property, leaving in result whatever was written before
    /// that point. Entries are added to result but never cleared from it, so values already present
    /// also take part in the final GET check.
    /// </summary>
    internal static bool Read(JsonElement extra, string mode, Dictionary<string, object?> result, out bool ignoredUnknown)
    {
        ignoredUnknown = false;
        if (extra.ValueKind != JsonValueKind.Object) return false;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in extra.EnumerateObject())
        {
            // A repeated property name rejects the whole object rather than letting one copy win.
            if (!seen.Add(item.Name)) return false;
            if (item.Name is "sessionPlacement" or "sessionKey")
            {
                // sessionPlacement and sessionKey are stored under sessionIDPlacement and
                // sessionIDKey. If the object also has the sessionID name, both must be equal
                // strings.
                var alias = item.Name == "sessionPlacement" ? "sessionIDPlacement" : "sessionIDKey";
                if (item.Value.ValueKind != JsonValueKind.String) return false;
                var value = item.Value.GetString()!;
                if (extra.TryGetProperty(alias, out var existing) && (existing.ValueKind != JsonValueKind.String || existing.GetString() != value)) return false;
                if (alias == "sessionIDPlacement" ? value is not ("" or "path" or "cookie" or "header" or "query") : !Token(value)) return false;
                result[alias] = value;
                continue;
            }
            // host, path and mode are only checked (at most 2048 characters, no control
            // characters) and are not copied into result; mode must also pass
            // ConnectionCompatibility.XhttpMode.
            if (item.Name is "host" or "path" or "mode")
            {
                if (item.Value.ValueKind != JsonValueKind.String) return false;
                var value = item.Value.GetString()!;
                if (value.Length > 2048 || value.Any(char.IsControl)) return false;
                if (item.Name == "mode" && !ConnectionCompatibility.XhttpMode(value)) return false;
                continue;
            }
            if (item.Name == "headers")
            {
                if (item.Value.ValueKind != JsonValueKind.Object) return false;
                var headers = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var header in item.Value.EnumerateObject())
                {
                    // At most 32 headers are allowed, so the 33rd fails. Names must pass Token, so
                    // names such as Host or Cookie are refused.
                    if (headers.Count >= 32 || !Token(header.Name) || header.Value.ValueKind != JsonValueKind.String) return false;
                    var value = header.Value.GetString()!;
                    if (value.Length > 2048 || value.Any(char.IsControl)) return false;
                    headers[header.Name] = value;
                }
                // An empty headers object is accepted but leaves no entry.
                if (headers.Count > 0) result["headers"] = headers;
                continue;
            }
            if (Ranges.TryGetValue(item.Name, out var max))
            {
                if (!Range(item.Value, 0, max, false, out var value, out _, out _)) return false;
                result[item.Name] = value;
            }
            else if (item.Name is "noGRPCHeader" or "noSSEHeader" or "xPaddingObfsMode")
            {
                if (item.Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return false;
                result[item.Name] = item.Value.GetBoolean();
            }
            else if (item.Name is "scMaxBufferedPosts" or "serverMaxHeaderBytes")
            {
                // Only plain JSON integers are accepted here, with no strings or spans: 0 to 1024
                // for scMaxBufferedPosts and 0 to 1048576 for serverMaxHeaderBytes.
                if (!TryGetInt32Safe(item.Value, out var count) || count < 0 || count > (item.Name == "scMaxBufferedPosts" ? 1024 : 1_048_576)) return false;
                result[item.Name] = count;
            }
            else if (item.Name == "xmux")
            {
                if (!Xmux(item.Value, out var xmux)) return false;
                result[item.Name] = xmux;
            }
            else if (item.Value.ValueKind == JsonValueKind.String && item.Value.GetString() is { } text)
            {
                // null marks a string-valued key this switch does not know. A non-empty
                // sessionIDTable needs printable ASCII without spaces, at most 256 characters and
                // at least two distinct characters, so "aaaa" fails and "ab" passes.
                bool? valid = item.Name switch
                {
                    "xPaddingPlacement" => text is "" or "cookie" or "header" or "query" or "queryInHeader",
                    "xPaddingMethod" => text is "" or "repeat-x" or "tokenish",
                    "uplinkHTTPMethod" => text.ToUpperInvariant() is "" or "POST" or "GET",
                    "sessionIDPlacement" or "seqPlacement" => text is "" or "path" or "cookie" or "header" or "query",
                    "uplinkDataPlacement" => text is "" or "auto" or "body" or "cookie" or "header",
                    "xPaddingKey" or "xPaddingHeader" or "sessionIDKey" or "seqKey" or "uplinkDataKey" => Token(text),
                    "sessionIDTable" => text.Length == 0 || (text.Length <= 256 && text.All(c => c is >= '!' and <= '~') && text.Distinct().Count() >= 2),
                    _ => null
                };
                if (valid is null) { ignoredUnknown = true; continue; }
                if (valid == false) return false;
                // uplinkHTTPMethod is compared and stored upper-cased, so "get" becomes "GET".
                result[item.Name] = item.Name == "uplinkHTTPMethod" ? text.ToUpperInvariant() : text;
            }
            else if (item.Name is "downloadSettings" or "extra") ignoredUnknown = true;
            else ignoredUnknown = true;
        }
        // A GET uplink is accepted only when mode is packet-up; with any other mode, the method
        // returns false after all properties were read.
        if (result.TryGetValue("uplinkHTTPMethod", out var uplinkMethod) && uplinkMethod is string uplinkText &&
            string.Equals(uplinkText, "GET", StringComparison.Ordinal) &&
            mode != "packet-up") return false;
        return true;
    }
    /// <summary>
    /// Accepts up to 128 ASCII letters, digits, '-', '.' or '_', excluding names such as host,
    /// cookie or authorization in any letter case. An empty string passes.
    /// </summary>
    private static bool Token(string value) => value.Length <= 128 && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_') &&
        value.ToLowerInvariant() is not ("host" or "content-length" or "transfer-encoding" or "connection" or "authorization" or "proxy-authorization" or "cookie");
    /// <summary>
    /// Parses xmux keys. Unlike Read, it fails on any unknown key, and maxConcurrency and
    /// maxConnections may not both have a positive upper bound.
    /// </summary>
    private static bool Xmux(JsonElement input, out Dictionary<string, object?> result)
    {
        result = new(StringComparer.Ordinal);
        if (input.ValueKind != JsonValueKind.Object) return false;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var maxConcurrency = 0;
        var maxConnections = 0;
        foreach (var item in input.EnumerateObject())
        {
            if (!seen.Add(item.Name)) return false;
            if (item.Name == "hKeepAlivePeriod")
            {
                if (!TryGetInt32Safe(item.Value, out var value) || value < -1 || value > 86_400) return false;
                result[item.Name] = value;
                continue;
            }
            var max = item.Name == "maxConcurrency" ? 4096 : item.Name == "maxConnections" ? 256 : item.Name is "cMaxReuseTimes" or "hMaxRequestTimes" or "hMaxReusableSecs" ? int.MaxValue : -1;
            // Only the three keys bounded by int.MaxValue accept the "-1" sentinel.
            if (max < 0 || !Range(item.Value, 0, max, max == int.MaxValue, out var normalized, out _, out var actualMax)) return false;
            result[item.Name] = normalized;
            if (item.Name == "maxConcurrency") maxConcurrency = actualMax;
            if (item.Name == "maxConnections") maxConnections = actualMax;
        }
        // For example, maxConcurrency "16-32" with maxConnections "4" fails, while either key
        // alone, or either one set to 0, passes.
        return maxConcurrency <= 0 || maxConnections <= 0;
    }
    /// <summary>
    /// Accepts a non-negative JSON integer or a string "n" or "n-m", and outputs both bounds and a
    /// normalized string. When sentinel is set, "-1" as a string or a number yields -1 for both
    /// bounds.
    /// </summary>
    internal static bool Range(JsonElement input, int minAllowed, int maxAllowed, bool sentinel, out string normalized, out int min, out int max)
    {
        normalized = "";
        min = max = 0;
        var text = input.ValueKind == JsonValueKind.String ?
            input.GetString() :
            TryGetInt32Safe(input, out var number) ? number.ToString(CultureInfo.InvariantCulture) : null;
        if (text == "-1" && sentinel) { min = max = -1; normalized = text; return true; }
        // Only digits and dashes are allowed, at most 24 characters; an empty string fails here.
        if (text is null || text.Length is > 24 or 0 || text.Any(c => !char.IsAsciiDigit(c) && c != '-')) return false;
        var parts = text.Split('-');
        // More than one dash gives three or more parts and fails. NumberStyles.None refuses signs,
        // so "-5" splits into an empty first part and fails.
        if (parts.Length is < 1 or > 2 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out min)) return false;
        max = min;
        if (parts.Length == 2 && !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out max)) return false;
        // For example, "10-5" fails because max < min, and "0-70000" fails for xPaddingBytes
        // against 65536.
        if (min < minAllowed || max < min || max >  maxAllowed) return false;
        // "7-7" is normalized to "7", and "007" to "7".
        normalized = min == max ? min.ToString(CultureInfo.InvariantCulture) : min.ToString(CultureInfo.InvariantCulture) + "-" + max.ToString(CultureInfo.InvariantCulture);
        return true;
    }
    /// <summary>
    /// Succeeds only for JSON numbers that fit in an int, so 1.5, 3e10 and any string give false.
    /// </summary>
    private static bool TryGetInt32Safe(this JsonElement input, out int value)
    {
        value = 0;
        return input.ValueKind == JsonValueKind.Number && input.TryGetInt32(out value);
    }
}
