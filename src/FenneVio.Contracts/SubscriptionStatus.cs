/*
 * Maps subscription state strings to a blocked flag, a short label and a longer notice. Null or
 * unknown states are not blocked and get the default label.
 */
namespace FenneVio.Contracts;

public static class SubscriptionStatus
{
    /// <summary>
    /// "unsupported" is not blocking, though Text gives it its own label.
    /// </summary>
    public static bool IsBlocked(string? state) => state is "expired" or "device_limit"
        or "traffic_limit" or "service_blocked";

    public static string Text(string? state) => state switch
    {
        "expired" => "Подписка истекла",
        "device_limit" => "Лимит устройств",
        "traffic_limit" => "БС-трафик исчерпан",
        "service_blocked" => "Подключения недоступны",
        "unsupported" => "Нет поддерживаемых узлов",
        _ => "Подписка импортирована",
    };

    /// <summary>
    /// "service_blocked", "unsupported", null and unknown states all get the generic default
    /// notice, which still says connecting is blocked.
    /// </summary>
    public static string Notice(string? state) => state switch
    {
        "expired" => "Подписка истекла. После продления нажмите «Обновить». Подключение заблокировано.",
        "device_limit" => "Сервер сообщил о лимите устройств. Откройте «Помощь», если она доступна, затем обновите подписку. Подключение заблокировано.",
        "traffic_limit" => "Сервер сообщил об исчерпании БС-трафика. После восстановления квоты нажмите «Обновить». Подключение заблокировано.",
        _ => "Сервер вернул только служебные сообщения. Обновите подписку после восстановления доступа. Подключение заблокировано.",
    };
}
