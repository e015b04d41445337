/*
 * Shows a paged welcome tour of four slides, each a bundled screenshot with a title and a
 * description. Back and Next change the page index and call Render, which fills the texts, counter
 * and buttons, swaps in the slide's bitmap and reapplies theme colours; Next on the last page and
 * Skip close the window. As a LocalizedWindow, its English strings are translated by the base
 * class's periodic pass.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace BraroRia.Linux;

public sealed class IntroductionWindow : LocalizedWindow
{
    /// <summary>
    /// File names resolve under the tour assets folder in Render; the page number indexes this
    /// array, so the order here is the tour order.
    /// </summary>
    private static readonly (string File, string Title, string Description)[] slides =
    {
        ("overview.png", "Your all-in-one ASIC mining platform", "The Miners screen shows devices found on your local network."),
        ("pools.png", "Change pools & workers", "Select your miners, enter the pool or worker changes, and review every change before applying."),
        ("finder.png", "Use IP Finder", "Open IP Finder, start listening, then press the miner's physical IP button."),
        ("logs.png", "Logs & diagnosis", "Original entries are retained below each explanation. Timestamps, error codes and component labels are unchanged. Unrecognized lines remain original; this is not a complete word-for-word translation.")
    };

    private readonly Image screenshot;
    private readonly TextBlock title;
    private readonly TextBlock description;
    private readonly TextBlock counter;
    private readonly Button previous, next;
    /// <summary>
    /// Zero-based index into slides, kept between 0 and the last slide by the button handlers.
    /// </summary>
    private int page;

    public IntroductionWindow()
    {
        screenshot = new Image { Stretch = Avalonia.Media.Stretch.Uniform };
        title = new TextBlock { FontSize = 27, FontWeight = Avalonia.Media.FontWeight.SemiBold, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        description = new TextBlock { FontSize = 15, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        counter = new TextBlock { FontSize = 12 };
        previous = new Button { Content = "Back" };
        next = new Button { Content = "Next" };

        Title = "Welcome to BraroRia";
        Width = 1000; Height = 740; MinWidth = 700; MinHeight = 550;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Rows from top: header with Skip, slide text, screenshot filling the remaining height,
        // illustration caption, then counter and buttons.
        var root = new Grid { Margin = new Avalonia.Thickness(24), RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto"), RowSpacing = 14 };
        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        top.Children.Add(new TextBlock { Text = "BraroRia", FontSize = 18, FontWeight = Avalonia.Media.FontWeight.SemiBold });
        var skip = new Button { Content = "Skip" };
        skip.Click += (_, _) => Close();
        Grid.SetColumn(skip, 1); top.Children.Add(skip);
        root.Children.Add(top);

        var textPanel = new StackPanel { Spacing = 8 };
        textPanel.Children.Add(title); textPanel.Children.Add(description);
        Grid.SetRow(textPanel, 1); root.Children.Add(textPanel);

        var image = new Border { CornerRadius = new Avalonia.CornerRadius(14), BorderThickness = new Avalonia.Thickness(1), BorderBrush = Brush.Parse("#CCD7E3"), Background = Brushes.White, Padding = new Avalonia.Thickness(10), Child = screenshot };
        Grid.SetRow(image, 2); root.Children.Add(image);
        var example = new TextBlock { Text = "Illustration · Demo data", FontSize = 11 };
        Grid.SetRow(example, 3); root.Children.Add(example);

        var controls = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        controls.Children.Add(counter);
        Grid.SetColumn(previous, 1); controls.Children.Add(previous);
        Grid.SetColumn(next, 2); next.Margin = new Avalonia.Thickness(10, 0, 0, 0); controls.Children.Add(next);
        Grid.SetRow(controls, 4); root.Children.Add(controls);
        Content = root;

        previous.Click += (_, _) => { if (page > 0) { page--; Render(); } };
        // On the last page Next closes instead of advancing, which is why Render relabels it.
        next.Click += (_, _) => { if (page == slides.Length - 1) Close(); else { page++; Render(); } };
        Render();
        // Render disposes each replaced bitmap, so only the one still shown needs releasing here.
        Closed += (_, _) => { if (screenshot.Source is Bitmap bitmap) bitmap.Dispose(); };
    }

    private void Render()
    {
        var slide = slides[page];
        title.Text = slide.Title; description.Text = slide.Description;
        counter.Text = $"{page + 1} / {slides.Length}";
        previous.IsEnabled = page > 0;
        next.Content = page == slides.Length - 1 ? "Start exploring" : "Next";
        var oldImage = screenshot.Source;
        using var asset = AssetLoader.Open(new Uri("avares://BraroRia/Assets/tour/" + slide.File));
        // The old bitmap is disposed only after the new one is assigned, so the Image never holds
        // a disposed source.
        screenshot.Source = new Bitmap(asset); if (oldImage is Bitmap oldBitmap) oldBitmap.Dispose();
        // New slide text and the bordered white frame are recoloured for the current variant after
        // every page change.
        CompleteTheme.Refresh(this);
    }
}
