/*
 * Turns subscription routing links into routing profiles and records them on a parsed
 * subscription. Read checks the link's size and operation, base64-decodes the payload and passes
 * the JSON to ReadJson, which rejects duplicate keys and builds a canonical form with sorted keys
 * and its hash. Read then merges the profile into an equal variant, adds it as a new variant, or
 * records the fields that conflict with the active profile. DifferenceFields and the canonical
 * writer define equality: key order, LastUpdated and string spellings of a few boolean flags are
 * ignored. Parse and validation failures end up as a routing error code on the subscription.
 */
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using FenneVio.Contracts;

namespace FenneVio.Core;

/// <summary>Canonical subscription routing profile.</summary>
public sealed class ProviderRoutingProfile
{
    public string Id { get; set; } = "";
    /// <summary>
    /// Where the profile came from: "header", or "body:" plus the scheme; merged without duplicates
    /// when the same profile arrives again.
    /// </summary>
    public string[] Origins { get; set; } = Array.Empty<string>();
    public int Version { get; set; } = 1;
    public string Name { get; set; } = "Маршрутизация подписки";
    public string Vendor { get; set; } = "incy";
    /// <summary>
    /// Hash of the canonical Json; Read compares it with the active profile's hash before looking
    /// for differing fields.
    /// </summary>
    public string Hash { get; set; } = "";
    public string Status { get; set; } = "recognized";
    public string Json { get; set; } = "";
    public Dictionary<string, string> GeoHashes { get; set; } = new();
    public long ProviderVersion { get; set; }
    public string? ErrorCode { get; set; }
    public ProviderRoutingPolicy? Policy { get; set; }
    public int RuleCount { get; set; }

    /// <summary>
    /// Redacted so that logging the object does not print its routing JSON.
    /// </summary>
    public override string ToString() => "Routing profile [redacted]";

    public RoutingProfileView View(bool selected) => new(Name, Status, selected, RuleCount, ErrorCode, Vendor);
}
/// <summary>Parses and validates subscription routing link named fields.</summary>
public static class SubscriptionRoutingReader
{
    /// <summary>
    /// Throws on invalid bytes instead of substituting them, and writes no byte order mark.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    public const int MaxLine = 393216;
    public const int MaxJson = 262144;

    public static bool Recognizes(string line) => line.StartsWith("incy://routing/", StringComparison.OrdinalIgnoreCase)
        || line.StartsWith("happ://routing/", StringComparison.OrdinalIgnoreCase)
        || line.StartsWith("://routing/", StringComparison.OrdinalIgnoreCase)
        || line.StartsWith("incy://autorouting/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The directive flag is set before any check, so a rejected link still counts as present.
    /// Errors go to RoutingError, and "off" sets RoutingOff and skips the rest.
    /// </summary>
    public static void Read(string input, ParsedSubscription subscription, string origin = "body")
    {
        subscription.HasRoutingDirective = true;
        try
        {
            if (input.Length > MaxLine) throw Fault("ROUTING_SIZE_LIMIT");
            if (input.StartsWith("incy://autorouting/", StringComparison.OrdinalIgnoreCase)) throw Fault("ROUTING_REMOTE_UNSUPPORTED");
            var scheme = input.StartsWith("happ:", StringComparison.OrdinalIgnoreCase) ? "happ" : "incy";
            // Moves past the nine characters of "/routing/" to the operation, for example
            // "add/<base64>" or "off".
            var marker = input.IndexOf("/routing/", StringComparison.OrdinalIgnoreCase) + 9;
            var tail = input[marker..];
            if (tail == "off")
            {
                subscription.RoutingOff = true;
                return;
            }
            // After this check, "onadd/" and "add/" are handled alike.
            var onAdd = tail.StartsWith("onadd/", StringComparison.Ordinal);
            if (!onAdd && !tail.StartsWith("add/", StringComparison.Ordinal)) throw Fault("ROUTING_OPERATION_UNSUPPORTED");
            var payload = tail[(tail.IndexOf('/') + 1)..];
            // Whitespace in the payload is rejected rather than stripped before decoding.
            if (payload.Any(char.IsWhiteSpace)) throw Fault("ROUTING_PAYLOAD_INVALID");
            var json = SubscriptionParser.DecodeBase64(payload);
            var value = ReadJson(json, scheme);
            value.Origins = new[] { origin == "header" ? "header" : "body:" + scheme };
            // A variant that differs only in LastUpdated, key order or flag spelling counts as the
            // same profile, so only its origins are merged.
            var existing = subscription.RoutingVariants.Find(p => DifferenceFields(p.Json, value.Json).Length == 0);
            if (existing is not null)
            {
                existing.Origins = existing.Origins.Concat(value.Origins).Distinct().ToArray();
                return;
            }
            // At most 17 distinct variants are kept; the 18th raises a size-limit error.
            if (subscription.RoutingVariants.Count >= 17) throw Fault("ROUTING_SIZE_LIMIT");
            subscription.RoutingVariants.Add(value);
            // When a different profile is already active, the new one stays in RoutingVariants but
            // does not replace it. Conflicting field names accumulate up to 40, and only the first
            // error code is kept.
            if (subscription.RoutingProfile is { } active && active.Hash != value.Hash)
            {
                var fields = DifferenceFields(active.Json, value.Json);
                if (fields.Length != 0)
                {
                    subscription.RoutingConflictFields = subscription.RoutingConflictFields.Concat(fields).Distinct(StringComparer.Ordinal).Take(40).ToArray();
                    subscription.RoutingError ??= "ROUTING_PROFILE_CONFLICT";
                    return;
                }
            }
            // Becomes active when nothing was active or it matches the active profile.
            subscription.RoutingProfile = value;
        }
        catch (Exception ex) when (ex is ClientFault or JsonException or FormatException or ArgumentException or InvalidOperationException or OverflowException)
        {
            // Only ClientFault codes starting with "ROUTING_" pass through; JSON, format and other
            // caught failures are reported as ROUTING_PAYLOAD_INVALID.
            subscription.RoutingError = ex is ClientFault f && f.Code.StartsWith("ROUTING_", StringComparison.Ordinal) ? f.Code : "ROUTING_PAYLOAD_INVALID";
        }
    }

    public static ProviderRoutingProfile ReadJson(string json, string vendor = "incy")
    {
        // The byte size is checked before parsing, and MaxDepth 8 limits nesting.
        if (Utf8.GetByteCount(json) > MaxJson) throw Fault("ROUTING_SIZE_LIMIT");
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object) throw Fault("ROUTING_PAYLOAD_INVALID");
        var names = new HashSet<string>();
        // Duplicate keys are checked only at the top level here; Write catches duplicates in
        // nested objects.
        foreach (var property in root.EnumerateObject()) if (!names.Add(property.Name)) throw Fault("ROUTING_DUPLICATE_FIELD");
        var name = root.TryGetProperty("Name", out var rawName) && rawName.ValueKind == JsonValueKind.String ? Limits.Text(rawName.GetString(), 120) : "Маршрутизация подписки";
        var canonical = Canonical(root);
        // Checked again because the writer escapes text such as non-ASCII characters, so the
        // canonical form can be longer than the input.
        if (Utf8.GetByteCount(canonical) > MaxJson) throw Fault("ROUTING_SIZE_LIMIT");
        // LastUpdated is read from its raw text, so 1700 and "1700" both give 1700, while negative
        // or non-integer values give 0.
        return new ProviderRoutingProfile { Id = Guid.NewGuid().ToString("N"), Name = name.Length == 0 ? "Маршрутизация подписки" : name, Vendor = vendor, Json = canonical, Hash = Node.Hash(canonical), ProviderVersion = root.TryGetProperty("LastUpdated", out var update) && long.TryParse(update.ToString(), out var stamp) && stamp >= 0 ? stamp : 0 };
    }

