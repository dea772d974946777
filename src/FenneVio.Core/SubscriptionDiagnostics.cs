/*
 * Builds the Russian messages used when a subscription import is rejected or partly supported. Raw
 * scheme and protocol text passes through a fixed allow-list, so messages contain only known
 * labels or a generic placeholder. Summary counts the schemes found in URI lines, and the public
 * builders combine it with a reason chosen by code and the shared guidance text.
 */
using System.Globalization;

namespace FenneVio.Core;

internal static class SubscriptionDiagnostics
{
    private const string Guidance =
        "Импорт отклонён целиком; сохранённые узлы не заменены. " +
        "Диагностика не содержит ключей и адресов. " +
        "Это не подтверждает HWID-блокировку.";

    /// <summary>
    /// The match ignores case; null and any unlisted value become the generic label, "wg" is folded
    /// into "wireguard", and "hy2" stays separate.
    /// </summary>
    internal static string SafeLabel(string? value) =>
        value?.ToLowerInvariant() switch
        {
            "vless" => "vless",
            "hysteria2" => "hysteria2",
            "hy2" => "hy2",
            "hysteria" => "hysteria",
            "vmess" => "vmess",
            "ss" => "ss",
            "shadowsocks" => "shadowsocks",
            "ssr" => "ssr",
            "trojan" => "trojan",
            "socks" => "socks",
            "socks5" => "socks5",
            "http" => "http",
            "https" => "https",
            "happ" => "happ",
            "wireguard" => "wireguard",
            "wg" => "wireguard",
            "tuic" => "tuic",
            "anytls" => "anytls",
            "ssh" => "ssh",
            "naive" => "naive",
            _ => "неизвестная схема",
        };

    public static ClientFault UriList(string[] lines, string code) =>
        new(code,
            $"{Reason(code)} Схемы в URI-списке: {Summary(lines)}. " +
            $"{Guidance}");

    public static string CompatibilityNotice(string[] lines, int count) =>
        $"Нераспознанных/неподдерживаемых записей сохранено и заблокировано: " +
        $"{count.ToString(CultureInfo.InvariantCulture)}. Остальные узлы " +
        $"проходят обычную проверку. Схемы: {Summary(lines)}.";

    private static string Summary(string[] lines)
    {
        // Ordinal sorting keeps the output order stable. Example: two vless lines and one trojan
        // line give "trojan × 1, vless × 2".
        var counts = new SortedDictionary<string, int>(StringComparer.Ordinal);
        foreach (var line in lines)
        {
            // The scheme is the text before the first colon, used only when it is 1 to 32
            // characters long; ":x" or a line without a colon counts as unknown.
            var index = line.IndexOf(':');
            var scheme = SafeLabel(index > 0 && index <= 32
                ? line[..index]
                : null);
            counts[scheme] = counts.GetValueOrDefault(scheme) + 1;
        }
        return string.Join(", ", counts.Select(
            p => $"{p.Key} × {p.Value.ToString(CultureInfo.InvariantCulture)}"));
    }

    public static ClientFault Config(string protocol, bool yaml)
    {
        // Only the exact lowercase "hysteria" gets the specific code; anything else is reported as
        // generic.
        var code = protocol == "hysteria"
            ? "HYSTERIA1_UNSUPPORTED"
            : "PROTOCOL_UNSUPPORTED";
        return new(code,
            $"{Reason(code)} Тип в {(yaml ? "Mihomo YAML" : "Xray JSON")}: " +
            $"{SafeLabel(protocol)}. {Guidance}");
    }

    /// <summary>
    /// Any code other than HYSTERIA1_UNSUPPORTED, including codes passed to UriList, gets the
    /// generic text.
    /// </summary>
    private static string Reason(string code) =>
        code == "HYSTERIA1_UNSUPPORTED"
            ? "Hysteria 1 отличается от Hysteria 2 и не поддерживается."
            : "Подписка содержит неподдерживаемый протокол.";
}
