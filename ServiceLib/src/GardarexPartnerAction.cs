/*
 * Defines the vocabulary for declared partner buttons: action kinds, icons and best-server
 * strategies as plain string constants. It also holds the button record, which carries a kind in
 * Do and, depending on that kind, a strategy, scope, purpose, server, group or URL.
 */
using ServiceLib.Common;

namespace ServiceLib;

/// <summary>
/// The partner action verbs, by Do.
/// </summary>
public static class GardarexActionKinds
{
    public const string ConnectBest = "connect.best";
    public const string ConnectRecommend = "connect.recommend";
    public const string ConnectServer = "connect.server";
    public const string ConnectGroup = "connect.group";
    public const string OpenCabinet = "open.cabinet";
    public const string OpenRenew = "open.renew";
    public const string OpenSupport = "open.support";
    public const string OpenLink = "open.link";
    public const string SubscriptionUpdate = "subscription.update";
    public const string CheckServices = "check.services";
    public const string InfoCard = "info.card";

    /// <summary>
    /// Whether this action kind connects.
    /// </summary>
    public static bool Connects(string kind)
    {
        // Only the four connect.* kinds return true; the open, subscription, check and info kinds,
        // and any unknown string, return false.
        return kind is ConnectBest or ConnectRecommend or ConnectServer or ConnectGroup;
    }

    /// <summary>
    /// All lists every kind above, so a new kind constant has to be added here too.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        ConnectBest, ConnectRecommend, ConnectServer, ConnectGroup, OpenCabinet, OpenRenew, OpenSupport, OpenLink,
        SubscriptionUpdate, CheckServices, InfoCard
    ];
}

/// <summary>
/// The fixed icon choices for a button.
/// </summary>
public static class GardarexActionIcons
{
    /// <summary>
    /// Icon names exist only as these strings, and no constant names any of them individually.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        "bolt", "shield", "play", "game", "card", "chat", "globe", "star", "refresh", "check", "info", "gift"
    ];
}

/// <summary>
/// The pick order a best-server verb resolves through.
/// </summary>
public static class GardarexStrategies
{
    public const string Ping = "ping";
    public const string Stable = "stable";
    public const string Load = "load";

    /// <summary>
    /// Ping, Stable and Load are plain strings rather than an enum, listed here in declaration
    /// order.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Ping, Stable, Load];
}

/// <summary>
/// One declared button.
/// </summary>
public sealed record GardarexPartnerAction(
    string Id,
    string Label,
    string Icon,
    string Do,
    string? Strategy = null,
    GardarexActionScope? Scope = null,
    string? Purpose = null,
    string? Server = null,
    string? Group = null,
    string? Url = null);
