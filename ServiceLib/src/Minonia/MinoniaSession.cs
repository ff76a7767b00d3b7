/*
 * Keeps the signed-in session in one in-memory State: auth data, the display account, the
 * subscription id, cached subscription info with its time, and the admin flag. The State is loaded
 * lazily from a file in the config folder and saved after every change. Saved files are protected
 * with DPAPI for the current user and start with a four-byte marker. A plain JSON file without the
 * marker is still read, and on Windows it is saved again in protected form. All reads and updates
 * take one lock, and sign-in, info and clear updates raise Changed afterwards.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ServiceLib.Common;

namespace ServiceLib.Minonia;

public static class MinoniaSession
{
    private sealed class State
    {
        public string? AuthData { get; set; }
        public string? Account { get; set; }
        public string? SubscriptionId { get; set; }
        public SubscribeInfo? Info { get; set; }
        /// <summary>
        /// Unix seconds of the last SaveInfo, or zero after Clear.
        /// </summary>
        public long InfoTime { get; set; }
        public bool IsAdmin { get; set; }
    }

    private static readonly object _lock = new();
    /// <summary>
    /// Null until the first Load; after that it is the single instance every accessor reads and
    /// changes.
    /// </summary>
    private static State? _state;

    public static event Action? Changed;

    private static string FilePath => Utils.GetConfigPath("minonia.json");

    private static State Load()
    {
        // Only the first call reads the file, so later changes to it on disk are not picked up.
        if (_state != null)
        {
            return _state;
        }
        try
        {
            string filePath = FilePath;
            if (File.Exists(filePath))
            {
                byte[] data = File.ReadAllBytes(filePath);
                if (data.AsSpan().StartsWith("FB02"u8))
                {
                    // Off Windows, a protected file cannot be read. The exception is logged below
                    // and an empty State is used.
                    if (!OperatingSystem.IsWindows())
                    {
                        throw new PlatformNotSupportedException();
                    }
                    // The four marker bytes are sliced off before unprotecting.
                    byte[] bytes = ProtectedData.Unprotect(data[4..], null, DataProtectionScope.CurrentUser);
                    try
                    {
                        _state = JsonSerializer.Deserialize<State>(bytes);
                    }
                    finally
                    {
                        CryptographicOperations.ZeroMemory(bytes);
                    }
                }
                else
                {
                    _state = JsonSerializer.Deserialize<State>(data);
                    if (_state != null && OperatingSystem.IsWindows())
                    {
                        // An unmarked plain file is rewritten in protected form straight away.
                        Save();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any read, unprotect or parse failure is only logged. The session then starts empty,
            // which reads as signed out.
            Logging.SaveLog("MinoniaSession", ex);
        }
        return _state ?? (_state = new State());
    }

    private static void Save()
    {
        // Off Windows, every save throws. Update's change stays in memory, but the exception
        // reaches the caller and Changed is not raised.
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException();
        }
        byte[] data = JsonSerializer.SerializeToUtf8Bytes(_state);
        string destination = FilePath;
        // A random name per save means a leftover temporary file never collides with a later save.
        string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            byte[] protectedData = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
            using (var output = File.Create(temporary))
            {
                output.Write("FB02"u8);
                output.Write(protectedData);
                // Flushing to disk before the move ensures the file that replaces the destination
                // is complete.
                output.Flush(flushToDisk: true);
            }
            File.Move(temporary, destination, true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(data);
            // After a successful move the temporary name no longer exists and File.Delete does
            // nothing. After a failure it removes the partial file.
            File.Delete(temporary);
        }
    }

    private static void Update(Action<State> change, bool notify = false)
    {
        lock (_lock)
        {
            // Load runs inside the lock, so the first load and the change cannot interleave with
            // another thread's update.
            change(Load());
            Save();
        }
        // Handlers run only after the change was saved and the lock was released.
        if (notify)
        {
            Changed?.Invoke();
        }
    }

    public static string? AuthData
    {
        // An empty string counts as null, so IsLoggedIn is false for both.
        get { lock (_lock) return Load().AuthData is { Length: > 0 } auth ? auth : null; }
    }

    public static string Account
    {
        get { lock (_lock) return Load().Account ?? string.Empty; }
    }

    public static string? SubscriptionId
    {
        get { lock (_lock) return Load().SubscriptionId is { Length: > 0 } id ? id : null; }
        // Setting the id saves the session but raises no Changed event.
        set { Update(s => s.SubscriptionId = value); }
    }

    public static SubscribeInfo? Info
    {
        get { lock (_lock) return Load().Info; }
    }

    public static bool IsAdmin
    {
        get { lock (_lock) return Load().IsAdmin; }
    }

    public static bool IsLoggedIn => AuthData != null;

    public static void SaveLogin(LoginResult login, string typedAccount)
    {
        Update(s =>
        {
            s.AuthData = login.AuthData;
            s.IsAdmin = login.IsAdmin;
            // The account is stored without the suffix, in the form AccountName.Display returns.
            s.Account = AccountName.Display(typedAccount);
        }, notify: true);
    }

    public static void SaveInfo(SubscribeInfo info)
    {
        Update(s =>
        {
            s.Info = info;
            s.InfoTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }, notify: true);
    }

    /// <summary>
    /// Account is left in place, so the last sign-in name survives signing out.
    /// </summary>
    public static void Clear()
    {
        Update(s =>
        {
            s.AuthData = null;
            s.SubscriptionId = null;
            s.Info = null;
            s.InfoTime = 0;
            s.IsAdmin = false;
        }, notify: true);
    }
}
