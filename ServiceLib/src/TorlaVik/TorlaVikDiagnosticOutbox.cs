/*
 * Keeps batches of diagnostic event strings as one JSON file per id in a directory and later
 * replays them through a send callback supplied by the caller. EnqueueAsync writes a new envelope.
 * FlushAsync walks the files in name order and sends events starting from the saved Next index. It
 * saves progress after each sent event and deletes the file once every event is sent. One
 * semaphore serializes both methods, which also share an in-memory queue of acknowledged owner and
 * id pairs.
 */
namespace ServiceLib.TorlaVik;

public sealed class TorlaVikDiagnosticOutbox(string directory)
{
    public sealed record Envelope(string Owner, string DiagnosisId, string[] Events, int Next = 0);
    public async Task EnqueueAsync(string owner, string id, IReadOnlyList<string> events, CancellationToken token = default)
    {
        // The id pattern allows only letters, digits and hyphens, so the id can form a file name
        // with no path separators. The 3800-character event limit matches the check FlushAsync
        // applies when reading.
        if (!Regex.IsMatch(id, "^[a-zA-Z0-9-]{1,80}$") || events.Count == 0 || events.Any(x => x.Length > 3800)) { throw new ArgumentException("Invalid diagnostic envelope"); }
        await _gate.WaitAsync(token);
        try
        {
            Directory.CreateDirectory(_directory);
            // A repeat enqueue is ignored when a file with this id exists (whatever its owner) or
            // when the pair was recently acknowledged.
            var p = Path.Combine(_directory, id + ".json"); if (!File.Exists(p) && !_acknowledged.Contains((owner, id))) { await SaveAsync(p, new(owner, id, events.ToArray())); }
        }
        finally { _gate.Release(); }
    }
    public async Task<bool> FlushAsync(string owner, string? diagnosisId, Func<string, CancellationToken, Task<bool>> send, CancellationToken token, Func<Envelope, Task>? delivered = null)
    {
        await _gate.WaitAsync(token);
        try
        {
            if (diagnosisId is not null && _acknowledged.Contains((owner, diagnosisId))) return true;
            // With no directory, a flush of all ids succeeds, but a flush of one id reports false.
            if (!Directory.Exists(_directory)) return diagnosisId is null;
            var readable = true; var matched = diagnosisId is null;
            foreach (var path in Directory.EnumerateFiles(_directory, "*.json").OrderBy(x => x))
            {
                token.ThrowIfCancellationRequested(); if (diagnosisId is not null && Path.GetFileNameWithoutExtension(path) != diagnosisId) continue;
                Envelope? o; try { o = JsonSerializer.Deserialize<Envelope>(await File.ReadAllTextAsync(path, token)); } catch (JsonException) { readable = false; continue; } catch (IOException) { readable = false; continue; } catch (UnauthorizedAccessException) { readable = false; continue; }
                // A malformed or inconsistent file is left on disk and makes the result false.
                if (o is null || o.Events is null || o.Events.Length is 0 || o.Events.Any(x => x is null || x.Length > 3800) || string.IsNullOrWhiteSpace(o.Owner) || o.DiagnosisId != Path.GetFileNameWithoutExtension(path) || o.Next < 0 || o.Next > o.Events.Length) { readable = false; continue; }
                // Files owned by someone else are skipped without affecting the result.
                if (o is null || o.Owner != owner || (diagnosisId is not null && o.DiagnosisId != diagnosisId)) continue;
                matched = true;
                try
                {
                var complete = true;
                for (var i = o.Next; i < o.Events.Length; i++)
                {
                    try { if (!await send(o.Events[i], token)) { complete = false; break; } }
                    catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                    catch (Exception) { complete = false; break; }
                    // Saving Next after each success lets a later flush resume. For example, with
                    // three events and a failure on the second, the file keeps Next = 1.
                    o = o with { Next = i + 1 }; await SaveAsync(path, o);
                }
                if (!complete) { readable = false; continue; }
                File.Delete(path);
                _acknowledged.Enqueue((o.Owner, o.DiagnosisId));
                // Only the latest 256 pairs are remembered, so older ids can be enqueued again.
                while (_acknowledged.Count > 256) { _acknowledged.Dequeue(); }
                // The file is already deleted, so a failing notification is only logged.
                if (delivered is not null) { try { await delivered(o); } catch (Exception ex) { Logging.SaveLog("DiagnosticOutbox.DeliveryNotification", ex); } }
                }
                catch (IOException) { readable = false; }
                catch (UnauthorizedAccessException) { readable = false; }
            }
            // For one id, true also requires that a matching file was delivered.
            return readable && matched;
        }
        finally { _gate.Release(); }
    }
    private string _directory = directory; private readonly SemaphoreSlim _gate = new(1, 1); private readonly Queue<(string Owner, string DiagnosisId)> _acknowledged = new();
    private static async Task SaveAsync(string path, Envelope envelope)
    {
        // Writing to a temporary file and then moving it with overwrite replaces the target whole.
        var temporary = path + ".tmp"; await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(envelope)); File.Move(temporary, path, true);
    }
}
