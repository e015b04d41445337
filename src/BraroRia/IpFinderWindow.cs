/*
 * Builds a WPF window that collects miner IP reports and shows them in a grid, newest first.
 * Reports come from two paths: a UDP listener started with the Start button, and a manual lookup
 * of a typed IP. Both paths pass each report through AddReport. AddReport drops reports from
 * brands other than the selected one and replaces earlier rows for the same device. When a
 * listened report has no MAC, a background resolver fills it in later. The caller's callback
 * receives the chosen IP. Two cancellation sources, one per listening session and one for the
 * window's lifetime, stop the pending work when the user stops listening or closes the window.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using BraroRia.Networking;

namespace BraroRia;

public sealed class IpFinderWindow : Window
{
    /// <summary>
    /// Bound to the grid; AddReport inserts at index 0, so the newest report is shown at the top.
    /// </summary>
    private readonly ObservableCollection<IpReport> reports = [];
    private readonly TextBlock state = new() { Text = "Ready. Start listening, then press the miner’s physical IP Report button.", TextWrapping = TextWrapping.Wrap, Margin = new(4, 12, 4, 8) };
    private readonly Button start = new() { Padding = new(12, 8, 12, 8), Margin = new(4) };
    /// <summary>
    /// Filter used by AddReport. The fallback string in the SelectionChanged handler matches this
    /// initial value.
    /// </summary>
    private string selectedBrand = "Auto — all supported miners";
    /// <summary>
    /// Non-null only while a listening session runs. Listen uses it as a re-entry guard, and the
    /// Stop button and Closed handler cancel it.
    /// </summary>
    private CancellationTokenSource? listener;
    /// <summary>
    /// Cancelled only when the window closes; it is the token that ManualLookup passes to the
    /// lookup.
    /// </summary>
    private readonly CancellationTokenSource windowLife = new();
    private readonly TextBox manualIp = new() { Width = 165, Margin = new(4), Padding = new(7), ToolTip = "Enter a known IP to identify the device and resolve its MAC without pressing a button" };

    public IpFinderWindow(Action<string> useIp)
    {
        Title = Localization.LanguageService.Text("IpFinder"); Width = 850; Height = 620; MinWidth = 650; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; Background = Brushes.White;
        DockPanel root = new() { Margin = new(20), Background = Background };
        Content = root;

        StackPanel top = new() { }; DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);
        TextBlock title = new() { FontSize = 24, FontWeight = FontWeights.SemiBold }; title.SetResourceReference(TextBlock.TextProperty, "IpFinder");
        top.Children.Add(title);
        top.Children.Add(new TextBlock { Text = "1. Start listening here.  2. Press IP Report on Antminer/IceRiver, IPFOUND on WhatsMiner, or IP on Goldshell/iBeLink.\nThe PC and miner must share the broadcast network. Ports: Antminer UDP 14235; IceRiver UDP 11503; WhatsMiner UDP 8888; iBeLink UDP 6667; Goldshell UDP 1314. IceRiver may report only its IP; MAC is resolved from the local network when possible. Manual IP + MAC lookup is also available. iPollo physical reporting remains unverified.", TextWrapping = TextWrapping.Wrap, Margin = new(4, 10, 4, 4) });
        ComboBox brand = new() { ItemsSource = IpFinderBrands.Names, SelectedIndex = 0, MinWidth = 230, Margin = new(4), Padding = new(8), ToolTip = "Choose which miner brand to find" };
        top.Children.Add(new TextBlock { Text = "Miner brand", Margin = new(4, 8, 4, 0) });
        top.Children.Add(brand);
        TextBlock instructions = new() { Text = IpFinderBrands.Instructions(selectedBrand), TextWrapping = TextWrapping.Wrap, Margin = new(4) };
        top.Children.Add(instructions);
        // Clearing the rows means no report accepted under the previous brand filter stays
        // visible.
        brand.SelectionChanged += (_, _) => { selectedBrand = brand.SelectedItem as string ?? "Auto — all supported miners"; reports.Clear(); instructions.Text = IpFinderBrands.Instructions(selectedBrand); };
        top.Children.Add(state);

        StackPanel buttons = new() { Orientation = Orientation.Horizontal }; top.Children.Add(buttons);
        start.SetResourceReference(ContentProperty, "StartListening"); start.Click += async (_, _) => await Listen(); buttons.Children.Add(start);
        Button stop = new() { Padding = new(12, 8, 12, 8), Margin = new(4) }; stop.SetResourceReference(ContentProperty, "StopListening"); stop.Click += (_, _) => listener?.Cancel(); buttons.Children.Add(stop);

        StackPanel lookupPanel = new() { Orientation = Orientation.Horizontal, Margin = new(0, 6, 0, 8) };
        lookupPanel.Children.Add(new TextBlock { Text = "Manual IP", VerticalAlignment = VerticalAlignment.Center, Margin = new(4) });
        lookupPanel.Children.Add(manualIp);
        Button lookup = new() { Content = "Look up IP + MAC", Margin = new(4), Padding = new(10, 6, 10, 6) };
        lookupPanel.Children.Add(lookup);
        top.Children.Add(lookupPanel);
        lookup.Click += async (_, _) => await ManualLookup(lookup);

        DataGrid grid = new() { ItemsSource = reports, AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, FlowDirection = FlowDirection.LeftToRight };
        // Only the IP and MAC headers are localized; the other headers are shown as literal text.
        foreach (var column in new[] { ("IP", "Ip"), ("MAC", "Mac"), ("Miner type", "Brand"), ("Sender", "Sender"), ("Received", "Received") })
            grid.Columns.Add(new DataGridTextColumn { Header = column.Item1 is "IP" or "MAC" ? Localization.LanguageService.Text(column.Item1) : column.Item1, Binding = new Binding(column.Item2), Width = new(1, DataGridLengthUnitType.Star) });
        StackPanel bottom = new() { Orientation = Orientation.Horizontal }; DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
        Button use = new() { Padding = new(12, 8, 12, 8), Margin = new(4) }; use.SetResourceReference(ContentProperty, "UseIP");
        // Hands only the IP to the caller, then closes the window, which also cancels any active
        // listening.
        use.Click += (_, _) => { if (grid.SelectedItem is IpReport report) { useIp(report.Ip); Close(); } }; bottom.Children.Add(use);
        Button copy = new() { Content = "Copy IP + MAC", Padding = new(12, 8, 12, 8), Margin = new(4) };
        // IP and MAC are tab-separated. A clipboard failure is shown in the status line instead of
        // being thrown.
        copy.Click += (_, _) => { if (grid.SelectedItem is IpReport report) { try { Clipboard.SetText($"{report.Ip}\t{report.Mac}"); } catch (Exception ex) { state.Text = ex.Message; } } };
        bottom.Children.Add(copy);
        root.Children.Add(grid); Closed += (_, _) => { listener?.Cancel(); windowLife.Cancel(); };
    }

    /// <summary>
    /// Skips work once dispatcher shutdown has begun. It swallows a cancellation only in that case,
    /// so other cancellations still propagate.
    /// </summary>
    private async Task Ui(Action update)
    {
        if (Dispatcher.HasShutdownStarted) return;
        try { await Dispatcher.InvokeAsync(update); }
        catch (TaskCanceledException) when (Dispatcher.HasShutdownStarted) { }
    }

    /// <summary>
    /// Because of ConfigureAwait(false), the code after the lookup may run off the UI thread. For
    /// that reason every control update after the await goes through Ui, and each checks IsLoaded
    /// in case the window has closed.
    /// </summary>
    private async Task ManualLookup(Button lookup)
    {
        string ipAddress = manualIp.Text;
        lookup.IsEnabled = false; state.Text = "Looking up IP and MAC…";
        try
        {
            IpReport? report = await IpFinderLookup.FindAsync(ipAddress, windowLife.Token).ConfigureAwait(false);
            await Ui(() => { if (!IsLoaded) return; if (report is null) state.Text = "No responding device or local MAC found at this IP."; else AddReport(report); });
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { await Ui(() => { if (IsLoaded) state.Text = ex.Message; }); }
        finally { await Ui(() => lookup.IsEnabled = true); }
    }

    private async Task Listen()
    {
        // A second Start click during a session returns immediately.
        if (listener is not null) return;
        listener = new(); start.IsEnabled = false;
        try
        {
            // Callbacks may arrive on background threads, so they marshal to the UI with
            // Dispatcher.Invoke. A report whose MAC is the "—" placeholder starts a MAC resolution
            // that is not awaited.
            await IpReportListener.ListenAllAsync(r => { Dispatcher.Invoke(() => AddReport(r)); if (r.Mac == "—") _ = ResolveMac(r); }, listener.Token,
                (ports, errors) => { Dispatcher.Invoke(() => state.Text = $"Listening on UDP {string.Join(", ", ports)}. Press the miner’s IP Report button now." + (errors.Count > 0 ? " Some ports unavailable: " + string.Join("; ", errors) : "")); });
        }
        catch (OperationCanceledException) { state.Text = "Listening stopped."; }
        catch (Exception ex) { state.Text = "Could not listen: " + ex.Message + " Check whether another IP Reporter tool is open."; }
        finally { listener.Dispose(); listener = null; start.IsEnabled = true; }
    }

    private void AddReport(IpReport report)
    {
        if (!IsLoaded) return;
        if (!IpFinderBrands.Matches(selectedBrand, report.Brand))
        {
            state.Text = $"Ignoring {report.Brand} report while {selectedBrand} is selected.";
            return;
        }

        IpReport? existing = reports.FirstOrDefault(p => p.Ip == report.Ip || (report.Mac != "—" && p.Mac == report.Mac));
        if (existing is not null) reports.Remove(existing);
        reports.Insert(0, report);
        state.Text = $"Received {report.Brand} IP {report.Ip} • MAC {report.Mac}";
    }

    private async Task ResolveMac(IpReport report)
    {
        try
        {
            // The resolver call runs on the thread pool so it does not block the UI thread.
            string mac = await Task.Run(() => LocalMacResolver.Resolve(report.Ip)).ConfigureAwait(false);
            if (mac == "—") return;
            await Dispatcher.InvokeAsync(() =>
            {
                if (!IsLoaded) return;
                int index = reports.IndexOf(report);
                // Skips the update when the row is gone, for example after a brand change cleared
                // the list or a newer report replaced it.
                if (index < 0) return;
                // Replacing the element, not changing it in place, raises the collection change
                // that refreshes the grid row.
                reports[index] = report with { Mac = mac };
                // The status line changes only while a session is still active. Once listening
                // stops, it keeps the "Listening stopped." text.
                if (listener is { IsCancellationRequested: false })
                    state.Text = $"Received {report.Brand} IP {report.Ip} • MAC {mac} (local network)";
            });
        }
        catch { }
    }
}
