/*
 * Wraps an AetherPsiphonCdnSet with a fixed label and a checked flag that can change.
 */
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using ServiceLib.Aether;

namespace ServiceLib.ViewModels;
public partial class AetherCdnSetOption : ReactiveObject
{
  public AetherCdnSetOption(AetherPsiphonCdnSet set, string label, bool isChecked)
  {
    Set = set;
    Label = label;
    IsChecked = isChecked;
  }

  public AetherPsiphonCdnSet Set { get; }

  public string Label { get; }

  /// <summary>
  /// The ReactiveUI source generator implements this partial property, so setting it raises change
  /// notifications.
  /// </summary>
  [Reactive]
  public partial bool IsChecked { get; set; }
}
