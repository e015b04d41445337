/*
 * Runs the main window's lifecycle: a terms-and-privacy gate and a one-time introduction at load,
 * a help window, tracking of modeless tool windows, a guard on closing, update checks and
 * teardown. WindowLoaded calls VerifyPolicyAcceptance first, and the policyAccepted result it
 * stores decides whether CheckForUpdates contacts the update service. The openTools dictionary
 * maps each tool window type to its live instance: OpenToolAsync adds an entry, its own close
 * removes it, and ActivateTool brings an existing one to the front. GuardToolShutdown reads
 * openTools and factoryResetRunning to refuse closing while work is still in flight.
 */
using BraroRia.Core;
using BraroRia.Localization;
using BraroRia.Miners;
using BraroRia.Networking;
using BraroRia.Storage;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;

namespace BraroRia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds a new, unshown help window on each call, owned by and centred on this window.
    /// </summary>
    private Window BuildSupportWindow()
    {
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = "BraroRia", FontSize = 25 });
        // ToString(3) keeps the first three version parts; if the assembly has no version, the
        // null-conditional leaves the text after "Version: " empty.
        panel.Children.Add(new TextBlock { Text = "Website: https://vendor-site.example/\nSupport: support@vendor-site.example\nVersion: " + typeof(MainWindow).Assembly.GetName().Version?.ToString(3), Margin = new Thickness(0, 16, 0, 18) });
        var manual = new Button { Content = "User manual", Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 10) };
        manual.Click += ShowUserManual;
        panel.Children.Add(manual);
        var replay = new Button { Content = "Replay introduction", Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 10) };
        // The introduction is opened as a tracked modeless tool, so it is registered in openTools
        // under its type until it closes.
        replay.Click += async (_, _) =>
        {
            var intro = new IntroductionWindow { Owner = this };
            await OpenToolAsync(intro);
        };
        panel.Children.Add(replay);
        foreach (var (label, url) in new[] { ("Open website", "https://vendor-site.example/"), ("Email support", "mailto:support@vendor-site.example"), ("Privacy policy online", "https://vendor-site.example/privacy.html") })
        {
            var button = new Button { Content = label, Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 8) };
            // UseShellExecute hands the http or mailto target to the system's default handler
            // instead of trying to run it as an executable.
            button.Click += (_, _) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            panel.Children.Add(button);
        }
        var policyManual = new Button { Content = "Read included terms & privacy", Padding = new Thickness(12, 8, 12, 8) };
        // Read-only mode only shows the texts, and its result is discarded.
        policyManual.Click += (_, _) => _ = ShowPolicies(false);
        panel.Children.Add(policyManual);
        panel.Children.Add(new TextBlock { Text = "Include the app version, miner model and firmware in support requests. Never send passwords or private keys. The app does not automatically upload miner readings or send support messages.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 20, 0, 0) });
        return new Window { Title = "BraroRia — Help & About", Content = panel, Width = 620, Height = 590, Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
    }

    /// <summary>
    /// Returns false only when the terms are not yet accepted and the user leaves the policy dialog
    /// without accepting; the window is then closed. Otherwise it shows the introduction once and
    /// returns true.
    /// </summary>
    private bool VerifyPolicyAcceptance()
    {
        var accepted = false;
        // The acceptance file holds the version followed by a timestamp, so only its first line is
        // compared; a different PolicyVersion or any read error counts as not accepted.
        try { accepted = File.Exists(PolicyAcceptancePath) && File.ReadAllLines(PolicyAcceptancePath).FirstOrDefault() == PolicyVersion; }
        catch { }
        if (!accepted && !ShowPolicies(true)) { Close(); return false; }
        var introduction = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(PolicyAcceptancePath)!, "introduction.txt");
        try
        {
            // A missing or unreadable marker, or content other than this exact string, causes the
            // introduction to be shown.
            if (File.Exists(introduction) && File.ReadAllText(introduction) == "1.2.0")
                return true;
        }
        catch { }
        // Modal, so the marker is written only after the introduction is closed.
        new IntroductionWindow { Owner = this }.ShowDialog();
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(introduction)!);
            // Write failures are swallowed, which means the introduction simply appears again on
            // the next load.
            File.WriteAllText(introduction, "1.2.0");
        }
        catch { }
        return true;
    }

    /// <summary>
    /// Modal dialog that returns true only after Accept wrote the acceptance file. Closing it any
    /// other way, or calling it with firstRun false, returns false.
    /// </summary>
    private bool ShowPolicies(bool firstRun)
    {
        var accepted = false;
        // Both policy files must exist under the app folder; if either is missing, Accept can
        // never be enabled, so first-run acceptance cannot complete.
        var available = File.Exists(System.IO.Path.Combine(AppContext.BaseDirectory, "Policies", "TERMS.txt")) && File.Exists(System.IO.Path.Combine(AppContext.BaseDirectory, "Policies", "PRIVACY.txt"));
        var window = new Window { Title = "BraroRia — Terms & privacy", Width = 800, Height = 650, Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var panel = new DockPanel { Margin = new Thickness(20) };
        window.Content = panel;
        var title = new TextBlock { Text = firstRun ? "Your all-in-one ASIC mining platform" : "Authorized miner management", FontSize = 24, Margin = new Thickness(0, 0, 0, 16) };
        DockPanel.SetDock(title, Dock.Top);
        panel.Children.Add(title);
        var actions = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        DockPanel.SetDock(actions, Dock.Bottom);
        panel.Children.Add(actions);
        if (firstRun)
        {
            var confirm = new CheckBox { Content = "I accept the terms, have read the privacy notice and will use the app only with authorization.", Margin = new Thickness(0, 0, 0, 12) };
            actions.Children.Add(confirm);
            var accept = new Button { Content = "Accept & continue", Padding = new Thickness(15, 8, 15, 8), IsEnabled = false };
            confirm.Checked += (_, _) => accept.IsEnabled = available;
            confirm.Unchecked += (_, _) => accept.IsEnabled = false;
            accept.Click += (_, _) =>
            {
                try
                {
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PolicyAcceptancePath)!);
                    // Writes the version line read back by VerifyPolicyAcceptance, then the UTC
                    // time in round-trip "O" format.
                    File.WriteAllText(PolicyAcceptancePath, PolicyVersion + "\n" + DateTimeOffset.UtcNow.ToString("O"));
                    accepted = true; window.Close();
                }
                catch (Exception ex) { LocalizedMessageBox.Show(window, ex.Message, "Could not save acceptance", MessageBoxButton.OK, MessageBoxImage.None); }
            };
            actions.Children.Add(accept);
        }
        else
        {
            var close = new Button { Content = "Close", Padding = new Thickness(15, 8, 15, 8) };
            close.Click += (_, _) => window.Close();
            actions.Children.Add(close);
        }
        var tabs = new TabControl();
        foreach (var (header, file) in new[] { ("Terms of use", "TERMS.txt"), ("Privacy notice", "PRIVACY.txt") })
        {
            var tab = new TabItem { Header = header };
            tab.Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = new TextBlock { Text = Policy(file), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12), FontSize = 14 } };
            tabs.Items.Add(tab);
        }
        panel.Children.Add(tabs);
        // Blocks until closed; the accept handler sets the captured accepted local before closing.
        window.ShowDialog();
        return accepted;
    }

    /// <summary>
    /// Returns true when an instance of T is already open and has been restored and focused. A
    /// registered but hidden instance is dropped, and false tells the caller to open a new one.
    /// </summary>
    private bool ActivateTool<T>() where T : Window
    {
        if (!openTools.TryGetValue(typeof(T), out var tool))
            return false;
        if (!tool.IsVisible)
        {
            openTools.Remove(typeof(T));
            return false;
        }
        if (tool.WindowState == WindowState.Minimized)
            tool.WindowState = WindowState.Normal;
        tool.Activate();
        return true;
    }

    internal static Task ShowToolAsync(Window owner, Window tool)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // Closed event handler.
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        tool.Owner = owner;
        // The task completes when the modeless tool closes, not when Show returns.
        tool.Closed += (_, _) => closed.TrySetResult();
        tool.Show();
        return closed.Task;
    }

    private async Task OpenToolAsync(Window tool)
    {
        var type = tool.GetType();
        // Registered under its runtime type, so a new window of the same type replaces the entry.
        openTools[type] = tool;
        try { await ShowToolAsync(this, tool); }
        finally { if (openTools.GetValueOrDefault(type) == tool) openTools.Remove(type); }
    }

    /// <summary>
    /// Closing handler: it cancels the close while a reset runs or any open pool editor has pending
    /// work. Those editors are asked to stop, and the user must close again once they finish.
    /// </summary>
    private void GuardToolShutdown(object? sender, CancelEventArgs e)
    {
        if (factoryResetRunning)
        {
            e.Cancel = true;
            Footer.Text = "Wait for the reset or restoration request to finish before closing.";
            return;
        }
        var poolWindows = openTools.Values.OfType<PoolEditorWindow>().Where(w => w.HasPendingWork).ToList();
        if (poolWindows.Count == 0)
            return;
        e.Cancel = true;
        foreach (var window in poolWindows)
            window.RequestStop();
        Footer.Text = "Stopping queued pool changes. Wait for active requests to finish, then close the app. Check unverified miners before retrying.";
    }

    /// <summary>
    /// Each brand resolves to the credential stored for its brand key in settings; the key string,
    /// not the method name, selects the entry.
    /// </summary>
    private NetworkCredential Antminer(string ip) => settings.ForBrand("Antminer");
    private NetworkCredential Goldshell(string ip) => settings.ForBrand("Goldshell");
    private NetworkCredential IceRiver(string ip) => settings.ForBrand("IceRiver");
    private NetworkCredential Whatsminer(string ip) => settings.ForBrand("WhatsMiner");
    private NetworkCredential IPollo(string ip) => settings.ForBrand("iPollo");
    private NetworkCredential IBeLink(string ip) => settings.ForBrand("iBeLink");

    private async void WindowLoaded(object sender, RoutedEventArgs e)
    {
        // Stored so that later timer-driven update checks stay disabled until acceptance.
        policyAccepted = VerifyPolicyAcceptance();
        if (!policyAccepted)
            return;
        await AppServices.UpdateService.Current.CheckAsync();
    }

    private void UpdateNotificationBadge()
    {
        // Marshalled through the dispatcher so it can be called from non-UI threads; the dot
        // appears when there are unread notices or a newer release for this platform and installed
        // version.
        Dispatcher.InvokeAsync(() => NotificationsButton.Content = AppServices.UpdateService.Current.HasUnreadNotices || AppServices.UpdateService.Current.NewRelease(NotificationsWindow.PlatformKey, NotificationsWindow.InstalledVersion) is not null ? "Notifications •" : "Notifications");
    }

    private async void CheckForUpdates(object? sender, EventArgs e)
    {
        // No update request is made before the terms have been accepted.
        if (policyAccepted)
            await AppServices.UpdateService.Current.CheckAsync();
    }

    private async void RefreshTick(object? sender, EventArgs e)
    {
        await RefreshAll();
    }

    private void UpdateSelection(object? sender, EventArgs e)
    {
        // Example: with 10 rows, 7 of them ASIC and 3 selected, this shows "3 selected · 7 miners
        // · 3 other IPs".
        SelectionText.Text = $"{Miners.Count(m => m.Selected)} selected · {Miners.Count(m => m.IsAsic):N0} miners · {Miners.Count(m => !m.IsAsic):N0} other IPs";
    }

    private void WindowClosed(object? sender, EventArgs e)
    {
        // The shared lifetime token is cancelled first, then the scan and refresh sources, which
        // are null if never started, before the timers stop and resources are disposed.
        lifetime.Cancel();
        scan?.Cancel();
        refresh?.Cancel();
        monitor.Stop();
        counters.Stop();
        initialReadings?.Dispose();
        adapter.Dispose();
    }

    private async Task<Miner?> FindSingle(string ip, int milliseconds, bool retry, CancellationToken ct)
        => await deviceDiscovery.DiscoverAsync(ip, milliseconds, retry, ct);

    private string ShowScanSaveWarning()
        => RecoverySummary.Text = "Some miner data could not be saved. Check device storage and scan again.";

    private async Task EnrichSingle(Miner row, CancellationToken ct)
    {
        await adapter.EnrichAsync(row, ct);
        // When enrichment leaves the "—" placeholder, the MAC is looked up locally on the thread
        // pool, keeping the synchronous resolver off the UI thread.
        if (row.Mac == "—")
            row.Mac = await Task.Run(() => LocalMacResolver.Resolve(row.Ip), ct);
    }

    /// <summary>
    /// Display row for a saved profile. Connection is computed once against the Miners passed in,
    /// so State and CurrentIp do not change until the row is rebuilt.
    /// </summary>
    private sealed class SavedProfileRow
    {
        public SavedProfileRow(SavedProfileEntry entry, IEnumerable<Miner> miners)
        {
            Entry = entry;
            Connection = SavedProfileConnection.From(entry, miners, DateTimeOffset.Now);
        }

        public SavedProfileEntry Entry { get; }
        public PoolRecoveryBackup Profile => Entry.Backup;
        public string Mac => Entry.Mac;
        public string Model => Entry.Model;
        public string Ip => Entry.PreviousIp;
        public string Saved => Entry.SavedAt.ToLocalTime().ToString("g");
        public SavedProfileConnection Connection { get; }
        public string State => Connection.State;
        public string CurrentIp => Connection.CurrentIp;
        public string Kind => Profile is not null ? "Pools & workers ready" : "Scan data only";
    }

    /// <summary>
    /// Computes a new connection from the current Miners instead of the row's cached one; a row
    /// without a backup always counts as offline.
    /// </summary>
    private bool SavedProfileOffline(SavedProfileRow r) => r.Profile is null || !SavedProfileConnection.From(r.Entry, Miners, DateTimeOffset.Now).Online;
    private Miner? SavedProfileMiner(SavedProfileRow r) => SavedProfileConnection.From(r.Entry, Miners, DateTimeOffset.Now).Miner;

    /// <summary>
    /// Display row for a pool recovery candidate; Selected is the only mutable field and holds the
    /// user's choice.
    /// </summary>
    private sealed class RecoveryRow
    {
        public RecoveryRow(PoolRecoveryCandidate candidate) => Candidate = candidate;
        public bool Selected { get; set; }
        public PoolRecoveryCandidate Candidate { get; }
        public string Ip => Candidate.Miner.Ip;
        public string Mac => Candidate.Miner.Mac;
        public string Model => Candidate.Miner.Model;
        public string Saved => Candidate.Backup.SavedAt.ToLocalTime().ToString("g");
    }
}
