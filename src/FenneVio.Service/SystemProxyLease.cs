using System.Runtime.InteropServices;
using FenneVio.Core;
using Microsoft.Win32;

namespace FenneVio.Service;

/// <summary>The WinINet proxy settings of the LAN connection (the PROXY_TYPE_* flags and three strings).</summary>
internal sealed record ProxySnapshot(int Flags, string? Server, string? Bypass, string? AutoConfigUrl);

/// <summary>The user's settings before the host changed them, and what the host set.</summary>
internal sealed record ProxyJournal(ProxySnapshot Original, ProxySnapshot Applied);

/// <summary>
/// Points the user's system proxy at the tunnel's local port and puts the earlier settings back.
/// The earlier settings are journalled before anything changes, so a host that dies mid-session
/// restores them on its next start.
/// </summary>
internal sealed class SystemProxyLease(WindowsProxySettings settings, EncryptedProxyJournal journal)
{
    /// <summary>NOT_REQUESTED, WINDOWS_CONFIG_CONFIRMED, NOT_OWNED or RESTORED.</summary>
    public string ConfigurationState { get; private set; } = "NOT_REQUESTED";

    /// <summary>A journal exists whose settings have not been put back yet.</summary>
    public bool PendingRecovery => journal.Exists;

    public void Activate(int port)
    {
        if (port is < 1024 or > 65535) throw new ClientFault("PROXY_PORT_INVALID", "Служба не выдала порт системного прокси.");
        if (journal.Exists) throw new ClientFault("PROXY_RECOVERY_REQUIRED", "Сначала требуется восстановление системного прокси.");
        // 3 is PROXY_TYPE_DIRECT | PROXY_TYPE_PROXY: no auto-detection or script overrides the proxy.
        var applied = new ProxySnapshot(3, "127.0.0.1:" + port, "<local>", null);
        var original = settings.Read();
        journal.Save(new ProxyJournal(original, applied));
        settings.Write(applied, "PROXY_APPLY_FAILED");
        // Restore would call an unconfirmed write NOT_OWNED, so the original goes back here, before the journal.
        try { Confirm(applied); }
        catch (ClientFault) { settings.Write(original, "PROXY_RESTORE_FAILED"); journal.Delete(); throw; }
        ConfigurationState = "WINDOWS_CONFIG_CONFIRMED";
    }

    /// <summary>The settings in force are still the ones this host set.</summary>
    public bool Owned() => journal.Load() is { } entry && settings.Read() == entry.Applied;

    /// <summary>
    /// Puts the journalled settings back if they are still ours; a change made since by another
    /// program is left alone. Without a journal nothing happens, so calling it again is harmless.
    /// </summary>
    public void Restore()
    {
        if (journal.Load() is not { } entry) return;
        if (settings.Read() == entry.Applied)
        {
            settings.Write(entry.Original, "PROXY_RESTORE_FAILED");
            Confirm(entry.Original);
            ConfigurationState = "RESTORED";
        }
        else ConfigurationState = "NOT_OWNED";
        journal.Delete();
    }

    private void Confirm(ProxySnapshot expected)
    {
        ProxySnapshot effective;
        try { effective = settings.Read(); }
        catch (ClientFault) { throw new ClientFault("PROXY_EFFECTIVE_READ_FAILED", "Не удалось прочитать действующие настройки прокси."); }
        if (effective != expected) throw new ClientFault("PROXY_EFFECTIVE_CONFIG_MISMATCH", "Windows не применила настройки прокси.");
    }
}

/// <summary>The proxy journal in the host's folder, encrypted for the current user.</summary>
internal class EncryptedProxyJournal(string directory)
{
    private readonly string path = Path.Combine(directory, "proxy-journal.dat");
    public virtual bool Exists => File.Exists(path);
    public virtual ProxyJournal? Load() => ProtectedFile.Read<ProxyJournal>(path);
    public virtual void Save(ProxyJournal entry) => ProtectedFile.Write(path, entry);
    public virtual void Delete() => File.Delete(path);
}

/// <summary>The LAN connection's proxy settings through WinINet's per-connection options.</summary>
internal class WindowsProxySettings
{
    private const int PerConnectionOption = 75, SettingsChanged = 39, Refresh = 37;
    // INTERNET_PER_CONN_FLAGS, _PROXY_SERVER, _PROXY_BYPASS, _AUTOCONFIG_URL.
    private static readonly int[] Options = [1, 2, 3, 4];

    public virtual ProxySnapshot Read()
    {
        var values = new IntPtr[Options.Length];
        if (!Exchange(values, query: true)) throw new ClientFault("PROXY_READ_FAILED", "Не удалось прочитать настройки прокси.");
        try { return new((int)values[0], Text(values[1]), Text(values[2]), Text(values[3])); }
        finally { foreach (var value in values.Skip(1)) if (value != IntPtr.Zero) Native.GlobalFree(value); }

        static string? Text(IntPtr value) => Marshal.PtrToStringUni(value) is { Length: > 0 } text ? text : null;
    }

    public virtual void Write(ProxySnapshot value, string failureCode)
    {
        // With ProxySettingsPerUser = 0 the machine's settings apply and a user's change is ignored.
        if (Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows\CurrentVersion\Internet Settings", "ProxySettingsPerUser", 1) is 0)
            throw new ClientFault("PROXY_POLICY_UNSUPPORTED", "Системный прокси задан политикой и не может быть изменён.");
        var values = new[] { (IntPtr)value.Flags, Marshal.StringToHGlobalUni(value.Server), Marshal.StringToHGlobalUni(value.Bypass), Marshal.StringToHGlobalUni(value.AutoConfigUrl) };
        try
        {
            if (!Exchange(values, query: false)
                || !Native.InternetSetOption(IntPtr.Zero, SettingsChanged, IntPtr.Zero, 0)
                || !Native.InternetSetOption(IntPtr.Zero, Refresh, IntPtr.Zero, 0))
                throw new ClientFault(failureCode, "Не удалось изменить настройки прокси.");
        }
        finally { foreach (var text in values.Skip(1)) Marshal.FreeHGlobal(text); }
    }

    /// <summary>Queries or sets the options of the default (LAN) connection; values[i] is option i's value.</summary>
    private static bool Exchange(IntPtr[] values, bool query)
    {
        var entrySize = Marshal.SizeOf<Native.PerConnectionOption>();
        var entries = Marshal.AllocHGlobal(entrySize * Options.Length);
        try
        {
            for (var i = 0; i < Options.Length; i++)
                Marshal.StructureToPtr(new Native.PerConnectionOption { Option = Options[i], Value = values[i] }, entries + i * entrySize, false);
            var list = new Native.PerConnectionOptionList { Size = Marshal.SizeOf<Native.PerConnectionOptionList>(), OptionCount = Options.Length, Options = entries };
            var size = list.Size;
            var done = query ? Native.InternetQueryOption(IntPtr.Zero, PerConnectionOption, ref list, ref size) : Native.InternetSetOption(IntPtr.Zero, PerConnectionOption, ref list, size);
            if (done && query)
                for (var i = 0; i < Options.Length; i++)
                    values[i] = Marshal.PtrToStructure<Native.PerConnectionOption>(entries + i * entrySize).Value;
            return done;
        }
        finally { Marshal.FreeHGlobal(entries); }
    }
}
