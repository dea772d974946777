using System.Security.Cryptography;
using System.Text;
using FenneVio.Contracts;

namespace FenneVio.Core;

/// <summary>One parsed server as the vault keeps it. Credential and secret parameters never leave the host.</summary>
public sealed class Node
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>Hash of the connection fields without the name, so a renamed server keeps its Id across refreshes.</summary>
    public string Identity { get; set; } = "";
    public string ContentHash { get; set; } = "";
    public string Name { get; set; } = "";
    public string Protocol { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string Credential { get; set; } = "";
    public string Transport { get; set; } = "";
    public string Security { get; set; } = "";
    public string ServerName { get; set; } = "";
    public string HttpHost { get; set; } = "";
    public string Path { get; set; } = "";
    public string Mode { get; set; } = "";
    public string Flow { get; set; } = "";
    public string RealityPublicKey { get; set; } = "";
    public string ShortId { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public string Alpn { get; set; } = "";
    public string Obfs { get; set; } = "";
    public string ObfsPassword { get; set; } = "";
    public Dictionary<string, string> Parameters { get; set; } = new(StringComparer.Ordinal);
    public List<IssueView> Issues { get; set; } = [];
    /// <summary>The preserved line of an entry that is not a connection; empty for real servers.</summary>
    public string UnsupportedUri { get; set; } = "";
    public AutoSelection? AutoSelection { get; set; }

    public static string Hash(string value) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>Values that must never appear in names, previews or diagnostics, candidates' included.</summary>
    public IEnumerable<string> PrivateValues()
    {
        IEnumerable<string> own = [Credential, ObfsPassword, .. Parameters.Where(p => p.Key is "password" or "pass" or "presharedkey" or "obfs-password" or "auth").Select(p => p.Value)];
        return own.Concat(AutoSelection?.Candidates.SelectMany(c => c.PrivateValues()) ?? []).Where(v => v.Length > 0);
    }

    /// <summary>
    /// The stored issues hold the validator's result (taken without the fallback) plus the parser's own
    /// notices; the view re-runs the validator with the source's fallback choice and keeps the rest.
    /// </summary>
    public NodeView View(bool allowHysteriaFingerprintFallback)
    {
        var validated = ConnectionCompatibility.Issues(this);
        var current = allowHysteriaFingerprintFallback ? ConnectionCompatibility.Issues(this, true) : validated;
        var stored = validated.Select(i => i.Code).ToHashSet(StringComparer.Ordinal);
        var issues = UnsupportedUri.Length > 0 ? Issues : [.. current, .. Issues.Where(i => !stored.Contains(i.Code))];
        var details = AutoSelection is { } group ? $"Автовыбор · {group.Candidates.Count}"
            : UnsupportedUri.Length > 0 ? "Не поддерживается"
            : string.Join(" · ", new[] { Transport, Security == "none" ? "" : Security }.Where(v => v.Length > 0).Select(v => v.ToUpperInvariant()));
        return new(Id, Name, UnsupportedUri.Length > 0 ? "unsupported" : Protocol, details, issues, CompatibilityDiagnostics.Describe(this));
    }
}

/// <summary>A leastPing group: the engine picks the fastest candidate, falling back to FallbackIndex.</summary>
public sealed class AutoSelection
{
    public List<Node> Candidates { get; set; } = [];
    public string ProbeUrl { get; set; } = "";
    public int IntervalSeconds { get; set; }
    public bool Concurrent { get; set; }
    public int FallbackIndex { get; set; }
}
