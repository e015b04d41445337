/*
 * Builds a window that loads the manual catalog from the Manual folder beside the program, lists
 * its topics on the left and shows the selected topic on the right. Typing in the search box
 * replaces the list with the catalog's matches. Choosing a topic formats its title, section,
 * reason, numbered steps, expected result and troubleshooting into the body.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using BraroRia.AppServices;

namespace BraroRia.Linux;

/// <summary>
/// The user manual shipped beside the program (Manual/user-manual.json), with its search.
/// </summary>
public sealed class UserManualWindow : LocalizedWindow
{
    public UserManualWindow()
    {
        Title = "User manual"; Width = 900; Height = 640; MinWidth = 600; MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The file is read once while the window is built, and the stream is closed when the
        // constructor ends. A missing file makes File.OpenRead throw from the constructor.
        using var stream = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Manual", "user-manual.json"));
        var catalog = UserManualCatalog.Read(stream);
        var search = new TextBox { Watermark = "Search the manual" };
        var topics = new ListBox { ItemsSource = catalog.Topics, Width = 280 };
        var body = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(16, 0, 0, 0) };
        // Null search text is passed on as an empty string.
        search.TextChanged += (_, _) => topics.ItemsSource = catalog.Search(search.Text ?? "").ToList();
        topics.SelectionChanged += (_, _) => body.Text = topics.SelectedItem is UserManualTopic t
            ? $"{t.Title}\n{t.Section}\n\n{t.Why}\n\n{string.Join("\n", t.Steps.Select((step, i) => $"{i + 1}. {step}"))}\n\nExpected: {t.Expected}\nIf not: {t.Trouble}"
            : "";
        var layout = new DockPanel { Margin = new Thickness(16) };
        var header = new StackPanel { Spacing = 8, Margin = new Thickness(0, 0, 0, 12), Children = { new TextBlock { Text = $"BraroRia {catalog.Version} · {catalog.Platform}", FontSize = 20 }, new TextBlock { Text = catalog.Notice, TextWrapping = TextWrapping.Wrap }, search } };
        DockPanel.SetDock(header, Dock.Top); layout.Children.Add(header);
        DockPanel.SetDock(topics, Dock.Left); layout.Children.Add(topics);
        layout.Children.Add(new ScrollViewer { Content = body });
        Content = layout;
        // Selecting the first topic fills the body at once through the SelectionChanged handler.
        topics.SelectedIndex = 0;
    }
}
