namespace ServiceLib.Events;

/// <summary>
/// 版本更新事件数据
/// </summary>
public record PrivateAppUpdateInfo(string Version, string Message, string DownloadUrl);
