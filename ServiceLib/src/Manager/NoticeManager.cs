namespace ServiceLib.Manager;

/// <summary>
/// Messages for the user: short notices for the snackbar and lines for the log pane.
/// </summary>
public sealed partial class NoticeManager
{
    private static readonly Lazy<NoticeManager> _instance = new(() => new());
    public static NoticeManager Instance => _instance.Value;

    /// <summary>
    /// Short notices, shown by the host as they arrive.
    /// </summary>
    public EventChannel<string> Notices { get; } = new();

    /// <summary>
    /// Lines for the log pane.
    /// </summary>
    public EventChannel<string> Messages { get; } = new();

    public void Enqueue(string? content)
    {
        if (content.IsNullOrEmpty())
        {
            return;
        }
        Notices.Publish(content);
    }

    public void SendMessage(string? content)
    {
        if (content.IsNullOrEmpty())
        {
            return;
        }
        Messages.Publish(content);
    }

    public void SendMessageEx(string? content)
    {
        if (content.IsNullOrEmpty())
        {
            return;
        }
        SendMessage($"{DateTime.Now:yyyy/MM/dd HH:mm:ss} {content}");
    }
}
