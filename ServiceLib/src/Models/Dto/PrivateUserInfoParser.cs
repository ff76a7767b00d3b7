/*
 * Parses the account-info reply of a private API into a PrivateUserInfoResult and defines the JSON
 * shapes that API uses. Parse checks the HTTP status first. It then reads the root "ret" code and
 * "msg" text and maps them to an EPrivateAccountState. Only on ret 1 does ReadInfo build a
 * PrivateUserInfo from the "data" object. ReadString and ReadLong read fields leniently, turning
 * absent or odd-typed values into null or 0 rather than failing.
 */
using System.Globalization;
using System.Text.Json;
using ServiceLib.Common;

namespace ServiceLib.Models.Dto;

/// <summary>
/// Envelope with the same ret/msg/data fields that Parse reads by hand from a JsonDocument.
/// </summary>
public class ApiResponse<T>
{
    [System.Text.Json.Serialization.JsonPropertyName("ret")]
    public int Ret { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("msg")]
    public string Msg { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("data")]
    public T Data { get; set; }
}

public class LoginItemModel
{
    [System.Text.Json.Serialization.JsonPropertyName("access_token")]
    public string AccessToken { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("subUrl")]
    public string SubUrl { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("subUrl2")]
    public string SubUrl2 { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("user_ticket")]
    public string Ticket { get; set; }
}

public class PrivateUrlConfig
{
    [System.Text.Json.Serialization.JsonPropertyName("user_ticket")]
    public string Ticket { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("user_buy")]
    public string Buy { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("user_download")]
    public string Download { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("user_reg")]
    public string UserReg { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("user_reset")]
    public string UserReset { get; set; }
}

public class PrivateVersionModel
{
    [System.Text.Json.Serialization.JsonPropertyName("appversion")]
    public string AppVersion { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("appmsg")]
    public string AppMsg { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("appdownload")]
    public string AppDownload { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("versionupdate")]
    public int VersionUpdate { get; set; }
}

public class NetworkUrl
{
    public string Name { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public int Index { get; set; }
}

public class SubUrlType
{
    public string Name { get; set; } = string.Empty;
    public int Index { get; set; }
}

public class PrivateUserInfo
{
    public string Nickname { get; set; }
    public string Account { get; set; }
    public long TransferEnable { get; set; }
    public long Upload { get; set; }
    public long Download { get; set; }
    public string UnusedTraffic { get; set; }
    public string ExpiredAt { get; set; }
    public string Level { get; set; }
    public string Group { get; set; }

