/*
 * Keeps observable lists aligned with fresh data by key, using in-place moves, inserts and
 * removals. It also cleans a JSON proxy configuration: one that isn't strict JSON or lacks
 * non-empty inbounds and outbounds is rejected, dashboard keys are removed at every depth, log
 * file paths are dropped, and an existing cache file is pointed at a given folder. Records for
 * probe results, advice and display rows follow. Sync and SyncReplace return a count of changes,
 * and Sanitize returns null on rejection.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using ReactiveUI;
using ServiceLib.Common;
using ServiceLib.ViewModels;

namespace ServiceLib.Services;

public static class GalvimexCollections
{
    /// <summary>
    /// Walks source positions in order so that target ends with one item per source entry, in
    /// source order. An item whose key matches is updated in place. Other positions are filled by
    /// moving an item or creating one. The returned count covers removals, moves and inserts but
    /// not in-place updates.
    /// </summary>
    public static int Sync<TItem, TData, TKey>(
        ObservableCollection<TItem> target,
        IReadOnlyList<TData> source,
        Func<TItem, TKey> itemKey,
        Func<TData, TKey> dataKey,
        Func<TData, TItem> create,
        Action<TItem, TData> update)
    {
        var touched = 0;
        var comparer = EqualityComparer<TKey>.Default;
        // When source holds duplicate keys, TryAdd keeps the first index.
        var keyToSourceIndex = new Dictionary<TKey, int>(comparer);
        for (var index = 0; index < source.Count; index++)
        {
            keyToSourceIndex.TryAdd(dataKey(source[index]), index);
        }

        for (var index = 0; index < source.Count; index++)
        {
            var key = dataKey(source[index]);
            if (index < target.Count && comparer.Equals(itemKey(target[index]), key))
            {
                update(target[index], source[index]);
                continue;
            }

            if (index < target.Count)
            {
                var currentKey = itemKey(target[index]);
                // The item here has no key in source, so it is removed, and index-- makes the loop
                // re-examine the same position.
                if (!keyToSourceIndex.TryGetValue(currentKey, out var sourceAtKey))
                {
                    target.RemoveAt(index);
                    touched++;
                    index--;
                    continue;
                }

                // Moves the misplaced item forward when the next one is wanted here. For example,
                // with target [A,B,C] and source [B,C,A], at index 0 A belongs at 2 and B sits at
                // 1, so one move gives [B,C,A].
                if (sourceAtKey > index && index + 1 < target.Count && comparer.Equals(itemKey(target[index + 1]), key))
                {
                    target.Move(index, Math.Min(sourceAtKey, target.Count - 1));
                    touched++;
                    index--;
                    continue;
                }
            }

            var match = -1;
            // Only positions after index are searched, because earlier ones are already settled.
            for (var probe = index + 1; probe < target.Count; probe++)
            {
                if (comparer.Equals(itemKey(target[probe]), key))
                {
                    match = probe;
                    break;
                }
            }

            if (match >= 0)
            {
                target.Move(match, index);
                update(target[index], source[index]);
            }
            else
            {
                target.Insert(index, create(source[index]));
            }

            touched++;
        }

        // Items left past the source length had no matching position and are trimmed from the end.
        while (target.Count > source.Count)
        {
            target.RemoveAt(target.Count - 1);
            touched++;
        }

        return touched;
    }

    /// <summary>
    /// Items serve as their own data, so Sync only aligns order. Any position whose item still
    /// differs by default equality, such as a record with the same key but a changed field, is then
    /// overwritten and counted.
    /// </summary>
    public static int SyncReplace<T, TKey>(
        ObservableCollection<T> target,
        IReadOnlyList<T> source,
        Func<T, TKey> key)
    {
        var touched = Sync(target, source, key, key, data => data, static (_, _) => { });
        var replaced = 0;
        for (var index = 0; index < source.Count; index++)
        {
            if (!EqualityComparer<T>.Default.Equals(target[index], source[index]))
            {
                target[index] = source[index];
                replaced++;
            }
        }

        return touched + replaced;
    }
}

public static class GalvimexConfigSanitizer
{
    private static readonly string[] DroppedKeys =
    [
        "external_ui",
        "external_ui_download_url",
        "external_ui_download_detour",
    ];

    public static string? Sanitize(string json, string protectedWorkDir)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        JsonNode? parsed;
        try
        {
            // Comments and trailing commas make parsing throw, which the catch turns into null.
            parsed = JsonNode.Parse(
                json,
                documentOptions: new JsonDocumentOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow });
        }
        catch (JsonException)
        {
            return null;
        }

        if (parsed is not JsonObject root
            || root["inbounds"] is not JsonArray { Count: > 0 } _
            || root["outbounds"] is not JsonArray { Count: > 0 } _)
        {
            return null;
        }

        Strip(root);

        if (root["log"] is JsonObject log)
        {
            // A non-empty output path is removed, leaving logging without a file.
            if (log["output"] is JsonValue output
                && output.TryGetValue(out string? outputPath)
                && outputPath.Length > 0)
            {
                log.Remove("output");
            }

            // access and error are removed unless they are empty or "none".
            foreach (var field in new[] { "access", "error" })
            {
                if (log[field] is JsonValue value
                    && value.TryGetValue(out string? path)
                    && path.Length > 0
                    && path != "none")
                {
                    log.Remove(field);
                }
            }
        }

        if (root["experimental"] is JsonObject experimental
            && experimental["cache_file"] is JsonObject cacheFile)
        {
            // Only an existing cache_file object gets its path rewritten; none is added when
            // absent.
            cacheFile["path"] = Path.Combine(protectedWorkDir, "cache.db");
        }

        return root.ToJsonString();
    }

    private static void Strip(JsonNode? node)
    {
        switch (node)
        {
            case JsonObject obj:
                // Removal happens on every object, so these keys disappear at any nesting depth,
                // inside arrays too.
                foreach (var key in DroppedKeys)
                {
                    obj.Remove(key);
                }

                foreach (var child in obj.Select(pair => pair.Value).ToList())
                {
                    Strip(child);
                }

                break;
            case JsonArray array:
                foreach (var child in array)
                {
                    Strip(child);
                }

                break;
        }
    }
}

public sealed record GalvimexProbe(
    string IndexId,
    string LocationKey,
    bool IsRussia,
    GalvimexProbeKind Kind,
    string Technical,
    int Ms)
{
    /// <summary>
    /// The status is recomputed from Ms on each read, so it can't drift from the stored time.
    /// </summary>
    public GalvimexProbeStatus Status => GalvimexConnCheck.StatusOf(Ms);
}

public sealed record GalvimexCheckAdvice(
    string Text,
    GalvimexAdviceAction Action = GalvimexAdviceAction.None);

public sealed record GalvimexCheckRowData(
    string Key,
    string Badge,
    string Title,
    string Protocol,
    GalvimexProbeStatus Status,
    string Mark,
    string MsText,
    string Explain)
{
    public bool IsOk => Status == GalvimexProbeStatus.Ok;

    public bool IsSlow => Status == GalvimexProbeStatus.Slow;

    public bool IsFail => Status == GalvimexProbeStatus.Fail;
}
