// The writing half of GardarexDelayHistory: the file the loader reads back.
using System.Text.Json.Nodes;

namespace ServiceLib;

public sealed partial class GardarexDelayHistory
{
    /// <summary>
    /// Writes <c>{ "&lt;id&gt;": [delays…], "@at": { "&lt;id&gt;": unixSeconds } }</c> and clears the
    /// queued flag, so the next Record schedules a save again.
    /// </summary>
    private void Save()
    {
        string text;
        lock (_history)
        {
            _saveQueued = false;
            var root = new JsonObject();
            foreach (var (id, list) in _history)
            {
                root[id] = new JsonArray(list.Select(d => (JsonNode)d).ToArray());
            }
            var times = new JsonObject();
            foreach (var (id, at) in _measuredAt)
            {
                times[id] = at;
            }
            root[TimesKey] = times;
            text = root.ToJsonString();
        }
        try
        {
            var file = _file();
            var temp = file + ".tmp";
            File.WriteAllText(temp, text);
            File.Move(temp, file, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logging.SaveLog(nameof(GardarexDelayHistory), ex);
        }
    }
}
