namespace ServiceLib.Handler;

public static partial class SubscriptionHandler
{
    /// <summary>Each subscription's last answer (its status and panel headers) until its outcome is recorded.</summary>
    private static readonly ConcurrentDictionary<string, (HttpStatusCode Status, Dictionary<string, string> Headers)> GardarexAnswers = new();

    /// <summary>Keeps the status and the panel headers of a subscription's answer for <see cref="GardarexRecordAsync"/>.</summary>
    private static void GardarexKeepAnswer(SubItem sub, HttpResponseMessage response)
        => GardarexAnswers[sub.Id] = (response.StatusCode, SubPanelHeaders.Collect(response));

    /// <summary>
    /// Records one update's outcome in <see cref="SubInfoManager"/>, with the panel's headers (and the body's
    /// metadata lines) when the panel answered; after a good import the rows are marked as the subscription's own.
    /// text is the downloaded body, count the servers imported from it, error what the update threw.
    /// </summary>
    private static async Task GardarexRecordAsync(SubItem sub, string? text, int count, Exception? error = null)
    {
        try
        {
            var answered = GardarexAnswers.TryRemove(sub.Id, out var answer) && (int)answer.Status is >= 200 and < 300;
            var (result, detail) = error is not null
                ? (!GardarexNetworkReady.Now() ? EV2pnSubUpdateResult.NotNetwork
                    : error is HttpRequestException or TaskCanceledException ? EV2pnSubUpdateResult.Unreachable : EV2pnSubUpdateResult.Failed, error.Message)
                : !answered ? (EV2pnSubUpdateResult.Failed, answer.Headers is null ? null : $"HTTP {(int)answer.Status}")
                : text.IsNullOrEmpty() ? (EV2pnSubUpdateResult.Empty, null)
                : count <= 0 ? (EV2pnSubUpdateResult.Invalid, null)
                : (EV2pnSubUpdateResult.Ok, (string?)null);
            var panel = answered ? SubPanelHeaders.Parse(SubPanelHeaders.WithBody(answer.Headers, text)) : null;
            await SubInfoManager.Instance.RecordAsync(sub.Id, panel, result, detail);
            if (result == EV2pnSubUpdateResult.Ok)
            {
                await GardarexSubProvenance.MarkAsync(sub.Id);
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("SubscriptionHandler", ex);
        }
    }
}
