/*
 * Decides, from successive availability results, whether to do nothing, recheck soon or search for
 * a replacement server. It keeps a per-server failure count and a cooldown after each search.
 * Callers report a finished search with Searched and a working server with Recovered.
 */
using ServiceLib.Common;
using ServiceLib.Models;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Dto;

namespace ServiceLib;

public sealed class GardarexAutoSwitch
{
    public static readonly TimeSpan Recheck = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan Confirm = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan Cooldown = TimeSpan.FromMinutes(10);

    private string? _server;
    private int _strikes;
    private DateTime? _lastSwitch;

    public static bool Enabled(Config config)
        => config.UiItem.GardarexAutoSwitch ?? true;

    public static bool MayAct(Config config, bool commandWaiting)
        => Enabled(config) && !commandWaiting;

    /// <summary>
    /// A new server id resets the count, even when disabled. The first searchable failure asks for
    /// a recheck and later ones ask for a search, unless the last search was under ten minutes ago.
    /// For example, a search at 0:00 followed by failures at 0:03 and 0:04 gives RecheckSoon, then
    /// None.
    /// </summary>
    public EV2pnAutoAction OnResult(bool enabled, bool connected, string? serverId, AvailabilityCheckResult result, DateTime now)
    {
        if (serverId != _server)
        {
            _server = serverId;
            _strikes = 0;
        }
        if (!enabled || !connected || serverId.IsNullOrEmpty())
        {
            return EV2pnAutoAction.None;
        }
        if (result.IsAvailable)
        {
            _strikes = 0;
            return EV2pnAutoAction.None;
        }
        if (!result.CanSearchForReplacement)
        {
            return EV2pnAutoAction.None;
        }
        _strikes++;
        if (_strikes == 1)
        {
            return EV2pnAutoAction.RecheckSoon;
        }
        if (_lastSwitch is { } last && now - last < Cooldown)
        {
            return EV2pnAutoAction.None;
        }
        return EV2pnAutoAction.Search;
    }

    public void Searched(DateTime now)
    {
        _lastSwitch = now;
        _strikes = 0;
    }

    public static bool StillFailing(AvailabilityCheckResult? fresh)
        => fresh?.CanSearchForReplacement == true;

    public void Recovered()
    {
        _lastSwitch = null;
        _strikes = 0;
    }
}
