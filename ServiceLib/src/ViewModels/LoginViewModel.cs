/*
 * Backs a login window: the constructor builds the selectable endpoint list (an automatic entry
 * plus one per service URL) and two sub-server choices, restores saved credentials, and starts
 * Init, which keeps login disabled while endpoints are probed. LoginCommand runs ExecuteLogin,
 * which resolves a base URL through a chain of fallbacks, logs in, and passes the result code to
 * HandleLoginResult. Each Open method first refreshes the URL config through the service, then
 * launches the configured page in an external process, some with credentials appended as query
 * parameters.
 */
using System.Collections.ObjectModel;

namespace ServiceLib.ViewModels;

public partial class LoginViewModel : MyReactiveObject
{
    /// <summary>
    /// Display name of the entry whose Url is empty; ExecuteLogin treats an empty Url as "use the
    /// service's current URL".
    /// </summary>
    private const string AutoLoginNodeName = "自动";
    #region public props

    [Reactive]
    public partial string Username { get; set; }

    [Reactive]
    public partial string Password { get; set; }

    [Reactive]
    public partial string MsgStatus { get; set; }

    [Reactive]
    public partial string SelectUrlName { get; set; }

    [Reactive]
    public partial string SelectSub { get; set; }

    [Reactive]
    public partial bool CanLogin { get; set; }

    public ObservableCollection<string> UrlNames { get; } = new();
    public ObservableCollection<string> SubNames { get; } = new();
    public ReactiveCommand<RxVoid, RxVoid> LoginCommand { get; }

    #endregion public props

    #region ext props

    private readonly List<NetworkUrl> _urls;
    private readonly List<SubUrlType> _subs;

    #endregion ext props

    #region life cycle

    public LoginViewModel(Func<EViewAction, object?, Task<bool>> updateView)
    {
        _config = AppManager.Instance.Config;
        _updateView = updateView;

        // Each service URL becomes an entry named by its one-based position; Index is 1 only for
        // the entry matching CurrentUrl. This class never reads Index on these entries.
        _urls = PrivateApiService.Instance.Urls
            .Select((url, index) => new NetworkUrl
            {
                Url = url,
                Name = $"备用 {index + 1}",
                Index = url == PrivateApiService.Instance.CurrentUrl ? 1 : 0
            }).ToList();
        // Inserted at position 0 so the automatic entry heads UrlNames, which is filled from _urls
        // in order.
        _urls.Insert(0, new NetworkUrl
        {
            Name = AutoLoginNodeName,
            Url = string.Empty,
            Index = 0
        });

        // Maps display names to the index that ExecuteLogin passes to SetSubServer.
        _subs = new List<SubUrlType>
        {
            new() { Name = "节点1", Index = 1 },
            new() { Name = "节点2", Index = 2 }
        };

        _urls.ForEach(t => UrlNames.Add(t.Name));
        _subs.ForEach(t => SubNames.Add(t.Name));

        Username = _config.PrivateApiItem?.Username ?? string.Empty;
        Password = _config.PrivateApiItem?.Password ?? string.Empty;

        SelectUrlName = AutoLoginNodeName;
        SelectSub = _subs.FirstOrDefault()?.Name ?? string.Empty;
        MsgStatus = string.Empty;

        // The command is enabled only when CanLogin is true and both fields are non-empty,
        // re-evaluated whenever any of the three changes.
        LoginCommand = ReactiveCommand.CreateFromTask(ExecuteLogin,
            this.WhenAnyValue(
                x => x.CanLogin,
                x => x.Username,
                x => x.Password,
                (canLogin, username, password) =>
                {
                    return canLogin && username.IsNotEmpty() && password.IsNotEmpty();
                }
            ));

        // Not awaited, so the constructor returns while the endpoint check runs; CanLogin stays
        // false until it completes.
        Init();
    }

    private async Task Init()
    {
        CanLogin = false;
        MsgStatus = "正在检查可用登录节点....";
        var success = await PrivateApiService.Instance.CheckUrlStatus();
        // Set true even when the check fails, so the user can still try; ExecuteLogin has its own
        // fallbacks.
        CanLogin = true;
        MsgStatus = success ? "可用节点已连接" : "无可用节点，请检查网络";
        await PrivateApiService.Instance.FetchUrlConfig(_config);
    }

    #endregion life cycle

    #region Command methods

