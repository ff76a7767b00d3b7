using System.Web;
using ServiceLib.Common;

namespace ServiceLib.Yak;

/// <summary>
/// Внешние deep links evvono:// (одноразовый handoff через файл в папке конфига):
/// install-sub?url=&lt;подписочный URL&gt;.
/// </summary>
public static class YakLinks
{
    public const string Scheme = "evvono://";

    /// <summary>Срабатывает, когда поступила новая ссылка.</summary>
    public static event Action? Arrived;
    public static void RaiseArrived() => Arrived?.Invoke();

    private static string FilePath => Utils.GetConfigPath("yak_link.txt");

    public static void Store(string link)
    {
        try
        {
            File.WriteAllText(FilePath, link.Trim());
        }
        catch (Exception ex)
        {
            Logging.SaveLog("YakLinks store", ex);
        }
    }

    /// <summary>Забирает ссылку из файла (одноразово): https-URL подписки или null.</summary>
    public static string? TakeSubscription()
    {
        string link;
        try
        {
            if (!File.Exists(FilePath))
            {
                return null;
            }
            link = File.ReadAllText(FilePath);
            // Deleting right after reading makes the link one-shot; a repeated take returns null.
            File.Delete(FilePath);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("YakLinks take", ex);
            return null;
        }
        return ParseInstallSub(link);
    }

    /// <summary>evvono://install-sub?url= URL-encoded абсолютный https-URL; валидация:
    /// absolute, scheme https, есть path, хост — сайт партнёра (YakPay.IsYakSub).</summary>
    public static string? ParseInstallSub(string link)
    {
        // With a custom scheme, "install-sub" parses as the host, so the action name is checked
        // there.
        if (!Uri.TryCreate(link.Trim(), UriKind.Absolute, out var uri) ||
            uri.Scheme != "evvono" || uri.Host != "install-sub")
        {
            return null;
        }
        // A missing url parameter yields null, which TryCreate rejects; a path of "/" or empty is
        // refused as carrying no subscription.
        if (!Uri.TryCreate(HttpUtility.ParseQueryString(uri.Query)["url"]?.Trim(), UriKind.Absolute, out var subUri) ||
            subUri.Scheme != Uri.UriSchemeHttps || subUri.AbsolutePath.Length <= 1 ||
            !YakPay.IsYakSub(subUri.GetLeftPart(UriPartial.Path)))
        {
            return null;
        }
        // Query and fragment of the incoming URL are dropped; only scheme, host and path are
        // passed on.
        return YakPay.CurrentSubUrl(subUri.GetLeftPart(UriPartial.Path));
    }
}
