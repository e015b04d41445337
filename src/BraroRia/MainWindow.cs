/*
 * Shows the miner list in a WPF window and keeps it current. The constructor points the fleet
 * adapter's per-brand login lookups at the current settings and starts the timers. Each monitor
 * tick runs RefreshAll, which re-reads every listed miner and, at most every five seconds, probes
 * watched addresses that are not yet known miners. The scan, refresh and refreshing fields are
 * shared by every handler: a non-null scan blocks monitoring, settings and range edits. The
 * remaining handlers filter, sort, select and open miners and tool windows.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using BraroRia.AppServices;
using BraroRia.Core;
using BraroRia.Localization;
using BraroRia.Miners;
using BraroRia.Networking;

namespace BraroRia;

public partial class MainWindow : Window
{
    private readonly MinerFleet adapter = new();
    private readonly DeviceDiscovery deviceDiscovery = new(new[] { 80, 4028, 443 }, true, null);
    /// <summary>
    /// Not readonly because ShowSettings swaps in a new object; the credential lambdas read this
    /// field on each call, so the swap takes effect without rewiring.
    /// </summary>
    private ToolSettings settings = ToolSettings.Load();
    /// <summary>
    /// Cancelled when the window closes; refresh tokens are linked to it, so closing also stops an
    /// in-flight refresh.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// The 15 s interval only lasts until the constructor calls ApplyMonitorInterval, which
    /// replaces it with the saved setting.
    /// </summary>
    private readonly DispatcherTimer monitor = new() { Interval = TimeSpan.FromSeconds(15) };
    private readonly DispatcherTimer counters = new() { Interval = TimeSpan.FromMilliseconds(400) };
    /// <summary>
    /// Non-null while a scan runs; RefreshAll, ToggleMonitoring, ShowSettings, EditRanges and
    /// UpdateMonitorState all check it.
    /// </summary>
    private CancellationTokenSource? scan;
    private CancellationTokenSource? refresh;
    /// <summary>
    /// Stops a tick from starting a second RefreshAll while the previous one is still awaiting
    /// miner reads.
    /// </summary>
    private bool refreshing;
    /// <summary>
    /// RefreshAll stays idle until this queue's Completion has finished.
    /// </summary>
    private MinerReadingQueue? initialReadings;
    private bool scanPreparing;
    /// <summary>
    /// MinValue makes the first RefreshAll always run the new-miner sweep.
    /// </summary>
    private DateTimeOffset lastNewMinerSweep = DateTimeOffset.MinValue;
    private IReadOnlyList<string> watchedAddresses = Array.Empty<string>();
    public ObservableCollection<Miner> Miners { get; } = new();
    public double LastScanSeconds { get; private set; }
    private string SettingsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraroRia", "ranges.txt");
    private bool watchAllDevices;
    /// <summary>
    /// RefreshAll captures this at start and writes counts and footer text only if it is still
    /// equal at the end.
    /// </summary>
    private int generation;
    private readonly PoolRecoveryStore poolRecovery = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraroRia", "pool-recovery"));
    private bool factoryResetRunning;
    private ObservableCollection<RangeEntry> rangeEntries = new();
    private bool loadingRanges;
    private bool recoveryChecking;
    private bool recoveryAgain;
    private CancellationTokenSource? recoveryStop;
    private readonly HashSet<string> recoveryPrompts = new(StringComparer.Ordinal);
    private System.Windows.Interop.HwndSource? scrollSource;
    private const string PolicyVersion = "2026-11-17-2";
    private bool policyAccepted;
    private readonly Dictionary<Type, Window> openTools = new();
    private bool poolEditorOpen;

    public MainWindow()
    {
        // If the saved language code cannot be applied, English is used so InitializeComponent
        // still finds its resources.
        try { LanguageService.Apply(LanguageService.SavedCode(), false); } catch { LanguageService.Apply("en", false); }
        InitializeComponent();
        Title = "BraroRia " + typeof(MainWindow).Assembly.GetName().Version?.ToString(3);
        DataContext = this;
        // Each lambda ignores its argument and looks up the brand profile from the settings field
        // at call time.
        adapter.Credentials = _ => settings.ForBrand("Antminer");
        adapter.GoldshellCredentials = _ => settings.ForBrand("Goldshell");
        adapter.IceRiverCredentials = _ => settings.ForBrand("IceRiver");
        adapter.WhatsMinerCredentials = _ => settings.ForBrand("WhatsMiner");
        adapter.IPolloCredentials = _ => settings.ForBrand("iPollo");
        adapter.IBeLinkCredentials = _ => settings.ForBrand("iBeLink");
        InitializeHorizontalScrolling();
        // Selecting the combo item raises RefreshChanged, but IsLoaded is still false here, so the
        // value is not saved back.
        ApplyMonitorInterval();
        LanguagePicker.ItemsSource = LanguageService.Options.ToList();
        LanguagePicker.SelectedValue = LanguageService.Code;
        InitializeRanges();
        // Update checks run only after the policy is accepted; the hourly timer below keeps the
        // same gate.
        Loaded += async (_, _) =>
        {
            policyAccepted = VerifyPolicyAcceptance();
            if (!policyAccepted) return;
            await UpdateService.Current.CheckAsync(false);
        };
        // InvokeAsync runs the label change on the window's dispatcher, since it touches a
        // control. The bullet shows when there are unread notices or a newer release.
        UpdateService.Current.Changed += () => Dispatcher.InvokeAsync(() => NotificationsButton.Content =
            UpdateService.Current.HasUnreadNotices || UpdateService.Current.NewRelease(NotificationsWindow.PlatformKey, NotificationsWindow.InstalledVersion) is not null ? "Notifications •" : "Notifications");
        DispatcherTimer updateTimer = new() { Interval = TimeSpan.FromHours(1) };
        updateTimer.Tick += async (_, _) => { if (policyAccepted) await UpdateService.Current.CheckAsync(false); };
        updateTimer.Start();
        Closed += (_, _) => updateTimer.Stop();
        Closing += GuardToolShutdown;
        monitor.Tick += async (_, _) => await RefreshAll();
        // Recounts every 400 ms instead of tracking each miner's Selected changes.
        counters.Tick += (_, _) => SelectionText.Text = $"{Miners.Count(m => m.Selected)} selected · {Miners.Count(m => m.IsAsic):N0} miners · {Miners.Count(m => !m.IsAsic):N0} other IPs";
        counters.Start();
        // Cancels lifetime, scan and refresh before disposing the queue and adapter, so running
        // work is asked to stop before its resources go.
        Closed += (_, _) => { lifetime.Cancel(); scan?.Cancel(); refresh?.Cancel(); monitor.Stop(); counters.Stop(); initialReadings?.Dispose(); adapter.Dispose(); };
    }
    private void SetBusy(bool busy)
    {
        ScanButton.IsEnabled = !busy; RangeInput.IsEnabled = !busy; SettingsButton.IsEnabled = !busy; PoolButton.IsEnabled = !busy;
        // Restart and factory reset stay disabled while the pool editor is open, even when not
        // busy.
        RestartButton.IsEnabled = !busy && !poolEditorOpen; FactoryResetButton.IsEnabled = !busy && !poolEditorOpen;
        ScanMode.IsEnabled = !busy; RangeChoices.IsEnabled = !busy; StopButton.IsEnabled = busy; UpdateMonitorState(busy);
    }
    private void UpdateMonitorState(bool busy = false)
    {
        // While a scan exists the button is disabled and shows fixed text; monitoring begins after
        // the scan.
        MonitorButton.IsEnabled = !busy && scan is null;
        if (scan is not null) { MonitorButton.Content = "Starts after scan"; MonitoringState.Text = "Finding IP addresses…"; return; }
        // A resource reference, not a plain string, so the label follows a later language change.
        MonitorButton.SetResourceReference(ContentProperty, monitor.IsEnabled ? "StopMonitoring" : "StartMonitoring");
        MonitoringState.Text = monitor.IsEnabled ? "Live — finding new miners" : "Paused";
    }
    private void StopScan(object sender, RoutedEventArgs e) => scan?.Cancel();
    private async Task RefreshAll()
    {
        // Silently skips if a refresh is already running, a scan is active, or initial readings
        // are still arriving.
        if (refreshing || scan is not null || initialReadings?.Completion.IsCompleted == false) return;
        refreshing = true;
        int current = generation;
        // Linked to lifetime so both ToggleMonitoring's refresh.Cancel and window close end this
        // pass.
        refresh = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        var token = refresh.Token;
        try
        {
            // Iterates a snapshot so changes to Miners during the awaits cannot break enumeration;
            // at most 16 miners are read at once.
            await Parallel.ForEachAsync(Miners.ToList(), new ParallelOptions { MaxDegreeOfParallelism = 16, CancellationToken = token }, async (miner, ct) =>
                await adapter.RefreshAsync(miner, ct));
            // The five-second gap is measured from the last sweep's start; with a 3 s interval, a
            // tick 3 s after a sweep skips it and the next one, at 6 s, runs it.
            if (DateTimeOffset.UtcNow - lastNewMinerSweep >= TimeSpan.FromSeconds(5))
            {
                lastNewMinerSweep = DateTimeOffset.UtcNow;
                // Only ASIC entries count as known, so addresses listed as other IPs are probed
                // again on each sweep.
                var known = Miners.Where(m => m.IsAsic).Select(m => m.Ip).ToHashSet(StringComparer.Ordinal);
                var newAddresses = watchedAddresses.Where(address => !known.Contains(address)).ToList();
                Footer.Text = "Monitoring readings and checking for newly connected miners…";
                await Parallel.ForEachAsync(newAddresses, new ParallelOptions { MaxDegreeOfParallelism = 16, CancellationToken = token },
                    async (address, ct) => await ProbeAsync(address, current, ct, watchAllDevices));
            }
            // If generation changed during the awaits, the list was rebuilt meanwhile and these
            // counts are not written.
            if (current == generation)
            {
                CollectionViewSource.GetDefaultView(Miners).Refresh();
                Found.Text = Miners.Count.ToString("N0");
                Footer.Text = $"Live monitoring · {Miners.Count(m => m.IsAsic):N0} miners · {Miners.Count(m => !m.IsAsic):N0} other IPs · {DateTimeOffset.Now:HH:mm:ss}. Unreachable devices keep their last readings.";
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Footer.Text = "Monitoring needs attention: " + ex.Message; }
        finally { refresh?.Dispose(); refresh = null; refreshing = false; }
    }

    private async void ToggleMonitoring(object sender, RoutedEventArgs e)
    {
        if (scan is not null) { Footer.Text = "Monitoring will start automatically when this scan finishes."; return; }
        // With nothing found and nothing watched, the button starts a full scan instead of
        // monitoring.
        if (Miners.Count == 0 && watchedAddresses.Count == 0) { ScanAll(sender, e); return; }
        if (monitor.IsEnabled)
        {
            monitor.Stop(); refresh?.Cancel();
            MonitorButton.SetResourceReference(ContentProperty, "StartMonitoring");
            Footer.Text = "Monitoring paused · last readings retained.";
            UpdateMonitorState();
        }
        else { monitor.Start(); MonitorButton.SetResourceReference(ContentProperty, "StopMonitoring"); UpdateMonitorState(); await RefreshAll(); }
    }

    private void ApplyMonitorInterval()
    {
        string value = settings.MonitorSeconds + "s";
        // Matches items by their "Ns" text; a saved value of 45 with no "45s" item adds one, so
        // custom intervals still display.
        var item = Refresh.Items.Cast<System.Windows.Controls.ComboBoxItem>().FirstOrDefault(i => i.Content.ToString() == value);
        if (item is null) { item = new System.Windows.Controls.ComboBoxItem { Content = value }; Refresh.Items.Add(item); }
        Refresh.SelectedItem = item; monitor.Interval = TimeSpan.FromSeconds(settings.MonitorSeconds);
    }
    private void ShowSettings(object sender, RoutedEventArgs e)
    {
        if (scan is not null) return;
        var window = new SettingsWindow(settings) { Owner = this };
        if (window.ShowDialog() != true || window.Result is null) return;
        settings = window.Result; ApplyMonitorInterval();
        try { settings.SavePreferences(); Footer.Text = "Settings applied. New scans use the login profiles. Custom passwords are session-only."; }
        catch (Exception ex) { Footer.Text = "Settings active for this session; preferences could not be saved: " + ex.Message; }
    }
    private void RefreshChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Parses the item text by stripping the trailing "s", so "30s" gives 30; text that does
        // not parse changes nothing.
        if (monitor is not null && Refresh.SelectedItem is System.Windows.Controls.ComboBoxItem item && int.TryParse(item.Content.ToString()!.TrimEnd('s'), out int seconds))
        {
            monitor.Interval = TimeSpan.FromSeconds(seconds);
            // Saving is best effort here; a failure leaves the new interval active for this
            // session only.
            if (IsLoaded) { settings.MonitorSeconds = seconds; try { settings.SavePreferences(); } catch { } }
        }
    }
    private void ShowNotifications(object sender, RoutedEventArgs e) => new NotificationsWindow { Owner = this }.ShowDialog();
    private void LanguageChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (LanguagePicker?.SelectedValue is not string code) return;
        LanguageService.Apply(code, true);
        // Layout direction comes from the culture's text info, so a right-to-left language mirrors
        // the window.
        FlowDirection = CultureInfo.GetCultureInfo(code).TextInfo.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        if (Footer is not null) Footer.Text = LanguageService.HasPack(code) ? "Language applied. Original miner evidence is available separately." : "English fallback is active for this locale.";
    }
    private void SearchChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (MinersGrid is null) return;
        string q = Search.Text.Trim();
        // An empty query matches every miner because Contains with an empty string is true;
        // otherwise any of the six fields may match, ignoring case.
        CollectionViewSource.GetDefaultView(Miners).Filter = o => o is Miner m && new[] { m.Ip, m.Name, m.Model, m.Worker, m.Serial, m.Mac }.Any(v => v.Contains(q, StringComparison.OrdinalIgnoreCase));
    }
    private void SelectAllVisible(object sender, RoutedEventArgs e)
    {
        bool value = ((System.Windows.Controls.CheckBox)sender).IsChecked == true;
        // Acts only on rows that pass the current filter, and only ASIC rows can become selected.
        foreach (Miner miner in MinersGrid.Items.Cast<Miner>()) miner.Selected = value && miner.IsAsic;
    }
    private void ChooseColumns(object sender, RoutedEventArgs e)
    {
        var menu = new System.Windows.Controls.ContextMenu();
        // The menu is rebuilt on each click from the live column visibility; columns without a
        // header are left out.
        foreach (var column in MinersGrid.Columns.Where(c => c.Header is not null))
        {
            var item = new System.Windows.Controls.MenuItem { Header = AppLocalizer.T(column.Header.ToString()!), IsCheckable = true, IsChecked = column.Visibility == Visibility.Visible, StaysOpenOnClick = true };
            item.Click += (_, _) => column.Visibility = item.IsChecked ? Visibility.Visible : Visibility.Collapsed;
            menu.Items.Add(item);
        }
        menu.PlacementTarget = (System.Windows.Controls.Button)sender; menu.IsOpen = true;
    }

    private void EditRanges(object sender, RoutedEventArgs e)
    {
        if (scan is not null) return;
        // Typed range text is adopted first so the manager window starts from what the user
        // entered.
        AdoptTypedRanges();
        var window = new RangeManagerWindow(rangeEntries, ApplyRangeEntries) { Owner = this };
        if (window.ShowDialog() == true && window.Result is not null) { ApplyRangeEntries(window.Entries.ToList()); Footer.Text = "Only checked ranges will be scanned together when you click Scan all."; }
    }
    private async void ShowIpFinder(object sender, RoutedEventArgs e)
    {
        // If an IP finder is already open it is brought forward and no second one is made.
        if (this.ActivateTool<IpFinderWindow>()) return;
        await OpenToolAsync(new IpFinderWindow(ip => {
            // Results arriving during a scan are ignored so the running scan's ranges are not
            // replaced.
            if (scan is null) { RangeInput.Text = ip; Footer.Text = "IP Report received: " + ip + ". Click Scan all to read this miner."; }
        }));
    }
    private async void OpenDashboard(object sender, RoutedEventArgs e)
    {
        var targets = DashboardSelection.Targets(Miners, MinersGrid.SelectedItems.Cast<Miner>());
        if (targets.Count == 0) { Footer.Text = "Select the miners whose dashboards you want to open."; return; }
        // Asks for confirmation only above ten dashboards, since each opens a separate browser
        // request.
        if (targets.Count > 10 && LocalizedMessageBox.Show(this, $"Open {targets.Count} miner dashboards in your browser? Each address opens separately.", "Open miner dashboards", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        int opened = 0; List<string> failures = new();
        foreach (var m in targets)
        {
            try
            {
                // WhatsMiner dashboards are opened over https; every other device type uses http.
                string scheme = m.DeviceType == "WhatsMiner" ? "https" : "http";
                Process.Start(new ProcessStartInfo(scheme + "://" + m.Ip + "/") { UseShellExecute = true });
                opened++;
            }
            catch { failures.Add(m.Ip); }
            // A 100 ms pause between launches; failed addresses are collected and listed in the
            // footer instead of stopping the loop.
            await Task.Delay(100);
        }
        Footer.Text = $"Requested {opened} of {targets.Count} dashboards in your default browser." + (failures.Count > 0 ? " Could not open: " + string.Join(", ", failures) : "");
    }
    private void OpenMinerDashboard(Miner m)
    {
        try
        {
            string scheme = m.DeviceType == "WhatsMiner" ? "https" : "http";
            Process.Start(new ProcessStartInfo(scheme + "://" + m.Ip + "/") { UseShellExecute = true });
        }
        catch (Exception exception) { Footer.Text = "Could not open browser: " + exception.Message; }
    }
    private void MinerDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        DependencyObject? dependency = e.OriginalSource as DependencyObject;
        // Walks up from the clicked element to its cell, using the visual parent for visuals and
        // the logical parent for other content.
        while (dependency is not null && dependency is not System.Windows.Controls.DataGridCell)
            dependency = dependency is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(dependency)
                : LogicalTreeHelper.GetParent(dependency);
        if (dependency is not System.Windows.Controls.DataGridCell cell || cell.DataContext is not Miner miner) return;
        // Only a double-click in the column bound to Ip opens the dashboard; other cells keep
        // their normal behaviour.
        if (cell.Column is not System.Windows.Controls.DataGridBoundColumn bound || bound.Binding is not Binding binding || binding.Path.Path != "Ip") return;
        e.Handled = true;
        OpenMinerDashboard(miner);
    }

    private void SortMiners(object sender, System.Windows.Controls.DataGridSortingEventArgs e)
    {
        e.Handled = true;
        // Ascending turns to descending; unsorted or descending turns to ascending.
        System.ComponentModel.ListSortDirection direction = e.Column.SortDirection == System.ComponentModel.ListSortDirection.Ascending
            ? System.ComponentModel.ListSortDirection.Descending
            : System.ComponentModel.ListSortDirection.Ascending;
        // Clears every arrow first so only the clicked column shows a sort direction.
        foreach (var column in MinersGrid.Columns) column.SortDirection = null;
        e.Column.SortDirection = direction;
        string? propertyName = e.Column.SortMemberPath;
        // A custom comparer replaces the default sort when the view is a ListCollectionView;
        // otherwise only the arrow changes.
        if (CollectionViewSource.GetDefaultView(Miners) is System.Windows.Data.ListCollectionView view)
            view.CustomSort = new DeviceComparer(propertyName, direction);
    }
}
