// Stand-in for MaterialDesignThemes.Wpf (not served by the registry): PackIcon drawn from the
// Material.Icons path data, HintAssist.Hint, and a DialogHost that shows one dialog at a time over
// its content. Only what the Dalbedex screens use.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]
[assembly: XmlnsPrefix("http://materialdesigninxaml.net/winfx/xaml/themes", "materialDesign")]
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace MaterialDesignThemes.Wpf;

/// <summary>The icon kinds the screens and the shell name; each maps by name onto the Material.Icons set.</summary>
public enum PackIconKind
{
    ShieldCheck, Plus, Power, ArrowUp, ArrowDown, ArrowLeft, Sort, ViewGrid, ViewAgenda, Speedometer,
    Refresh, Magnify, ServerOff, ChevronLeft, ChevronRight, ContentPaste, QrcodeScan, Check,
    Home, FormatListBulleted, Cog, ContentCopy,
}

/// <summary>A 24x24 icon path, scaled to the control's size and filled with its Foreground.</summary>
public class PackIcon : Control
{
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(nameof(Kind), typeof(PackIconKind),
        typeof(PackIcon), new FrameworkPropertyMetadata(default(PackIconKind), FrameworkPropertyMetadataOptions.AffectsRender));

    static PackIcon()
    {
        WidthProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(16.0));
        HeightProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(16.0));
        ForegroundProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(Brushes.White,
            FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));
    }

    public PackIconKind Kind
    {
        get => (PackIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    private static readonly Dictionary<PackIconKind, Geometry> _cache = [];

    public static Geometry GetGeometry(PackIconKind kind)
    {
        lock (_cache)
        {
            if (!_cache.TryGetValue(kind, out var g))
            {
                var data = Material.Icons.MaterialIconDataProvider.GetData(Enum.Parse<Material.Icons.MaterialIconKind>(kind.ToString()));
                g = Geometry.Parse(data);
                g.Freeze();
                _cache[kind] = g;
            }
            return g;
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        var scale = Math.Min(ActualWidth, ActualHeight) / 24.0;
        if (scale <= 0)
        {
            return;
        }
        dc.PushTransform(new TranslateTransform((ActualWidth - 24 * scale) / 2, (ActualHeight - 24 * scale) / 2));
        dc.PushTransform(new ScaleTransform(scale, scale));
        dc.DrawGeometry(Foreground, null, GetGeometry(Kind));
        dc.Pop();
        dc.Pop();
    }
}

/// <summary>Placeholder text shown inside a TextBox or ComboBox (by the styles in MaterialDesign.xaml).</summary>
public static class HintAssist
{
    public static readonly DependencyProperty HintProperty = DependencyProperty.RegisterAttached("Hint", typeof(object),
        typeof(HintAssist), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

    public static void SetHint(DependencyObject element, object? value) => element.SetValue(HintProperty, value);

    public static object? GetHint(DependencyObject element) => element.GetValue(HintProperty);
}

/// <summary>
/// Hosts the window content and shows a dialog over it with a dimmed overlay. Show() uses the
/// first DialogHost created; CloseDialogCommand executed from inside the dialog closes it.
/// </summary>
public class DialogHost : ContentControl
{
    public static readonly RoutedCommand CloseDialogCommand = new(nameof(CloseDialogCommand), typeof(DialogHost));

    public static readonly DependencyProperty DialogContentProperty = DependencyProperty.Register(nameof(DialogContent),
        typeof(object), typeof(DialogHost));

    public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(nameof(IsOpen),
        typeof(bool), typeof(DialogHost));

    private static DialogHost? _default;
    private TaskCompletionSource<object?>? _open;

    public DialogHost()
    {
        _default ??= this;
        var root = new FrameworkElementFactory(typeof(Grid));
        root.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        var overlay = new FrameworkElementFactory(typeof(Border));
        overlay.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0)));
        var visible = new System.Windows.Data.Binding(nameof(IsOpen)) { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent, Converter = new BooleanToVisibilityConverter() };
        overlay.SetBinding(VisibilityProperty, visible);
        var dialog = new FrameworkElementFactory(typeof(ContentPresenter));
        dialog.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        dialog.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        dialog.SetBinding(ContentPresenter.ContentProperty, new System.Windows.Data.Binding(nameof(DialogContent)) { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        overlay.AppendChild(dialog);
        root.AppendChild(overlay);
        Template = new ControlTemplate(typeof(DialogHost)) { VisualTree = root };
        CommandBindings.Add(new CommandBinding(CloseDialogCommand, (_, e) => Close(e.Parameter)));
    }

    public object? DialogContent
    {
        get => GetValue(DialogContentProperty);
        set => SetValue(DialogContentProperty, value);
    }

    public bool IsOpen
    {
        get => (bool)GetValue(IsOpenProperty);
        set => SetValue(IsOpenProperty, value);
    }

    public static Task<object?> Show(object content)
        => _default?.ShowDialog(content) ?? throw new InvalidOperationException("No DialogHost is loaded.");

    public Task<object?> ShowDialog(object content)
    {
        Close(null);
        _open = new TaskCompletionSource<object?>();
        DialogContent = content;
        IsOpen = true;
        return _open.Task;
    }

    public void Close(object? result)
    {
        var open = _open;
        _open = null;
        IsOpen = false;
        DialogContent = null;
        open?.TrySetResult(result);
    }
}
