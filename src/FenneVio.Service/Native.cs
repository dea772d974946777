using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace FenneVio.Service;

/// <summary>The Win32 calls the host makes.</summary>
internal static class Native
{
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);

    [DllImport("kernel32.dll")]
    internal static extern IntPtr GlobalFree(IntPtr memory);

    [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "InternetQueryOptionW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool InternetQueryOption(IntPtr internet, int option, ref PerConnectionOptionList list, ref int size);

    [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "InternetSetOptionW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool InternetSetOption(IntPtr internet, int option, ref PerConnectionOptionList list, int size);

    [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "InternetSetOptionW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool InternetSetOption(IntPtr internet, int option, IntPtr buffer, int size);

    /// <summary>INTERNET_PER_CONN_OPTION_LIST; a null Connection means the LAN connection.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct PerConnectionOptionList
    {
        public int Size;
        public IntPtr Connection;
        public int OptionCount;
        public int OptionError;
        public IntPtr Options;
    }

    /// <summary>INTERNET_PER_CONN_OPTION: the value union is a DWORD or a string pointer.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct PerConnectionOption
    {
        public int Option;
        public IntPtr Value;
    }
}
