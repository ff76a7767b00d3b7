namespace ServiceLib.Manager;

/// <summary>
/// Galvimex view of the running core: whether it is alive, which server it was started for and a
/// run generation that changes with every new core process, so results can be tied to one run.
/// </summary>
public sealed partial class CoreManager
{
    private readonly object _galvimexLock = new();
    private long _galvimexGeneration;
    private (ProcessService Process, string IndexId, long Generation, DateTime StartedAt)? _galvimexRun;

    private (ProcessService Process, string IndexId, long Generation, DateTime StartedAt)? GalvimexCurrentRun()
    {
        lock (_galvimexLock)
        {
            var p = _process;
            if (p is null || p.HasExited || !IsReady)
            {
                return null;
            }
            if (_galvimexRun is not { } run || !ReferenceEquals(run.Process, p))
            {
                DateTime started;
                try
                {
                    started = p.Process?.StartTime.ToUniversalTime() ?? DateTime.UtcNow;
                }
                catch (Exception)
                {
                    started = DateTime.UtcNow;
                }
                _galvimexRun = (p, (_config ?? AppManager.Instance.Config).IndexId ?? string.Empty, ++_galvimexGeneration, started);
            }
            return _galvimexRun;
        }
    }

    /// <summary>True while the core runs, false when stopped, null before Init.</summary>
    public bool? GalvimexCoreAlive() => _config is null && _process is null ? null : IsCoreAlive && GalvimexCurrentRun() is not null;

    /// <summary>The generation of the core run serving <paramref name="indexId"/>, or null.</summary>
    public long? GalvimexCoreRunFor(string indexId) =>
        GalvimexCurrentRun() is { } run && run.IndexId == indexId ? run.Generation : null;

    public bool GalvimexCoreRunMatches(string indexId, long generation) => GalvimexCoreRunFor(indexId) == generation;

    public DateTime? GalvimexProcessStartTime() => GalvimexCurrentRun()?.StartedAt;
}
