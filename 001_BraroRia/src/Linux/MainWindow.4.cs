using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

using BraroRia.Core;
using BraroRia.Mobile.Core;
using BraroRia.Miners.Antminer;
using BraroRia.Networking;
using System.Net;
using System.Runtime.InteropServices;

namespace BraroRia.Linux;

public sealed partial class MainWindow : LocalizedWindow
{
    private async void ApplyRange() { try { RangeSelection(input.Text?.Trim() ?? ""); input.Text = ""; } catch (Exception ex) { await Message("Range", ex.Message); } }
    private void RangeSelection(string expression)
    {
        // Expand is called only to validate. A bad expression throws before preferences change,
        // and ApplyRange then keeps the typed text.
        IpRangeSelection.Expand(expression);
        // Re-adding an existing expression moves it to the top, enabled, instead of duplicating
        // it.
        preferences.Ranges.RemoveAll(r => r.Expression == expression);
        preferences.Ranges.Insert(0, new RangeSelection(expression, true));
        // Only the 128 most recent ranges are kept.
        preferences.Ranges = preferences.Ranges.Take(128).ToList();
        SaveRanges(); RefreshRanges();
    }
    private Control RangeRow(RangeSelection item) { var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 }; var tick = new CheckBox { IsChecked = item.Enabled }; tick.IsCheckedChanged += (_,_) => { var i = preferences.Ranges.IndexOf(item); if (i >= 0) preferences.Ranges[i] = item with { Enabled = tick.IsChecked == true }; SaveRanges(); }; var remove = new Button { Content = "Remove" }; remove.Click += (_,_) => { preferences.Ranges.Remove(item); SaveRanges(); RefreshRanges(); }; row.Children.Add(tick); row.Children.Add(new TextBlock { Text = item.Expression, Width = 500 }); row.Children.Add(remove); return Card(settings, row); }
    private void SaveLogin()
    {
        var b = brand.SelectedItem as string; if (b is null) return;
        // When no login is stored for this brand and target, both fields are cleared.
        var c = session.LoginFor(b, target.Text ?? ""); user.Text = c?.UserName; pass.Text = c?.Password;
    }
    private void LoginBrandChanged(object? sender, SelectionChangedEventArgs e) => SaveLogin();
    private async Task SaveLoginCoreAsync()
    {
        try
        {
            var b = brand.SelectedItem as string ?? throw new ArgumentException("Select a brand.");
            if (string.IsNullOrWhiteSpace(user.Text)) throw new ArgumentException("Enter a username.");
            var credential = new NetworkCredential(user.Text, pass.Text ?? "");
            var ip = target.Text?.Trim() ?? "";
            // Parse only validates the address. A brand and IP pair holds at most one override,
            // and an empty IP sets the brand-wide login instead.
            if (ip.Length > 0) { IpRange.Parse(ip); session.LoginOverrides.RemoveAll(p => p.Brand == b && p.Ip == ip); session.LoginOverrides.Add(new(b, ip, credential)); }
            else session.Logins[b] = credential;
            await Message("Login saved", "Miner login is active for this session only.");
        }
        catch (Exception ex) { await Message("Login", ex.Message); }
    }
    private async Task SaveSettingsAsync()
    {
        try
        {
            // Both fields are checked before anything is assigned, so a bad value saves neither.
            if (!int.TryParse(parallel.Text, out var value) || value is < 1 or > 128 || !int.TryParse(seconds.Text, out var interval) || interval is < 5 or > 300)
            {
                await Message("Settings", "Use concurrency 1–128 and interval 5–300 seconds.");
                return;
            }
            // The session gets the new concurrency as well, so it takes effect without a restart.
            preferences.Concurrency = value; preferences.MonitorSeconds = interval; session.Concurrency = value; preferences.Save();
            await Message("Saved", "Network preferences saved.");
        }
        catch (Exception ex) { await Message("Settings", ex.Message); }
    }
    private void OpenWebsite() => Open("https://vendor.example/");
    private void OpenSupport() => Open("mailto:support@vendor.example");
    private void FinderBrandChanged(object? sender, SelectionChangedEventArgs e)
    {
        selectedBrand = finderBrand.SelectedItem as string ?? "Auto — all supported miners";
        instructions.Text = IpFinderBrands.Instructions(selectedBrand);
        output.Children.Clear();
        // Resetting the filter lets reports suppressed under the old brand show again.
        filter = new ReportBurstFilter();
    }
    private async Task ToggleFinderAsync()
    {
        // A second click only cancels. The running call's finally block resets the state.
        if (listener is not null) { listener.Cancel(); return; }
        listener = new CancellationTokenSource();
        // A fresh filter keeps earlier bursts from hiding reports in this run.
        filter = new ReportBurstFilter();
        toggle.Content = "Stop IP Finder";
        reportsStop = listener;
        try
        {
            await IpReportListener.ListenAllAsync(r =>
            {
                // Reports are filtered where they arrive, and only accepted ones are posted to the
                // UI thread.
                if (!IpFinderBrands.Matches(selectedBrand, r.Brand) || !filter.Accept(r.Brand, r.Ip, r.Mac, r.Received)) return;
                Dispatcher.UIThread.Post(() =>
                {
                    output.Children.Insert(0, Text($"{r.Brand} · {r.Ip} · MAC {r.Mac} · {r.Received:HH:mm:ss}"));
                    // The newest 100 lines are kept, and the oldest drops off the bottom.
                    if (output.Children.Count > 100) output.Children.RemoveAt(output.Children.Count - 1);
                });
            }, listener.Token, (ports, errors) => Dispatcher.UIThread.Post(() => state.Text = $"Listening on {ports.Count} ports. " + string.Join("; ", errors)), null);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { state.Text = ex.Message; }
        finally
        {
            // This runs after a stop or an error, so the next click starts a new listener.
            listener.Dispose();
            listener = null;
            reportsStop = null;
            toggle.Content = "Start IP Finder";
        }
    }
    private async void FinderToggleClicked(object? sender, RoutedEventArgs e) { await ToggleFinderAsync(); }
    private void FinderClosing(object? sender, WindowClosingEventArgs e) => listener?.Cancel();
    private async Task LookupManualAsync()
    {
        Miner? miner = null;
        try
        {
            var ip = manual.Text?.Trim() ?? "";
            // A malformed address throws here, before any request is made.
            IpRange.Parse(ip);
            // The whole lookup, details included, is limited to 20 seconds.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            TextBlock reading = Text("Looking up " + ip + "…");
            output.Children.Insert(0, reading);
            miner = await session.LookupAsync(ip, timeout.Token, found => Dispatcher.UIThread.Post(() => reading.Text = $"{found.Ip} · {found.Model} · MAC {found.Mac} · reading details…"));
            reading.Text = IpFinderBrands.Matches(selectedBrand, miner.DeviceType) ? $"{miner.Ip} · {miner.Model} · MAC {miner.Mac}" : $"This IP identifies as {miner.DeviceType}; select that brand or Auto.";
        }
        catch (Exception ex) { await Message("Lookup", ex.Message); }
    }
    private string WorkerAt(int index, int first, int width) => PoolConfigurationService.WorkerName(WorkerNumbering.Prefix(worker.Text ?? "", numbered.IsChecked == true, separator.IsChecked == true), index, first, width, numbered.IsChecked == true);
    private void RefreshPlanner()
    {
        separator.IsEnabled = digits.IsEnabled = start.IsEnabled = !busy && numbered.IsChecked == true;
        if (!int.TryParse(start.Text, out var first) || !int.TryParse(digits.Text, out var width)) { workerPreview.Text = "Enter whole numbers for Start and Number digits."; return; }
        try
        {
            // Shows up to three names, plus the last when there are more. For example, with 5
            // miners it shows indexes 0, 1, 2 and last 4.
            workerPreview.Text = string.IsNullOrWhiteSpace(worker.Text)
                ? "Preview: enter a worker name to see assignments."
                : "Preview: " + string.Join(" / ", Enumerable.Range(0, Math.Min(3, miners.Count)).Select(i => WorkerAt(i, first, width))) + (miners.Count > 3 ? " … last: " + WorkerAt(miners.Count - 1, first, width) : "");
        }
        catch (Exception ex) { workerPreview.Text = ex.Message; }
    }
    private void PlannerTextChanged(object? sender, TextChangedEventArgs e) => RefreshPlanner();
    private void PlannerToggled(object? sender, RoutedEventArgs e) => RefreshPlanner();
    private void ApplyQueueChanged(object? sender, TextChangedEventArgs e) => DropPlans();
    private void ApplyQueueToggled(object? sender, RoutedEventArgs e) => DropPlans();
    private void ApplyQueueSelectionChanged(object? sender, Avalonia.Controls.SelectionChangedEventArgs e) => DropPlans();
    /// <summary>
    /// Any change to the apply inputs discards built plans, so stale plans cannot be applied.
    /// </summary>
    private void DropPlans() { plans.Clear(); apply.IsEnabled = false; }
    /// <summary>
    /// Ignored while changes are running.
    /// </summary>
    private void ApplyProfile(string address) { if (busy) return; url.Text = address; cp.IsChecked = true; }
    private void SetControlsEnabled(bool enabled) { foreach (var control in fields) control.IsEnabled = enabled; review.IsEnabled = enabled; RefreshPlanner(); }
    private void ClosePlanner() => win.Close();
    private void PlannerClosing(object? sender, WindowClosingEventArgs e)
    {
        if (!busy) return;
        stop.Cancel();
        // Closing while busy cancels the queue but keeps the window open until active requests
        // finish.
        e.Cancel = true;
        result.Text = "Stopping queued changes. Wait for active requests to finish, then close. Check unverified miners before retrying.";
    }
    private bool IsPlannerBusy() => busy;
    private void StopPlanner() => stop.Cancel();
}
