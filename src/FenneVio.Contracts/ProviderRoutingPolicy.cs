/*
 * Holds a provider routing profile (default action, domain strategy, rules, paired DNS settings
 * and static host entries) and validates it in one pass through Checked. Checked throws
 * ArgumentException on the first problem it finds and returns the same instance when all checks
 * pass, so it can be chained. ToString keeps the contents out of any formatted output.
 */
using System.Text;

namespace FenneVio.Contracts;

public sealed record ProviderRoutingPolicy
{
    /// <summary>
    /// 2 * 1024 * 1024 = 2,097,152 UTF-8 bytes, summed over all rule values.
    /// </summary>
    public const int MaxBytes = 2 * 1024 * 1024;
    public string DefaultAction { get; init; } = "vpn";
    public string DomainStrategy { get; init; } = "IPIfNonMatch";
    public ProviderRoute[] Rules { get; init; } = [];
    public ProviderDns? RemoteDns { get; init; }
    public ProviderDns? DirectDns { get; init; }
    public Dictionary<string, string> Hosts { get; init; } = new();

    public ProviderRoutingPolicy Checked()
    {
        // Top-level checks run first, so a profile with 129 rules or 65 host entries fails before
        // any rule is inspected.
        if (DefaultAction is not ("vpn" or "direct")
            || DomainStrategy is not ("AsIs" or "IPIfNonMatch")
            || Rules is null || Rules.Length > 128
            || Hosts is null || Hosts.Count > 64)
        {
            throw new ArgumentException("Некорректный профиль маршрутизации.");
        }

        var totalBytes = 0L;
        var values = 0;
        foreach (var rule in Rules)
        {
            if (rule is null || rule.Action is not ("vpn" or "direct" or "block")
                || rule.Kind is not ("domain" or "domain_suffix" or "domain_keyword" or "domain_regex" or "ip_cidr")
                || rule.Values is null || rule.Values.Length == 0)
            {
                throw new ArgumentException("Некорректные правила профиля.");
            }

            foreach (var value in rule.Values)
            {
                // A value must be 1 to 512 characters with no control characters and no edge
                // whitespace: " a.com" fails because Trim changes it.
                if (value is null || value.Length > 512 || value.Length == 0
                    || value.Any(char.IsControl) || value != value.Trim())
                {
                    throw new ArgumentException("Некорректное значение правила.");
                }
                if (rule.Kind == "ip_cidr")
                {
                    // CIDR syntax is checked by wrapping the value in a one-rule NetworkSettings;
                    // the result is discarded, so only an exception from that call matters.
                    _ = new NetworkSettings { Rules = [new RouteRule("ip_cidr", value, "vpn")] }.Checked(true);
                }
                else if (rule.Kind is "domain" or "domain_suffix"
                    && Uri.CheckHostName(value) != UriHostNameType.Dns)
                {
                    throw new ArgumentException("Некорректный домен.");
                }
                totalBytes += Encoding.UTF8.GetByteCount(value);
                values++;
            }
        }
        // Totals are compared after every rule is validated: "a.com" adds 5 bytes and one value.
        if (values > 100000 || totalBytes > MaxBytes)
        {
            throw new ArgumentException("Профиль превышает безопасный лимит.");
        }
        _ = RemoteDns?.Checked();
        _ = DirectDns?.Checked();
        // Both DNS paths or neither: with RemoteDns set and DirectDns null this is true != false,
        // so it throws.
        if (RemoteDns is null != DirectDns is null)
        {
            throw new ArgumentException("Нужны оба DNS-пути.");
        }
        foreach (var pair in Hosts)
        {
            // Each key must be a DNS name of at most 253 characters and each value a parseable IP
            // address.
            if (Uri.CheckHostName(pair.Key) != UriHostNameType.Dns || pair.Key.Length > 253
                || !System.Net.IPAddress.TryParse(pair.Value, out _))
            {
                throw new ArgumentException("Некорректная DNS-запись.");
            }
        }
        return this;
    }

    /// <summary>
    /// Records print every property by default; this override shows no rules, DNS or hosts.
    /// </summary>
    public override string ToString()
    {
        return "Provider routing [redacted]";
    }
}
