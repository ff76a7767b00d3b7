/*
 * Groups subscription servers into locations by their remarks ("🇩🇪 Германия 2" and
 * "🇩🇪 Германия 3" are one location "🇩🇪 Германия"), picks the fastest answering server for the
 * chosen location or, in automatic mode, across all locations outside Russia (Russian servers are
 * picked only when nothing else answers), and stores the user's location choice.
 */
using System.Collections.Concurrent;

namespace ServiceLib.Services;

public static partial class GalvimexLocations
{
    public sealed record Location(string Key, string Title, IReadOnlyList<string> IndexIds)
    {
        public bool IsRussia => GalvimexLocations.IsRussia(Key);

        public bool Has(Func<string, bool> predicate) => IndexIds.Any(predicate);
    }

    /// <summary>Locations in first-seen order; servers without a location key are left out.</summary>
    public static List<Location> Group(IEnumerable<(string IndexId, string Remarks)> servers)
    {
        var order = new List<string>();
        var ids = new Dictionary<string, List<string>>();
        foreach (var (id, remarks) in servers)
        {
            var key = KeyOf(remarks);
            if (key.Length == 0 || id.IsNullOrEmpty())
            {
                continue;
            }
            if (!ids.TryGetValue(key, out var list))
            {
                ids[key] = list = [];
                order.Add(key);
            }
            list.Add(id);
        }
        return order.Select(k => new Location(k, k, ids[k])).ToList();
    }

    /// <summary>The remarks without a trailing server number or node tag ("#2", "- 3", "(2)").</summary>
    public static string KeyOf(string? remarks)
    {
        var s = (remarks ?? string.Empty).Trim();
        s = TailRx().Replace(s, string.Empty).Trim();
        return s;
    }

    public static bool IsRussia(string key) =>
        key.Contains("🇷🇺") || key.Contains("Росси", StringComparison.OrdinalIgnoreCase)
        || key.Contains("Russia", StringComparison.OrdinalIgnoreCase);

    /// <summary>The leading flag emoji (or "") and the location name.</summary>
    public static (string flag, string node) DisplayParts(string key)
    {
        var s = (key ?? string.Empty).Trim();
        var i = 0;
        while (i + 1 < s.Length && char.IsSurrogatePair(s[i], s[i + 1])
               && char.ConvertToUtf32(s[i], s[i + 1]) is >= 0x1F1E6 and <= 0x1F1FF)
        {
            i += 2;
        }
        return (s[..i], s[i..].Trim());
    }

    public static int BestDelay(Location loc, ConcurrentDictionary<string, int> delays) =>
        loc.IndexIds.Select(id => delays.TryGetValue(id, out var d) ? d : 0).Where(d => d > 0).DefaultIfEmpty(0).Min();

    /// <summary>
    /// The answering server with the lowest delay (plus any penalty) for the choice ("" = automatic);
    /// servers of the preferred transport win when one of them answers. Null when none answers.
    /// </summary>
    public static string? Pick(string choice, List<Location> locations, ConcurrentDictionary<string, int> delays,
        Func<string, bool>? preferTransport, IReadOnlyDictionary<string, int>? penalties = null)
    {
        string? Best(IEnumerable<Location> locs)
        {
            var answering = locs.SelectMany(l => l.IndexIds)
                .Where(id => delays.TryGetValue(id, out var d) && d > 0)
                .ToList();
            if (preferTransport != null && answering.Any(preferTransport))
            {
                answering = answering.Where(preferTransport).ToList();
            }
            return answering
                .OrderBy(id => (long)delays[id] + (penalties != null && penalties.TryGetValue(id, out var p) ? p : 0))
                .FirstOrDefault();
        }

        if (choice.IsNotEmpty())
        {
            return Best(locations.Where(l => l.Key == choice));
        }
        return Best(locations.Where(l => !l.IsRussia)) ?? Best(locations.Where(l => l.IsRussia));
    }

    /// <summary>Which server the automatic caption names: the running one when connected, the next pick when idle.</summary>
    public static string? AutoCaptionIndex(bool openish, bool transitioning, string? alive, string? pick) =>
        openish && alive != null ? alive : transitioning || openish ? null : pick;

    public static string LoadChoice() => GalvimexSettings.Location;

    public static void SaveChoice(string choice) => GalvimexSettings.Location = choice ?? string.Empty;

    public static void ClearChoice() => GalvimexSettings.Location = string.Empty;

    [GeneratedRegex(@"(\s*(#\s*\d+|[-–—|·]\s*\d+|\(\d+\)|\[\d+\]|\d+))+$")]
    private static partial Regex TailRx();
}

/// <summary>Outcome of each server in the current probe run.</summary>
public sealed class GalvimexProbeOutcomes
{
    private ConcurrentDictionary<string, GalvimexProbeOutcome> _map = new();

    public bool Started { get; private set; }

    /// <summary>Every server of the run has left the queue.</summary>
    public bool Complete => Started && _map.Values.All(o => o != GalvimexProbeOutcome.Queued);

    public void Begin(IEnumerable<string> ids)
    {
        _map = new ConcurrentDictionary<string, GalvimexProbeOutcome>(ids.Distinct().Select(id =>
            new KeyValuePair<string, GalvimexProbeOutcome>(id, GalvimexProbeOutcome.Queued)));
        Started = true;
    }

    public void Record(string id, GalvimexProbeOutcome outcome)
    {
        if (_map.ContainsKey(id))
        {
            _map[id] = outcome;
        }
    }

    /// <summary>A location's outcome: Answered if any server answered, NoResponse if all finished without one.</summary>
    public GalvimexProbeOutcome? Location(IEnumerable<string> ids)
    {
        var o = ids.Where(_map.ContainsKey).Select(id => _map[id]).ToList();
        return o.Count == 0 ? null
            : o.Contains(GalvimexProbeOutcome.Answered) ? GalvimexProbeOutcome.Answered
            : o.Contains(GalvimexProbeOutcome.Queued) ? GalvimexProbeOutcome.Queued
            : o.All(x => x == GalvimexProbeOutcome.NoResponse) ? GalvimexProbeOutcome.NoResponse
            : o.FirstOrDefault(x => x != GalvimexProbeOutcome.NoResponse);
    }

    /// <summary>Posts <paramref name="action"/> only while the run is current, checking again when it runs.</summary>
    public static Task PostIfCurrentAsync(Func<bool> current, Func<Task> action, Action<Action> post)
    {
        if (!current())
        {
            return Task.CompletedTask;
        }
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        post(async () =>
        {
            try
            {
                if (current())
                {
                    await action();
                }
                done.TrySetResult();
            }
            catch (Exception ex)
            {
                done.TrySetException(ex);
            }
        });
        return done.Task;
    }
}
