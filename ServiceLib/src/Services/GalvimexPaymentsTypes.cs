/*
 * Result and status types shared by the payment calls. Kinds tell why a request could not proceed,
 * Ok-only payloads ride alongside as nullable record members, and the wait outcome separates the
 * node's terminal statuses from the client's own reasons for stopping.
 */
using System.Text.Json.Serialization;

namespace ServiceLib.Services;

/// <summary>
/// Why a checkout could not carry on, seen from the subscription URL it started
/// from. <see cref="Offline"/> and <see cref="Error"/> are retryable; only
/// <see cref="Unavailable"/> means this node will not take a payment through the app.
/// </summary>
public enum GalvimexPaymentsKind
{
    /// <summary>
    /// Only Ok comes with data: Plans in a plans result, PaymentId and PayUrl in a start result.
    /// </summary>
    Ok,

    /// <summary>The panel has no payment routes (404/405/501).</summary>
    Unavailable,

    /// <summary>The panel did not answer at all within the budget.</summary>
    Offline,

    /// <summary>Answered, but not with a usable result.</summary>
    Error
}

/// <summary>A purchasable plan as the node catalogues it; <c>id</c> is the whole contract.</summary>
public sealed record GalvimexPlan(string Id, string Title, int PriceRub, int Days);

/// <summary>A wire the account may pay through.</summary>
public sealed record GalvimexPayMethod(string Id, string Title);

/// <summary>What an account may buy, its methods and where its offer lives.</summary>
public sealed record GalvimexPlans(
    IReadOnlyList<GalvimexPlan> Plans,
    IReadOnlyList<GalvimexPayMethod> Methods,
    string OfferUrl);

/// <summary>
/// Plans is non-null only together with Ok; every other kind leaves it at the default null.
/// </summary>
public sealed record GalvimexPlansResult(GalvimexPaymentsKind Kind, GalvimexPlans Plans = null);

/// <summary>
/// A payment's lifecycle on the node. The node's <c>status</c> taxonomy is the
/// fixed vocabulary of the protocol; an unrecognised word is simply no decision
/// yet, so a grown node can never finish a checkout it never confirmed.
/// </summary>
public enum GalvimexPayStatus
{
    /// <summary>
    /// Pending is parsed but never ends a wait; it is handled exactly like no answer.
    /// </summary>
    Pending,
    Paid,
    Failed,
    Expired
}

/// <summary>
/// How waiting for a payment ended. The first three are the node's terminal
/// statuses; <see cref="TimedOut"/> and <see cref="Cancelled"/> leave it
/// unconfirmed.
/// </summary>
public enum GalvimexWaitOutcome
{
    Paid,
    Failed,
    Expired,
    /// <summary>
    /// TimedOut means the client stopped asking, so the node may still report Paid later.
    /// </summary>
    TimedOut,
    Cancelled
}

/// <summary>
/// What asking the node to open a payment brought back. An answer without a
/// payment id or an https pay URL stays an error: nothing could be handed over.
/// </summary>
public sealed record GalvimexPayStartResult(
    GalvimexPaymentsKind Kind,
    string PaymentId = null,
    string PayUrl = null);

/// <summary>The body of a payment request: the chosen plan and method.</summary>
public sealed record GalvimexPayRequest(
    [property: JsonPropertyName("plan_id")] string PlanId,
    [property: JsonPropertyName("method")] string Method);
