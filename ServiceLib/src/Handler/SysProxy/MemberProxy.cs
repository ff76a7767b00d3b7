/*
 * Sets one proxy on the default Windows Internet Settings connection and on each connection name
 * EnumerateRasEntries returns, and can undo it later. Apply first replays any journal still on
 * disk, then reads every connection's current settings. It writes a journal of the previous and
 * applied settings, protected with DPAPI, before it changes anything, then writes each connection
 * and reads it back to check. Restore puts the previous settings back only where the applied ones
 * are still in place, then deletes the journal. Read and Write both go through Transfer, which
 * builds a four-option WinINet list for one connection.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Linq;
using ServiceLib.Common;
using ServiceLib.Manager;
using ServiceLib.Models;
using ServiceLib.Models.Configs;
using static ServiceLib.Handler.SysProxy.ProxySettingWindows;

namespace ServiceLib.Handler.SysProxy;

/// <summary>
/// Applies the proxy to every Windows Internet Settings connection instead of
/// the default one, keeping a journal so the original state — including
/// entries left over from an earlier ralraRia session — can always be restored.
/// </summary>
[SupportedOSPlatform("windows")]
public static class MemberProxy
{
    [DllImport("wininet.dll", EntryPoint = "InternetQueryOptionW", SetLastError = true)]
    static extern bool InternetQueryOption(IntPtr handle, int option, ref InternetPerConnOptionList list, ref int size);

    [DllImport("wininet.dll", EntryPoint = "InternetSetOptionW", SetLastError = true)]
    static extern bool InternetSetOption(IntPtr handle, int option, ref InternetPerConnOptionList list, int size);

    [DllImport("kernel32.dll", PreserveSig = true)]
    static extern IntPtr GlobalFree(IntPtr ptr);

    /// <summary>
    /// Record equality compares all four fields, so Apply and Restore spot any change to a
    /// connection with a single != on whole snapshots.
    /// </summary>
    internal sealed record Settings(int Flags, string Server, string Bypass, string Pac);
    /// <summary>
    /// A null Connection stands for the default LAN settings. Previous is what Read returned before
    /// Apply, and Applied is what Apply wrote.
    /// </summary>
    private sealed record Entry(string Connection, Settings Previous, Settings Applied);

    /// <summary>
    /// The journal stays in the config folder until a Restore succeeds, so if the process stops
    /// after Apply, the next Apply or Restore still finds it.
    /// </summary>
    private static string Journal => Utils.GetConfigPath("minonia-proxy-recovery.bin");

    public static void Apply(Config config)
    {
        // Undoing an older journal first makes Previous below hold the true original settings
        // rather than a proxy set by an earlier run. If that restore fails to verify, it throws
        // and Apply stops here.
        Restore();

        var (server, bypass) = SysProxyHandler.GetWindowsProxyString(config, AppManager.Instance.GetLocalPort(Enums.EInboundProtocol.socks));
        // Both the direct and proxy flags are set, so hosts on the bypass list go direct. The
        // auto-config URL is written empty.
        var settings = new Settings((int)(PerConnFlags.PROXY_TYPE_DIRECT | PerConnFlags.PROXY_TYPE_PROXY),
            server, bypass, "");

        // Prepend(null) puts the default connection first. Every connection is read before any
        // write, so the journal only ever holds values that Apply has not touched.
        var entries = EnumerateRasEntries().Prepend(null)
            .Select(name => new Entry(name, Read(name), settings))
            .ToArray();

        // The journal goes to a temporary file that is then moved over the real name in one step,
        // so an interrupted write never leaves a half-written journal under that name.
        var path = Journal;
        var temp = path + ".tmp";
        var bytes = JsonSerializer.SerializeToUtf8Bytes(entries);
        try
        {
            // DataProtectionScope.CurrentUser means only the same Windows user can unprotect the
            // journal in Restore.
            File.WriteAllBytes(temp, ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
            File.Move(temp, path, true);
        }
        finally
        {
            // The plain JSON is zeroed whether or not writing the journal succeeded.
            CryptographicOperations.ZeroMemory(bytes);
        }

        // The journal already exists at this point, so a failure partway through the loop still
        // leaves a record of every connection.
        try
        {
            foreach (var entry in entries)
            {
                Write(entry.Connection, settings);
                // Reading the setting back and comparing whole records verifies the write. A
                // mismatch puts that one connection back at once, before the exception is thrown.
                if (Read(entry.Connection) != settings)
                {
                    Write(entry.Connection, entry.Previous);
                    throw new IOException("Proxy verification failed");
                }
            }
        }
        catch
        {
            // This Restore skips the connection that was just put back, because it no longer
            // equals Applied. It reverts the others that still show the proxy, deletes the
            // journal, and then the original exception is rethrown.
            Restore();
            throw;
        }
    }

    /// <summary>
    /// Restores every connection we changed, unless that connection has been
    /// handled by someone else since.
    /// </summary>
    public static void Restore()
    {
        if (!File.Exists(Journal))
        {
            return;
        }

        byte[] stored = File.ReadAllBytes(Journal);
        // Unprotect throws for a damaged journal or another user's journal. The exception then
        // propagates and the file is kept.
        byte[] bytes = ProtectedData.Unprotect(stored, null, DataProtectionScope.CurrentUser);
        Entry[] entries;
        try
        {
            // A JSON body of null is treated as invalid data, not as an empty journal.
            entries = JsonSerializer.Deserialize<Entry[]>(bytes) ?? throw new InvalidDataException();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }

        foreach (var entry in entries)
        {
            // A connection whose current settings differ from Applied has been changed since
            // Apply, so it is skipped and the later settings stay.
            if (Read(entry.Connection) != entry.Applied)
            {
                continue;
            }
            Write(entry.Connection, entry.Previous);
            if (Read(entry.Connection) != entry.Previous)
            {
                // Throwing here skips File.Delete, so a later Restore retries every entry that
                // still shows Applied.
                throw new IOException("Proxy restore verification failed");
            }
        }
        File.Delete(Journal);
    }

    private static Settings Read(string? connection) => Transfer(connection, null);

    internal static void Write(string? connection, Settings settings) => Transfer(connection, settings);

    /// <summary>
    /// Transfer serves both directions. With writing null, it queries the four options and builds a
    /// new Settings from them; otherwise it sets them from writing and returns writing unchanged.
    /// Slots 1 to 3 use option ids i + 1, which are 2, 3 and 4: the WinINet ids for proxy server,
    /// bypass list and auto-config URL.
    /// </summary>
    private static Settings Transfer(string? name, Settings? writing)
    {
        int size = Marshal.SizeOf<InternetConnectionOption>();
        // One unmanaged block holds four InternetConnectionOption structs back to back, so slot i
        // starts at options + i * size.
        IntPtr options = Marshal.AllocHGlobal(size * 4);
        IntPtr nameBuffer = Marshal.StringToHGlobalUni(name);
        var values = new InternetConnectionOption[4];
        // Index 0 only holds a place for the flags. When reading, entries 1 to 3 start as null and
        // are filled from the query results.
        var texts = new[] { "", writing?.Server, writing?.Bypass, writing?.Pac };

        try
        {
            for (int i = 0; i < 4; i++)
            {
                values[i].m_Option = i switch
                {
                    0 when writing is null => PerConnOption.INTERNET_PER_CONN_FLAGS_UI,
                    0 => PerConnOption.INTERNET_PER_CONN_FLAGS,
                    _ => (PerConnOption)(i + 1)
                };
                if (writing is not null)
                {
                    if (i == 0)
                    {
                        values[i].m_Value.m_Int = writing.Flags;
                    }
                    else
                    {
                        // Each string is allocated here and freed in the finally block below.
                        values[i].m_Value.m_StringPtr = Marshal.StringToHGlobalUni(texts[i]);
                    }
                }
                // On a read, the values are still zero, and WinINet fills them in.
                Marshal.StructureToPtr(values[i], options + i * size, false);
            }

            int listSize = Marshal.SizeOf<InternetPerConnOptionList>();
            var list = new InternetPerConnOptionList
            {
                dwSize = listSize,
                szConnection = nameBuffer,
                dwOptionCount = 4,
                options = options
            };

            var operation = writing is null ? InternetQueryOption(IntPtr.Zero, (int)InternetOption.INTERNET_OPTION_PER_CONNECTION_OPTION, ref list, ref listSize)
                                            : InternetSetOption(IntPtr.Zero, (int)InternetOption.INTERNET_OPTION_PER_CONNECTION_OPTION, ref list, listSize);
            if (!operation)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            if (writing is not null)
            {
                // Settings-changed followed by refresh makes WinINet pick up the new
                // per-connection values.
                NativeMethods.InternetSetOption(IntPtr.Zero, InternetOption.INTERNET_OPTION_SETTINGS_CHANGED, 0, 0);
                NativeMethods.InternetSetOption(IntPtr.Zero, InternetOption.INTERNET_OPTION_REFRESH, 0, 0);
                return writing;
            }

            // The flags pass through text only so that all four values fit in the texts array.
            // int.Parse on the return line turns them back into a number.
            texts[0] = Marshal.PtrToStructure<InternetConnectionOption>(options).m_Value.m_Int.ToString();
            for (int i = 1; i < 4; i++)
            {
                // WinINet allocates the returned strings. Each is copied and then freed with
                // GlobalFree, even if copying throws, and a null pointer becomes an empty string.
                IntPtr text = Marshal.PtrToStructure<InternetConnectionOption>(options + i * size).m_Value.m_StringPtr;
                try
                {
                    texts[i] = Marshal.PtrToStringUni(text) ?? "";
                }
                finally
                {
                    if (text != IntPtr.Zero)
                    {
                        GlobalFree(text);
                    }
                }
            }
            return new Settings(int.Parse(texts[0]), texts[1]!, texts[2]!, texts[3]!);
        }
        finally
        {
            // Only the write path allocated string pointers here. On a read they came from WinINet
            // and were already freed in the loop above.
            if (writing is not null)
            {
                for (int i = 1; i < 4; i++)
                {
                    Marshal.FreeHGlobal(values[i].m_Value.m_StringPtr);
                }
            }
            Marshal.FreeHGlobal(nameBuffer);
            Marshal.FreeHGlobal(options);
        }
    }
}
