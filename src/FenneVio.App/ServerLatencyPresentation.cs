/*
 * Turns a ServerLatencyView measurement into a display color, a quality label, a short value text
 * and a longer hint. Color decides the band, and Quality switches on the exact color string that
 * Color returns. If a color literal changes in Color but not in Quality, that band falls to the
 * no-measurement label. Color and Text both accept a value as measured only when State is "OK" and
 * Milliseconds is between 1 and 18000 inclusive.
 */
using FenneVio.Contracts;

namespace FenneVio.App;

internal static class ServerLatencyPresentation
{
    internal static string Color(ServerLatencyView? result)
    {
        // A null result, a non-OK state, missing milliseconds or a value outside 1..18000 all get
        // the fallback color. For example, an OK result of 0 ms or 20000 ms is shown as
        // unmeasured.
        if (result?.State != "OK" || result.Milliseconds is not int ms || ms is < 1 or > 18_000)
            return "#858C9C";
        // Upper bounds are inclusive: 150 ms takes the first band, 151 through 300 the second (300
        // ms is still middle) and 301 through 18000 the third.
        return ms <= 150
            ? "#43C887"
            : ms <= 300
                ? "#F4B44C"
                : "#F07878";
    }

    /// <summary>
    /// Any string Color returns outside the three band colors, including the fallback, maps to the
    /// no-measurement label.
    /// </summary>
    internal static string Quality(ServerLatencyView? result) => Color(result) switch
    {
        "#43C887" => "Низкая задержка",
        "#F4B44C" => "Средняя задержка",
        "#F07878" => "Высокая задержка",
        _ => "Нет измерения",
    };

    /// <summary>
    /// A null result and unlisted states return an empty string. An "OK" value outside 1..18000
    /// fails the guard and matches no other arm, so it also returns an empty string.
    /// </summary>
    internal static string Text(ServerLatencyView? result) => result?.State switch
    {
        "OK" when result.Milliseconds is int value && value is >= 1 and <= 18_000
            => value + " мс",
        "PENDING" => "…",
        "CANCELLED" => "—",
        "BLOCKED" => "Не проверен",
        "DNS_FAILED" => "Ошибка DNS",
        "TLS_FAILED" => "Ошибка TLS",
        "PREPARATION_FAILED" => "Ошибка проверки",
        "START_TIMEOUT" or "CHECK_TIMEOUT" or "REQUEST_TIMEOUT" or "HTTP_FAILED"
        or "PROXY_FAILED" or "CHECK_FAILED" or "KEEPALIVE_UNAVAILABLE"
            => "Не измерен",
        "TIMEOUT" or "NO_RESPONSE" => "Нет ответа",
        _ => "",
    };

    internal static string Hint(ServerLatencyView? result)
    {
        if (result is null) return "";
        // Every method except "proxy_get", including a null method, gets the TCP-connect
        // explanation whatever the state is.
        if (result.Method != "proxy_get")
            return "TCP-соединение с портом сервера через текущую сеть. UDP-сервер Hysteria2 может не отвечать на TCP и при этом работать. Не тест скорости или VPN-подключения.";
        // Only ProxyMode "fresh" gets the plain-request prefix. Any other value, including null,
        // is described as keep-alive.
        string mode = result.ProxyMode == "fresh" ? "Via Proxy GET · Обычный запрос: с подключением и TLS. " : "Via Proxy GET · Keep Alive: среднее двух запросов по готовому соединению, без прогрева. ";
        string detail = result.State switch
        {
            "START_TIMEOUT" => "Тестовые ядра не успели запуститься. Задержка сервера не измерена.",
            "REQUEST_TIMEOUT" => "Тестовые запросы не завершились за отведённое время через этот сервер.",
            "CHECK_TIMEOUT" => "Истёк общий срок теста, включая подготовку. Задержка не измерена.",
            "HTTP_FAILED" => "Получено перенаправление или ошибка HTTP вместо ожидаемого ответа тестового сайта.",
            "PROXY_FAILED" => "HTTPS-запрос через тестовый прокси не завершился.",
            "TLS_FAILED" => "Проверка HTTPS-сертификата тестового сайта не прошла. Защита не отключалась.",
            "PREPARATION_FAILED" => "Не удалось подготовить тестовые ядра. Проверьте установку приложения.",
            "DNS_FAILED" => "Не удалось определить адрес самого VPN-сервера.",
            "KEEPALIVE_UNAVAILABLE" => "Тестовый сайт не сохранил соединение или потребовалось переподключение. Можно выбрать «Обычный запрос» в настройках пинга.",
            _ => "Via Proxy GET: HTTPS-запрос через этот VPN-сервер. Время запуска тестовых ядер не включается.",
        };
        // The hint is the mode prefix, then the state detail, then shared trailing text. States
        // with no specific detail, OK included, use the generic Via Proxy GET sentence.
        return mode + detail + " Проверяются Google и резервный Cloudflare; они могут быть недоступны при рабочих других сайтах. Неудача замера не означает, что сервер не работает. Это не тест скорости; проверка сертификата включена.";
    }
}
