/*
 * Translates the visible strings of every window once it loads, and keeps doing so. Install
 * registers a class-wide Loaded handler. Attach tags the window and starts a 700 ms timer that
 * calls Refresh until the window closes. Refresh refreshes the theme, sets the flow direction and
 * walks the visual and logical trees, passing string properties through AppLocalizer.T. It also
 * gives plain-string ComboBoxes an item template that translates each entry. Per-object State kept
 * in a ConditionalWeakTable remembers each property's untranslated source, so that a later
 * language switch translates from the source rather than from the previous translation.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using BraroRia.AppServices;
using BraroRia.Core;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace BraroRia.Localization;

public static class CompleteLocalization
{
    /// <summary>
    /// OwnTemplate records that the ItemTemplate was built here, Values maps each property to its
    /// (source, last written) pair, and PickerLanguage is the language the template was last built
    /// for.
    /// </summary>
    private sealed class State
    {
        public bool OwnTemplate;
        public Dictionary<DependencyProperty, (string Source, string Translated)> Values = new();
        public string PickerLanguage = "";
    }

    private static readonly ConditionalWeakTable<DependencyObject, State> states = new();
    private sealed class DisplayConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => AppLocalizer.T(value?.ToString());
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
    public static void Install()
    {
        EventManager.RegisterClassHandler(
            typeof(Window),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, e) =>
            {
                // Handles only the Loaded event whose source is the window itself.
                if (sender is Window window && ReferenceEquals(sender, e.Source))
                    Attach(window);
            }));
    }

    private static void Attach(Window window)
    {
        // The "Localized" Tag keeps a window that loads again from getting a second timer. Any
        // earlier Tag value is replaced.
        if (window.Tag as string == "Localized") return;
        window.Tag = "Localized";
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(700),
        };
        // Polling picks up text set later, such as by code-behind or newly created content, within
        // about 700 ms.
        timer.Tick += (_, _) => Refresh(window);
        window.Closed += (_, _) => timer.Stop();
        timer.Start();
        // Translates straight away, without waiting for the first tick.
        Refresh(window);
    }

    private static void Value(DependencyObject obj, DependencyProperty property)
    {
        // Bound properties of elements whose DataContext is a Miner keep the value their binding
        // supplies.
        if ((obj as FrameworkElement)?.DataContext is Miner && BindingOperations.IsDataBound(obj, property))
            return;
        if (obj.GetValue(property) is not string text || string.IsNullOrWhiteSpace(text)) return;
        var state = states.GetOrCreateValue(obj);
        // If the current text differs from what was last written, something else has set it, so it
        // becomes the new source. For example, source "Start" written as "Iniciar" still matches,
        // so a language switch translates "Start" again. A text of "Stop" does not match, so it
        // becomes the source.
        if (!state.Values.TryGetValue(property, out var prior) || text != prior.Translated)
            prior = (text, text);
        var next = AppLocalizer.T(prior.Source);
        state.Values[property] = (prior.Source, next);
        // Writing only on change avoids a property update on every tick. SetCurrentValue keeps any
        // binding in place.
        if (text != next)
            obj.SetCurrentValue(property, next);
    }

    public static void Refresh(DependencyObject root)
    {
        CompleteTheme.Refresh(root);
        if (root is Window named) named.FlowDirection = AppLocalizer.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        // An element can be reached through both the visual and the logical tree, so visited stops
        // it from being processed twice.
        HashSet<DependencyObject> visited = new();
        void Walk(DependencyObject o)
        {
            if (!visited.Add(o)) return;
            // A "Verbatim" subtree is skipped whole. This includes the picker template's
            // TextBlocks, which the converter already translates.
            if (o is FrameworkElement { Tag: "Verbatim" }) return;
            if (o is ComboBox picker)
            {
                var options = picker.ItemsSource;
                // Only item lists made entirely of strings, with no DisplayMemberPath, qualify. An
                // empty list passes the All check.
                if (options is not null
                    && picker.DisplayMemberPath.Length == 0
                    && options.Cast<object?>().All(i => i is string))
                {
                    var state = states.GetOrCreateValue(picker);
                    // A template supplied elsewhere is left alone. The template built here is
                    // rebuilt only when the language changes, which makes every item convert again
                    // with the new language.
                    if (picker.ItemTemplate is null || state.OwnTemplate)
                    {
                        if (state.PickerLanguage != AppLocalizer.Code)
                        {
                            var content = new FrameworkElementFactory(typeof(TextBlock));
                            content.SetValue(FrameworkElement.TagProperty, "Verbatim");
                            content.SetBinding(TextBlock.TextProperty, new Binding(".")
                            {
                                Converter = new DisplayConverter(),
                            });
                            picker.ItemTemplate = new DataTemplate { VisualTree = content };
                            state.PickerLanguage = AppLocalizer.Code;
                            state.OwnTemplate = true;
                        }
                    }
                }
            }
            if (o is Window) Value(o, Window.TitleProperty);
            if (o is TextBlock) Value(o, TextBlock.TextProperty);
            if (o is TextBox { IsReadOnly: true }) Value(o, TextBox.TextProperty);
            // Items of a ComboBox that uses ItemsSource are skipped, because their content is the
            // source string itself and the template already translates it.
            if (o is ContentControl && !(o is ComboBoxItem item && ItemsControl.ItemsControlFromItemContainer(item) is ComboBox { ItemsSource: not null }))
                Value(o, ContentControl.ContentProperty);
            if (o is HeaderedContentControl) Value(o, HeaderedContentControl.HeaderProperty);
            if (o is HeaderedItemsControl) Value(o, HeaderedItemsControl.HeaderProperty);
            if (o is FrameworkElement) Value(o, FrameworkElement.ToolTipProperty);
            // The visual tree reaches template parts, and the logical tree reaches children that
            // are not in the visual tree.
            if (o is Visual)
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(o); i++)
                    Walk(VisualTreeHelper.GetChild(o, i));
            foreach (var child in LogicalTreeHelper.GetChildren(o).OfType<DependencyObject>())
                Walk(child);
        }
        Walk(root);
    }
}
