/*
 * Window base class that translates visible strings in place through AppLocalizer, once when
 * opened and then every 700 ms until closed, so content added or changed later is also caught.
 * Each pass also reapplies theme colours and sets right-to-left flow for RTL languages. Value
 * keeps each property's untranslated base, so a language change retranslates from the source text
 * rather than from an earlier translation.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.VisualTree;
using BraroRia.AppServices;
using System.Runtime.CompilerServices;

namespace BraroRia.Linux;

public class LocalizedWindow : Window
{
    private static readonly ConditionalWeakTable<AvaloniaObject, State> states = new();
    private sealed class State
    {
        public Dictionary<AvaloniaProperty, (string Base, string Translated)> Values = new();
        public bool OwnTemplate;
        public string PickerLanguage = "";
    }

    private readonly Avalonia.Threading.DispatcherTimer localizationTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(700)
    };

    public LocalizedWindow()
    {
        Opened += (_, _) =>
        {
            RefreshTranslations();
            localizationTimer.Start();
        };
        localizationTimer.Tick += (_, _) => RefreshTranslations();
        Closed += (_, _) => localizationTimer.Stop();
    }

    private static void Value(AvaloniaObject o, AvaloniaProperty property)
    {
        if (o.GetValue(property) is not string text || string.IsNullOrWhiteSpace(text)) return;
        var state = states.GetOrCreateValue(o);
        // If the text differs from what was last written, something else replaced it, so it
        // becomes the new base; otherwise the stored base is translated again, for example after a
        // language switch.
        if (!state.Values.TryGetValue(property, out var previous) || text != previous.Translated)
            previous = (text, text);
        string translated = AppLocalizer.T(previous.Base);
        state.Values[property] = (previous.Base, translated);
        if (!Equals(text, translated)) o.SetValue(property, translated);
    }

    private void RefreshTranslations()
    {
        CompleteTheme.Refresh(this);
        FlowDirection = AppLocalizer.IsRtl ? Avalonia.Media.FlowDirection.RightToLeft : Avalonia.Media.FlowDirection.LeftToRight;
        Value(this, TitleProperty);
        // ToArray snapshots the controls before any property is set, since replacing Content can
        // change the tree being walked.
        foreach (var item in this.GetVisualDescendants().OfType<Control>().Concat(this.GetLogicalDescendants().OfType<Control>()).Distinct().ToArray())
        {
            // A Verbatim tag on the control or on any visual or logical ancestor exempts the whole
            // subtree.
            bool verbatim = item.Tag as string == "Verbatim" || item.GetVisualAncestors().OfType<Control>().Any(p => p.Tag as string == "Verbatim") || item.GetLogicalAncestors().OfType<Control>().Any(p => p.Tag as string == "Verbatim");
            if (verbatim) continue;
            if (item is DataGrid dataGrid) dataGrid.FlowDirection = Avalonia.Media.FlowDirection.LeftToRight;
            // All is true for an empty source, so empty string pickers also receive the template.
            if (item is ComboBox combo && combo.ItemsSource is { } items && items.Cast<object?>().All(i => i is string))
            {
                var state = states.GetOrCreateValue(combo);
                // A template set elsewhere is left alone; OwnTemplate marks ones this class made,
                // which are rebuilt only when the language code changes, and item TextBlocks are
                // tagged Verbatim so the pass does not translate them again.
                if (combo.ItemTemplate == null || state.OwnTemplate)
                {
                    if (state.PickerLanguage != AppLocalizer.Code)
                    {
                        combo.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<string>((value, _) => new TextBlock { Text = AppLocalizer.T(value!), Tag = "Verbatim" });
                        state.PickerLanguage = AppLocalizer.Code; state.OwnTemplate = true;
                    }
                }
            }
            if (item is TextBlock && item.DataContext is not BraroRia.Core.Miner) Value(item, TextBlock.TextProperty);
            if (item is ContentControl && item is not ComboBoxItem) Value(item, ContentControl.ContentProperty);
            if (item is TextBox box)
            {
                box.FlowDirection = Avalonia.Media.FlowDirection.LeftToRight;
                Value(item, TextBox.WatermarkProperty);
                if (box.IsReadOnly) Value(item, TextBox.TextProperty);
            }
            if (item is HeaderedContentControl) Value(item, HeaderedContentControl.HeaderProperty);
        }
    }
}
