/*
 * Wraps a ProfileItemModel with display-ready text, brushes and visibility values that WPF
 * bindings read through ReactiveUI change notifications. The properties are plain auto-properties
 * that raise nothing when set, so the two update methods assign a group of values and then raise
 * PropertyChanged for each one by hand. UpdateStyling calls UpdatePing first, so one call
 * refreshes both the ping badge and the theme colours. UpdatePing can also run on its own when
 * only the delay has changed.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ReactiveUI;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Models.Dto;
using ServiceLib.ViewModels;

namespace ralraRia.Views;

// ─── Helper wrapper so ProfileItemModel works with ReactiveUI bindings ───
public class ServerDisplayItem : ReactiveObject
{
    /// <summary>
    /// Starts as an empty model so UpdatePing can read Delay at once. Replacing the model notifies
    /// no binding, so one of the update methods has to run afterwards.
    /// </summary>
    public ProfileItemModel Model { get; set; } = new();
    public string CountryCode { get; set; }
    /// <summary>
    /// Only UpdateStyling reads this flag. Changing it has no visible effect until UpdateStyling
    /// runs again.
    /// </summary>
    public bool IsActive { get; set; }

    public string AvatarText { get; set; } = "SL";
    public string CleanRemarks { get; set; } = string.Empty;
    public string SubtitleLine { get; set; } = string.Empty;
    public string PingText { get; set; } = "-";
    public Brush PingBgBrush { get; set; } = Brushes.Transparent;
    public Brush PingBorderBrush { get; set; } = Brushes.Transparent;
    public Brush PingFgBrush { get; set; } = new SolidColorBrush(Color.FromRgb(148, 163, 184));

    public Brush CardBgBrush { get; set; } = Brushes.Transparent;
    public Brush CardBorderBrush { get; set; } = Brushes.Transparent;
    public Thickness CardBorderThickness { get; set; } = new Thickness(1);
    
    public Brush TextPrimaryBrush { get; set; } = Brushes.White;
    public Brush TextSecondaryBrush { get; set; } = new SolidColorBrush(Color.FromRgb(148, 163, 184));
    public Brush AvatarBgBrush { get; set; } = new SolidColorBrush(Color.FromArgb(37, 255, 255, 255));
    public Brush AvatarBorderBrush { get; set; } = new SolidColorBrush(Color.FromArgb(53, 255, 255, 255));
    
    public System.Windows.Media.ImageSource FlagImage { get; set; }
    /// <summary>
    /// These two values are computed from FlagImage and are mutually exclusive: exactly one of them
    /// is Visible. Setting FlagImage raises no notification for either one, so bindings keep
    /// whatever values they read before.
    /// </summary>
    public Visibility FlagVisibility => FlagImage != null ? Visibility.Visible : Visibility.Collapsed;
    public Visibility AvatarTextVisibility => FlagImage == null ? Visibility.Visible : Visibility.Collapsed;

    public void UpdatePing()
    {
        // The sign of Delay picks the badge. For example, 120 gives "120 ms" in green, -1 gives a
        // red ✕, and 0 gives a grey dash on a transparent badge.
        int delay = Model.Delay;
        if (delay > 0)
        {
            PingText = $"{delay} ms";
            PingFgBrush = new SolidColorBrush(Color.FromRgb(34, 197, 94));
            // The background and border reuse the text colour at alpha 36 and 70 out of 255, which
            // gives a faint tint behind the number.
            PingBgBrush = new SolidColorBrush(Color.FromArgb(36, 34, 197, 94));
            PingBorderBrush = new SolidColorBrush(Color.FromArgb(70, 34, 197, 94));
        }
        else if (delay < 0)
        {
            PingText = "✕";
            PingFgBrush = new SolidColorBrush(Color.FromRgb(239, 68, 68));
            PingBgBrush = new SolidColorBrush(Color.FromArgb(36, 239, 68, 68));
            PingBorderBrush = new SolidColorBrush(Color.FromArgb(70, 239, 68, 68));
        }
        else
        {
            PingText = "-";
            PingFgBrush = new SolidColorBrush(Color.FromRgb(148, 163, 184));
            PingBgBrush = Brushes.Transparent;
            PingBorderBrush = Brushes.Transparent;
        }

        // Notifications are raised only after all four values are assigned, so bindings never see
        // a mix of the old and new states.
        this.RaisePropertyChanged(nameof(PingText));
        this.RaisePropertyChanged(nameof(PingFgBrush));
        this.RaisePropertyChanged(nameof(PingBgBrush));
        this.RaisePropertyChanged(nameof(PingBorderBrush));
    }

    public void UpdateStyling(string look, Brush accentBrush)
    {
        // Runs first so that a restyle also brings the ping badge up to date with the current
        // Delay.
        UpdatePing();

        // The match is exact and case-sensitive. Any other string, including null, falls through
        // to the final gradient branch.
        if (look == "White")
        {
            TextPrimaryBrush = new SolidColorBrush(Color.FromRgb(15, 23, 42));
            TextSecondaryBrush = new SolidColorBrush(Color.FromRgb(71, 85, 105));
            AvatarBgBrush = new SolidColorBrush(Color.FromRgb(241, 245, 249));
            AvatarBorderBrush = new SolidColorBrush(Color.FromRgb(226, 231, 240));
            CardBgBrush = Brushes.White;
            // In every theme, an active card takes the caller's accent brush as its border and a
            // 1.5 thickness instead of 1.0.
            CardBorderBrush = IsActive ? accentBrush : new SolidColorBrush(Color.FromRgb(226, 231, 240));
            CardBorderThickness = new Thickness(IsActive ? 1.5 : 1.0);
        }
        else if (look == "Glass")
        {
            TextPrimaryBrush = Brushes.White;
            TextSecondaryBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225));
            AvatarBgBrush = new SolidColorBrush(Color.FromArgb(37, 255, 255, 255));
            AvatarBorderBrush = new SolidColorBrush(Color.FromArgb(53, 255, 255, 255));
            CardBgBrush = new SolidColorBrush(Color.FromArgb(32, 255, 255, 255));
            CardBorderBrush = IsActive ? accentBrush : new SolidColorBrush(Color.FromArgb(64, 255, 255, 255));
            CardBorderThickness = new Thickness(IsActive ? 1.5 : 1.0);
        }
        else if (look == "Black")
        {
            TextPrimaryBrush = Brushes.White;
            TextSecondaryBrush = new SolidColorBrush(Color.FromRgb(148, 163, 184));
            AvatarBgBrush = new SolidColorBrush(Color.FromRgb(31, 34, 42));
            AvatarBorderBrush = new SolidColorBrush(Color.FromRgb(42, 44, 51));
            CardBgBrush = new SolidColorBrush(Color.FromRgb(20, 21, 25));
            CardBorderBrush = IsActive ? accentBrush : new SolidColorBrush(Color.FromRgb(42, 44, 51));
            CardBorderThickness = new Thickness(IsActive ? 1.5 : 1.0);
        }
        else
        {
            // Nexus/Default — translucent gradient card with subtle border
            TextPrimaryBrush = Brushes.White;
            TextSecondaryBrush = new SolidColorBrush(Color.FromRgb(148, 163, 184));
            AvatarBgBrush = new SolidColorBrush(Color.FromArgb(37, 255, 255, 255));
            AvatarBorderBrush = new SolidColorBrush(Color.FromArgb(53, 255, 255, 255));
            var cardGrad = new LinearGradientBrush(
                Color.FromArgb(0xC0, 0x16, 0x20, 0x3E),
                Color.FromArgb(0xB0, 0x0A, 0x10, 0x22),
                new Point(0, 0), new Point(0, 1));
            // Freezing makes the brush read-only, which lets WPF skip change tracking on it. A new
            // gradient is built on every call.
            cardGrad.Freeze();
            CardBgBrush = cardGrad;
            CardBorderBrush = IsActive ? accentBrush : new SolidColorBrush(Color.FromArgb(0x35, 0x82, 0xA0, 0xFF));
            CardBorderThickness = new Thickness(IsActive ? 1.5 : 1.0);
        }

        // Only the theme properties are raised here, since UpdatePing already raised the four ping
        // properties.
        this.RaisePropertyChanged(nameof(TextPrimaryBrush));
        this.RaisePropertyChanged(nameof(TextSecondaryBrush));
        this.RaisePropertyChanged(nameof(AvatarBgBrush));
        this.RaisePropertyChanged(nameof(AvatarBorderBrush));
        this.RaisePropertyChanged(nameof(CardBgBrush));
        this.RaisePropertyChanged(nameof(CardBorderBrush));
        this.RaisePropertyChanged(nameof(CardBorderThickness));
    }
}
