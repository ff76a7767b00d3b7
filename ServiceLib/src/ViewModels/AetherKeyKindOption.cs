using ReactiveUI;
using ReactiveUI.SourceGenerators;
using ServiceLib.Aether;

namespace ServiceLib.ViewModels;

/// <summary>
/// 单条 Aether 密钥种类选项的 VM 包装。
/// </summary>
/// <remarks>
/// 用本类把 <c>(AetherKeyKind, Label)</c> 二元组升级为可观察 VM，供勾选绑定使用。
/// </remarks>
public partial class AetherKeyKindOption : ReactiveObject
{
    public AetherKeyKindOption(AetherKeyKind kind, string label, bool isChecked)
    {
        Kind = kind;
        Label = label;
        // Goes through the generated reactive setter, so later ticks raise change notifications;
        // Kind and Label are get-only and stay fixed after construction.
        IsChecked = isChecked;
    }

    /// <summary>对应的密钥种类枚举。</summary>
    public AetherKeyKind Kind { get; }

    /// <summary>UI 展示文案，构造时传入。</summary>
    public string Label { get; }

    /// <summary>用户勾选状态；ReactiveUI source generator 自动产出 <c>IsChecked</c> 属性实现。</summary>
    [Reactive]
    public partial bool IsChecked { get; set; }
}
