using System.ComponentModel;
using System.IO.Pipes;
using System.Security.Principal;
using System.ServiceProcess;
using FenneVio.Contracts;
using FenneVio.Core;

namespace FenneVio.Service;

/// <summary>
/// The host's end of the broker pipe: one request and one reply per connection. A broker that
/// cannot be reached or answers out of step gives an unavailable view whose code comes from the
/// service's state; a refused operation throws ClientFault with the broker's code.
/// </summary>
internal sealed class TunnelClient(string? pipeName = null)
{
    private readonly string pipeName = pipeName ?? TunnelProtocol.PipePrefix +
        (WindowsIdentity.GetCurrent().User?.Value ?? throw new InvalidOperationException("IDENTITY_REQUIRED"));

    public Task<TunnelView> StatusAsync(CancellationToken token) => SendAsync(new TunnelRequest { Operation = "status" }, token);

    public async Task<TunnelView> SendAsync(TunnelRequest request, CancellationToken token)
    {
        TunnelReply? reply;
        try
        {
            // The broker is LocalSystem, so the client cannot demand a pipe owned by this user;
            // it only lets the broker identify the caller.
            await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut,
                PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
            await pipe.ConnectAsync(5000, token);
            await Framing.WriteAsync(pipe, request, token);
            reply = await Framing.ReadAsync<TunnelReply>(pipe, token);
        }
        catch (Exception error) when (error is System.TimeoutException or IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException)
        {
            return Unavailable(ServiceCode());
        }
        // A reply for another request, or one without a view, is not an answer to this one.
        if (reply is null || reply.RequestId != request.RequestId)
            return Unavailable("SYSTEM_SERVICE_UNAVAILABLE");
        if (reply.ProtocolVersion != TunnelProtocol.Version)
            return Unavailable("SYSTEM_SERVICE_UPGRADE_REQUIRED");
        if (!reply.Ok)
        {
            var code = reply.Code ?? "SYSTEM_SERVICE_UNAVAILABLE";
            throw new ClientFault(code, Message(code));
        }
        return reply.Status is { } status ? status with { BrokerVersion = reply.BrokerVersion } : Unavailable("SYSTEM_SERVICE_UNAVAILABLE");
    }

    private static TunnelView Unavailable(string code) => new(false, "unavailable", code);

    /// <summary>Why the pipe did not answer, from the service's state.</summary>
    private static string ServiceCode()
    {
        try
        {
            using var service = new ServiceController(TunnelProtocol.ServiceName);
            return service.Status == ServiceControllerStatus.Stopped ? "SYSTEM_SERVICE_STOPPED" : "SYSTEM_SERVICE_UNAVAILABLE";
        }
        // 1060 is ERROR_SERVICE_DOES_NOT_EXIST.
        catch (InvalidOperationException error) when (error.InnerException is Win32Exception { NativeErrorCode: 1060 })
        {
            return "SYSTEM_SERVICE_MISSING";
        }
        catch (Exception)
        {
            return "SYSTEM_SERVICE_UNAVAILABLE";
        }
    }

    /// <summary>The Russian text shown for a connection code.</summary>
    public static string Message(string code) => code switch
    {
        "READY" or "DISCONNECTED" => "Не подключено.",
        "STARTING" => "Подключение…",
        "CONNECTED" => "Подключено.",
        "STOPPING" => "Отключение…",
        "LEGACY" => "Сетевой модуль следующего этапа ещё не установлен. Подключение недоступно.",
        "SAFE_TEST_MODE" => "Тестовая сборка не запускает сетевую службу.",
        "IMPORT_ONLY" => "Только просмотр. Сеть не запускается.",
        "CONNECT_CANCELLED" => "Подключение отменено.",
        "TUNNEL_BUSY" => "Служба занята другим подключением.",
        "LEASE_MISMATCH" => "Сеанс уже завершён или принадлежит другому подключению.",
        "CLEANUP_INCOMPLETE" => "Освобождение сети не подтверждено. Подключение заблокировано.",
        "FOREIGN_TUNNEL_ACTIVE" => "Работает другой VPN. Отключите его и повторите.",
        "UNEXPECTED_SELTENIA_ADAPTER" => "Найден оставшийся сетевой адаптер SELTENIA. Повторите проверку позже.",
        "SYSTEM_SERVICE_MISSING" => "Служба SELTENIA не установлена.",
        "SYSTEM_SERVICE_STOPPED" => "Служба SELTENIA остановлена.",
        "SYSTEM_SERVICE_UNAVAILABLE" => "Служба SELTENIA не отвечает.",
        "SYSTEM_SERVICE_UPGRADE_REQUIRED" => "Служба SELTENIA устарела. Обновите её.",
        "TUN_ROUTE_NOT_READY" => "Маршруты VPN не подтверждены.",
        "TUN_DNS_NOT_READY" => "DNS через VPN не подтверждён.",
        "TUN_ADDRESS_CONFLICT" => "Адрес VPN-адаптера занят другой сетью.",
        "ENGINE_START_FAILED" => "Не удалось запустить сетевое ядро.",
        "ENGINE_EXITED" => "Сетевое ядро неожиданно завершилось.",
        "TUNNEL_START_FAILED" => "Соединение не установлено. Попробуйте другой сервер.",
        "TUNNEL_LOST" => "Соединение с сервером потеряно.",
        "LEASE_EXPIRED" => "Сеанс завершён: приложение перестало отвечать.",
        "SOURCE_SESSION_INVALIDATED" => "Сеанс завершён: подписка или сервер изменились.",
        "SOURCE_SESSION_CHECK_FAILED" => "Не удалось подтвердить параметры сеанса.",
        "ENDPOINT_RESOLVE_FAILED" => "Не удалось найти адрес сервера.",
        "ENDPOINT_ADDRESS_BLOCKED" => "Адрес сервера указывает на локальную сеть.",
        "CONNECTION_MODE_INVALID" => "Выберите TUN или системный прокси.",
        "NETWORK_SETTINGS_INVALID" => "Проверьте сетевые настройки.",
        "PROXY_LISTENER_NOT_READY" => "Локальный прокси не запустился.",
        "PROXY_PORT_INVALID" => "Служба не выдала порт системного прокси.",
        "PROXY_RECOVERY_REQUIRED" or "PROXY_RESTORE_FAILED" => "Сначала требуется восстановление системного прокси.",
        "PROXY_RESTORE_CONFLICT" => "Настройки прокси изменены другим приложением.",
        "PROXY_APPLY_FAILED" or "PROXY_EFFECTIVE_CONFIG_MISMATCH" => "Не удалось применить системный прокси.",
        "PROXY_READ_FAILED" or "PROXY_EFFECTIVE_READ_FAILED" => "Не удалось прочитать настройки прокси.",
        "PROXY_POLICY_UNSUPPORTED" => "Системный прокси задан политикой и не может быть изменён.",
        _ when code.StartsWith("NETWORK_", StringComparison.Ordinal) => "Не удалось проверить сетевые подключения.",
        _ when code.StartsWith("TUN_PROBE_", StringComparison.Ordinal) || code.StartsWith("REMOTE_PROBE_", StringComparison.Ordinal) => "Проверка соединения не прошла. Попробуйте другой сервер.",
        _ => "Соединение не установлено. Сохраните отчёт в разделе «Помощь».",
    };
}
