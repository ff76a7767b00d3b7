/*
 * Picks one of three interface languages and looks up translated interface text. At startup
 * InitializeLanguage takes the saved preference file, then on Windows a registry value, then the
 * language already in the UI config. ApplyLanguage normalizes whichever value it finds, writes it
 * back into the config and sets the UI culture. ChooseLanguage applies a user's choice and
 * persists it to the same file. Get maps a text key to the matching column of the table, using
 * Language unless a language is passed in.
 */
using System.Globalization;
using ServiceLib.Common;
using ServiceLib.Manager;
using Microsoft.Win32;
namespace ServiceLib.Minonia;

public static class MinoniaStrings
{
    /// <summary>
    /// Any exception while reaching the config, or a null anywhere along the chain, yields "en", so
    /// Get and InitializeLanguage never fail here.
    /// </summary>
    public static string Language
    {
        get
        {
            try
            {
                return AppManager.Instance.Config?.UiItem?.CurrentLanguage ?? "en";
            }
            catch
            {
                return "en";
            }
        }
    }

    /// <summary>
    /// Underscores become hyphens and case is folded before matching. The arms are tried in order,
    /// so the Traditional regions win before the general zh- rule: "zh_TW" becomes "zh-tw" and
    /// gives zh-Hant, "zh-Hant-HK" gives zh-Hant, and "zh-CN" gives zh-Hans, while null, "fr" or
    /// "en-US" fall to "en". Each output maps back to itself, which Get relies on when it
    /// normalizes a stored value again.
    /// </summary>
    public static string Normalize(string language) => language?.Replace('_', '-').ToLowerInvariant() switch
    {
        "zh-tw" or "zh-hk" or "zh-mo" => "zh-Hant",
        { } lowered when lowered.StartsWith("zh-hant") => "zh-Hant",
        "zh" or "zhhans" => "zh-Hans",
        { } lowered when lowered.StartsWith("zh-") => "zh-Hans",
        _ => "en"
    };

    private static string PreferencePath => Utils.GetConfigPath("minonia-language.txt");

    /// <summary>
    /// Each source is tried only when the one before it gave nothing: the preference file, then on
    /// Windows the registry value, then Language.
    /// </summary>
    public static void InitializeLanguage()
    {
        string? preferredLanguage = null;
        try
        {
            // An unreadable file is treated like a missing one, and Trim drops a trailing newline
            // so the stored name still matches Normalize's arms.
            if (File.Exists(PreferencePath))
                preferredLanguage = File.ReadAllText(PreferencePath).Trim();
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        if (string.IsNullOrEmpty(preferredLanguage) && OperatingSystem.IsWindows())
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\MinoNiaCloud\MinoNiaProxy");
            // A registry value of any non-string type becomes null through the as cast and so
            // falls through to Language.
            preferredLanguage = key?.GetValue("InstallerLanguage") as string;
        }
        ApplyLanguage(string.IsNullOrEmpty(preferredLanguage) ? Language : preferredLanguage);
    }

    private static void ApplyLanguage(string language)
    {
        var supported = Normalize(language);
        var culture = CultureInfo.GetCultureInfo(supported);
        // Storing the normalized name means Language afterwards returns zh-Hans, zh-Hant or en,
        // and ChooseLanguage writes exactly that name to the file.
        AppManager.Instance.Config.UiItem.CurrentLanguage = supported;
        CultureInfo.CurrentUICulture = culture;
        // Setting the default as well as the current UI culture makes threads started later use
        // the same language.
        CultureInfo.DefaultThreadCurrentUICulture = culture;
    }

