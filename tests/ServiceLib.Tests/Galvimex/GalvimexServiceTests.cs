/*
 * Exercises the services that talk to the panel (account data, payments, support chat, bot sign-in
 * and trial handover), plus pure helpers for server choice, reconnect backoff, start confirmation
 * and log masking. Each network test starts its own loopback panel and registers a canned answer
 * per method and path with On. Account, payment and support requests reach the panel through a
 * subscription URL built from the token "tok", so their paths sit under /subscription/tok. The
 * panel records every request it sees, which lets tests check bodies and headers. Tests that touch
 * files in the app config folder put them back afterwards.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using ServiceLib.Services;

namespace ServiceLib.Tests.Galvimex;

/// <summary>The panel-facing services, against a loopback panel reached through the subscription link.</summary>
public class GalvimexServiceTests
{
    /// <summary>
    /// A random id per test keeps one test's stored state, such as the account cache that records
    /// the subscription id, from matching another's.
    /// </summary>
    private static SubItem Sub(GalvimexTestPanel panel) =>
        new() { Id = "gx-" + Guid.NewGuid().ToString("N")[..8], Url = panel.SubUrl("tok"), Remarks = "gx" };

    [Fact]
    public async Task AccountDevicesReferralsAndPaymentsComeFromThePanel()
    {
        using var panel = new GalvimexTestPanel();
        panel.On("GET", "/subscription/tok/account/devices", _ => (200,
            """{"devices":[{"id":7,"name":"Laptop","platform":"windows","is_this_device":true,"can_manage":true},{"id":9,"name":"Phone","platform":"android"}]}"""));
        panel.On("GET", "/subscription/tok/account/referrals", _ => (200,
            """{"link":"https://t.me/example_bot?start=r1","invited_count":2,"bonus_rub":150,"reward":"days"}"""));
        panel.On("GET", "/subscription/tok/account/payments", _ => (200,
            """{"payments":[{"id":3,"date":"2026-01-02T00:00:00Z","amount":"299","kind":"purchase","plan_days":30,"status":"paid"}]}"""));
        // A 402 carrying price and balance is expected to come back as PaymentRequired with the
        // panel's detail text.
        panel.On("POST", "/subscription/tok/account/devices/invite", _ => (402, """{"price_rub":99,"balance_rub":10,"detail":"pay first"}"""));
        var sub = Sub(panel);

        var devices = await GalvimexAccountApi.GetDevicesAsync(sub, null, CancellationToken.None);
        // The Get calls return the raw answer and the Parse helpers turn its body into records;
        // the second device omits is_this_device and can_manage.
        var list = GalvimexAccountApi.ParseDevices(devices.Body)!;
        Assert.Equal([7, 9], list.Select(d => d.Id));
        Assert.True(list[0].IsThis && list[0].CanManage);

        var refs = GalvimexAccountApi.ParseReferrals((await GalvimexAccountApi.GetReferralsAsync(sub, null, CancellationToken.None)).Body)!;
        // bonus_rub arrives as a JSON number and is read as a decimal.
        Assert.Equal((2, 150m, "days"), (refs.Invited, refs.BonusRub, refs.Reward));

        var pays = GalvimexAccountApi.ParsePayments((await GalvimexAccountApi.GetPaymentsAsync(sub, null, CancellationToken.None)).Body)!;
        // The amount arrives as a JSON string yet is expected to parse to the decimal 299.
        Assert.Equal((3, 299m, 30), (pays[0].Id, pays[0].Amount, pays[0].PlanDays));

        var invite = await GalvimexAccountApi.InviteAsync(sub, false, null, CancellationToken.None);
        Assert.Equal(GalvimexAcctKind.PaymentRequired, invite.Kind);
        Assert.Equal("pay first", invite.Detail);
    }

    [Fact]
    public async Task AccountInfoIsCachedAndItsStateFollowsTheEndDate()
    {
        using var panel = new GalvimexTestPanel();
        // Two days ahead, so Compute should grade it Expiring now, Active five days earlier (seven
        // days left) and Expired three days later (one day past).
        var expire = DateTimeOffset.UtcNow.AddDays(2).ToUnixTimeSeconds();
        panel.On("GET", "/subscription/tok/info", _ => (200,
            $$"""{"status":"active","expire_at":{{expire}},"traffic_used":1073741824,"plan":"Month","renew_url":"http://insecure.example/renew"}"""));
        var sub = Sub(panel);

        var r = await GalvimexAccount.RefreshAsync(sub, null);
        // Reached and Updated both hold when the panel answers, and the answer is cached so that
        // LoadCache returns it with this subscription's id.
        Assert.True(r.Reached && r.Updated);
        var cache = GalvimexAccount.LoadCache()!;
        Assert.Equal(sub.Id, cache.SubId);

        var now = DateTimeOffset.UtcNow;
        var st = GalvimexAccount.Compute(cache, now);
        Assert.Equal(GalvimexAccountState.Expiring, st.State);
        Assert.Null(st.RenewUrl); // only https links are offered
        Assert.Equal(GalvimexAccountState.Active, GalvimexAccount.Compute(cache, now.AddDays(-5)).State);
        Assert.Equal(GalvimexAccountState.Expired, GalvimexAccount.Compute(cache, now.AddDays(3)).State);
        // With no cache at all, the state is Unknown.
        Assert.Equal(GalvimexAccountState.Unknown, GalvimexAccount.Compute(null, now).State);

        // Registering the path again gives a server error, so the refresh reaches the panel but
        // updates nothing.
        panel.On("GET", "/subscription/tok/info", _ => (500, ""));
        Assert.Equal(new GalvimexAccountRefresh(true, false), await GalvimexAccount.RefreshAsync(sub, null));
        Assert.Equal(cache, GalvimexAccount.LoadCache()); // a failed refresh keeps the last answer
    }

    [Fact]
    public async Task PlansAndPayStayUnpaidWhileTheBillingSaysPending()
    {
        using var panel = new GalvimexTestPanel();
        panel.On("GET", "/subscription/tok/plans", _ => (200,
            """{"plans":[{"id":"m1","title":"Month","price_rub":299,"days":30},{"id":"bad","title":"x","price_rub":-1}],"methods":[{"id":"card","title":"Card"}]}"""));
        panel.On("POST", "/subscription/tok/pay", _ => (200, """{"payment_id":"p42","pay_url":"https://pay.example/p42"}"""));
        panel.On("GET", "/subscription/tok/pay/p42", _ => (200, """{"status":"pending"}""")); // billing stand-in: unpaid
        var sub = Sub(panel);

        // The plan with a negative price is expected to be dropped, leaving only m1.
        var plans = await GalvimexPayments.GetPlansAsync(sub, null, CancellationToken.None);
        Assert.Equal(GalvimexPaymentsKind.Ok, plans.Kind);
        Assert.Equal("m1", Assert.Single(plans.Plans.Plans).Id);

        var start = await GalvimexPayments.StartAsync(sub, "m1", "card", null, CancellationToken.None);
        Assert.Equal(GalvimexPaymentsKind.Ok, start.Kind);
        // The start request body must carry both the plan id and the method id.
        Assert.Contains(panel.Seen, r => r.Path.EndsWith("/pay") && r.Body.Contains("\"m1\"") && r.Body.Contains("card"));

        // The status is fetched through the delegate, and the delay callback returns at once
        // instead of sleeping; because every answer is pending, the wait is expected to end
        // TimedOut.
        var outcome = await GalvimexPayments.WaitAsync(
            c => GalvimexPayments.GetStatusAsync(sub, start.PaymentId!, null, c),
            TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(9), (_, _) => Task.CompletedTask, CancellationToken.None);
        Assert.Equal(GalvimexWaitOutcome.TimedOut, outcome);

        // A pay link over plain http must be refused as an error.
        panel.On("POST", "/subscription/tok/pay", _ => (200, """{"payment_id":"p43","pay_url":"http://pay.example/p43"}"""));
        Assert.Equal(GalvimexPaymentsKind.Error, (await GalvimexPayments.StartAsync(sub, "m1", "card", null, CancellationToken.None)).Kind);
    }

    [Fact]
    public async Task SupportChatSendsOnceAndPollsNewMessages()
    {
        using var panel = new GalvimexTestPanel();
        var posts = 0;
        // Counts the POSTs so the test can confirm that a single send went out.
        panel.On("POST", "/subscription/tok/support/messages", r => { posts++; return (200, """{"id":12}"""); });
        // The poll with since=12 gets a bare array with a string timestamp, while other fetches
        // get an object with mixed string and number ids, so both shapes must parse.
        panel.On("GET", "/subscription/tok/support/messages", r => (200, r.Query.Contains("since=12")
            ? """[{"id":13,"from":"operator","text":"Hello","at":"1700000000000"}]"""
            : """{"messages":[{"id":"12","from":"user","text":"Hi","at":1700000000},{"id":13,"from":"operator","text":"Hello"}]}"""));
        var sub = Sub(panel);
        var ident = new GalvimexSupportRequestIdentity();

        var sent = await GalvimexSupport.SendAsync(sub, "Hi", null, CancellationToken.None, ident.For(sub.Url, "Hi"));
        Assert.Equal(GalvimexSendKind.Ok, sent.Kind);
        Assert.Equal("12", sent.Message!.Id);
        Assert.Equal(ident.RequestId, ident.For(sub.Url, "Hi")); // a retry of the same text keeps its id
        Assert.NotEqual(ident.RequestId, ident.For(sub.Url, "Hi again"));

        // Fetching since 12 must return only message 13, with its timestamp converted:
        // 1700000000000 becomes 1700000000.
        var fetched = await GalvimexSupport.FetchAsync(sub, "12", null);
        Assert.Equal(GalvimexSupportAvailability.Available, fetched.Availability);
        var op = Assert.Single(fetched.Messages!);
        Assert.True(op.FromOperator);
        Assert.Equal(1700000000, op.At);

        // The merged chat should list the sent 12, the fetched 13, and then the local unsent
        // entry.
        var chat = GalvimexSupport.Merge([sent.Message, new GalvimexChatMessage("local:1", false, "x", null, true)], fetched.Messages!);
        Assert.Equal(["12", "13", "local:1"], chat.Select(m => m.Id));
        // LastOperatorId should pick 13, the newest message from the operator.
        Assert.Equal("13", GalvimexSupport.LastOperatorId(chat));
        Assert.True(GalvimexSupport.HasUnread("13", "9"));   // numeric ids: 13 is newer than 9
        Assert.False(GalvimexSupport.HasUnread("13", "13"));
        Assert.Equal(1, posts);
    }

    [Theory]
    [InlineData(429, GalvimexSendKind.RateLimited)]
    [InlineData(403, GalvimexSendKind.Guest)]
    [InlineData(413, GalvimexSendKind.Invalid)]
    [InlineData(503, GalvimexSendKind.Unavailable)]
    [InlineData(500, GalvimexSendKind.Failed)]
    public async Task SupportSendRefusalsKeepTheirReason(int status, GalvimexSendKind kind)
    {
        using var panel = new GalvimexTestPanel();
        panel.On("POST", "/subscription/tok/support/messages", _ => (status, "{}"));
        var res = await GalvimexSupport.SendAsync(Sub(panel), "Hi", null, CancellationToken.None, null);
        Assert.Equal(kind, res.Kind);
        // Only the 429 case is expected to carry a retry delay, of 7 s.
        Assert.Equal(status == 429 ? TimeSpan.FromSeconds(7) : null, res.RetryAfter);
    }

    [Fact]
    public async Task SupportIsOfflineWithoutAnAnswerAndGuestWhenRefused()
    {
        using var panel = new GalvimexTestPanel();
        panel.On("GET", "/subscription/tok/support/messages", _ => (403, "{}"));
        var sub = Sub(panel);
        // A 403 marks the user as a guest; once the panel is disposed no answer arrives, and the
        // state becomes Offline.
        Assert.Equal(GalvimexSupportAvailability.Guest, (await GalvimexSupport.FetchAsync(sub, null, null)).Availability);
        panel.Dispose();
        Assert.Equal(GalvimexSupportAvailability.Offline, (await GalvimexSupport.FetchAsync(sub, null, null)).Availability);
        // For a guest, the view is expected to show the bot and hide both the chat and the input.
        var view = GalvimexSupport.ViewOf(true, GalvimexSupportAvailability.Guest, false, 0);
        Assert.True(view.BotVisible && !view.CanType && !view.ChatVisible);
        // Text that is blank after trimming, or one character over MaxLength, is rejected as null.
        Assert.Null(GalvimexSupport.NormalizeOutgoing("  \r\n "));
        Assert.Null(GalvimexSupport.NormalizeOutgoing(new string('a', GalvimexSupport.MaxLength + 1)));
    }

    [Fact]
    public async Task BotSignInPollsUntilTheServerConfirms()
    {
        using var panel = new GalvimexTestPanel();
        // The verifier stays with the client and is later sent as the bearer token; the challenge
        // must differ from it.
        var (verifier, challenge) = GalvimexLogin.NewPollProof();
        Assert.NotEqual(verifier, challenge);
        // the waits move the clock, so a stalled machine cannot run the 300 s window out
        var clock = DateTimeOffset.UtcNow;
        var session = GalvimexLogin.ToProtectedSession(
            new GalvimexLoginStartResponse("ABCD1234", "https://t.me/example_bot?start=login_ABCD1234", 300, 1, PollRecovery: true), clock, verifier);
        Assert.NotNull(session);
        var calls = 0;
        // The poll answers pending first, then rate-limited, then confirmed with an https
        // subscription link.
        panel.On("GET", "/app/login/poll/ABCD1234", r => ++calls switch
        {
            1 => (202, ""),
            2 => (429, ""),
            _ => (200, """{"status":"ok","subscription_url":"https://panel.example/subscription/abc"}"""),
        });
        var waits = new List<TimeSpan>();
        var outcome = await GalvimexLogin.WaitForConfirmationAsync(session!,
            async c =>
            {
                var http = await GalvimexHttp.SendAsync(System.Net.Http.HttpMethod.Get, panel.Base + "/app/login/poll/" + session!.Code,
                    null, null, TimeSpan.FromSeconds(5), c, loginVerifier: session.PollVerifier);
                return GalvimexLogin.InterpretPoll(http.Status, http.Body, http.RetryAfter);
            },
            (d, _) => { waits.Add(d); clock += d; return Task.CompletedTask; }, () => clock, CancellationToken.None);

        Assert.Equal(GalvimexPollKind.Ok, outcome.Kind);
        Assert.Equal("https://panel.example/subscription/abc", outcome.SubscriptionUrl);
        Assert.Equal(TimeSpan.FromSeconds(7), waits[2]); // Retry-After lengthens the next wait
        // Every poll must carry the verifier as its bearer token.
        Assert.All(panel.Seen, r => Assert.Equal("Bearer " + verifier, r.Authorization));
    }

    /// <summary>
    /// Each row pairs one poll answer with the expected kind: 404 expires, 410 with declined ends,
    /// an http link fails, 503 retries and 401 fails.
    /// </summary>
    [Theory]
    [InlineData(404, null, GalvimexPollKind.Expired)]
    [InlineData(410, """{"status":"declined"}""", GalvimexPollKind.Declined)]
    [InlineData(200, """{"status":"ok","subscription_url":"http://insecure.example/s"}""", GalvimexPollKind.Failed)]
    [InlineData(503, null, GalvimexPollKind.Retry)]
    [InlineData(401, null, GalvimexPollKind.Failed)]
    public void SignInPollAnswersEndOrRetryTheWait(int status, string? body, GalvimexPollKind kind) =>
        Assert.Equal(kind, GalvimexLogin.InterpretPoll(status, body).Kind);

    [Fact]
    public void HandoverAcknowledgementRetriesOnlyTransientAnswers()
    {
        // An ok body completes unless its trial handover says aborted, 410 aborts, and only a
        // missing status or 502 is retried.
        Assert.Equal(GalvimexHandoverAck.Completed, GalvimexLogin.InterpretAcknowledgement(200, """{"status":"ok"}"""));
        Assert.Equal(GalvimexHandoverAck.Aborted, GalvimexLogin.InterpretAcknowledgement(200, """{"status":"ok","trial_handover":{"state":"aborted"}}"""));
        Assert.Equal(GalvimexHandoverAck.Aborted, GalvimexLogin.InterpretAcknowledgement(410, null));
        Assert.Equal(GalvimexHandoverAck.Retry, GalvimexLogin.InterpretAcknowledgement(null, null));
        Assert.Equal(GalvimexHandoverAck.Retry, GalvimexLogin.InterpretAcknowledgement(502, null));
    }

    [Fact]
    public void TrialIsIssuedOnlyByAnAcceptedServerAnswerAndHandedOverToItsOwnCode()
    {
        // The success case needs an https link and a plausible day count; a 429 is refused, and an
        // http link or 9999 days must not be Ok.
        var ok = GalvimexTrial.Interpret(200,
            """{"subscription_url":"https://panel.example/subscription/t1","code":"TRIAL123","days":3,"expires_at":"2030-01-01T00:00:00Z"}""", null);
        Assert.Equal(GalvimexTrialKind.Ok, ok.Kind);
        Assert.Equal(GalvimexTrialKind.Refused, GalvimexTrial.Interpret(429, "{}", "subnet").Kind);
        Assert.NotEqual(GalvimexTrialKind.Ok, GalvimexTrial.Interpret(200,
            """{"subscription_url":"http://panel.example/s","code":"TRIAL123","days":3}""", null).Kind);
        Assert.NotEqual(GalvimexTrialKind.Ok, GalvimexTrial.Interpret(200,
            """{"subscription_url":"https://panel.example/s","code":"TRIAL123","days":9999}""", null).Kind);
        var until = DateTimeOffset.FromUnixTimeSeconds(1900000000);
        // EncodeInfo and DecodeInfo must round-trip both the day count and the end time.
        Assert.Equal((3, until), GalvimexTrial.DecodeInfo(GalvimexTrial.EncodeInfo(3, until)));

        // The handover stores an identity derived from the trial code rather than the code itself,
        // so the saved file must not contain the code.
        var pending = new GalvimexPendingHandover("C0DE", "https://t.me/example_bot", DateTimeOffset.UtcNow.AddMinutes(5),
            TimeSpan.FromSeconds(3), "verifier", "sub-old", "idx-old", "https://panel.example/subscription/new",
            new GalvimexTrialHandover("pending", null, null), true, null, GalvimexHandoverStore.Identity("TRIAL123"));
        // The store is a file in the config folder, so its previous contents are restored, or the
        // store is cleared, in the finally block.
        var saved = GalvimexHandoverStore.Load();
        try
        {
            GalvimexHandoverStore.Save(pending);
            Assert.Equal(pending, GalvimexHandoverStore.Load());
            Assert.DoesNotContain("TRIAL123", File.ReadAllText(Utils.GetConfigPath("galvimex-handover.json")));
            // Resumption is allowed for the matching trial code while the handover is pending; a
            // different code or a declined state refuses it.
            Assert.True(GalvimexHandoverResume.Eligible(pending, "TRIAL123", true, "s1", pending.SubscriptionUrl!, "s1"));
            Assert.False(GalvimexHandoverResume.Eligible(pending, "OTHER999", true, "s1", pending.SubscriptionUrl!, "s1"));
            Assert.False(GalvimexHandoverResume.Eligible(pending with { Handover = new("declined", null, null) }, "TRIAL123", true, "s1", pending.SubscriptionUrl!, "s1"));
        }
        finally
        {
            if (saved is null)
            {
                GalvimexHandoverStore.Clear();
            }
            else
            {
                GalvimexHandoverStore.Save(saved);
            }
        }
    }

    [Fact]
    public void AutomaticChoicePicksTheFastestAnsweringServerOutsideRussia()
    {
        // Group merges names that differ only by a trailing number, with or without #, and keeps
        // the order of first appearance.
        var locs = GalvimexLocations.Group([("a1", "🇩🇪 Германия 1"), ("a2", "🇩🇪 Германия 2"), ("b1", "🇳🇱 Нидерланды #1"), ("r1", "🇷🇺 Россия 1")]);
        Assert.Equal(["🇩🇪 Германия", "🇳🇱 Нидерланды", "🇷🇺 Россия"], locs.Select(l => l.Key));
        Assert.Equal(("🇩🇪", "Германия"), GalvimexLocations.DisplayParts(locs[0].Key));
        // Delays per server id; -1 is treated as no answer.
        var delays = new ConcurrentDictionary<string, int>(new Dictionary<string, int> { ["a1"] = 300, ["a2"] = -1, ["b1"] = 120, ["r1"] = 20 });

        // With no location chosen, the lowest answering delay outside Russia wins: b1 at 120 beats
        // a1 at 300, and r1 at 20 is passed over.
        Assert.Equal("b1", GalvimexLocations.Pick("", locs, delays, null));
        // The extra map gives b1 500, so a1 at 300 becomes the fastest.
        Assert.Equal("a1", GalvimexLocations.Pick("", locs, delays, null, new Dictionary<string, int> { ["b1"] = 500 }));
        // The filter admits only ids starting with a, and a2 has no answer, leaving a1.
        Assert.Equal("a1", GalvimexLocations.Pick("", locs, delays, id => id.StartsWith('a')));
        // A named location limits the choice to its own servers.
        Assert.Equal("a1", GalvimexLocations.Pick("🇩🇪 Германия", locs, delays, null));
        // Both 0 and -1 count as no answer here, so only r1 answers and it is chosen despite being
        // in Russia, while the German location yields null.
        delays["a1"] = 0;
        delays["b1"] = -1;
        Assert.Equal("r1", GalvimexLocations.Pick("", locs, delays, null)); // Russia only when nothing else answers
        Assert.Null(GalvimexLocations.Pick("🇩🇪 Германия", locs, delays, null));
    }

    [Fact]
    public void ReconnectPolicyBacksOffAndGivesUpAfterFiveAttempts()
    {
        var policy = new GalvimexReconnectPolicy();
        var now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        var actions = new List<GalvimexGuardAction>();
        // Steps the policy once per simulated second, with the core down and the network up, until
        // seven decisions other than None have been made or 400 steps have passed.
        for (var i = 0; i < 400 && actions.Count(a => a != GalvimexGuardAction.None) < 7; i++, now = now.AddSeconds(1))
        {
            actions.Add(policy.Next(coreAlive: false, networkUp: true, now).Action);
        }
        var decided = actions.Where(a => a != GalvimexGuardAction.None).ToList();
        // The first five decisions must be Recover, which equals MaxAttempts, and the sixth must
        // be GiveUp.
        Assert.Equal(Enumerable.Repeat(GalvimexGuardAction.Recover, GalvimexReconnectPolicy.MaxAttempts), decided.Take(5));
        Assert.Equal(GalvimexGuardAction.GiveUp, decided[5]);
        Assert.True(policy.GaveUp);

        // With the network down, the policy is expected to take no action at all.
        var offline = new GalvimexReconnectPolicy();
        Assert.All(Enumerable.Range(0, 5), i => Assert.Equal(GalvimexGuardAction.None,
            offline.Next(coreAlive: false, networkUp: false, now.AddSeconds(i)).Action));
    }

    [Fact]
    public async Task StartConfirmationNeedsTheSameCoreRunAndTheCurrentAttempt()
    {
        DateTime? started = DateTime.UtcNow;
        var probes = 0;
        // Confirmation needs an unchanged start time, a passing probe and the current attempt, 5;
        // here the probe passes on its first call.
        Assert.True(await GalvimexConnectionStartup.ConfirmAsync(() => started, () => Task.FromResult(++probes == 1), e => e == 5, 5));
        // Attempt 4 is not the current one, so confirmation fails despite a good probe.
        Assert.False(await GalvimexConnectionStartup.ConfirmAsync(() => started, () => Task.FromResult(true), e => e == 5, 4));
        // Without a start time there is no run to confirm.
        Assert.False(await GalvimexConnectionStartup.ConfirmAsync<DateTime>(() => null, () => Task.FromResult(true), _ => true, 0));
        // Resolve maps combinations of seven flags to a state; these three cases fix NoAccess,
        // NoConnection and Connecting.
        Assert.Equal(GalvimexConnectionState.NoAccess, GalvimexConnectionPresentation.Resolve(true, true, false, false, false, true, false));
        Assert.Equal(GalvimexConnectionState.NoConnection, GalvimexConnectionPresentation.Resolve(true, false, false, false, true, false, false));
        Assert.Equal(GalvimexConnectionState.Connecting, GalvimexConnectionPresentation.Resolve(false, false, true, false, false, true, true));
    }

    [Fact]
    public void LogPrivacyMasksCredentialsAndPurgesOldLogs()
    {
        var line = "sub https://panel.example/subscription/abcdef123456 vless://u@h:443 id 3f2504e0-4f89-11d3-9a0c-0305e82c3301 password=hunter22";
        // Mask must hide the subscription token, the UUID and the password value, and applying it
        // a second time must change nothing.
        var masked = GalvimexLogPrivacy.Mask(line);
        Assert.DoesNotContain("abcdef123456", masked);
        Assert.DoesNotContain("3f2504e0", masked);
        Assert.DoesNotContain("hunter22", masked);
        Assert.Equal(masked, GalvimexLogPrivacy.Mask(masked));
        // The strict masker must also remove IP and e-mail addresses.
        var strict = GalvimexDiagnostics.MaskStrict("from 203.0.113.5 mail a.b@example.org");
        Assert.DoesNotContain("203.0.113.5", strict);
        Assert.DoesNotContain("a.b@example.org", strict);

        var dir = Directory.CreateTempSubdirectory("gx-logs").FullName;
        try
        {
            var now = DateTime.UtcNow;
            // PurgeOld is expected to delete only the four-day-old .txt file, keeping both the
            // fresh .txt and the nine-day-old .json, so age alone does not decide.
            File.WriteAllText(Path.Combine(dir, "old.txt"), "x");
            File.SetLastWriteTimeUtc(Path.Combine(dir, "old.txt"), now.AddDays(-4));
            File.WriteAllText(Path.Combine(dir, "new.txt"), "x");
            File.WriteAllText(Path.Combine(dir, "old.json"), "x");
            File.SetLastWriteTimeUtc(Path.Combine(dir, "old.json"), now.AddDays(-9));
            Assert.Equal(1, GalvimexLogPrivacy.PurgeOld(dir, now));
            Assert.Equal(["new.txt", "old.json"], Directory.GetFiles(dir).Select(Path.GetFileName).Order());
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
