using ServiceLib.Aether;

namespace ServiceLib.ViewModels;

/// <summary>
/// One line of the Aether log tabs: output read from the process and this client's own notes.
/// </summary>
public sealed record AetherLogEntry(long Id, AetherLogPriority Priority, string Text, bool Own)
{
    /// <summary>
    /// Relies on the enum's order: Error and every level ranked above it count as errors.
    /// </summary>
    public bool IsError => Priority >= AetherLogPriority.Error;

    public bool IsWarning => Priority == AetherLogPriority.Warn;

    /// <summary>
    /// Process output, as opposed to a note about it.
    /// </summary>
    public bool IsOutput => !Own && Priority < AetherLogPriority.Warn;
}

/// <summary>
/// The lines the log tab shows for Aether, newest last and capped at <see cref="Capacity"/>.
/// </summary>
public class AetherLogViewModel
{
    /// <summary>
    /// At most this many lines survive, newest last.
    /// </summary>
    public const int Capacity = 500;

    /// <summary>
    /// Captured on the thread that builds the view model; lines added from any other thread are posted to it. A view
    /// model constructed where there is none adds every line directly.
    /// </summary>
    private readonly SynchronizationContext? _ui = SynchronizationContext.Current;

    /// <summary>The running number handed to each entry's <see cref="AetherLogEntry.Id"/>.</summary>
    private long _nextId;

    public AetherLogViewModel(string emptyText)
    {
        Entries = new System.Collections.ObjectModel.ObservableCollection<AetherLogEntry>();
        EmptyText = emptyText;
    }

    /// <summary>
    /// The kept lines, oldest first.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<AetherLogEntry> Entries { get; }

    public string EmptyText { get; }

    /// <summary>
    /// Joins every kept line; an empty log gives an empty string.
    /// </summary>
    public string Text => string.Join(Environment.NewLine, Entries.Select(entry => entry.Text));

    /// <summary>
    /// Adds a line the client writes about itself.
    /// </summary>
    public void Append(AetherLogPriority priority, string text) => Add(priority, text, own: true);

    /// <summary>
    /// Adds a line read from the process; a line that carries no message is skipped.
    /// </summary>
    public void AppendOutput(string line)
    {
        var message = AetherLogLine.OutputMessage(line);
        // The priority is graded from the trimmed line, while the message is taken from the raw
        // line.
        if (message.Length > 0) Add(AetherLogLine.OutputPriority(line.Trim()), message, own: false);
    }

    private void Add(AetherLogPriority priority, string text, bool own)
    {
        // Interlocked because lines arrive from more than one thread, and each needs an Id of its own.
        var entry = new AetherLogEntry(Interlocked.Increment(ref _nextId), priority, text, own);
        // With no captured context, or already on it, the line is added at once so lines from that
        // thread keep their order.
        if (_ui is null || SynchronizationContext.Current == _ui)
        {
            Put(entry);
            return;
        }

        // Posted lines land later than direct ones. Their Ids still reflect when Add ran, so they
        // can appear out of Id order.
        _ui.Post(_ => Put(entry), null);
    }

    private void Put(AetherLogEntry entry)
    {
        // Guards the add-and-trim against lines added directly from threads other than the
        // captured one.
        lock (Entries)
        {
            Entries.Add(entry);
            // Drop the oldest lines beyond the cap.
            while (Entries.Count > Capacity)
                Entries.RemoveAt(0);
        }
    }
}