    /// <summary>
    /// Applies first, then saves. It returns false when the file cannot be written, but the new
    /// language stays applied for this run.
    /// </summary>
    public static bool ChooseLanguage(string language)
    {
        ApplyLanguage(language);
        var destination = PreferencePath;
        try
        {
            // Writing to a side file and moving it over the destination with overwrite replaces
            // the preference file in one step rather than leaving it half written.
            File.WriteAllText($"{destination}.tmp", Language);
            File.Move($"{destination}.tmp", destination, overwrite: true);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Each key maps to a Simplified, Traditional and English text in that order. The
    /// InventoryChange and TestSummary entries hold composite-format placeholders, which Get
    /// returns unfilled.
    /// </summary>
    private static readonly Dictionary<string, (string Hans, string Hant, string En)> _texts = new()
    {
        ["Connected"] = ("已连接", "已連線", "Connected"),
        ["Disconnected"] = ("未连接", "未連線", "Disconnected"),
        ["ConnectNow"] = ("一键连接", "一鍵連線", "Connect"),
        ["RoutingMode"] = ("路由模式", "路由模式", "Routing mode"),
        ["SmartMode"] = ("智能", "智慧", "Smart"),
        ["GlobalMode"] = ("全局", "全域", "Global"),
        ["SmartHint"] = ("国内直连，其余走所选线路。", "國內直連，其餘走所選線路。", "Mainland China connects directly. Other destinations use the selected route."),
        ["GlobalHint"] = ("使用系统代理的应用走所选线路。", "使用系統代理的應用程式走所選線路。", "Apps using the system proxy use the selected route."),
        ["ModeChangeFailed"] = ("切换失败，已保留原模式。", "切換失敗，已保留原模式。", "Could not switch. The previous mode was kept."),
        ["ModeRestoreFailed"] = ("切换失败，连接已断开。请重新连接。", "切換失敗，連線已中斷。請重新連線。", "Could not restore the connection. Please reconnect."),
        ["CurrentRoute"] = ("当前线路", "目前線路", "Current route"),
        ["MyAccount"] = ("我的账号", "我的帳號", "My account"),
        ["Expiry"] = ("到期时间", "到期時間", "Expires"),
        ["LoadingNotices"] = ("正在获取公告…", "正在取得公告…", "Loading announcements…"),
        ["NoNotices"] = ("暂无公告", "暫無公告", "No announcements"),
        ["GoBack"] = ("返回", "返回", "Back"),
        ["Latency"] = ("延迟", "延遲", "Latency"),
        ["HighLatency"] = ("高延迟", "高延遲", "High latency"),
        ["LatencyUntested"] = ("待测", "待測", "Not tested"),
        ["ConnectionUntested"] = ("连通性未测", "連通性未測", "Connectivity not tested"),
        ["Choose"] = ("选择", "選擇", "Select"),
        ["Selected"] = ("已选择", "已選擇", "Selected"),
        ["RefreshNodes"] = ("刷新节点", "重新整理節點", "Refresh nodes"),
        ["TestConnection"] = ("连通性测试", "連通性測試", "Test connectivity"),
        ["Pinging"] = ("正在测延迟…", "正在測延遲…", "Measuring latency…"),
        ["TestPing"] = ("测延迟", "測延遲", "Test latency"),
        ["ChooseRoute"] = ("请选择线路", "請選擇線路", "Select a route"),
        ["LanguageSaveFailed"] = ("语言已切换，但无法保存。", "語言已切換，但無法儲存。", "Language changed but could not be saved."),
        ["RouteTests"] = ("线路检测", "線路檢測", "Route diagnostics"),
        ["LastTest"] = ("上次检测", "上次檢測", "Last tested"),
        ["Untested"] = ("未检测", "未檢測", "Untested"),
        ["TestingRoutes"] = ("正在检测线路…", "正在檢測線路…", "Testing routes…"),
        ["Connectivity"] = ("连通性", "連通性", "Connectivity"),
        ["Reachable"] = ("可用", "可用", "Available"),
        ["Unreachable"] = ("未连通", "未連通", "Unreachable"),
        ["Inconclusive"] = ("检测未完成", "檢測未完成", "Inconclusive"),
        ["SaveTestFailed"] = ("检测完成，但结果未能保存到本机。", "檢測完成，但結果未能儲存至本機。", "Tests finished, but the results could not be saved."),
        ["RefreshFailed"] = ("线路同步失败，已保留原线路。", "線路同步失敗，已保留原線路。", "Route sync failed. Previous routes were kept."),
        ["KeptResults"] = ("已保留上次检测结果。", "已保留上次檢測結果。", "Previous test results were kept."),
        ["NoticeFailed"] = ("公告暂时无法加载。", "公告暫時無法載入。", "Announcements are temporarily unavailable."),
        ["RestoreFailed"] = ("未能恢复系统代理，请重试。", "未能恢復系統代理，請重試。", "Could not restore your proxy settings. Please retry."),
        ["LoginFallback"] = ("登录网络异常？试用购买备用线路", "登入網路異常？試用購買備用線路", "Having trouble signing in? Try a backup purchase route."),
        ["InventoryChange"] = ("新增 {0} 条，移除 {1} 条。", "新增 {0} 條，移除 {1} 條。", "{0} added, {1} removed."),
        ["TestSummary"] = ("新增 {0} 条，移除 {1} 条，{2}/{3} 条可用。", "新增 {0} 條，移除 {1} 條，{2}/{3} 條可用。", "{0} added, {1} removed, {2}/{3} available."),
        ["RefreshStore"] = ("刷新购买页", "重新整理購買頁", "Reload purchase page"),
        ["RelayExpired"] = ("备用线路已关闭，请重新选择一条线路。", "備用線路已關閉，請重新選擇一條線路。", "The backup route has closed. Select a route again."),
        ["Fallback"] = ("购买页面打不开？试试备用线路", "購買頁面打不開？試試備用線路", "Store not loading? Try a backup route"),
        ["Line"] = ("备用线路", "備用線路", "Backup route"),
        ["EndRelay"] = ("关闭备用线路", "關閉備用線路", "Close backup route"),
        ["NoPlan"] = ("尚未购买套餐", "尚未購買套餐", "No active plan"),
        ["Expired"] = ("套餐已到期", "套餐已到期", "Plan expired"),
        ["UsedUp"] = ("流量已用完", "流量已用完", "Data allowance used up"),
        ["NoNodes"] = ("暂无可用线路", "暫無可用線路", "No routes available"),
        ["Purchase"] = ("购买 / 续费", "購買 / 續費", "Buy / Renew"),
        ["Refresh"] = ("刷新", "重新整理", "Refresh"),
        ["Connect"] = ("连接", "連線", "Connect"),
        ["Disconnect"] = ("断开", "中斷連線", "Disconnect"),
        ["Route"] = ("线路", "線路", "Route"),
        ["OpenStore"] = ("打开官网购买套餐 ↗", "開啟官網購買方案 ↗", "Open the member store ↗"),
        ["Back"] = ("返回首页", "返回首頁", "Back to home"),
        ["Notice"] = ("站长公告", "站長公告", "Announcements"),
        ["Working"] = ("请稍候…", "請稍候…", "Please wait…"),
        ["Remaining"] = ("剩余流量", "剩餘流量", "Data remaining"),
        ["ErrorRoute"] = ("线路启动失败，请刷新或换一条线路。", "線路啟動失敗，請重新整理或更換線路。", "Could not start this route. Refresh or choose another."),
        ["Logout"] = ("退出账号", "登出帳號", "Sign out"),
        ["LoginTitle"] = ("登录会员账户", "登入會員帳戶", "Sign in"),
        ["LoginSubtitle"] = ("请输入邮箱或账号，以及密码。", "請輸入郵箱或帳號，以及密碼。", "Enter your email or username, and your password."),
        ["AccountHint"] = ("邮箱或账号", "郵箱或帳號", "Email or username"),
        ["PasswordHint"] = ("密码", "密碼", "Password"),
        ["LoginButton"] = ("登录", "登入", "Sign in"),
        ["LoggingIn"] = ("正在登录…", "正在登入…", "Signing in…"),
        ["Register"] = ("注册新账号 ↗", "註冊新帳號 ↗", "Create account ↗"),
        ["Forgot"] = ("找回账号 ↗", "找回帳號 ↗", "Forgot password ↗"),
        ["RegisterTip"] = ("邮箱或账号名都能注册。注册后请到会员中心生成“恢复码”并保存好，忘记密码时要用它找回。",
            "郵箱或帳號名都能註冊。註冊後請到會員中心產生「恢復碼」並妥善保存，忘記密碼時要用它找回。",
            "You can sign up with an email or just a username. After signing up, create a recovery code in the member center and keep it safe — you'll need it if you forget your password."),
        ["ErrorEmpty"] = ("请输入账号和密码。", "請輸入帳號和密碼。", "Please enter your account and password."),
        ["ErrorNetwork"] = ("连不上服务器，请检查网络后再试。", "連不上伺服器，請檢查網路後再試。", "Can't reach the server. Check your network and try again."),
        ["NoSubscription"] = ("套餐已到期或流量已用完，请续费后再刷新。", "套餐已到期或流量已用完，請續費後再重新整理。", "Your plan has expired or run out of data. Please renew, then refresh."),
        ["SessionExpired"] = ("登录已失效，请重新登录。", "登入已失效，請重新登入。", "Your session has expired. Please sign in again."),
    };

    /// <summary>
    /// Example: Get("Connected", "zh_TW") normalizes to zh-Hant and returns the Hant column. With
    /// no language it follows Language, and any name that Normalize does not place in Chinese gets
    /// the English column.
    /// </summary>
    public static string Get(string key, string? language = null)
    {
        // An unknown key is returned as is, so a missing entry shows its key instead of throwing.
        if (!_texts.TryGetValue(key, out var v)) return key;
        return Normalize(language ?? Language) switch
        {
            "zh-Hans" => v.Hans,
            "zh-Hant" => v.Hant,
            _ => v.En,
        };
    }
}
