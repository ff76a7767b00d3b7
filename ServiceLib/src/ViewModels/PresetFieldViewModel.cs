using ReactiveUI.Primitives.Signals;
using ReactiveUI.SourceGenerators;
using ServiceLib.Aether;
using ServiceLib.Common;
using ServiceLib.Resx;

namespace ServiceLib.ViewModels;

/// <summary>
/// A value field with its preset chips.
///
/// <para>
/// Choosing a chip writes the preset's text into the field, asking first where that would replace text the field
/// holds. The name of the preset the text matches is looked up again on every edit.
/// </para>
/// </summary>
public partial class PresetFieldViewModel : ReactiveObject
{
    /// <summary>
    /// Asks whether a chosen preset may replace the field's text; an answer of false leaves the field as it was.
    /// </summary>
    public Interaction<(string Title, string Body), bool> ReplaceInteraction { get; } = new();

    private readonly FieldPresets _presets;

    /// <summary>The text and the preset it was graded from, so that a tap knows whether what it would replace is
    /// handwork.</summary>
    private (string Text, int Held)? _held;

    /// <summary>Only the newest <see cref="MatchAsync"/> in flight may write <see cref="HeldName"/>.</summary>
    private int _generation;

    /// <summary>Where results are brought back.</summary>
    private readonly SynchronizationContext? _ui = SynchronizationContext.Current;

    [Reactive]
    private string text;

    /// <summary>
    /// The name of the preset the text matches.
    /// </summary>
    [Reactive]
    private string heldName;

    public PresetFieldViewModel(FieldPresets presets, string text)
    {
        _presets = presets;

        var labels = new[] { ResUI.TbPresetDefault };
        PickNames = labels.Concat(presets.Names).ToList();

        Text = text ?? string.Empty;
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Text))
                Match();
        };
        Match();
    }

    /// <summary>The lookup started by the latest edit.</summary>
    public Task Matched { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// The chip choices, the default one first.
    /// </summary>
    public IReadOnlyList<string> PickNames { get; }

    public string Setting => _presets.Setting;

    public string ChooseTip => string.Format(ResUI.TbPresetChoose, Setting);

    /// <summary>
    /// Maps a chip's index to a pick: the first chip is -2, the others are preset indexes.
    /// </summary>
    public static int PickOf(int index) => index == 0 ? -2 : index - 1;

    /// <summary>The chip's answer, taken by its index.</summary>
    public Task ChooseAtAsync(int index) => ChooseAsync(PickOf(index));

    /// <summary>
    /// Writes the chosen preset's text, asking first where <see cref="FieldPresets.AsksBeforeReplacing"/> says so.
    /// </summary>
    public async Task ChooseAsync(int pick)
    {
        var text = _presets.TextOf(pick);
        if (text is null)
            return;

        var current = Text;
        // The earlier grading counts only while the text is still exactly what was graded; any
        // edit since discards it.
        var held = _held?.Text == current ? _held?.Held : null;
        // HandleSafe's fallback is false, so an unanswered or failed prompt leaves the text
        // unchanged.
        if (FieldPresets.AsksBeforeReplacing(current, held) &&
            !await ReplaceInteraction.HandleSafe((Setting, _presets.NameOf(pick, ResUI.TbPresetDefault)), false))
            return;

        Text = text;
    }

    private void Match()
    {
        var text = Text;
        // Bumped before anything is awaited, so every MatchAsync started earlier becomes stale at
        // once.
        var generation = Interlocked.Increment(ref _generation);

        // Shows an interim name from the last known grading until the background lookup answers.
        HeldName = _presets.HeldNameOf(text, _held?.Held, ResUI.TbPresetDefault);

        if (KotlinText.IsBlank(text))
        {
            // Blank text is graded as the default pick, -2, with no background lookup.
            _held = (text, -2);
            Matched = Task.CompletedTask;
            return;
        }

        Matched = MatchAsync(text, generation);
    }

    /// <summary>
    /// Looks the preset up on the pool and writes <see cref="HeldName"/> back where results are brought, unless a
    /// newer edit has started since.
    /// </summary>
    private async Task MatchAsync(string text, int generation)
    {
        // The lookup runs on the pool, and the continuation stays off the captured context; OnUi
        // brings the write back.
        var held = await Task.Run(() => _presets.HeldOf(text)).ConfigureAwait(false);
        OnUi(() =>
        {
            // A result for text that has since been edited is dropped, so it cannot overwrite a
            // newer HeldName.
            if (Volatile.Read(ref _generation) != generation)
                return;
            _held = (text, held);
            HeldName = _presets.HeldNameOf(text, held, ResUI.TbPresetDefault);
        });
    }

    private void OnUi(Action action)
    {
        // With no context captured, the action runs on whatever thread finished the lookup.
        if (_ui is null || SynchronizationContext.Current == _ui)
            action();
        else
            _ui.Post(_ => action(), null);
    }
}
