/*
 * Turns exceptions into a fixed set of string codes and stages, builds a localised message for the
 * user, and packs code and stage into a process exit code that another process can turn back into
 * an exception. Codes and Stages are the shared tables: ExitCode and FromExitFault use positions
 * in them, so both sides must hold the same order. Code accepts an exception's own text only when
 * it is listed, and otherwise falls back by exception type. Describe and ExitCode both build on
 * Code. DesktopOperationFault carries a stage plus optional cause and rollback codes, which
 * Describe shows only when they are listed.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Security;
using System.Text.Json;
using FenneVio.Core;

namespace FenneVio.App;

/// <summary>
/// Message holds the code, and the other values are strings that readers check against the tables
/// before using them.
/// </summary>
sealed class DesktopOperationFault(
    string code,
    string stage,
    string? causeCode = null,
    string? causeStage = null,
    string? rollbackCode = null) : Exception(code)
{
    internal string Stage { get; } = stage;
    internal string? CauseCode { get; } = causeCode;
    internal string? CauseStage { get; } = causeStage;
    internal string? RollbackCode { get; } = rollbackCode;
}

static class DesktopErrors
{
    internal static bool IsKnownCode(string code)
        => Array.IndexOf(Codes, code) >= 0;
    /// <summary>
    /// Arm order matters: a listed message or ClientFault code wins before any type fallback. An
    /// InvalidOperationException with an unlisted message, or a Win32Exception with any other
    /// native code, reaches the default. Every result is a member of Codes.
    /// </summary>
    internal static string Code(Exception exception) => exception switch
    {
        DesktopOperationFault { Message: var message } when Array.IndexOf(Codes, message) >= 0 => message,
        InvalidOperationException when Array.IndexOf(Codes, exception.Message) >= 0 => exception.Message,
        ClientFault { Code: var code } when Array.IndexOf(Codes, code) >= 0 => code,
        Win32Exception { NativeErrorCode: 1223 } => "UAC_CANCELLED",
        UnauthorizedAccessException or SecurityException => "INSTALL_ACCESS_DENIED",
        OperationCanceledException or TimeoutException => "INSTALL_TIMEOUT",
        JsonException => "INSTALL_JSON_INVALID",
        IOException => "INSTALL_FILE_IO_FAILED",
        FormatException or ArgumentException => "INSTALL_METADATA_INVALID",
        _ => "INSTALL_OPERATION_FAILED"
    };

    internal static string Describe(Exception exception)
    {
        var code = Code(exception);
        // The stage line is added only for a DesktopOperationFault whose stage is listed in
        // Stages.
        var stage = exception is DesktopOperationFault fault
            && Array.IndexOf(Stages, fault.Stage) >= 0
            ? $"\nЭтап: {fault.Stage}" : "";
        // Codes without their own sentence, including every TEST_ code, get the generic last
        // sentence.
        var probable = code switch
        {
            "INSTALL_RECEIPT_INVALID" =>
                "Не удалось прочитать метаданные старой установки. Файлы не удаляйте.",
            "ADMIN_OWNER_MISMATCH" =>
                "Выбран другой пользователь Windows. Подписки не открывались, сеть не менялась. "
                + "Подтвердите UAC в той же учётной записи, из которой запускаете SELTENIA.",
            "APP_ELEVATION_FAILED" or "ADMIN_NOT_GRANTED" =>
                "Windows не подтвердила повышение прав. SELTENIA и сетевой модуль не запускались.",
            "CLIENT_ACTIVATION_UNAVAILABLE" =>
                "Окно уже работающего SELTENIA пока не ответило. Подождите несколько секунд и "
                + "нажмите ярлык ещё раз. Соединение не переключалось.",
            "INSTALL_ACCESS_DENIED" =>
                "Windows не разрешила доступ к файлам или службе.",
            "SERVICE_NOT_OWNED" or "INSTALL_OWNER_MISMATCH" =>
                "Не подтверждена принадлежность установки SELTENIA этому пользователю.",
            "DESKTOP_PAYLOAD_UNTRUSTED" or "ASSET_OR_ACL_VALIDATION_FAILED" =>
                "Не пройдена проверка целостности файлов или защищённых прав доступа.",
            "INSTALL_ROLLBACK_INCOMPLETE" =>
                "Откат установки не подтверждён. Не удаляйте папки или сетевые настройки вручную.",
            "SERVICE_SETUP_CANCELLED" or "UAC_CANCELLED" =>
                "Подтверждение установки отменено.",
            "SERVICE_STATE_NOT_CONFIRMED" =>
                "Служба не достигла ожидаемого состояния за отведённое время.",
            "OWNED_CLEANUP_NOT_CONFIRMED" =>
                "Проверка остаточных адаптеров/маршрутов SELTENIA не подтвердила очистку. Служба не "
                + "перезапущена; сеть вручную не сбрасывайте.",
            "NETWORK_ROUTE_READ_FAILED" or "NETWORK_INTERFACE_CHANGED" or "NETWORK_BINDING_READ_FAILED"
                or "NETWORK_METRIC_READ_FAILED" =>
                "Windows не позволила подтвердить состояние IP-интерфейсов и маршрутов. "
                + "Сеть не изменялась этой проверкой.",
            _ => "Действие не подтверждено. Ключи, адреса и внутренние сообщения исключены."
        };
        // The original cause appears only when its code is listed, and its stage is appended after
        // " / " only when that stage is listed too.
        var cause = exception is DesktopOperationFault typed
            && typed.CauseCode is { } causeCode
            && Array.IndexOf(Codes, causeCode) >= 0
            ? $"\nИсходная ошибка: {causeCode}{(typed.CauseStage is { } causeStage
                && Array.IndexOf(Stages, causeStage) >= 0 ? $" / {causeStage}" : "")}"
            : "";
        var rollback = exception is DesktopOperationFault rollbackFault
            && rollbackFault.RollbackCode is { } rollbackCode
            && Array.IndexOf(Codes, rollbackCode) >= 0
            ? $"\nОшибка отката: {rollbackCode}" : "";
        // The code and any stage, cause and rollback lines come first, and the explanatory
        // sentence is always last.
        return $"{code}{stage}{cause}{rollback}\n{probable}";
    }

    internal static int ExitCode(Exception exception)
    {
        var code = Array.IndexOf(Codes, Code(exception));
        var stage = exception is DesktopOperationFault fault ? Array.IndexOf(Stages, fault.Stage) : -1;
        // With a listed stage the result is 1000 + code×16 + stage, so INSTALL_OWNER_MISMATCH (2)
        // at STOP_SERVICE (3) gives 1035. Without one it is 40 + code, so INSTALL_ACCESS_DENIED
        // (4) gives 44. Code always returns a listed value, so the index is never −1.
        return stage >= 0 ? 1000 + (code * 16) + stage : 40 + code;
    }

    /// <summary>
    /// The position of each entry is its exit-code value. Inserting or reordering entries shifts
    /// every later value and breaks decoding by a process built with the old order.
    /// </summary>
    static readonly string[] Codes =
    {
        "INSTALL_RECEIPT_INVALID", "NO_OWNED_INSTALL_RECEIPT", "INSTALL_OWNER_MISMATCH",
        "INSTALL_REPARSE_POINT", "INSTALL_ACCESS_DENIED", "INSTALL_FILE_IO_FAILED",
        "INSTALL_TIMEOUT", "INSTALL_METADATA_INVALID", "INSTALL_JSON_INVALID",
        "INSTALL_ROLLBACK_INCOMPLETE", "INSTALL_OPERATION_FAILED", "INSTALLER_BUSY",
        "ADMIN_AND_OWNER_REQUIRED", "INSTALL_OPERATION_INVALID", "INVALID_INSTALL_SOURCE",
        "SERVICE_NOT_OWNED", "SERVICE_OPERATION_FAILED", "SERVICE_STATE_NOT_CONFIRMED",
        "SERVICE_CONFIG_INVALID", "SERVICE_READ_FAILED", "SCM_READ_FAILED",
        "DESKTOP_PAYLOAD_UNTRUSTED",
        "DESKTOP_PAYLOAD_MANIFEST_MISSING", "ASSET_OR_ACL_VALIDATION_FAILED",
        "OWNED_TUN_STILL_PRESENT_NO_NETWORK_REPAIR",
        "EXISTING_INSTALLATION_NOT_OVERWRITTEN", "UAC_CANCELLED", "SERVICE_SETUP_CANCELLED",
        "SERVICE_SETUP_NOT_CONFIRMED", "APP_BUNDLE_INCOMPLETE",
        "CLIENT_ALREADY_OPEN", "CLOSE_PREVIOUS_SELTENIA_CLIENT_FIRST", "RUN_AS_NORMAL_USER",
        "USER_HOST_START_FAILED", "CHILD_START_FAILED", "ADMIN_OWNER_MISMATCH",
        "ADMIN_NOT_GRANTED", "STARTUP_ARGUMENTS_INVALID", "APP_ELEVATION_FAILED",
        "TEST_ELEVATION_POLICY_FAILED",
        "TEST_DIALOG_SAFE_DEFAULT_FAILED", "TEST_DIALOG_PINNED_ACTION_FAILED",
        "TEST_DIALOG_LAYOUT_FAILED",
        "OWNED_SHUTDOWN_UNCONFIRMED", "PROXY_RESTORATION_UNCONFIRMED", "IPC_VERSION_MISMATCH",
        "DESKTOP_LIFECYCLE_UNAVAILABLE", "TEST_ID_INVALID", "TEST_PROFILE_REQUIRED",
        "TEST_SHUTDOWN_FAILED", "TEST_CAPABILITY_NOT_ISOLATED", "THREE_NETWORK_MODES_REQUIRED",
        "INSTALL_PATH_INVALID",
        "INSTALL_NOT_COMMITTED", "INSTALL_REPAIR_REQUIRED", "INSTALL_REPAIR_UNTRUSTED",
        "INSTALL_REPAIR_SERVICE_ACTIVE",
        "OWNED_CLEANUP_NOT_CONFIRMED", "TEST_RECOVERY_UI_FAILED", "TEST_UPGRADE_WITHOUT_NODE_FAILED",
        "TEST_SELECTION_RETENTION_FAILED", "TEST_BUTTON_RENDER_STYLE_FAILED",
        "TEST_BUTTON_CONTRAST_FAILED", "TEST_HEADING_CONTRAST_FAILED",
        "TEST_IMPORT_STYLE_FAILED", "TEST_WINDOW_CLIP_FAILED",
        "TEST_DIAGNOSTICS_PAGE_FAILED", "TEST_READY_BUTTON_FAILED",
        "TEST_BACKGROUND_POLL_DISABLED_CONTROLS", "TEST_CAPABILITY_BUTTON_FAILED",
        "TEST_STOPPING_BUTTON_FAILED", "TEST_CONNECTED_STATUS_FAILED",
        "TEST_EMPTY_CATALOG_FAILED", "TEST_COMPACT_LAYOUT_FAILED",
        "TEST_NATIVE_CORNERS_FAILED", "TEST_FALLBACK_CORNERS_FAILED",
        "TEST_LONG_NAMES_LAYOUT_FAILED", "TEST_IMPORT_PINNED_ACTIONS_FAILED",
        "TEST_EXPIRED_SOURCE_HINT_FAILED",
        "NETWORK_BINDING_READ_FAILED", "NETWORK_NATIVE_PLATFORM", "NETWORK_ROUTE_READ_FAILED",
        "NETWORK_METRIC_READ_FAILED", "NETWORK_NATIVE_TABLE_LIMIT",
        "NETWORK_NATIVE_TABLE_INVALID", "NETWORK_INTERFACE_CHANGED",
        "TEST_ELEVATION_CONSENT_FAILED",
        "CLIENT_ACTIVATION_UNAVAILABLE", "TEST_ACTIVATION_UI_FAILED"
    };
    internal static Exception FromExitFault(int value)
    {
        // Reverses ExitCode: 1035 gives (35/16, 35%16) = (2, 3), which is INSTALL_OWNER_MISMATCH
        // at STOP_SERVICE. Out-of-range parts fall through to the plain branch.
        if (value >= 1000)
        {
            var code = (value - 1000) / 16;
            var stage = (value - 1000) % 16;
            if (code < Codes.Length && stage < Stages.Length)
                return new DesktopOperationFault(Codes[code], Stages[stage]);
        }
        // Values below 40, values past the table, zero and negatives all become
        // SERVICE_SETUP_NOT_CONFIRMED.
        return new InvalidOperationException(value >= 40 && value < 40 + Codes.Length
            ? Codes[value - 40] : "SERVICE_SETUP_NOT_CONFIRMED");
    }

    /// <summary>
    /// Decoded messages are always listed, so Code hands them back unchanged.
    /// </summary>
    internal static string FromExitCode(int value) => Code(FromExitFault(value));

    /// <summary>
    /// Returns null for other exception types and for unlisted stages, so only table values leave
    /// this method.
    /// </summary>
    internal static string? SafeStage(Exception exception)
        => exception is DesktopOperationFault fault && Array.IndexOf(Stages, fault.Stage) >= 0
            ? fault.Stage : null;

    /// <summary>
    /// Stages are packed into the low four bits of the exit code, so only the first 16 entries can
    /// be decoded; the 13 listed entries fit.
    /// </summary>
    static readonly string[] Stages =
    {
        "PREFLIGHT", "READ_RECEIPT", "VALIDATE_PAYLOAD", "STOP_SERVICE", "COPY_PAYLOAD",
        "WRITE_RECEIPT", "SWAP_INSTALLATION", "CREATE_SERVICE", "START_SERVICE",
        "REMOVE_SERVICE", "REMOVE_BACKUP", "ROLLBACK", "WAIT_NETWORK_RELEASE"
    };
}
