/*
 * Keeps one shared state object in memory and persists it as indented JSON in the config file. The
 * State getter loads the file on first access and caches the result, and SaveAsync writes that
 * cached object back. While loading, a state whose token hashes to the stored digest has its auth
 * and user fields cleared and is rewritten to disk at once. Write failures are logged, not thrown.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ServiceLib.Common;

namespace ServiceLib.TorlaVik;

/// <summary>
/// Persistent storage for TorlaVik-specific state.
/// </summary>
public static class TorlaVikStorage
{
    // Digest of a known compromised token; a cached state holding it is reset on load.
    private const string CompromisedPackageTokenSha256 =
        "3871a275dac8c92a79d1d68242cd0233a2a03a0ee800011d57d1fd31412076c0";
    /// <summary>
    /// Stays null until the first State access and is never reset afterwards.
    /// </summary>
    private static TorlaVikState? _state;
    /// <summary>
    /// Held only by SaveAsync, so at most one save runs at a time.
    /// </summary>
    private static readonly SemaphoreSlim Locker = new(1, 1);
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private static string StatePath => Utils.GetConfigPath("torlavik.json");

    public static TorlaVikState State
    {
        get
        {
            // Only the first access reads the disk, so later changes to the file are not picked
            // up.
            if (_state != null)
            {
                return _state;
            }
            try
            {
                if (File.Exists(StatePath))
                {
                    _state = JsonSerializer.Deserialize<TorlaVikState>(File.ReadAllText(StatePath), JsonOptions);
                    RemoveCompromisedPackageToken(_state);
                }
            }
            catch (Exception ex)
            {
                Logging.SaveLog("TorlaVikStorage.Load", ex);
            }
            // A missing file, a read or parse error, or a JSON literal null all yield a new
            // default state. That state is cached but is not written until SaveAsync.
            return _state ?? (_state = new TorlaVikState());
        }
    }

    public static async Task SaveAsync()
    {
        await Locker.WaitAsync();
        try
        {
            var json = JsonSerializer.Serialize(State, JsonOptions);
            var tempPath = StatePath + ".tmp";
            await File.WriteAllTextAsync(tempPath, json);
            // Writing to a temp file first and then moving it over the real path keeps a partly
            // written file from replacing the old one.
            File.Move(tempPath, StatePath, overwrite: true);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TorlaVikStorage.Save", ex);
        }
        finally
        {
            Locker.Release();
        }
    }

    public static async Task ClearAuthAsync()
    {
        // Only the token and node id are cleared, unlike the wider reset applied to a compromised
        // token.
        State.Token = null;
        State.NodeId = 0;
        await SaveAsync();
    }

    private static void RemoveCompromisedPackageToken(TorlaVikState? state)
    {
        if (state == null
            || state.Token.IsNullOrEmpty()
            || !string.Equals(Sha256Hex(state.Token!), CompromisedPackageTokenSha256, StringComparison.Ordinal))
        {
            return;
        }

        state.Token = null;
        state.NodeId = 0;
        state.NodeName = null;
        state.NodeFlagUrl = null;
        state.NodeDelay = null;
        state.UserEmail = null;
        state.UserBalance = 0;
        state.UserTotalTeam = 0;
        state.UserCouponCount = 0;
        state.UserVipLevel = 0;
        state.UserExpiredAt = 0;
        state.UserSourceType = 1;
        state.UserPaidVipLevel = 0;
        state.UserPaidExpiredAt = 0;
        state.UserTrialVipLevel = 0;
        state.UserTrialExpiredAt = 0;
        state.UserIdentity = 0;
        state.UserInviteCode = null;
        // This write is synchronous and does not take Locker because it runs inside the State
        // getter. If it fails, the in-memory state stays cleared.
        try
        {
            var tempPath = StatePath + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(state, JsonOptions));
            File.Move(tempPath, StatePath, overwrite: true);
            Logging.SaveLog("TorlaVikStorage.CompromisedPackageTokenRemoved");
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TorlaVikStorage.RemoveCompromisedPackageToken", ex);
        }
    }

    private static string Sha256Hex(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}
