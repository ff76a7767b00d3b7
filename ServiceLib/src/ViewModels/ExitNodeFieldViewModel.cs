using ReactiveUI.SourceGenerators;
using ServiceLib.Aether;
using ServiceLib.Resx;

namespace ServiceLib.ViewModels;

/// <summary>
/// An exit node chosen by name, offering the suggestions Aether has loaded.
///
/// <para>
/// The first item is empty text. The rest are the loaded names, each once, numbered when two listings share one.
/// A typed name that is not listed is added beneath the rest rather than dropped.
/// </para>
/// </summary>
public partial class ExitNodeFieldViewModel : ReactiveObject
{
    /// <summary>
    /// The loaded entries, kept so the warning text can be rebuilt in <see cref="Rebuild"/>.
    /// </summary>
    private IReadOnlyList<AetherExitNode>? _nodes;

    /// <summary>The choices without the empty item at <see cref="SelectedIndex"/> zero, in the same order.</summary>
    private List<string> _names = [];

    [Reactive]
    private string name;

    /// <summary>The dropdown's choices, the empty one first.</summary>
    [Reactive]
    private IReadOnlyList<string> labels;

    /// <summary>
    /// The field's supporting text - the hint while what is typed is listed, or the warning about it - and
    /// <see langword="null"/> while nothing is typed.
    /// </summary>
    [Reactive]
    private string? supportingText;

    [Reactive]
    private bool hasProblem;

    [Reactive]
    private bool isFreedom;

    public ExitNodeFieldViewModel(string name)
    {
        Name = name ?? string.Empty;
        Labels = [ResUI.TbAetherExitNodeFreedom];
        // Every edit of Name recomposes the labels, the index and the supporting text.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Name))
                Rebuild();
        };
        Rebuild();
    }

    public IReadOnlyList<AetherExitNode>? Nodes => _nodes;

    /// <summary>
    /// Zero for the empty item, the matching name's position plus one otherwise, and minus one for a name that is
    /// not among the choices.
    /// </summary>
    public int SelectedIndex
    {
        get => IndexOfName();
        set
        {
            // A negative index or the current choice changes nothing.
            if (value < 0 || value == IndexOfName())
                return;
            // An index past the known names keeps the current Name rather than throwing.
            Name = value == 0 ? string.Empty : value - 1 < _names.Count ? _names[value - 1] : Name;
        }
    }

    /// <summary>
    /// The name a save should act on: what is typed, trimmed, and empty for blank text.
    /// </summary>
    public string Wanted => KotlinText.TrimOrNull(Name) ?? string.Empty;

    /// <summary>Replaces the listing and recomposes every derived property.</summary>
    public void SetNodes(IReadOnlyList<AetherExitNode>? nodes)
    {
        _nodes = nodes;
        Rebuild();
    }

    /// <summary>
    /// Which item index corresponds to <see cref="Name"/> - zero for blank, the matching name's position plus one
    /// otherwise.
    /// </summary>
    private int IndexOfName()
    {
        var wanted = Wanted;
        if (wanted.Length == 0)
            return 0;
        var index = _names.IndexOf(wanted);
        // Only possible between a Name change and the Rebuild that lists it.
        return index >= 0 ? index + 1 : -1;
    }

    private void Rebuild()
    {
        var wanted = Wanted;

        var freedom = ResUI.TbAetherExitNodeFreedom;
        var names = _nodes?.Select(node => node.Name).ToList() ?? [];
        // An unlisted typed name is appended so it keeps an index and a label instead of showing
        // as no selection.
        if (wanted.Length > 0 && !names.Contains(wanted))
            names.Add(wanted);
        // The empty item's text is passed as taken, so no node label can repeat it. Duplicates
        // come back numbered through TbLabelNumbered.
        var labels = new[] { freedom }.Concat(AetherExitNodes.DistinctLabels(names, [freedom],
            (name, number) => string.Format(ResUI.TbLabelNumbered, name, number))).ToList();

        _names = names;
        // Only a list that differs from the current one is assigned.
        var recomposed = labels.SequenceEqual(Labels) ? Labels : labels;
        if (!ReferenceEquals(recomposed, Labels))
            Labels = recomposed;
        // Raised after _names is replaced, so readers of SelectedIndex see the new list.
        this.RaisePropertyChanged(nameof(SelectedIndex));

        var problem = AetherExitNodes.ProblemOf(wanted, _nodes);
        IsFreedom = wanted.Length == 0;
        HasProblem = problem is not null;
        // Blank text shows nothing, a problem shows its message, and a listed name shows the hint.
        SupportingText = wanted.Length == 0
            ? null
            : problem is not null ? AetherExitNodes.MessageOf(problem, wanted) : ResUI.TbAetherExitNodeHint;
    }
}
