/*
 * Builds a window that shows welcome text, the installed version, update status, release notes,
 * any newer release with download and launch buttons, and general announcements, all read from the
 * shared update service. Render rebuilds the whole panel from the service's current data, so it is
 * called again after every check. On load the window subscribes to the service's change event,
 * runs a non-forced check and marks items read. On close it unsubscribes and cancels the token
 * used by manual checks and downloads.
 */
using BraroRia.AppServices;
using BraroRia.Core;
using System.Windows;
using System.Windows.Controls;

namespace BraroRia;

public sealed class NotificationsWindow : Window
{
    readonly StackPanel panel = new() { Margin = new Thickness(22) };
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12) };
    /// <summary>
    /// Shared instance, so changes raised by checks started elsewhere also reach this window
    /// through Changed.
    /// </summary>
    readonly UpdateService service = UpdateService.Current;
    /// <summary>
    /// Cancelled on close, so a pending manual check or download stops and late change callbacks
    /// return without touching the window.
    /// </summary>
    readonly CancellationTokenSource stop = new();
    public static string PlatformKey => Environment.Is64BitProcess ? "windows-x64" : "windows-x86";
    public static string InstalledVersion => typeof(MainWindow).Assembly.GetName().Version!.ToString(3);
    public NotificationsWindow()
    {
        Title = "Notifications & updates"; Width = 600; Height = 520; MinWidth = 440; MinHeight = 360; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = new ScrollViewer { Content = panel };
        // The load-time check passes false and no cancellation token, so closing the window does
        // not stop it. Render runs before it, to show cached state at once, and again after it, to
        // show the result.
        Loaded += async (_, _) => { service.Changed += CheckChanged; Render(); await service.CheckAsync(false, default); service.MarkRead(); Render(); };
        Closed += (_, _) => { service.Changed -= CheckChanged; stop.Cancel(); };
    }
    /// <summary>
    /// Goes through the window's dispatcher so controls can be touched whatever thread raises
    /// Changed. After a failed check only the status text is updated and the rest of the panel
    /// stays as it was.
    /// </summary>
    void CheckChanged() => Dispatcher.InvokeAsync(() => { if (stop.IsCancellationRequested) return; if (service.LastCheckSucceeded) Render(); else status.Text = AppLocalizer.T(service.StatusFor(PlatformKey, InstalledVersion)); });
    void Render()
    {
        // Everything is rebuilt from scratch. The status field is reused, and Clear detaches it,
        // so it is added back further down.
        panel.Children.Clear();
        panel.Children.Add(new TextBlock { Text = "Welcome to BraroRia", FontSize = 23 });
        panel.Children.Add(new TextBlock { Text = "Your all-in-one ASIC mining platform", FontSize = 17, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = "Discover your miners, monitor performance, manage pools and workers, and understand miner logs in one place.", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = "Follow us on Instagram and Reddit for new releases, guides and product news.", TextWrapping = TextWrapping.Wrap });
        foreach (var link in new[] { ("Instagram · @sampleaccount","https://www.instagram.com/sampleaccount/"), ("Reddit · u/sampleaccount","https://www.reddit.com/user/sampleaccount/") })
        { var b = new Button { Content = link.Item1 }; b.Click += (_, _) => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(link.Item2) { UseShellExecute = true }); } catch { status.Text = AppLocalizer.T("Could not open: ") + link.Item2; } }; panel.Children.Add(b); }
        panel.Children.Add(new TextBlock { Text = "Notifications & updates", FontSize = 25, FontWeight = FontWeights.Bold });
        panel.Children.Add(new TextBlock { Text = "Installed version: " + InstalledVersion, Margin = new Thickness(0,12,0,0) });
        status.Text = AppLocalizer.T(service.StatusFor(PlatformKey, InstalledVersion));
        panel.Children.Add(status);
        var check = new Button { Content = "Check for updates", Padding = new Thickness(12), HorizontalAlignment = HorizontalAlignment.Left };
        // Passes true with the window's token, then re-renders, which replaces this button. The
        // finally block re-enables it even if the check throws.
        check.Click += async (_, _) => { check.IsEnabled = false; try { await service.CheckAsync(true, stop.Token); service.MarkRead(); Render(); } finally { check.IsEnabled=true; } };
        panel.Children.Add(check);
        // Null means there are no notes for this platform and version, and the section is skipped.
        var notes=service.InstalledReleaseNotes(PlatformKey,InstalledVersion);
        if(notes!=null){panel.Children.Add(new TextBlock{Text=AppLocalizer.T("What’s new in this version")+" · "+InstalledVersion,FontSize=19,Margin=new Thickness(0,16,0,8)});panel.Children.Add(new TextBlock{Text=AppLocalizer.T(notes),TextWrapping=TextWrapping.Wrap});}
        var release=service.NewRelease(PlatformKey,InstalledVersion);
        // Progress is shown as a whole percent, so 0.42 displays as 42%. After a successful
        // download an extra button is appended that only launches paths ending in .exe, compared
        // case-insensitively. Download errors show their localized message in the status line.
        if(release!=null){panel.Children.Add(new TextBlock{Text=AppLocalizer.T("New version available: {0}").Replace("{0}",release.Version),FontSize=20,Margin=new Thickness(0,16,0,8)});panel.Children.Add(new TextBlock{Text=release.DisplayNotes,TextWrapping=TextWrapping.Wrap});var download=new Button{Content="Download update",Padding=new Thickness(12),Margin=new Thickness(0,12,0,12)};download.Click+=async(_,_)=>{download.IsEnabled=false;try{var progress=new Progress<double>(p=>status.Text=$"{AppLocalizer.T("Downloading update")}: {p:P0}");var path=await service.DownloadAsync(release,progress,stop.Token);status.Text=AppLocalizer.T("Download verified. Close this app before continuing in the installer.");var open=new Button{Content="Open downloaded installer",Padding=new Thickness(12),Margin=new Thickness(0,8,0,8)};open.Click+=(_,_)=>{try{if(!path.EndsWith(".exe",StringComparison.OrdinalIgnoreCase))throw new System.IO.InvalidDataException("The Windows update must be an installer executable.");System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path){UseShellExecute=true});}catch(Exception e){status.Text=AppLocalizer.T("Could not open: ")+e.Message;}};panel.Children.Add(open);}catch(Exception e){status.Text=AppLocalizer.T(e.Message);}finally{download.IsEnabled=true;}};panel.Children.Add(download);}
        // Adds a bold title and a wrapped body for each announcement, in the order the service
        // returns them.
        foreach(var announcement in service.GeneralAnnouncements){panel.Children.Add(new TextBlock{Text=announcement.DisplayTitle,FontWeight=FontWeights.Bold,FontSize=17,Margin=new Thickness(0,18,0,5)});panel.Children.Add(new TextBlock{Text=announcement.DisplayBody,TextWrapping=TextWrapping.Wrap});}
        panel.Children.Add(new TextBlock{Text="Daily checks run while this app is open. No miner logs, workers or credentials are sent. Installation is always your choice.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,20,0,0)});
    }
}
