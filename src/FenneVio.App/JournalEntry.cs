/*
 * Holds one event of the user's local journal and renders it as display text. Only time, kind,
 * action, code and mode are serialized. Level, formatted time, message, details and full text are
 * computed from them and marked JsonIgnore. Checked validates an entry and returns a normalized
 * copy, and SafeCode decides which code text is kept.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenneVio.App;

/// <summary>Ограниченный локальный журнал пользователя без локаторов и конфигурации подключения.</summary>
internal sealed record JournalEntry(DateTimeOffset Time, JournalKind Kind, JournalAction Action = JournalAction.None, string? Code = null, string Mode = "none")
{
    /// <summary>
    /// Failures map to Error, degraded or recovered states to Warning, and action starts and status
    /// checks to Debug. Every other kind, such as Started or Connected, falls through to
    /// Information.
    /// </summary>
    [JsonIgnore] public JournalLevel Level => Kind switch {
        JournalKind.ExitFailed or JournalKind.ActionFailed or JournalKind.ConnectionFailed or JournalKind.CommunicationFailed or JournalKind.SettingsFailed or JournalKind.MaintenanceFailed or JournalKind.PingFailed => JournalLevel.Error,
        JournalKind.Interrupted or JournalKind.ServiceUnavailable or JournalKind.SourceFailed or JournalKind.CompatibilityWarning or JournalKind.RoutingWarning or JournalKind.RecoveredHistory => JournalLevel.Warning,
        JournalKind.ActionStarted or JournalKind.StatusChecked => JournalLevel.Debug,
        _ => JournalLevel.Information
    };
    /// <summary>
    /// Converts the stored time to local time for display only. Time itself keeps its original
    /// offset.
    /// </summary>
    [JsonIgnore] public string TimeText => Time.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss");
    [JsonIgnore] public string LevelText => LevelName(Level);
    /// <summary>
    /// ActionCompleted for Connect or Disconnect reads as an accepted request, while other actions
    /// read as done. Kinds not listed get a generic application-event text.
    /// </summary>
    [JsonIgnore] public string Message => Kind switch {
        JournalKind.Started => "Приложение запущено", JournalKind.Exiting => "Завершение работы приложения", JournalKind.ExitFailed => "Завершение сетевого сеанса не подтверждено",
        JournalKind.ActionStarted => "Начато действие: " + ActionName(Action), JournalKind.ActionCompleted => (Action is JournalAction.Connect or JournalAction.Disconnect ? "Запрос принят: " : "Выполнено: ") + ActionName(Action),
        JournalKind.ActionFailed => "Не удалось выполнить: " + ActionName(Action), JournalKind.Connecting => "Устанавливается соединение", JournalKind.Connected => "VPN подключён",
        JournalKind.Disconnecting => "Завершается соединение", JournalKind.Disconnected => "VPN отключён", JournalKind.Interrupted => "Соединение завершилось без запроса на отключение",
        JournalKind.ConnectionFailed => "Соединение не установлено", JournalKind.ServiceUnavailable => "Сетевая служба требует внимания", JournalKind.SourceFailed => "Не удалось обновить подписку",
        JournalKind.CompatibilityWarning => "В подписке есть замечания совместимости", JournalKind.RoutingWarning => "Профиль маршрутизации требует внимания", JournalKind.StatusChecked => "Получено состояние приложения",
        JournalKind.CommunicationFailed => "Нет ответа от сетевого модуля", JournalKind.SettingsFailed => "Не удалось прочитать настройки сети", JournalKind.RecoveredHistory => "Сохранённый журнал повреждён или превышает лимит; начата новая история",
        JournalKind.MaintenanceStarted => "Начата подготовка службы", JournalKind.MaintenanceCompleted => "Подготовка службы завершена", JournalKind.MaintenanceFailed => "Подготовка службы не завершена",
        JournalKind.PingStarted => "Начата проверка задержки", JournalKind.PingCompleted => "Проверка задержки завершена", JournalKind.PingFailed => "Проверка задержки не завершена", _ => "Событие приложения"
    };
    /// <summary>
    /// Null or empty parts are dropped. Code "X" with Mode "tun" gives "X · TUN", while a null code
    /// with Mode "none" gives an empty string, and Text then omits the trailing separator.
    /// </summary>
    [JsonIgnore] public string Details => string.Join(" · ", new[] { Code, Mode switch { "tun" => "TUN", "tun_proxy" => "TUN + прокси", "system_proxy" => "Прокси", _ => null } }.Where(s => !string.IsNullOrEmpty(s)));
    [JsonIgnore] public string Text => $"{TimeText} [{LevelText}] {Message}" + (Details.Length == 0 ? "" : " · " + Details);
    /// <summary>
    /// Any value other than the four named levels is shown with the off label.
    /// </summary>
    public static string LevelName(JournalLevel level) => level switch { JournalLevel.Debug => "Отладка", JournalLevel.Information => "Информация", JournalLevel.Warning => "Предупреждение", JournalLevel.Error => "Ошибка", _ => "Выключено" };
    /// <summary>
    /// Actions not listed, including None, read as a status check.
    /// </summary>
    private static string ActionName(JournalAction action) => action switch { JournalAction.Connect => "подключение", JournalAction.Disconnect => "отключение", JournalAction.Import => "импорт подписки", JournalAction.Refresh => "обновление подписки", JournalAction.Remove => "удаление подписки", JournalAction.Routing => "выбор маршрутизации", JournalAction.Compatibility => "проверка совместимости", JournalAction.Service => "подготовка службы", JournalAction.Ping => "проверка задержки", _ => "проверка состояния" };
    internal JournalEntry Checked()
    {
        // Rejects undefined enum values, times before the Unix epoch, and times more than one day
        // after the current UTC time. An entry up to a day in the future is still accepted.
        if (!Enum.IsDefined(Kind) || !Enum.IsDefined(Action) || Time < DateTimeOffset.UnixEpoch || Time > DateTimeOffset.UtcNow.AddDays(1)) throw new JsonException();
        // Returns a modified copy through a with-expression and leaves the original unchanged. Any
        // unrecognized mode becomes "none".
        return this with { Code = SafeCode(Code), Mode = Mode is "tun" or "tun_proxy" or "system_proxy" ? Mode : "none" };
    }
    /// <summary>
    /// A null code stays null, and a code that DesktopErrors recognizes passes unchanged. Any other
    /// code is replaced by the result of SafeEventCode.
    /// </summary>
    internal static string? SafeCode(string? code) => code is null ? null : DesktopErrors.IsKnownCode(code) ? code : FenneVio.Contracts.SafeDiagnosticReport.SafeEventCode(code);
    public override string ToString() => Text;
}
