/*
 * Builds the URL used to fetch a subscription in the requested format, returning "auto" and
 * "original" URLs unchanged.
 */
namespace FenneVio.Core;

public static class SubscriptionRequestFormat
{
    public static string Url(string url, string format)
    {
        if (format is "auto" or "original") return url;
        if (format != "xray_json") throw new ClientFault("SUBSCRIPTION_FORMAT_INVALID", "Неизвестный формат подписки.");
        SubscriptionFetcher.ValidateUrl(url);
        var uri = new Uri(url);
        // Every existing format parameter is dropped, whatever its case or escaping, so
        // "?a=1&Format=b" becomes "?a=1&format=xray-json".
        var query = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Where(part => !Uri.UnescapeDataString(part.Split('=', 2)[0]).Equals("format", StringComparison.OrdinalIgnoreCase));
        return new UriBuilder(uri) { Query = string.Join('&', query.Append("format=xray-json")) }.Uri.AbsoluteUri;
    }
}
