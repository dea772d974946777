/*
 * Chooses the one service action that a catalog view calls for, from its connection state,
 * connection code and installed service version. Action makes the choice, and RequiresSetup, Label
 * and Description turn that choice into a setup flag and Russian UI text.
 */
using System.Text.RegularExpressions;

namespace FenneVio.Contracts;

public enum ServiceAction
{
    None,
    Install,
    Upgrade,
    Start,
    RetryStatus,
}

public static class ServiceReadiness
{
    /// <summary>
    /// The checks run in order. Null input, a busy connection state or incomplete cleanup returns
    /// None before any code is looked at. Only the UNAVAILABLE and STOPPED codes reach the version
    /// check.
    /// </summary>
    public static ServiceAction Action(CatalogView? value)
    {
        if (value is null || value.ConnectionState is "connecting" or "connected" or "disconnecting"
            || value.ConnectionCode == "CLEANUP_INCOMPLETE")
            return ServiceAction.None;
        if (value.ConnectionCode == "SYSTEM_SERVICE_MISSING")
            return ServiceAction.Install;
        if (value.ConnectionCode == "SYSTEM_SERVICE_UPGRADE_REQUIRED")
            return ServiceAction.Upgrade;
        if (value.ConnectionCode is not ("SYSTEM_SERVICE_UNAVAILABLE" or "SYSTEM_SERVICE_STOPPED"))
            return ServiceAction.None;
        var installed = value.InstalledServiceVersion;
        // An installed "1.2.3" that differs from Protocol.AppVersion yields Upgrade. Values such
        // as "1.2" or "1.2.3-beta" fail the pattern and fall through to Start or RetryStatus.
        if (installed is not null && installed != Protocol.AppVersion
            && Regex.IsMatch(installed, @"^\d{1,3}\.\d{1,3}\.\d{1,3}$"))
            return ServiceAction.Upgrade;
        return value.ConnectionCode == "SYSTEM_SERVICE_STOPPED" ? ServiceAction.Start : ServiceAction.RetryStatus;
    }

    /// <summary>
    /// RetryStatus and None do not count as setup.
    /// </summary>
    public static bool RequiresSetup(ServiceAction action) =>
        action is ServiceAction.Install or ServiceAction.Upgrade or ServiceAction.Start;

    /// <summary>
    /// None falls to the default "Подключиться" label here and to an empty Description below.
    /// </summary>
    public static string Label(ServiceAction action) => action switch
    {
        ServiceAction.Install => "Установить службу",
        ServiceAction.Upgrade => "Обновить службу",
        ServiceAction.Start => "Запустить службу",
        ServiceAction.RetryStatus => "Проверить службу",
        _ => "Подключиться",
    };

    public static string Description(ServiceAction action) => action switch
    {
        ServiceAction.Install => "Для подключения нужна служба SELTENIA. Подписка уже сохранена.",
        ServiceAction.Upgrade => "Служба старой версии. Обновите её; подписка и настройки сохранятся.",
        ServiceAction.Start => "Служба SELTENIA остановлена. Запустите её, затем выберите сервер.",
        ServiceAction.RetryStatus => "Служба SELTENIA не отвечает. Повторная проверка не меняет сеть и не переустанавливает службу.",
        _ => "",
    };
}
