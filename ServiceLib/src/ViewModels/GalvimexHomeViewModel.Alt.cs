/*
 * The connection-error panel's "try another server" helpers: the panel state flags and the pick
 * of the fastest other answering server.
 */
using ReactiveUI.SourceGenerators;

namespace ServiceLib.ViewModels;

public partial class GalvimexHomeViewModel
{
    [Reactive] public partial bool ConnErrTestingAlt { get; set; }
    [Reactive] public partial string ConnErrSubmessage { get; set; } = string.Empty;

    /// <summary>The fastest answering server other than <paramref name="current"/>: in the chosen location first, then anywhere.</summary>
    private string? PickFastAlternative(string current)
    {
        var others = _locations.Select(l => l with { IndexIds = l.IndexIds.Where(id => id != current).ToList() }).ToList();
        return GalvimexLocations.Pick(_choice, others, _delays, PreferredTransport())
               ?? (_choice.IsNullOrEmpty() ? null : GalvimexLocations.Pick(string.Empty, others, _delays, PreferredTransport()));
    }
}
