/*
 * Walks a window's logical tree and recolours the solid brushes of controls, panels, borders and
 * text blocks for the current appearance mode. Each brush's first-seen colour is kept per element
 * and property, so every later Refresh maps from that colour rather than from one already mapped.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BraroRia.AppServices;

namespace BraroRia.Localization;

/// <summary>
/// Applies the saved appearance to a window tree: in dark mode light surfaces and borders and dark
/// text are mapped through ThemeColors; in light mode every colour keeps its original value.
/// </summary>
public static class CompleteTheme
{
    /// <summary>
    /// Keyed weakly by element, so the stored colours go away with their elements.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<DependencyObject, Dictionary<DependencyProperty, Color>> originals = new();

    public static void Refresh(DependencyObject root)
    {
        var dark = AppearanceSettings.Mode == AppearanceMode.Dark;
        void Map(DependencyObject o, DependencyProperty property, ColorRole role)
        {
            if (o.GetValue(property) is not SolidColorBrush brush) return;
            var known = originals.GetOrCreateValue(o);
            // The first visit stores the brush colour; every later visit reuses the stored colour.
            var c = known.TryGetValue(property, out var saved) ? saved : known[property] = brush.Color;
            // Packs the colour into one ARGB uint (opaque white becomes 0xFFFFFFFF) and unpacks
            // the mapped result the same way below.
            var mapped = ThemeColors.Map((uint)(c.A << 24 | c.R << 16 | c.G << 8 | c.B), role, dark);
            // SetCurrentValue changes the effective value without replacing the property's value
            // source, such as a binding.
            o.SetCurrentValue(property, new SolidColorBrush(Color.FromArgb((byte)(mapped >> 24), (byte)(mapped >> 16), (byte)(mapped >> 8), (byte)mapped)));
        }
        // The root is put first in the list and is the only item mapped in this call. Each child
        // is handled by a recursive call as its own root.
        foreach (var item in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>().Prepend(root).ToList())
        {
            if (item != root) { Refresh(item); continue; }
            if (item is Control) { Map(item, Control.BackgroundProperty, ColorRole.Background); Map(item, Control.ForegroundProperty, ColorRole.Foreground); Map(item, Control.BorderBrushProperty, ColorRole.Border); }
            if (item is Panel) Map(item, Panel.BackgroundProperty, ColorRole.Background);
            if (item is Border) { Map(item, Border.BackgroundProperty, ColorRole.Background); Map(item, Border.BorderBrushProperty, ColorRole.Border); }
            if (item is TextBlock) Map(item, TextBlock.ForegroundProperty, ColorRole.Foreground);
        }
    }
}
