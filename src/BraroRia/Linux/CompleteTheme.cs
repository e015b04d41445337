/*
 * Recolours solid brushes in a control tree to suit the light or dark variant and keeps them in
 * step with the saved appearance mode. Initialize applies the mode, then queues a Refresh of every
 * desktop window on the UI thread when the setting or the actual variant changes. Value remembers,
 * per object and property, the colour a brush started from, so repeated passes map from that base
 * rather than from an already mapped colour.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.VisualTree;
using BraroRia.AppServices;
using System.Runtime.CompilerServices;

namespace BraroRia.Linux;

public static class CompleteTheme
{
    /// <summary>
    /// False when no Application exists yet, so both Default and Light count as light here.
    /// </summary>
    public static bool IsDark => Application.Current?.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;
    /// <summary>
    /// Weakly keyed, so remembered colours do not keep discarded controls alive.
    /// </summary>
    private static readonly ConditionalWeakTable<AvaloniaObject, State> states = new();
    private sealed class State
    {
        public Dictionary<AvaloniaProperty, (uint Base, uint Mapped)> Values = new();
    }

    public static void Initialize(Application app)
    {
        ApplyVariant(app);

        AppearanceSettings.Changed += () => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            ApplyVariant(app);
            RefreshWindows(app);
        });

        app.PropertyChanged += (_, e) =>
        {
            if (e.Property == Application.ActualThemeVariantProperty)
                Avalonia.Threading.Dispatcher.UIThread.Post(() => RefreshWindows(app));
        };
    }

    /// <summary>
    /// Any mode other than Light or Dark falls back to Default, which follows the platform variant.
    /// </summary>
    private static void ApplyVariant(Application app) => app.RequestedThemeVariant = AppearanceSettings.Mode switch
    {
        AppearanceMode.Light => Avalonia.Styling.ThemeVariant.Light,
        AppearanceMode.Dark => Avalonia.Styling.ThemeVariant.Dark,
        _ => Avalonia.Styling.ThemeVariant.Default
    };

    private static void RefreshWindows(Application app)
    {
        if (app.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            foreach (var window in desktop.Windows) Refresh(window);
    }

    private static void Value(AvaloniaObject o, AvaloniaProperty<IBrush> p, ColorRole role, bool dark)
    {
        if (o.GetValue(p) is not ISolidColorBrush brush) return;
        uint b = brush.Color.ToUInt32();
        var state = states.GetOrCreateValue(o);
        // A missing record, or a colour that no longer equals the last mapped one, means something
        // else set the brush, so the current colour becomes the new base. Example: base A was
        // mapped to B; on the next pass the brush is still B, so A is mapped again instead of B.
        if (!state.Values.TryGetValue(p, out var previous) || previous.Mapped != b)
            previous = (b, b);
        uint m = ThemeColors.Map(previous.Base, role, dark);
        state.Values[p] = (previous.Base, m);
        // Writes only when the colour actually changes; non-solid brushes were already skipped
        // above.
        if (b != m) o.SetCurrentValue(p, new SolidColorBrush(Avalonia.Media.Color.FromUInt32(m)));
    }

    public static void Refresh(Control root)
    {
        bool dark = IsDark;
        // Both the visual and the logical tree are walked, and Distinct keeps a control reached
        // through both from being mapped twice.
        var roots = new Control[] { root }.Concat(root.GetVisualDescendants().OfType<Control>()).Concat(root.GetLogicalDescendants().OfType<Control>());
        foreach (var c in roots.Distinct())
        {
            if (c is Avalonia.Controls.Primitives.TemplatedControl)
            {
                Value(c, Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, ColorRole.Background, dark);
                Value(c, Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, ColorRole.Foreground, dark);
                Value(c, Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty, ColorRole.Border, dark);
            }
            if (c is Panel) Value(c, Panel.BackgroundProperty, ColorRole.Background, dark);
            if (c is Border) { Value(c, Border.BackgroundProperty, ColorRole.Background, dark); Value(c, Border.BorderBrushProperty, ColorRole.Border, dark); }
            if (c is TextBlock) { Value(c, TextBlock.ForegroundProperty, ColorRole.Foreground, dark); Value(c, TextBlock.BackgroundProperty, ColorRole.Background, dark); }
        }
    }

    public static Control Selector()
    {
        var p = new StackPanel { Spacing = 6 };
        p.Children.Add(new TextBlock { Text = "Appearance" });
        // The index and the mode are cast into each other, so Labels must list the modes in
        // AppearanceMode order.
        var c = new ComboBox { ItemsSource = AppearanceSettings.Labels, SelectedIndex = (int)AppearanceSettings.Mode, MinWidth = 230 };
        var feedback = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        c.SelectionChanged += (_, _) =>
        {
            if (c.SelectedIndex >= 0)
                try { AppearanceSettings.Set((AppearanceMode)c.SelectedIndex, true); }
                catch (Exception exception) { feedback.Text = AppLocalizer.T("Could not save settings") + ": " + exception.Message; }
        };
        p.Children.Add(c);
        p.Children.Add(feedback);
        return p;
    }
}
