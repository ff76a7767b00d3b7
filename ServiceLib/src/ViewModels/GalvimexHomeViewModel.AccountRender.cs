/*
 * Turns the current subscription and its disk cache into the account texts on the home screen, and
 * sends support chat messages with an at-once local entry. RenderAccountAsync works out every
 * string first, then assigns all the screen properties in one OnUi call so the screen switches
 * state in a single step. SendSupportCoreAsync adds a local message under _chatLock and awaits the
 * send. It drops the result if the subscription changed in the meantime; otherwise it swaps the
 * local entry for the server's copy, or restores the input and shows an error. After a successful
 * send it polls the chat again.
 */
using System.Net.Http;
using System.Collections.Concurrent;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Manager;
using ServiceLib.Services;

namespace ServiceLib.ViewModels;

public partial class GalvimexHomeViewModel : MyReactiveObject
{
    /// account sheet 2 modes
    private enum Acct2Sheet
    {
        None,
        Rename,
        Remove,
        InvitePay,
        NoFunds,
        Qr,
        Rotate,
        RotateDone,
        Friend
    }

    /// <summary>
    /// Derives account data from the current sub + disk cache into the screen properties.
    /// No sub → signed-out state.
    /// </summary>
    private async Task RenderAccountAsync()
    {
        // The using scope closes the measurement when the method ends, so the awaits inside the
        // try are timed too.
        using var perf = GalvimexPerf.Measure("render-account");
        try 
        {
            var sub = await CurrentSubAsync();
            var cache = GalvimexAccount.LoadCache();
            // With no subscription sub?.Id is null, so a cache is kept only if its SubId is also
            // null.
            if (cache != null && cache.SubId != sub?.Id) 
            {
                // cache from another sub = erase: don't paint old traffic onto the new one
                cache = null;
            }
            var now = DateTimeOffset.UtcNow;
            // The same now is used for the state and for every date text, so the title, chip and
            // banner agree on how much time is left.
            var st = GalvimexAccount.Compute(cache, now);
            var en = Loc.En;

            // These fields are set straight away, not inside OnUi, so the links change before the
            // visible texts do.
            _renewUrl = st.RenewUrl;
            _topupUrl = st.TopupUrl;
            var balance = st.Balance is { } bal ? GalvimexAccount.FormatMoney(bal, en) : string.Empty;
            var devicesList = st.Devices;
            var until = st.Until is { } u ? GalvimexAccount.FormatDate(u, now, en) : null;

            // Only Expiring, Expired and Inactive set a banner; Active and unknown states keep it
            // empty.
            var banner = string.Empty; // reset; set in status section
            string title;
            string detail;
            string chip;
            switch (st.State)
            {
                case GalvimexAccountState.Active:
                    title = Loc.StatusActive;
                    detail = until != null ? Loc.Until(until) : Loc.NoEndDate;
                    chip = until != null ? Loc.SubUntil(until) : Loc.SubActive;
                    break;
                case GalvimexAccountState.Expiring:
                    // Prefers the exact remaining time from Left when both Until and Left have
                    // values; otherwise it falls back to whole days, where a missing DaysLeft
                    // counts as 0.
                    if (st.Until is { } u2
                        && GalvimexAccount.Left(u2, now) is { } left)
                    {
                        title = Loc.ExpiresInLeft(left);
                        chip = Loc.SubLeft(left);
                        banner = Loc.BannerExpiringLeft(left);
                    }
                    else
                    {
                        title = Loc.ExpiresIn(st.DaysLeft ?? 0);
                        chip = Loc.SubDaysLeft(st.DaysLeft ?? 0);
                        banner = Loc.BannerExpiring(st.DaysLeft ?? 0);
                    }
                    // Unlike Active, an Expiring state without an end date shows an empty detail
                    // rather than NoEndDate.
                    detail = until != null ? Loc.Until(until) : string.Empty;
                    break;
                case GalvimexAccountState.Expired:
                    title = Loc.StatusExpired;
                    detail = until != null ? Loc.ExpiredOn(until) : Loc.InactiveHint;
                    chip = Loc.SubExpired;
                    banner = Loc.BannerExpired;
                    break;
                case GalvimexAccountState.Inactive:
                    title = Loc.StatusInactive;
                    detail = Loc.InactiveHint;
                    chip = Loc.SubInactive;
                    // Inactive reuses the expired banner, so both states warn the same way.
                    banner = Loc.BannerExpired;
                    break;
                default:
                    title = Loc.StatusUnknown;
                    detail = Loc.UnknownHint;
                    chip = Loc.SubUnknown;
                    break;
            }

            // trial line when a trial code is set
            if (GalvimexTrial.DecodeInfo(GalvimexSettings.TrialInfo) is { } trial
                && GalvimexSettings.TrialCode.IsNotEmpty()) 
            {
                var trialLine = GalvimexTrial.TrialLine(trial.Item1, st.Until ?? trial.Item2, now, en);
                OnUi(() => TrialLineText = trialLine, "RenderAccountAsync", 1954);
            }

            // Used with total gives "used of total", used alone gives the unlimited text, and no
            // used value gives an empty string.
            var traffic = st.TrafficUsed is { } used
                ? (st.TrafficTotal is { } total
                    ? Loc.TrafficOf(GalvimexAccount.FormatBytes(used, en), GalvimexAccount.FormatBytes(total, en))
                    : Loc.TrafficUnlimited(GalvimexAccount.FormatBytes(used, en)))
                : string.Empty;
            // Both counts known gives DevicesOf; only the used count gives a bare invariant number
            // such as "3"; neither gives an empty string.
            var devices = st.DevicesUsed is { } dused && st.DevicesAllowed is { } dallowed
                ? Loc.DevicesOf(dused, dallowed)
                : st.DevicesUsed?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;

            // LastFetchedAt is in Unix seconds and is shown in local time with a 24-hour HH:mm
            // suffix; without a fetch the text says never.
            var updatedTs = cache?.LastFetchedAt is { } lf
                ? DateTimeOffset.FromUnixTimeSeconds(lf).ToLocalTime() : (DateTimeOffset?)null;
            var updated = updatedTs is { } ut
                ? Loc.UpdatedAt($"{GalvimexAccount.FormatDate(ut, now, en)}, {ut:HH:mm}")
                : Loc.UpdatedAt(Loc.Never);
            var hasSub = sub != null;
            if (!hasSub)
            {
                // Signed out replaces only the chip; title and detail still come from the computed
                // state.
                chip = Loc.SubSignedOut;
            }
            // The offline flag counts only with a subscription, and the saved hint appears only
            // when offline and the state is not Active.
            var offline = hasSub && _accountOffline;
            var savedShown = offline && st.State != GalvimexAccountState.Active;
            var telegram = hasSub ? st.Telegram : null;
            OnUi(() =>
            {
                AccountBalance = balance;
                GalvimexCollections.SyncReplace(AccountDeviceList, devicesList, d => d);
                AccountStatusTitle = title;
                AccountStatusDetail = detail;
                SubChipText = chip;
                ShowExpiryBanner = (ExpiryBannerText = banner).Length > 0;
                AccountTraffic = traffic;
                AccountDevices = devices;
                AccountUpdated = updated;
                HasSubscription = hasSub;
                AccountOffline = offline;
                AccountTelegram = telegram;
            }, "RenderAccountAsync", 1980);
        }
        catch (Exception ex) 
        {
            // Only the exception type is logged, and the failure is swallowed, so the screen keeps
            // its previous values.
            Logging.SaveLog($"GalvimexHome: account render failed ({ex.GetType().Name})");
        }
    }