    private async Task ExecuteLogin()
    {
        // An unmatched sub name falls back to server 1.
        var sub = _subs.FirstOrDefault(u => u.Name == SelectSub);
        PrivateApiService.Instance.SetSubServer(sub?.Index ?? 1);

        // Fallback order: the selected node's own URL, then CurrentUrl, then a fresh
        // CheckUrlStatus and CurrentUrl again, then the first non-empty URL in the list. With the
        // automatic entry selected and CurrentUrl empty, the service is probed again before the
        // list's first URL is used.
        var baseUrl = PrivateApiService.Instance.CurrentUrl;
        var selectedNode = _urls.FirstOrDefault(u => u.Name == SelectUrlName);
        if (selectedNode is not null && selectedNode.Url.IsNotEmpty())
        {
            baseUrl = selectedNode.Url;
        }

        if (baseUrl.IsNullOrEmpty())
        {
            await PrivateApiService.Instance.CheckUrlStatus();
            baseUrl = PrivateApiService.Instance.CurrentUrl;
        }

        if (baseUrl.IsNullOrEmpty())
        {
            baseUrl = _urls.FirstOrDefault(t => t.Url.IsNotEmpty())?.Url ?? string.Empty;
        }

        // Reached only when no endpoint is known at all, and login is not attempted.
        if (baseUrl.IsNullOrEmpty())
        {
            NoticeManager.Instance.Enqueue("无可用登录节点，请检查网络");
            return;
        }

        Logging.SaveLog($"当前登录节点：{PrivateApiService.Instance.GetNodeLabel(baseUrl)}");

        MsgStatus = "登录中....";
        var (ret, msg) = await PrivateApiService.Instance.Login(_config, baseUrl, Username, Password);
        await HandleLoginResult(ret, msg);
    }

    private async Task HandleLoginResult(int ret, string msg)
    {
        // 445 and 446 show the message in the view and then open the purchase page; 1 is treated
        // as success and closes the window; any other code only shows the message.
        switch (ret)
        {
            case 445:
            case 446:
                NoticeManager.Instance.Enqueue(msg);
                MsgStatus = msg;
                await _updateView?.Invoke(EViewAction.ShowMsg, msg);
                await OpenBuyUrl();
                break;

            case 1:
                NoticeManager.Instance.SendMessage(msg);
                MsgStatus = msg;
                await _updateView?.Invoke(EViewAction.CloseWindow, null);
                break;

            default:
                NoticeManager.Instance.Enqueue(msg);
                MsgStatus = msg;
                break;
        }
    }

    public async Task OpenRegisterUrl()
    {
        await PrivateApiService.Instance.FetchUrlConfig(_config);
        // Only the registration page gets credentials appended; the reset page opens unchanged.
        var url = _config.PrivateApiItem?.UrlConfig?.UserReg;
        if (url.IsNotEmpty())
        {
            ProcUtils.ProcessStart(AppendLoginQuery(url));
        }
    }

    public async Task OpenResetUrl()
    {
        await PrivateApiService.Instance.FetchUrlConfig(_config);
        var url = _config.PrivateApiItem?.UrlConfig?.UserReset;
        if (url.IsNotEmpty())
        {
            ProcUtils.ProcessStart(url);
        }
    }

    public async Task OpenTicketUrl()
    {
        await PrivateApiService.Instance.FetchUrlConfig(_config);
        // Falls back from the fetched config to the login result's ticket to the saved config
        // ticket. Because ?? skips only null, an empty string earlier in the chain is kept and
        // nothing opens.
        var url = _config.PrivateApiItem?.UrlConfig?.Ticket
                  ?? PrivateApiService.Instance.LoginItem?.Ticket
                  ?? _config.PrivateApiItem?.Ticket;
        if (url.IsNotEmpty())
        {
            ProcUtils.ProcessStart(url);
        }
    }

    private async Task OpenBuyUrl()
    {
        await PrivateApiService.Instance.FetchUrlConfig(_config);
        var url = _config.PrivateApiItem?.UrlConfig?.Buy;
        // When no buy URL is configured, the same ticket chain as OpenTicketUrl is used.
        if (url.IsNullOrEmpty())
        {
            url = _config.PrivateApiItem?.UrlConfig?.Ticket
                  ?? PrivateApiService.Instance.LoginItem?.Ticket
                  ?? _config.PrivateApiItem?.Ticket;
        }
        if (url.IsNotEmpty())
        {
            ProcUtils.ProcessStart(AppendLoginQuery(url));
        }
    }

    private string AppendLoginQuery(string url)
    {
        // The bound fields take priority and the saved config fills in when they are empty; if
        // either value is still missing, the url is returned unchanged.
        var email = Username.IsNotEmpty() ? Username : _config.PrivateApiItem?.Username;
        var password = Password.IsNotEmpty() ? Password : _config.PrivateApiItem?.Password;
        if (email.IsNullOrEmpty() || password.IsNullOrEmpty())
        {
            return url;
        }

        // Uses & when a query already exists: "/buy?a=1" becomes "/buy?a=1&email=…&password=…",
        // while "/buy" becomes "/buy?email=…&password=…".
        var separator = url.Contains('?') ? "&" : "?";
        return $"{url}{separator}email={Utils.UrlEncode(email)}&password={Utils.UrlEncode(password)}";
    }

    #endregion Command methods
}
