/*
 * Builds the Linux app's notifications-and-updates window, a three-step pool preset picker, and
 * the Avalonia entry point and application class. The window subscribes to the shared update
 * service when opened and runs a check. It marks items read and rebuilds its whole panel from
 * service state for the "linux-x64" target. On close it unsubscribes and cancels the token passed
 * to checks and downloads. The picker chains provider, coin and endpoint combo boxes so each
 * choice refills the next list, and hands the chosen preset URL to a caller-supplied callback.
 */
using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using BraroRia.Core;
using BraroRia.AppServices;
using BraroRia.Networking;
using Avalonia.Media.Imaging;

namespace BraroRia.Linux;
public sealed class NotificationsWindow : LocalizedWindow
{
    private readonly StackPanel panel = new() { Margin = new Avalonia.Thickness(22), Spacing = 12 };
    private readonly TextBlock status = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    private readonly UpdateService service = UpdateService.Current;
    private readonly CancellationTokenSource stop = new();
    public static string InstalledVersion => typeof(MainWindow).Assembly.GetName().Version!.ToString(3);
    public NotificationsWindow()
    {
        Title = "Notifications & updates"; Width = 600; Height = 520; MinWidth = 440; MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = new ScrollViewer { Content = panel };
        // Subscribing before the check lets service changes raised during it reach this window.
        // The first Render shows cached state while the check runs. The window passes false here,
        // while the manual button passes true.
        Opened += async (_, _) => { service.Changed += CheckChanged; Render(); await service.CheckAsync(false, stop.Token); service.MarkRead(); Render(); };
        // The service is a shared instance that outlives the window, so the handler must be
        // removed or later events would keep updating a closed window.
        Closed += (_, _) => { service.Changed -= CheckChanged; stop.Cancel(); };
    }
    /// <summary>
    /// Changed may be raised off the UI thread, so the work is posted to the dispatcher. The
    /// cancellation check drops posts that were queued before the window closed. On a failed check
    /// only the status line changes, which leaves the existing panel content in place.
    /// </summary>
    private void CheckChanged() => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
    {
        if (stop.IsCancellationRequested) return;
        if (service.LastCheckSucceeded) Render();
        else status.Text = AppLocalizer.T(service.StatusFor("linux-x64", InstalledVersion));
    });
    private void Render()
    {
        // Every call discards all children and rebuilds them, so the check button is recreated
        // each time. A button disabled by its own click is replaced by an enabled one once Render
        // runs again.
        panel.Children.Clear(); var check = new Button { Content = "Check for updates" };
        panel.Children.Add(new TextBlock { Text = "Welcome to BraroRia", FontSize = 23 });
        panel.Children.Add(new TextBlock { Text = "Your all-in-one ASIC mining platform", FontSize = 17, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = "Discover your miners, monitor performance, manage pools and workers, and understand miner logs in one place.", TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = "Follow us on Instagram and Reddit for new releases, guides and product news.", TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        var links = new[] { ("Instagram · @examplehandle", "https://www.instagram.com/examplehandle/"),
            ("Reddit · u/examplehandle", "https://www.reddit.com/user/examplehandle/") };
        foreach (var link in links) {
            var button = new Button { Content = link.Item1 };
            // Shell execution lets the desktop choose how to open the URL. If that fails, the URL
            // is written to the status line instead.
            button.Click += (_, _) => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(link.Item2) { UseShellExecute = true }); } catch { status.Text = AppLocalizer.T("Could not open: ") + link.Item2; } };
            panel.Children.Add(button);
        }
        panel.Children.Add(new TextBlock { Text = "Notifications & updates", FontSize = 25, FontWeight = Avalonia.Media.FontWeight.Bold });
        panel.Children.Add(new TextBlock { Text = "Installed version: " + InstalledVersion });
        // status is a single field reused across renders. Re-adding it after Clear keeps later
        // progress and error text visible in the rebuilt panel.
        status.Text = AppLocalizer.T(service.StatusFor("linux-x64", InstalledVersion)); panel.Children.Add(status);
        // The handler disables the button, awaits a check and marks items read. Its final Render
        // then replaces the button entirely.
        check.Click += async (_, _) => { check.IsEnabled = false; await service.CheckAsync(true, stop.Token); service.MarkRead(); Render(); };
        panel.Children.Add(check);
        var installed = service.InstalledReleaseNotes("linux-x64", InstalledVersion);
        if (installed != null) {
            panel.Children.Add(new TextBlock { Text = AppLocalizer.T("What’s new in this version") + " · " + InstalledVersion, FontSize = 19, Margin = new Avalonia.Thickness(0, 16, 0, 8) });
            panel.Children.Add(new TextBlock { Text = AppLocalizer.T(installed), TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        }
        var release = service.NewRelease("linux-x64", InstalledVersion);
        if (release is not null)
        {
            // The placeholder is substituted after translation, so translated templates only need
            // to keep "{0}".
            panel.Children.Add(new TextBlock { Text = AppLocalizer.T("New version available: {0}").Replace("{0}", release.Version), FontSize = 20 });
            panel.Children.Add(new TextBlock { Text = release.DisplayNotes, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
            var download = new Button { Content = "Download update" };
            // The button stays disabled for the whole download and is re-enabled in finally,
            // whether the download succeeds or throws. Progress is a fraction formatted as a
            // percentage, so 0.42 shows as about "42%".
            download.Click += async (_, ___) =>
            {
                download.IsEnabled = false;
                try
                {
                    var path = await service.DownloadAsync(release, new Progress<double>(p => status.Text = $"{AppLocalizer.T("Downloading update")}: {p:P0}"), stop.Token);
                    status.Text = AppLocalizer.T("Download verified. Open the package and confirm installation in your system installer.");
                    var open = new Button { Content = "Open downloaded package" };
                    // Passing the path through ArgumentList with shell execution off hands it to
                    // xdg-open as one argument, even if it contains spaces.
                    open.Click += (_, __) => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xdg-open") { ArgumentList = { path }, UseShellExecute = false }); } catch (Exception e) { status.Text = AppLocalizer.T("Could not open: ") + e.Message; } };
                    panel.Children.Add(open);
                }
                catch (Exception e) { status.Text = AppLocalizer.T(e.Message); }
                finally { download.IsEnabled = true; }
            };
            panel.Children.Add(download);
        }
        // General announcements are listed after the installed and new-release sections, in the
        // order the service returns them.
        foreach (var item in service.GeneralAnnouncements)
        {
            panel.Children.Add(new TextBlock { Text = item.DisplayTitle, FontWeight = Avalonia.Media.FontWeight.Bold, FontSize = 17 });
            panel.Children.Add(new TextBlock { Text = item.DisplayBody, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        }
        panel.Children.Add(new TextBlock { Text = "Daily checks run while this app is open. No miner logs, workers or credentials are sent. Installation is always your choice.", TextWrapping = Avalonia.Media.TextWrapping.Wrap });
    }
}
/// <summary>
/// Three linked combo boxes (provider, then coin, then server address) plus a button that passes
/// the selected preset's URL to the use callback.
/// </summary>
public sealed class PoolPresetPicker : StackPanel
{
    public PoolPresetPicker(Action<string> use)
    {
        Spacing = 8; var provider = new Avalonia.Controls.ComboBox { ItemsSource = PoolPresetCatalog.Providers.ToList(), PlaceholderText = "Pool provider", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch }; var coin = new Avalonia.Controls.ComboBox { PlaceholderText = "Mining coin", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
        var endpoint = new Avalonia.Controls.ComboBox { PlaceholderText = "Pool address", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
        var note = new TextBlock { Text = "Choose a coin and algorithm supported by your miner. Custom addresses remain available.", TextWrapping = Avalonia.Media.TextWrapping.Wrap }; var add = new Button { Content = "Use address in selected pool", IsEnabled = false };
        Children.Add(new TextBlock { Text = "1. Pool provider", FontWeight = Avalonia.Media.FontWeight.SemiBold }); Children.Add(provider);
        Children.Add(new TextBlock { Text = "2. Mining coin", FontWeight = Avalonia.Media.FontWeight.SemiBold }); Children.Add(coin);
        Children.Add(new TextBlock { Text = "3. Pool server address", FontWeight = Avalonia.Media.FontWeight.SemiBold }); Children.Add(endpoint);
        Children.Add(note); Children.Add(add);
        // A new provider refills the coin list and selects its first coin. It then refills the
        // endpoint list using that coin, so the address list always follows the current provider.
        // A missing selection is passed as an empty string rather than null.
        provider.SelectionChanged += (_, _) => { coin.ItemsSource = PoolPresetCatalog.Coins(provider.SelectedItem as string ?? "").ToList(); coin.SelectedIndex = 0; endpoint.ItemsSource = PoolPresetCatalog.For(provider.SelectedItem as string ?? "", coin.SelectedItem as string ?? "").ToList(); endpoint.SelectedIndex = 0; };
        coin.SelectionChanged += (_, _) => { endpoint.ItemsSource = PoolPresetCatalog.For(provider.SelectedItem as string ?? "", coin.SelectedItem as string ?? "").ToList(); endpoint.SelectedIndex = 0; };
        // The add button is enabled only when the selected preset has a URL. The note reads "coin
        // · algorithm. " followed by an optional rig-address hint and the preset's own note.
        endpoint.SelectionChanged += (_, _) => { var preset = endpoint.SelectedItem as PoolPreset; add.IsEnabled = preset?.Url is not null; note.Text = preset is null ? "Choose a provider and coin. Only use a coin matching your miner’s algorithm." : preset.Coin + " · " + preset.Algorithm + ". " + (preset.RequiresRigAddress ? "Paste your rig's assigned address into the pool URL field below. " : "") + preset.Note; };
        // The preset and its URL are checked again at click time, because the selection can change
        // after the button was enabled.
        add.Click += (_, _) => { if (endpoint.SelectedItem is PoolPreset preset && preset.Url is not null) use.Invoke(preset.Url); };
    }
}
internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Every call that finds the user's data folder gets "" while it is missing, so it is made first.
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace().StartWithClassicDesktopLifetime(args);
    }
}
public sealed class App : Avalonia.Application
{
    public override void Initialize()
    {
        // Order matters here. The Fluent theme comes first, then the DataGrid's Fluent styles,
        // then the app's own theme file, so the app's styles can override the earlier ones.
        CompleteTheme.Initialize(this);
        Styles.Add(new FluentTheme());
        Styles.Add(new Avalonia.Markup.Xaml.Styling.StyleInclude(new Uri("avares://BraroRia/")) { Source = new Uri("avares://Avalonia.Controls.DataGrid/Themes/Fluent.xaml") });
        Styles.Add(new Avalonia.Markup.Xaml.Styling.StyleInclude(new Uri("avares://BraroRia/")) { Source = new Uri("avares://BraroRia/Assets/Theme.axaml") });
    }
    public override void OnFrameworkInitializationCompleted()
    {
        // A main window is created only under the classic desktop lifetime, which is the one Main
        // starts.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            lifetime.MainWindow = new MainWindow();
        }
        base.OnFrameworkInitializationCompleted();
    }
}
