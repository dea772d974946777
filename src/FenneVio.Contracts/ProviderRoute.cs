using System.Net;

namespace FenneVio.Contracts;

/// <summary>One provider rule: a kind (domain, domain_suffix, domain_keyword, domain_regex, ip_cidr), an action and its values.</summary>
public sealed record ProviderRoute(string Kind, string Action, string[] Values)
{
    public override string ToString() => "Provider route [redacted]";
}

/// <summary>
/// A DNS-over-HTTPS resolver: Address is empty or the resolver's IP, Host its DNS name and Path the
/// absolute request path.
/// </summary>
public sealed record ProviderDns(string Address, string Host, string Path)
{
    public ProviderDns Checked()
    {
        if (Address is null || Host is null || Path is null
            || (Address.Length > 0 && (!IPAddress.TryParse(Address, out _) || Address.Contains('%')))
            || Host.Length > 253 || Uri.CheckHostName(Host) != UriHostNameType.Dns
            || Path.Length > 256 || !Path.StartsWith('/') || Path.Any(c => char.IsControl(c) || char.IsWhiteSpace(c) || c is '?' or '#'))
        {
            throw new ArgumentException("Некорректный DNS-сервер профиля.");
        }
        return this;
    }

    public override string ToString() => "Provider DNS [redacted]";
}
