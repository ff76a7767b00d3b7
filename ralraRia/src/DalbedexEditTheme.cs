/*
 * Reads the look and accent from the app configuration and builds text, muted-text, card
 * background and card border brushes for that look. It then stores these, plus an accent brush, in
 * the page's own Resources under fixed keys. Elements that use DynamicResource with those keys
 * pick up the new brushes, and calling Apply again replaces the entries.
 */
using System.Windows;
using System.Windows.Media;
using ServiceLib.Manager;

namespace ralraRia.Views;

/// <summary>
/// Applies the active Dalbedex look to edit pages via DynamicResources.
/// </summary>
public static class DalbedexEditTheme
{
    public static void Apply(FrameworkElement page)
    {
        var ui = AppManager.Instance.Config.UiItem;
        // A null look setting is treated as Nexus, and any unknown value also lands in the default
        // case.
        string look = ui.DalbedexLook ?? "Nexus";

        Brush textBrush;
        Brush mutedBrush;
        Brush cardBg;
        Brush cardBorder;

        switch (look)
        {
            case "White":
                textBrush = new SolidColorBrush(Color.FromRgb(15, 23, 42));    // slate-900
                mutedBrush = new SolidColorBrush(Color.FromRgb(71, 85, 105));  // slate-600
                cardBg = Brushes.White;
                cardBorder = new SolidColorBrush(Color.FromRgb(226, 231, 240));
                break;
            case "Glass":
                textBrush = Brushes.White;
                mutedBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225));  // slate-300
                cardBg = new SolidColorBrush(Color.FromArgb(32, 255, 255, 255));
                cardBorder = new SolidColorBrush(Color.FromArgb(64, 255, 255, 255));
                break;
            case "Black":
                textBrush = Brushes.White;
                mutedBrush = new SolidColorBrush(Color.FromRgb(148, 163, 184));  // slate-400
                cardBg = new SolidColorBrush(Color.FromRgb(20, 21, 25));
                cardBorder = new SolidColorBrush(Color.FromRgb(42, 44, 51));
                break;
            default: // Nexus — dark navy
                textBrush = Brushes.White;
                mutedBrush = new SolidColorBrush(Color.FromRgb(148, 163, 184));
                // The start and end points (0,0) and (0,1) run the gradient from top to bottom,
                // from a slightly brighter to a darker translucent navy.
                cardBg = new LinearGradientBrush(
                    Color.FromArgb(192, 22, 32, 62),
                    Color.FromArgb(176, 10, 16, 34),
                    new System.Windows.Point(0, 0),
                    new System.Windows.Point(0, 1));
                cardBorder = new SolidColorBrush(Color.FromArgb(53, 130, 160, 255));
                break;
        }

        // Entries are written to this page's Resources only, so other pages keep their own values
        // until Apply runs on them.
        page.Resources["DalbedexEditText"] = textBrush;
        page.Resources["DalbedexEditMuted"] = mutedBrush;
        page.Resources["DalbedexEditCardBg"] = cardBg;
        page.Resources["DalbedexEditCardBorder"] = cardBorder;
        // A null accent setting falls back to the same colour as the backdrop's default
        // AccentColor before parsing.
        page.Resources["DalbedexEditAccent"] = new SolidColorBrush(DalbedexHomeView.ParseColor(ui.DalbedexAccent ?? "#7AB0FF"));
    }
}
