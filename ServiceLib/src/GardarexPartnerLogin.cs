// Sign-in to a partner account by code: the app asks the partner's API for a short code the person
// enters on the partner's site, then polls until the partner answers with the account key.
namespace ServiceLib;

/// <summary>A sign-in code: the text the person types (<see cref="Code"/>), the token the app polls with, and how long it lasts.</summary>
public sealed record GardarexLoginCode(string Code, string Token, TimeSpan Expires);

/// <summary>One poll's answer: still waiting, done with the account key, or failed with a problem.</summary>
public sealed record GardarexLoginAnswer(GardarexLoginState State, GardarexLoginProblem Problem = GardarexLoginProblem.None, string? AccountToken = null)
{
    public static readonly GardarexLoginAnswer Waiting = new(GardarexLoginState.Waiting);
    public static readonly GardarexLoginAnswer Expired = new(GardarexLoginState.Failed, GardarexLoginProblem.Expired);

    public static GardarexLoginAnswer Fail(GardarexLoginProblem problem) => new(GardarexLoginState.Failed, problem);

    public static GardarexLoginAnswer Done(string accountToken) => new(GardarexLoginState.Done, AccountToken: accountToken);
}

/// <summary>
/// The two calls of the partner's API root: <c>login/start</c> → <c>{ code, token, expires }</c>
/// (seconds), and <c>login/poll?token=</c> → <c>{ state: "waiting" | "done" | "used" | "refused", key }</c>.
/// Both go through <see cref="GardarexPartnerApi.Fetch"/>, so the same route and size rules apply.
/// </summary>
public static class GardarexPartnerLogin
{
    public static TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(3);

    private const int MaxCode = 32;
    private const int MaxToken = 256;

    public static async Task<GardarexLoginCode?> StartAsync(GardarexPartner partner, CancellationToken cancellationToken = default)
    {
        if (Root(partner) is not { } root)
        {
            return null;
        }
        var answer = await GardarexPartnerApi.Fetch(root + "login/start", null, cancellationToken);
        if (!answer.Ok || Read(answer.Body) is not { } o)
        {
            return null;
        }
        var code = Short(o["code"], MaxCode);
        var token = Short(o["token"], MaxToken);
        var seconds = GardarexControlJson.Long(o["expires"]);
        return code == null || token == null || seconds is not (> 0 and <= 3600) ? null : new GardarexLoginCode(code, token, TimeSpan.FromSeconds(seconds.Value));
    }

    public static async Task<GardarexLoginAnswer> PollAsync(GardarexPartner partner, string token, CancellationToken cancellationToken)
    {
        if (Root(partner) is not { } root)
        {
            return GardarexLoginAnswer.Fail(GardarexLoginProblem.Refused);
        }
        var answer = await GardarexPartnerApi.Fetch(root + "login/poll?token=" + Uri.EscapeDataString(token), null, cancellationToken);
        if (!answer.Ok || Read(answer.Body) is not { } o)
        {
            return GardarexLoginAnswer.Fail(GardarexLoginProblem.NoAnswer);
        }
        return GardarexControlJson.String(o["state"]) switch
        {
            "waiting" => GardarexLoginAnswer.Waiting,
            "done" when Short(o["key"], MaxToken) is { } key => GardarexLoginAnswer.Done(key),
            "used" => GardarexLoginAnswer.Fail(GardarexLoginProblem.Used),
            "expired" => GardarexLoginAnswer.Expired,
            "refused" => GardarexLoginAnswer.Fail(GardarexLoginProblem.Refused),
            _ => GardarexLoginAnswer.Fail(GardarexLoginProblem.NoAnswer),
        };
    }

    /// <summary>The API root when the listing allows the account and the host passes the trust check.</summary>
    private static string? Root(GardarexPartner partner)
    {
        var api = partner.Pack.ApiUrl;
        return api.IsNullOrEmpty() || !partner.Listing.Allows("account") || !GardarexPartnerTrust.DomainAllowed(partner.Listing, api)
            ? null
            : api!.EndsWith('/') ? api : api + "/";
    }

    private static JsonObject? Read(byte[]? body)
    {
        try
        {
            return body == null ? null : JsonNode.Parse(body) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? Short(JsonNode? node, int max)
        => GardarexControlJson.String(node)?.Trim() is { Length: > 0 } s && s.Length <= max && !s.Any(char.IsControl) ? s : null;
}
