namespace ServiceLib.Minonia;

/// <summary>Xboard 公告。</summary>
public record Notice(long Id, string Title, string Content, System.Collections.Generic.IReadOnlyList<string> Tags, long CreatedAt)
{
    /// <summary>公告是否带“弹窗”标签。</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsPopup => Tags.Any(t => t.Trim() == "弹窗");
}

/// <summary>应用版本号及下载页 URL。</summary>
public record AppVersionInfo(string Version, string DownloadUrl);
