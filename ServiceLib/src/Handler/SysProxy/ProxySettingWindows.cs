using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ServiceLib.Handler.SysProxy;

/// <summary>
/// WinINet per-connection proxy settings: the shapes of INTERNET_PER_CONN_OPTION(_LIST), the
/// dial-up (RAS) connection names, and setting one connection's proxy.
/// </summary>
public static class ProxySettingWindows
{
    [Flags]
    public enum PerConnFlags
    {
        PROXY_TYPE_DIRECT = 0x1,
        PROXY_TYPE_PROXY = 0x2,
        PROXY_TYPE_AUTO_PROXY_URL = 0x4,
        PROXY_TYPE_AUTO_DETECT = 0x8,
    }

    public enum PerConnOption
    {
        INTERNET_PER_CONN_FLAGS = 1,
        INTERNET_PER_CONN_PROXY_SERVER = 2,
        INTERNET_PER_CONN_PROXY_BYPASS = 3,
        INTERNET_PER_CONN_AUTOCONFIG_URL = 4,
        INTERNET_PER_CONN_AUTODISCOVERY_FLAGS = 5,
        INTERNET_PER_CONN_FLAGS_UI = 10,
    }

    public enum InternetOption
    {
        INTERNET_OPTION_REFRESH = 37,
        INTERNET_OPTION_SETTINGS_CHANGED = 39,
        INTERNET_OPTION_PER_CONNECTION_OPTION = 75,
    }

    [StructLayout(LayoutKind.Explicit)]
    public struct InternetConnectionOptionValue
    {
        [FieldOffset(0)] public int m_Int;
        [FieldOffset(0)] public IntPtr m_StringPtr;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct InternetConnectionOption
    {
        public PerConnOption m_Option;
        public InternetConnectionOptionValue m_Value;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct InternetPerConnOptionList
    {
        public int dwSize;
        public IntPtr szConnection;
        public int dwOptionCount;
        public int dwOptionError;
        public IntPtr options;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RasEntryName
    {
        public int dwSize;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)] public string szEntryName;
        public int dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 261)] public string szPhonebookPath;
    }

    [DllImport("rasapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RasEnumEntries(string? reserved, string? phonebook, [In, Out] RasEntryName[]? entries, ref int size, ref int count);

    /// <summary>
    /// The names of the dial-up and VPN connections, which keep proxy settings of their own.
    /// </summary>
    public static IEnumerable<string> EnumerateRasEntries()
    {
        int size = 0, count = 0;
        RasEnumEntries(null, null, null, ref size, ref count);
        if (count == 0)
        {
            return [];
        }
        var entries = new RasEntryName[count];
        for (var i = 0; i < count; i++)
        {
            entries[i].dwSize = Marshal.SizeOf<RasEntryName>();
        }
        size = entries[0].dwSize * count;
        return RasEnumEntries(null, null, entries, ref size, ref count) == 0 ? entries.Take(count).Select(t => t.szEntryName).ToList() : [];
    }

    /// <summary>
    /// Sets flags, proxy server, bypass list and auto-config URL of one connection (null = the
    /// LAN settings) through MemberProxy's WinINet write, which also tells WinINet to reload them;
    /// false when WinINet refused.
    /// </summary>
    public static bool SetProxy(string? connection, PerConnFlags flags, string? server, string? bypass, string? autoConfigUrl)
    {
        try
        {
            MemberProxy.Write(connection, new MemberProxy.Settings((int)flags, server ?? string.Empty, bypass ?? string.Empty, autoConfigUrl ?? string.Empty));
            return true;
        }
        catch (Win32Exception)
        {
            return false;
        }
    }
}

/// <summary>
/// wininet.dll calls.
/// </summary>
public static class NativeMethods
{
    [DllImport("wininet.dll", EntryPoint = "InternetSetOptionW", SetLastError = true)]
    public static extern bool InternetSetOption(IntPtr hInternet, ProxySettingWindows.InternetOption option, IntPtr buffer, int bufferLength);

    /// <summary>
    /// The notify-only options, which take no buffer.
    /// </summary>
    public static bool InternetSetOption(IntPtr hInternet, ProxySettingWindows.InternetOption option, int buffer, int bufferLength)
        => InternetSetOption(hInternet, option, (IntPtr)buffer, bufferLength);
}
