using FenneVio.Contracts;

namespace FenneVio.App;

/// <summary>
/// Remembers the last failed import for the support report and words import refusals for the
/// user. Codes pass through the diagnostic allowlist before they are shown.
/// </summary>
internal sealed class ImportFeedback
{
    internal ImportFailureView? LastFailure { get; private set; }

    internal static bool IsImport(Request request) => SafeDiagnosticReport.IsImportOperation(request.Operation);

    internal void Observe(Request request, Reply reply)
    {
        if (IsImport(request) && !reply.Ok) LastFailure = new(DateTimeOffset.UtcNow, request.Operation, reply.Code ?? "UNCLASSIFIED_ERROR");
    }

    internal static string Message(string? code) => code switch
    {
        "SUBSCRIPTION_URL_INVALID" or "CROSS_ORIGIN_REDIRECT" or "REDIRECT_LIMIT" => "Ссылка подписки не подходит. Скопируйте её заново из бота или личного кабинета.",
        "SUBSCRIPTION_HTTP_FAILED" or "SUBSCRIPTION_TIMEOUT" or "SUBSCRIPTION_RESPONSE_INTERRUPTED" or "UNEXPECTED_304" => "Сервер подписки не ответил как ожидалось. Повторите позже.",
        "URI_INVALID" or "BASE64_INVALID" or "INVALID_UTF8" or "CONFIG_PARSE" or "CONFIG_SHAPE" or "CONFIG_UNSUPPORTED" or "PROTOCOL_UNSUPPORTED" or "NO_COMPATIBLE_NODES" => "В ответе нет поддерживаемых серверов.",
        "BODY_LIMIT" or "HEADER_LIMIT" or "LINE_LIMIT" or "NODE_LIMIT" or "TOTAL_NODE_LIMIT" or "SOURCE_LIMIT" or "PREVIEW_LIMIT" => "Превышен лимит размера или количества серверов.",
        "PREVIEW_EXPIRED" or "PREVIEW_STALE" or "PREVIEW_INVALID" => "Данные изменились после проверки. Повторите действие.",
        "LABEL_REQUIRED" => "Введите название группы.",
        "LOCAL_ROUTING_UNSUPPORTED" => "Профиль маршрутизации нельзя добавить в локальную группу.",
        _ => "Не удалось добавить или обновить серверы."
    } + "\nКод: " + SafeDiagnosticReport.SafeEventCode(code ?? "UNCLASSIFIED_ERROR");
}
