using System.Text.Json;
using System.Text.Json.Nodes;
using FenneVio.Core;

namespace FenneVio.Service.Latency;

/// <summary>Checks the engine installation and starts one engine on a config (the seam for tests).</summary>
internal interface IProxyBatchRuntime
{
    void Validate();
    Task<IAsyncDisposable> StartAsync(string core, CompiledOutbound config, CancellationToken token);
}

/// <summary>
/// The engine configs of a latency batch: the per-target plans merged into one sing-box config and
/// a few xray configs (shards). Entry i keeps its own loopback inbounds (its diagnostic port and,
/// for an xray node, its bridge port), each routed only to entry i's outbound. The merged configs
/// are fresh bytes, so the entry plans can be disposed as soon as Build returns.
/// </summary>
internal sealed class LatencyBatchPlan : IDisposable
{
    /// <summary>An xray shard holds at most this many entries, and at most one auto-selection group.</summary>
    private const int ShardSize = 32;

    public required CompiledOutbound SingBox { get; init; }
    public required IReadOnlyList<CompiledOutbound> Xray { get; init; }
    /// <summary>The xray shard of each entry, -1 for an entry that sing-box reaches directly.</summary>
    public required IReadOnlyList<int> XrayShardByEntry { get; init; }

    public static LatencyBatchPlan Build(IReadOnlyList<TunnelConfigurations> entries)
    {
        var inbounds = new JsonArray();
        var outbounds = new JsonArray();
        var rules = new JsonArray();
        var shards = new List<JsonObject>();
        var shardCounts = new List<int>();
        var shardByEntry = new int[entries.Count];
        for (var i = 0; i < entries.Count; i++)
        {
            var sing = JsonNode.Parse(entries[i].SingBox.Content.Span)!.AsObject();
            var inbound = Take(sing["inbounds"]!.AsArray(), "tag", "seltenia-diagnostic");
            var outbound = Take(sing["outbounds"]!.AsArray(), "tag", "seltenia-proxy");
            inbound["tag"] = $"seltenia-diagnostic-{i}";
            outbound["tag"] = $"seltenia-proxy-{i}";
            inbounds.Add(inbound);
            outbounds.Add(outbound);
            rules.Add(new JsonObject { ["inbound"] = new JsonArray($"seltenia-diagnostic-{i}"), ["action"] = "route", ["outbound"] = $"seltenia-proxy-{i}" });
            shardByEntry[i] = -1;
            if (entries[i].Xray is not { } xray) continue;
            var document = JsonNode.Parse(xray.Content.Span)!.AsObject();
            var observed = document["observatory"] is not null;
            var last = shards.Count - 1;
            if (last < 0 || shardCounts[last] == ShardSize || observed && shards[last]["observatory"] is not null)
            {
                shards.Add(new JsonObject { ["log"] = document["log"]?.DeepClone(), ["inbounds"] = new JsonArray(), ["outbounds"] = new JsonArray(), ["routing"] = new JsonObject { ["rules"] = new JsonArray(), ["balancers"] = new JsonArray() } });
                shardCounts.Add(0);
                last++;
            }
            shardByEntry[i] = last;
            shardCounts[last]++;
            Merge(shards[last], document, $"e{i}-");
        }
        var singBox = new JsonObject
        {
            ["log"] = new JsonObject { ["disabled"] = true }, ["inbounds"] = inbounds, ["outbounds"] = outbounds,
            ["route"] = new JsonObject { ["auto_detect_interface"] = true, ["rules"] = rules },
        };
        return new LatencyBatchPlan
        {
            SingBox = new CompiledOutbound("sing-box", CoreConfigCompiler.SingBoxVersion, JsonSerializer.SerializeToUtf8Bytes(singBox)),
            Xray = [.. shards.Select(s => new CompiledOutbound("xray", CoreConfigCompiler.XrayVersion, JsonSerializer.SerializeToUtf8Bytes(s)))],
            XrayShardByEntry = shardByEntry,
        };
    }

    /// <summary>
    /// Adds one entry's xray document to a shard with every tag prefixed. The entry's bridge
    /// inbound leads to its balancer (auto-selection) or to its single outbound.
    /// </summary>
    private static void Merge(JsonObject shard, JsonObject document, string prefix)
    {
        var bridge = Take(document["inbounds"]!.AsArray(), "tag", "seltenia-bridge");
        bridge["tag"] = prefix + "seltenia-bridge";
        shard["inbounds"]!.AsArray().Add(bridge);
        var outbounds = document["outbounds"]!.AsArray();
        var first = outbounds[0]!["tag"]!.GetValue<string>();
        foreach (var outbound in outbounds.ToArray())
        {
            outbounds.Remove(outbound);
            outbound!["tag"] = prefix + outbound["tag"]!.GetValue<string>();
            shard["outbounds"]!.AsArray().Add(outbound);
        }
        var routing = shard["routing"]!;
        if (document["routing"] is not JsonObject own)
        {
            routing["rules"]!.AsArray().Add(new JsonObject { ["type"] = "field", ["inboundTag"] = new JsonArray(prefix + "seltenia-bridge"), ["outboundTag"] = prefix + first });
            return;
        }
        foreach (var rule in own["rules"]!.AsArray().ToArray())
        {
            own["rules"]!.AsArray().Remove(rule);
            rule!["inboundTag"] = new JsonArray(prefix + "seltenia-bridge");
            foreach (var key in new[] { "outboundTag", "balancerTag" })
                if (rule[key] is { } tag) rule[key] = prefix + tag.GetValue<string>();
            routing["rules"]!.AsArray().Add(rule);
        }
        foreach (var balancer in own["balancers"]!.AsArray().ToArray())
        {
            own["balancers"]!.AsArray().Remove(balancer);
            balancer!["tag"] = prefix + balancer["tag"]!.GetValue<string>();
            if (balancer["fallbackTag"] is { } fallback) balancer["fallbackTag"] = prefix + fallback.GetValue<string>();
            balancer["selector"] = Prefixed(balancer["selector"]!.AsArray(), prefix);
            routing["balancers"]!.AsArray().Add(balancer);
        }
        if (document["observatory"] is JsonObject observatory)
        {
            document.Remove("observatory");
            observatory["subjectSelector"] = Prefixed(observatory["subjectSelector"]!.AsArray(), prefix);
            shard["observatory"] = observatory;
        }
    }

    private static JsonArray Prefixed(JsonArray values, string prefix) => [.. values.Select(v => (JsonNode?)(prefix + v!.GetValue<string>()))];

    /// <summary>Detaches the element whose key has the given value, so it can join another document.</summary>
    private static JsonObject Take(JsonArray array, string key, string value)
    {
        var found = array.Single(n => n?[key]?.GetValue<string>() == value)!.AsObject();
        array.Remove(found);
        return found;
    }

    public void Dispose()
    {
        SingBox.Dispose();
        foreach (var shard in Xray) shard.Dispose();
    }
}