    /// <summary>
    /// Total traffic is upload plus download, e.g. Upload 100 and Download 50 give 150.
    /// </summary>
    public long Used => Upload + Download;
    /// <summary>
    /// Parsed with invariant culture and taken as local time; a null or unparsable ExpiredAt yields
    /// null.
    /// </summary>
    public DateTime? ExpiredDate =>
        DateTime.TryParse(ExpiredAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed)
            ? parsed
            : null;
}

public class PrivateUserInfoResult
{
    public EPrivateAccountState State { get; init; }
    public string Message { get; init; } = string.Empty;
    public PrivateUserInfo Info { get; init; }
}

public static class PrivateUserInfoParser
{
    /// <summary>
    /// Decides the state in a fixed order: HTTP status, then JSON parse, then the ret code, with
    /// the data object read only on success.
    /// </summary>
    public static PrivateUserInfoResult Parse(int httpStatus, string body)
    {
        // 401 is tested before the general range check so it becomes Unauthorized rather than a
        // plain failure.
        if (httpStatus == 401)
        {
            return new PrivateUserInfoResult { State = EPrivateAccountState.Unauthorized, Message = "登录已失效，请重新登录" };
        }
        // Any other status outside 200–299 fails with the code in the message, e.g. 500 gives
        // "网络错误：500".
        if (httpStatus is < 200 or >= 300)
        {
            return new PrivateUserInfoResult { State = EPrivateAccountState.Failed, Message = $"网络错误：{httpStatus}" };
        }

        try
        {
            // A null body is parsed as an empty string, which throws JsonException and so ends in
            // the format-error result below.
            using var document = JsonDocument.Parse(body ?? string.Empty);
            var root = document.RootElement;
            // A missing or non-numeric ret reads as 0; a value outside int range makes the checked
            // cast throw OverflowException.
            var ret = checked((int)ReadLong(root, "ret"));
            var msg = ReadString(root, "msg") ?? string.Empty;

            switch (ret)
            {
                // Success needs "data" to be a JSON object; a missing, null or array value gives
                // Failed with an empty-info message.
                case 1:
                    if (!root.TryGetProperty("data", out var dataNode) || dataNode.ValueKind != JsonValueKind.Object)
                    {
                        return new PrivateUserInfoResult { State = EPrivateAccountState.Failed, Message = "账户信息为空" };
                    }

                    return new PrivateUserInfoResult
                    {
                        State = EPrivateAccountState.Ok,
                        Message = msg,
                        Info = ReadInfo(dataNode)
                    };

                case 445:
                    return new PrivateUserInfoResult { State = EPrivateAccountState.Expired, Message = Fallback(msg, "用户到期，请续费") };

                // A 446 whose msg contains 流量 is TrafficExhausted; any other 446 is Disabled, with
                // default text if msg is empty.
                case 446:
                    return msg.Contains("流量")
                        ? new PrivateUserInfoResult { State = EPrivateAccountState.TrafficExhausted, Message = msg }
                        : new PrivateUserInfoResult { State = EPrivateAccountState.Disabled, Message = Fallback(msg, "账号禁用") };

                // ret 0 counts as NotActivated only when msg contains 激活; any other ret 0 falls to
                // the default failure.
                case 0 when msg.Contains("激活"):
                    return new PrivateUserInfoResult { State = EPrivateAccountState.NotActivated, Message = msg };

                default:
                    return new PrivateUserInfoResult { State = EPrivateAccountState.Failed, Message = Fallback(msg, "获取账户信息失败") };
            }
        }
        catch (JsonException)
        {
            return new PrivateUserInfoResult { State = EPrivateAccountState.Failed, Message = "账户信息格式错误" };
        }
    }

    /// <summary>
    /// Absent fields come back as null strings or 0 numbers, so a partial data object still yields
    /// an info object.
    /// </summary>
    private static PrivateUserInfo ReadInfo(JsonElement data)
    {
        return new PrivateUserInfo
        {
            Nickname = ReadString(data, "nickname"),
            Account = ReadString(data, "account"),
            TransferEnable = ReadLong(data, "transfer_enable"),
            Upload = ReadLong(data, "u"),
            Download = ReadLong(data, "d"),
            UnusedTraffic = ReadString(data, "unusedTraffic"),
            ExpiredAt = ReadString(data, "expired_at"),
            Level = ReadString(data, "level"),
            Group = ReadString(data, "group")
        };
    }

    /// <summary>
    /// msg is never null here, because Parse replaces a missing msg with an empty string; only
    /// empty text takes the fallback.
    /// </summary>
    private static string Fallback(string msg, string fallback)
        => msg.IsNullOrEmpty() ? fallback : msg;

    /// <summary>
    /// Numbers come back as their raw JSON text, e.g. 12.5 gives "12.5"; booleans, null, objects
    /// and arrays give null.
    /// </summary>
    private static string ReadString(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value))
        {
            return null;
        }

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            _ => null
        };
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string; fractions are truncated toward zero (1.9 gives 1,
    /// "2.7" gives 2); anything else gives 0.
    /// </summary>
    private static long ReadLong(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value))
        {
            return 0;
        }

        switch (value.ValueKind)
        {
            case JsonValueKind.Number:
                if (value.TryGetInt64(out var integer))
                {
                    return integer;
                }
                // Values past long range make the checked cast throw OverflowException instead of
                // wrapping.
                return value.TryGetDouble(out var real) ? checked((long)real) : 0;

            case JsonValueKind.String:
                var text = value.GetString();
                // Integer parsing comes first so large whole numbers keep full precision before
                // the double fallback.
                if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
                {
                    return parsed;
                }
                return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var decimalValue)
                    ? checked((long)decimalValue)
                    : 0;

            default:
                return 0;
        }
    }
}
