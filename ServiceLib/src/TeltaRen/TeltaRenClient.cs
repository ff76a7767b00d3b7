using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ServiceLib.Common;
using ServiceLib.Handler;

namespace ServiceLib.TeltaRen
{
    #region 数据沉淀 · 本地状态

    public sealed class TeltaRenState
    {
        public string? BaseUrl { get; set; }
        public string? Token { get; set; }

        public string? InstallationDeviceId { get; set; }

        public int NodeId { get; set; }
        public string? NodeName { get; set; }
        public string? NodeFlagUrl { get; set; }
        public int? NodeDelay { get; set; }
        public int NodeFree { get; set; }
        public string? RechargeTip { get; set; }

        public string? RechargeListCache { get; set; }

        public string? NodeListCache { get; set; }
        public int RechargeCurrent { get; set; }
        public string? Website { get; set; }
        public string? Customer { get; set; }
        public string? InviteUrl { get; set; }
        public string? PayDomain { get; set; }
        public string? SignTip { get; set; }
        public string? ShareTip { get; set; }
        public string? Banners { get; set; }

        public string? AppListCache { get; set; }

        public string? QuestionListCache { get; set; }

        public long NodeListIndex { get; set; }
        public string? SystemNotice { get; set; }

        public int LatestVersion { get; set; }
        public string? UpdateUrl { get; set; }
        public string? UpdateNote { get; set; }

        public string? UserEmail { get; set; }
        public double UserBalance { get; set; }
        public int UserTotalTeam { get; set; }
        public int UserCouponCount { get; set; }
        public int UserVipLevel { get; set; }

        public long UserExpiredAt { get; set; }
        public int UserSourceType { get; set; } = 1;
        public int UserPaidVipLevel { get; set; }
        public long UserPaidExpiredAt { get; set; }
        public int UserTrialVipLevel { get; set; }
        public long UserTrialExpiredAt { get; set; }
        public int UserIdentity { get; set; }
        public string? UserInviteCode { get; set; }
        public List<string> ApiBaseUrls { get; set; } = new();
        public List<string> ApiDirectDomains { get; set; } = new();
        public string RouteMode { get; set; } = "smart";

        public bool HomeGuideShown { get; set; }
        public bool RewardGuideShown { get; set; }
        public bool BuyGuideShown { get; set; }
        public bool DesktopShortcutPrompted { get; set; }
        public string? SystemNoticeShownKey { get; set; }
        public int SystemNoticeShownCount { get; set; }
    }

    // Out of the build: older copy of TorlaVikStorage (same logic, file teltaren.json); TeltaRenState above is built.
#if TELTAREN_OLD_STORAGE
    public static class TeltaRenStorage
    {
        private static readonly SemaphoreSlim Locker = new(1, 1);
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

        private static string StatePath => Utils.GetConfigPath("teltaren.json");
        private static TeltaRenState? _state;

        public static TeltaRenState State
        {
            get
            {
                // Returns the cached instance after the first call, so the file is read at most
                // once per process unless loading fails and leaves no file.
                if (_state != null)
                {
                    return _state;
                }
                try
                {
                    if (File.Exists(StatePath))
                    {
                        // Deserialize can yield null for a file containing the JSON literal null;
                        // the fallback on the return line then supplies a fresh state.
                        _state = JsonSerializer.Deserialize<TeltaRenState>(File.ReadAllText(StatePath), JsonOptions);
                        // Runs only on a freshly loaded file, so the token check happens once per
                        // load rather than on every access.
                        RemoveCompromisedPackageToken(_state);
                    }
                }
                catch (Exception ex)
                {
                    Logging.SaveLog("TeltaRenStorage.Load", ex);
                }
                return _state ?? (_state = new TeltaRenState());
            }
        }

        public static async Task SaveAsync()
        {
            // Serializes concurrent saves so two writers never share the same temp file; the load
            // path does not take this lock.
            await Locker.WaitAsync();
            try
            {
                // Reads the State property, so saving before any access first loads the file or
                // creates defaults.
                var content = JsonSerializer.Serialize(State, JsonOptions);
                var tempPath = StatePath + ".tmp";
                // Writing to a sibling temp file and then moving it over the target keeps a partly
                // written file from replacing the settings.
                await File.WriteAllTextAsync(tempPath, content);
                File.Move(tempPath, StatePath, true);
            }
            catch (Exception ex)
            {
                Logging.SaveLog("TeltaRenStorage.Save", ex);
            }
            finally
            {
                Locker.Release();
            }
        }

        public static async Task ClearAuthAsync()
        {
            // Node choice is reset with the token so a later login does not reuse a node picked
            // under the old account.
            State.Token = null;
            State.NodeId = 0;
            await SaveAsync();
        }

        /// <summary>
        /// Lowercase hex SHA-256 of the UTF-8 token bytes; only the hash is kept, and the
        /// comparison is ordinal.
        /// </summary>
        private const string CompromisedPackageTokenSha256 = "3871a275dac8c92a79d1d68242cd0233a2a03a0ee800011d57d1fd31412076c0";

        /// <summary>
        /// Clears the token and every account field back to its declared default when the hash
        /// matches; cached lists, guides and routing settings stay.
        /// </summary>
        private static void RemoveCompromisedPackageToken(TeltaRenState? state)
        {
            if (state is null || Extension.IsNullOrEmpty(state.Token) ||
                !string.Equals(Sha256Hex(state.Token!), CompromisedPackageTokenSha256, StringComparison.Ordinal))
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
            // Matches the property's initializer of 1 rather than zero.
            state.UserSourceType = 1;
            state.UserPaidVipLevel = 0;
            state.UserPaidExpiredAt = 0;
            state.UserTrialVipLevel = 0;
            state.UserTrialExpiredAt = 0;
            state.UserIdentity = 0;
            state.UserInviteCode = null;
            // Persists immediately so the token is gone from disk even if the caller never saves;
            // failures are only logged.
            try
            {
                var tempPath = StatePath + ".tmp";
                File.WriteAllText(tempPath, JsonSerializer.Serialize(state, JsonOptions));
                File.Move(tempPath, StatePath, true);
                Logging.SaveLog("TeltaRenStorage.CompromisedPackageTokenRemoved");
            }
            catch (Exception ex)
            {
                Logging.SaveLog("TeltaRenStorage.RemoveCompromisedPackageToken", ex);
            }
        }

        private static string Sha256Hex(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    }
#endif

    #endregion
}
