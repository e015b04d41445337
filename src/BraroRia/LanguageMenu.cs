/*
 * Implements a language picker as a toggle button whose caption names the selected language and
 * which opens a popup holding a search box above a filtered list. ItemsSource stores a copy of the
 * options; each keystroke rebuilds the list through Filter, Search and Matches. Mouse, Enter and
 * Down-arrow input end in Select, which routes through the SelectedValue setter so that
 * SelectionChanged fires only when the code actually changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace BraroRia;

/// <summary>
/// A searchable language selector: a button showing the current language opens a popup
/// containing a text box (English + native names, plus "Chinese" mapping to 中文/汉语) and a
/// filtered list. Chinese entries searched by any of those terms select the proper zh-Hans/zh-Hant.
/// </summary>
public sealed class LanguageMenu : UserControl
{
    private readonly Button toggle;
    private readonly Popup popup;
    private readonly TextBox search;
    private readonly ListBox list;
    /// <summary>
    /// Full option set; the list only ever shows a filtered subset of it.
    /// </summary>
    private List<Localization.LanguageOption> options = new();
    private string selected = "en";

    public event SelectionChangedEventHandler? SelectionChanged;

    public IEnumerable<Localization.LanguageOption> ItemsSource
    {
        get => options;
        // Resets the filter so all new options show, and refreshes the caption in case the
        // selected code's name differs.
        set { options = value.ToList(); Filter(""); UpdateCaption(); }
    }

    public object? SelectedValue
    {
        get => selected;
        set
        {
            // A null value falls back to "en".
            var code = value?.ToString() ?? "en";
            // Setting the same code only refreshes the caption and raises no event.
            if (selected != code)
            {
                selected = code;
                UpdateCaption();
                // The event is invoked directly rather than routed; its args report nothing
                // removed and the new code as the single added item.
                SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(
                    Selector.SelectionChangedEvent, Array.Empty<object>(), new object[] { code }));
            }
            else UpdateCaption();
        }
    }

    public LanguageMenu()
    {
        toggle = new Button { Content = "English ▾", Padding = new Thickness(7, 3, 7, 3), Margin = new Thickness(0) };
        popup = new Popup { StaysOpen = false, AllowsTransparency = true, Placement = PlacementMode.Bottom };
        search = new TextBox { Margin = new Thickness(7), Padding = new Thickness(7,5,7,5), ToolTip = "Search languages",
            FlowDirection = FlowDirection.LeftToRight };
        list = new ListBox { DisplayMemberPath = "Display", MaxHeight = 350, BorderThickness = new Thickness(0), Margin = new Thickness(3),
            FlowDirection = FlowDirection.LeftToRight };
        Content = toggle;
        popup.PlacementTarget = toggle;
        // The open list closes on a press outside it; the toggle ignores that press, so it does not
        // reopen the list at once.
        popup.Opened += (_, _) => toggle.IsHitTestVisible = false;
        popup.Closed += (_, _) => toggle.IsHitTestVisible = true;
        var panel = new DockPanel { Width = 360, Background = Brushes.White };
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        header.Children.Add(new TextBlock { Text = "Search languages", Margin = new Thickness(8, 7, 8, 0), FontSize = 11 });
        header.Children.Add(search);
        panel.Children.Add(header);
        panel.Children.Add(list);
        popup.Child = new Border { BorderBrush = Brushes.LightSlateGray, BorderThickness = new Thickness(1), Child = panel };
        toggle.Click += (_, _) =>
        {
            if (!popup.IsOpen)
            {
                // Each opening clears the previous search so the full list is shown.
                search.Text = "";
                Filter("");
                popup.IsOpen = true;
                Localization.CompleteLocalization.Refresh(popup.Child);
                // Focus is queued on the dispatcher so it runs after the popup has opened, not
                // during the click.
                Dispatcher.BeginInvoke((Func<bool>)(() => search.Focus()));
            }
            else popup.IsOpen = false;
        };
        search.TextChanged += (_, _) => Filter(search.Text);
        search.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                popup.IsOpen = false;
                e.Handled = true;
            }
            else if (e.Key == Key.Down && list.Items.Count > 0)
            {
                // Down moves keyboard focus from the search box onto the first filtered item.
                list.SelectedIndex = 0;
                (list.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem)?.Focus();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter && list.Items.Count > 0)
            {
                // Enter in the search box takes the first match rather than a highlighted one, so
                // typing a name and pressing Enter picks the top result.
                Select((Localization.LanguageOption)list.Items[0]);
                e.Handled = true;
            }
        };
        // Acting on button-up means the press has already set SelectedItem.
        list.PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (list.SelectedItem is Localization.LanguageOption o) Select(o);
        };
        list.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && list.SelectedItem is Localization.LanguageOption o)
            {
                Select(o);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape) { popup.IsOpen = false; e.Handled = true; }
        };
        // Keeps the popup from staying open after the control leaves the tree.
        Unloaded += (_, _) => popup.IsOpen = false;
    }

    private void Select(Localization.LanguageOption option)
    {
        // Goes through the setter so the change check and event apply.
        SelectedValue = option.Code;
        popup.IsOpen = false;
        // Returns focus to the button once the popup has closed.
        toggle.Focus();
    }

    private void UpdateCaption()
    {
        // Both Chinese scripts get fixed captions; every other code uses its culture's native
        // name, so an unknown code makes GetCultureInfo throw.
        var name = selected switch { "zh-Hans" => "简体中文", "zh-Hant" => "繁體中文", _ => CultureInfo.GetCultureInfo(selected).NativeName };
        toggle.Content = name + " ▾";
    }

    /// <summary>
    /// Returns matches in their original order; an empty query returns every option.
    /// </summary>
    public IReadOnlyList<Localization.LanguageOption> Search(string query) =>
        options.Where(o => Matches(o, query)).ToList();

    private static bool Matches(Localization.LanguageOption o, string query)
    {
        // A query made only of whitespace matches everything.
        query = query.Trim();
        if (query.Length == 0) return true;
        var c = CultureInfo.GetCultureInfo(o.Code);
        var terms = new[] { o.Display, o.Code, c.EnglishName, c.NativeName,
            o.Code.StartsWith("zh") ? "Chinese 中文 汉语 汉語 简体 繁體" : "" };
        // Case-insensitive substring test, so "span" matches "Spanish".
        return terms.Any(t => t.Contains(query, StringComparison.OrdinalIgnoreCase));
    }

    private void Filter(string query) => list.ItemsSource = Search(query);
}