    /// <summary>
    /// Returns the top-level keys that are missing on either side or whose canonical values differ,
    /// excluding LastUpdated. Results are sorted ordinally and mapped through SafeRoutingField, and
    /// Distinct runs again after mapping.
    /// </summary>
    internal static string[] DifferenceFields(string left, string right)
    {
        using var a = JsonDocument.Parse(left, new JsonDocumentOptions { MaxDepth = 8 });
        using var b = JsonDocument.Parse(right, new JsonDocumentOptions { MaxDepth = 8 });
        return a.RootElement.EnumerateObject().Select(p => p.Name).Concat(b.RootElement.EnumerateObject().Select(p => p.Name))
            .Distinct(StringComparer.Ordinal)
            .Where(name => name != "LastUpdated" && (!a.RootElement.TryGetProperty(name, out var x) || !b.RootElement.TryGetProperty(name, out var y) || Canonical(x, name) != Canonical(y, name)))
            .Order(StringComparer.Ordinal).Select(Contracts.SafeDiagnosticReport.SafeRoutingField).Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// The key lets Write know which property a scalar belongs to.
    /// </summary>
    private static string Canonical(JsonElement element, string? key = null)
    {
        using var stream = new System.IO.MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
            Write(writer, element, key);
        return Utf8.GetString(stream.ToArray());
    }
    private static void Write(Utf8JsonWriter writer, JsonElement value, string? key)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            writer.WriteStartObject();
            var names = new HashSet<string>();
            // Keys are written in ordinal order, so {"b":1,"a":2} and {"a":2,"b":1} give the same
            // text and hash.
            foreach (var property in value.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal))
            {
                if (!names.Add(property.Name)) throw Fault("ROUTING_DUPLICATE_FIELD");
                writer.WritePropertyName(property.Name);
                Write(writer, property.Value, property.Name);
            }
            writer.WriteEndObject();
            return;
        }
        if (value.ValueKind == JsonValueKind.Array)
        {
            writer.WriteStartArray();
            // Array order is kept, because element order is part of the value.
            foreach (var item in value.EnumerateArray()) Write(writer, item, null);
            writer.WriteEndArray();
            return;
        }
        // For these flags, the strings "true" and "false" are written as booleans, so
        // {"FakeDNS":"true"} and {"FakeDNS":true} compare equal.
        if ((key is "GlobalProxy" or "FakeDNS" or "UseChunkFiles" or "useChunkFiles") && value.ValueKind == JsonValueKind.String && value.GetString() is "true" or "false") writer.WriteBooleanValue(value.GetString() == "true");
        else value.WriteTo(writer);
    }
    public static ClientFault Fault(string code) => new(code, "Не удалось подготовить маршрутизацию подписки. Сохранённый профиль и серверы не удалены.");
}