    /// <summary>
    /// Sends the typed support message: shows it at once as a local entry, replaces it with the
    /// server's copy on success, otherwise shows the reason and restores the input.
    /// </summary>
    private async Task SendSupportCoreAsync()
    {
        // Blocks sends while logging out, while a send is in flight, or while typing is not
        // allowed.
        if (_loggingOut || IsSupportSending || !_supportCanType)
        {
            return;
        }
        var input = SupportInput;
        // A null result means the text was rejected; only a trimmed length over 4000 shows an
        // error, and other rejections return silently.
        var text = GalvimexSupport.NormalizeOutgoing(input);
        if (text == null)
        {
            if (input?.Trim().Length > GalvimexSupport.MaxLength)
            {
                ShowSupportError(Loc.ChatTooLong(GalvimexSupport.MaxLength));
            }
            return;
        }

        // Without a subscription the method returns with the input untouched.
        var sub = await SupportSubAsync();
        if (sub == null)
        {
            return;
        }

        // The Interlocked counter gives each pending entry a distinct "local:N" id even if sends
        // overlap.
        var local = new GalvimexChatMessage($"local:{Interlocked.Increment(ref _localSeq)}", false, text,
            DateTimeOffset.UtcNow.ToUnixTimeSeconds(), true);
        lock (_chatLock)
        {
            // A new list is built under the lock instead of changing the old one, so readers
            // holding the old list are not affected.
            _chat = [.. _chat, local];
        }
        // The input is cleared at once and put back only if the send fails.
        OnUi(() =>
        {
            IsSupportSending = true;
            SupportInput = string.Empty;
        }, "SendSupportCoreAsync", 2393);
        PublishSupport();

        // When connected, the request goes through the local SOCKS port; otherwise port stays
        // null.
        int? port = _connected ? AppManager.Instance.GetLocalPort(EInboundProtocol.socks) : null;
        // Starts as Failed, so an exception from SendAsync ends up on the ordinary failure path.
        var result = new GalvimexSendResult(GalvimexSendKind.Failed, null, null);
        try
        {
            result = await GalvimexSupport.SendAsync(sub, text, port, CancellationToken.None,
                _supportRequestIdentity.For(sub.Url, text));
        }
        catch (Exception ex)
        {
            Logging.SaveLog($"GalvimexHome: support send failed ({ex.GetType().Name})");
        }

        // If the user logged out or the subscription changed during the await, the result is
        // dropped and only the sending flag is reset.
        if (_loggingOut || !GalvimexSupport.SameSubscription(sub, await CurrentSubAsync()))
        {
            OnUi(() => IsSupportSending = false, "SendSupportCoreAsync", 2414);
            return;
        }

        var ok = result.Kind == GalvimexSendKind.Ok;
        if (ok)
        {
            // The request identity is cleared only after an Ok result.
            _supportRequestIdentity.Clear();
        }
        lock (_chatLock)
        {
            // The local entry is found by reference, not by id.
            var rest = _chat.Where(m => !ReferenceEquals(m, local)).ToList();
            if (ok && result.Message is { } sent)
            {
                // The server copy is marked as from "user"; empty text falls back to the typed
                // text and a missing time to the local entry's time.
                var own = sent with { From = "user" };
                own.Text = sent.Text.IsNullOrEmpty() ? text : sent.Text;
                own.At = sent.At ?? local.At;
                _chat = GalvimexSupport.Merge(rest, [own]);
            }
            else
            {
                _chat = rest;
            }
        }

        if (!ok)
        {
            if (result.Kind == GalvimexSendKind.Guest)
            {
                // Guest and Unavailable results also change the stored support availability, not
                // just the error text.
                _supportAvail = GalvimexSupportAvailability.Guest;
            }
            else if (result.Kind == GalvimexSendKind.Unavailable)
            {
                _supportAvail = GalvimexSupportAvailability.Unavailable;
            }
            var error = result.Kind switch
            {
                GalvimexSendKind.Invalid => Loc.ChatTooLong(GalvimexSupport.MaxLength),
                GalvimexSendKind.RateLimited => Loc.ChatRateLimited(checked((int)Math.Ceiling(result.RetryAfter?.TotalSeconds ?? 30d))),
                GalvimexSendKind.Guest => Loc.ChatGuest,
                _ => Loc.ChatSendFailed
            };
            OnUi(() => SupportInput = text, "SendSupportCoreAsync", 2447);
            ShowSupportError(error);
        }
        // Runs on both paths, so the sending flag is reset after every attempt that gets this far.
        OnUi(() => IsSupportSending = false, "SendSupportCoreAsync", 2456);
        PublishSupport();
        if (ok)
        {
            // Asks for a full load when the full history has not been loaded yet.
            await SupportPollAsync(!_supportFullLoaded);
        }
    }

    private enum PayStage
    {
        Loading,
        Bot,
        Offline,
        Error,
        Ready,
        Starting,
        Waiting,
        Paid,
        Failed,
        Expired,
        TimedOut
    }
}

/// <summary>
/// Each positional parameter is redeclared as an init property set from itself, so every member can
/// still be changed with a with-expression.
/// </summary>
public sealed record GalvimexAdviceRow(string Text, string ActionId, string ButtonText, bool HasButton)
{
    public string Text { get; init; } = Text;
    public string ActionId { get; init; } = ActionId;
    public string ButtonText { get; init; } = ButtonText;
    public bool HasButton { get; init; } = HasButton;
}
