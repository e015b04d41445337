using System.Diagnostics;
using BraroRia.Core;
using BraroRia.Mobile.Core;
using BraroRia.Miners.Antminer;
using BraroRia.Networking;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
namespace BraroRia.Linux;
public sealed partial class MainWindow
{
    /// <summary>
    /// Opens the pool and worker editor for the ticked ASICs. Nothing is written until a review has
    /// built plans and Apply then re-reads every miner and confirms it still matches that review.
    /// </summary>
    async Task Pools() {
        // Only one pool editor may be open at a time, so a second request brings the existing
        // window to the front.
        if (poolEditorOpen) { foreach (var w in openTools.Values.Where(w => w.Title?.Contains("Pools") == true)) w.Activate(); return; }
        if (!approved || session.Busy || rebooting) return;
        // The IP order here sets which worker number each miner receives.
        var miners = visible.Where(m => m.Selected && m.IsAsic).OrderBy(m => m.IpSortKey).ToList();
        if (miners.Count == 0) { await Message("Select miners", "Tick the miners you want to change first."); return; }
        // Monitoring is stopped before any review or apply traffic is sent to the miners.
        await session.StopMonitoringAsync();
        var slot = new ComboBox { ItemsSource = new[] { "Pool 1", "Pool 2", "Pool 3" }, SelectedIndex = 0 };
        var poolFlag = new CheckBox { Content = "Change pool address" };
        var workerFlag = new CheckBox { Content = "Change worker", IsChecked = true };
        var passwordFlag = new CheckBox { Content = "Change pool password" };
        // Numbering is on by default only when more than one miner is selected.
        var numbered = new CheckBox { Content = "Number workers", IsChecked = miners.Count > 1 };
        var restart = new CheckBox { Content = "Restart NerdQaxe after verified save", IsVisible = miners.Any(m => m.DeviceType == "NerdQaxe") };
        var url = new TextBox { Watermark = "stratum+tcp://pool:port" };
        var worker = new TextBox { Watermark = "Pool account or worker prefix" };
        var secret = new TextBox { PasswordChar = '●', Watermark = "Pool password (different from miner login)" };
        var start = new TextBox { Text = "1", Width = 90 };
        var digits = new TextBox { Text = "1", Width = 90 };
        var result = Text("Review reads current settings. Apply writes reviewed fields only.", 13);
        result.TextWrapping = TextWrapping.Wrap;
        // The real click handler is attached further down. Apply stays disabled until a review
        // succeeds.
        var apply = Button("Apply reviewed changes", () => { });
        apply.IsEnabled = false;
        // A null value means the review is stale, and Apply then does nothing.
        List<PoolChangePlan>? plans = new List<PoolChangePlan>();
        StratumRoutes? routes = null;
        var busy = false;
        // This is cancelled when the window closes or through stopPoolWork. It is disposed only
        // after the window has closed.
        var stop = new System.Threading.CancellationTokenSource();
        try
        {
        var separator = new CheckBox
        {
            Content = "Add a dot before the number (account.1)",
            IsChecked = true
        };
        var workerPreview = Text("", 14);
        workerPreview.Foreground = Brush.Parse("#007E87");
        workerPreview.FontWeight = FontWeight.SemiBold;
        foreach (var input in new[] { worker, start, digits })
            input.TextChanged += (_, _) => Preview();
        foreach (var flag in new[] { numbered, separator })
            flag.IsCheckedChanged += (_, _) => Preview();
        Preview();
        foreach (var input in new[] { url, worker, secret, start, digits })
            input.TextChanged += (_, _) => Changed();
        foreach (var flag in new[] { poolFlag, workerFlag, passwordFlag, numbered, separator, restart })
            flag.IsCheckedChanged += (_, _) => Changed();
        // Plans and routes belong to one slot, so changing the slot throws them away and forces a
        // new review.
        slot.SelectionChanged += (_, _) => { plans = null; apply.IsEnabled = false; routes?.Dispose(); routes = null; Message("Reread required", "Review again after changing slots."); };
        var preset = new PoolPresetPicker(value =>
        {
            var parts = value.Split('\t');
            // Only tab-separated values with exactly three parts are used, and only the first part
            // becomes the address. Any other value is ignored.
            if (parts.Length == 3)
            {
                url.Text = parts[0];
                worker.Text = RoutingPlanner.CaseAware(miners, slot.SelectedIndex, "account", "exampleaccount.worker01");
            }
        });
        var review = Button("Review changes", () => { });
        var fields = new Control[] { preset, slot, poolFlag, workerFlag, passwordFlag, numbered, separator, restart, url, worker, secret, start, digits };
        review.Click += async (_, _) =>
        {
            // Review and Apply share this flag, so they never overlap.
            if (busy) return;
            busy = true; review.IsEnabled = false; apply.IsEnabled = false;
            try
            {
                if (!await Confirm("Send credentials?", $"Send current credentials from Settings to all {miners.Count} selected ASICs and read current pool settings?")) return;
                routes = await RoutingPlanner.CreateAsync(session.Miners, miners, slot.SelectedIndex);
                // Dry-run plans are for preview only. A non-numeric Start or Number digits falls
                // back to 1, so "abc" gives 1.
                plans = miners.Select(miner => routes.Planner.PlanSlot(miner, slot.SelectedIndex, new PoolChangeOptions(poolFlag.IsChecked == true, workerFlag.IsChecked == true, passwordFlag.IsChecked == true, url.Text ?? "", worker.Text ?? "", secret.Text ?? "", numbered.IsChecked == true, int.TryParse(start.Text, out var parsedStart) ? parsedStart : 1, int.TryParse(digits.Text, out var parsedDigits) ? parsedDigits : 1, separator.IsChecked == true, dryRun: true))).ToList();
                // The list is built before the device notes below are inserted, so those notes
                // never count as changes or affect the checks.
                var changes = plans.SelectMany(p => p.Changes).ToList();
                foreach (var plan in plans.Where(plan => plan.Miner.DeviceType == "WhatsMiner" && plan.Changes.Count > 0))
                    plan.Changes.Insert(0, "Reads the miner's fixed ownership/control passwords and uses the signed 16 KiB config API");
                foreach (var plan in plans.Where(plan => plan.Miner.DeviceType == "NerdQaxe" && plan.Changes.Count > 0))
                    plan.Changes.Insert(0, "Creates a fresh NerdQaxe web session and gets a one-time CSRF token");
                // If any miner would skip its pool password, the whole review is blocked and Apply
                // stays disabled.
                var missingPassword = changes.Any(change => change.StartsWith("Skips ") && change.EndsWith("pool password"));
                if (missingPassword) { result.Text = string.Join(Environment.NewLine, "Some miners cannot preserve their password with this type."); apply.IsEnabled = false; return; }
                var warnings = changes.Where(change => change.StartsWith("WARNING:")).Distinct().ToList();
                // With nothing to change, Apply stays disabled because it was switched off when
                // the review started.
                if (changes.Count == 0) { result.Text = "No reviewed change is needed on the selected miners."; return; }
                var note = miners.Any(m => m.DeviceType == "Avalon") ? Environment.NewLine + miners.Count(m => m.DeviceType == "Avalon") + " Avalon selections will need a manual reboot afterwards." : "";
                result.Text = string.Join(Environment.NewLine, warnings.Select(w => "WARNING: " + w).Concat(changes).Distinct()) + note + Environment.NewLine + "This reread was saved to the Routing screen.";
                apply.IsEnabled = true;
                await ReportAsync("Pool preview", $"slot {slot.SelectedIndex + 1}, {changes.Count} reviewed actions for {miners.Count} selected miners");
            }
            catch (OperationCanceledException) { }
            catch (Exception error) { result.Text = "Review error: " + error.Message; apply.IsEnabled = false; } finally { busy = false; review.IsEnabled = true; }
        };
        apply.Click += async (_, _) =>
        {
            // Apply needs a review that is still valid. Changing the slot sets plans to null.
            if (busy || plans is null) return;
            busy = true; review.IsEnabled = false;
            result.Text = "Verifying that no selected miner changed since review...";
            try
            {
                if (!await Confirm("Apply pool changes?", $"Change pool slot {slot.SelectedIndex + 1} on {plans.Count} selected ASICs?")) return;
                if (!await Confirm("Apply pool changes?", "This may interrupt mining, replace only the chosen pool slot, rewrite the live configuration file and save it. Continue?")) return;
                using var http = new MinerHttpClient();
                var current = new List<PoolChangePlan>();
                var currentMiners = new List<Miner>();
                // Each reviewed miner is probed again. If any miner disappeared, changed type or
                // changed its pools, the exception is thrown before anything is written.
                foreach (var reviewed in plans)
                {
                    var refreshed = await new MinerProbe(http).ProbeIpAsync(reviewed.Miner.Ip, stop.Token, deep: true);
                    if (refreshed is null || refreshed.DeviceType != reviewed.Miner.DeviceType) throw new InvalidOperationException($"{reviewed.Miner.Ip} changed type or disappeared");
                    // Miners and fresh plans are added in the same loop, so index N in
                    // currentMiners matches index N in plans.
                    currentMiners.Add(refreshed);
                    var planner = new PoolChange(http, refreshed, routes!, result.Text);
                    current.Add(planner.PlanSlot(refreshed, slot.SelectedIndex, new PoolChangeOptions(poolFlag.IsChecked == true, workerFlag.IsChecked == true, passwordFlag.IsChecked == true, url.Text ?? "", worker.Text ?? "", secret.Text ?? "", numbered.IsChecked == true, int.TryParse(start.Text, out var parsedStart) ? parsedStart : 1, int.TryParse(digits.Text, out var parsedDigits) ? parsedDigits : 1, separator.IsChecked == true)));
                    if (!RoutingPlanner.SameValidPools(reviewed, refreshed)) throw new InvalidOperationException($"{reviewed.Miner.Ip} pool configuration changed since review");
                }
                // The fresh plans are built without dryRun and replace the reviewed ones.
                plans = current;
                var outcomes = new List<PoolApplyMinerResult>();
                // Miners are changed one at a time, in IP order.
                for (var index = 0; index < plans.Count; index++)
                {
                    var outcome = await new PoolChange(http, currentMiners[index], routes!, result.Text).ApplyAsync(plans[index]);
                    outcomes.Add(outcome);
                }
                var applyResult = PoolApplyResult.From(outcomes);
                // Only miners whose outcome reports a change are counted here, matched by IP.
                // Miners that were already current are left out.
                var changedMiners = currentMiners.Where(miner => outcomes.Any(outcome => outcome.Ip == miner.Ip && outcome.Changed)).ToList();
                // The post-apply check has its own 45-second limit, separate from stop. When there
                // are no plans it counts as passed.
                var verification = plans.Count > 0
                    ? await new PoolChange(http, currentMiners[0], routes!, result.Text).VerifyApplyAsync(plans, new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(45)).Token)
                    : PoolApplyVerification.Passed;
                var verificationText = $"Verified {applyResult.VerifiedChanged} changed miners; {applyResult.AlreadyCurrent} were already current; {verification.Verified} post-apply reads confirmed. {verification.Mismatches} mismatches, {verification.TransportFailures} transport failures.";
                // Mismatches and transport failures both mark the run as partial, the same way
                // apply errors do.
                var blockingVerificationFailures = verification.Mismatches + verification.TransportFailures;
                var summary = applyResult.TotalErrors > 0 || blockingVerificationFailures > 0
                    ? $"Partially finished: {applyResult.NewlyVerified} of {applyResult.TotalMiners} changed miners apply-verified, {applyResult.ErrorCount} miner-apply errors, {blockingVerificationFailures} post-check problems."
                    : (applyResult.RejectedCount == 0 ? "Verified successfully." : $"{applyResult.VerifiedChanged} changed miners verified, {applyResult.AlreadyCurrent} already matched since review, {applyResult.RejectedCount} or more changes rejected.");
                // This uses IsAvalonFamily, which is wider than the exact "Avalon" type used for
                // the review note.
                var rebootTargets = changedMiners.Where(miner => miner.IsAvalonFamily).ToList();
                var restartTargets = changedMiners.Where(miner => miner.DeviceType == "NerdQaxe").ToList();
                var reboot = rebootTargets.Count == 0 ? "" : Environment.NewLine + Environment.NewLine + $"Please manually reboot {rebootTargets.Count} changed miners ({string.Join(", ", rebootTargets.Select(m => $"{m.Ip} {SortedText.ModelFor(m)}"))}). The app will not start them automatically.";
                // This note appears only when the box is ticked and at least one NerdQaxe actually
                // changed.
                var restartNote = restart.IsChecked == true && restartTargets.Count > 0 ? Environment.NewLine + $"Requested openssl NerdQaxe restart for {restartTargets.Count} changed miners." : "";
                // At most three verification details are shown.
                var rejectionDetail = verification.Details.Length == 0 ? "" : Environment.NewLine + string.Join(Environment.NewLine, verification.Details.Take(3));
                result.Text = result.Text + Environment.NewLine + Environment.NewLine + summary + Environment.NewLine + verificationText + rejectionDetail + reboot + restartNote;
                await ReportAsync("Pool apply", $"slot {slot.SelectedIndex + 1}: {applyResult.VerifiedChanged}/{applyResult.TotalMiners} changed verified, {applyResult.AlreadyCurrent} already current, {applyResult.ErrorCount} apply errors; {verification.Verified} post-checks, {verification.Mismatches} mismatches, {verification.TransportFailures} transport failures");
                if (changedMiners.Any(miner => miner.IsAvalonFamily)) await Message("Avalon reboot required", $"I applied and verified these pools. Press the WPS button on each changed Avalon miner, or reboot it, before expecting it to mine to them.\n\nMiners that should be restarted:\n{string.Join(Environment.NewLine, changedMiners.Select(m => $"{m.Ip} {SortedText.ModelFor(m)}"))}");
                if (applyResult.TotalErrors > 0) await Message("Some changes were not verified", $"{applyResult.TotalErrors} miner(s) reported an apply error or rejected a change. Avalon volatile pools may also need a reboot before they are active.");
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                result.Text += Environment.NewLine + Environment.NewLine +
                    "Cancelled by the user. Unverified miners must be checked read-only; do not retry until they are known to match this review.";
                // After a cancel Apply stays off, but Review is turned back on in finally, so the
                // only way forward is a new review.
                apply.IsEnabled = false;
                await ReportAsync("Pool apply", "cancelled by the user");
                await Message("Cancel requested", "The cancellation request reached the apply operation. Any miner that may have received a change is now marked for verification; retrying is disabled until this review is rebuilt.");
            }
            catch (Exception error) { result.Text = "Apply error: " + error.Message; await ReportAsync("Pool apply error", error.Message); } finally { busy = false; review.IsEnabled = true; }
        };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(Text(miners.Any(m => m.DeviceType == "Avalon") ? "Avalon 15XP: saved pools may need a manual reboot to activate. No automatic reboot or start is requested." : "Configure protected miner dashboard credentials in Settings before reviewing.", 13));
        panel.Children.Add(Text("1. Choose the pool slot", 16)); panel.Children.Add(slot);
        panel.Children.Add(new Expander { Header = "Select your pool here", IsExpanded = true, HorizontalContentAlignment = HorizontalAlignment.Stretch, Content = new Border { Padding = new Thickness(12), Background = Brushes.White, BorderBrush = Brush.Parse("#D9E3EC"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Child = preset } });
        panel.Children.Add(Text("Choose provider, coin and server above, then use the address. To enter it manually, enable Change pool address and type or paste the full address below.", 13));
        panel.Children.Add(poolFlag); panel.Children.Add(url);
        panel.Children.Add(Text("2. Set the worker names", 16));
        panel.Children.Add(workerFlag); panel.Children.Add(worker); panel.Children.Add(numbered); panel.Children.Add(Wrap(Text("Start", 13), start, Text("Number digits", 13), digits));
        panel.Children.Add(separator);
        panel.Children.Add(Text("Number workers ON: enter your account or worker prefix. Start is the first number. Number digits 1 gives 1, 2, 3; 3 gives 001, 002, 003. A trailing dot, dash or underscore is kept. Turn numbering OFF to use the exact name for every miner. Numbering follows IP order.", 13));
        panel.Children.Add(workerPreview);
        panel.Children.Add(passwordFlag);
        panel.Children.Add(secret);
        panel.Children.Add(restart);
        var win = new LocalizedWindow { Title = "BraroRia — Pools & workers", Width = 940, Height = 850, MinWidth = 650, MinHeight = 600, Background = Brush.Parse("#F3F6FA"), WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var scrollable = new Grid { Margin = new Thickness(22), RowDefinitions = new("Auto,Auto,Auto,Auto"), RowSpacing = 12 };
        var header = new StackPanel { Spacing = 5 }; header.Children.Add(Text($"Pools & workers · {miners.Count} selected miners", 23)); header.Children.Add(Text("Review every IP and worker assignment before applying. Other pool slots are preserved.", 13));
        scrollable.Children.Add(header);
        Grid.SetRow(panel, 1); scrollable.Children.Add(panel);
        var resultScroll = new ScrollViewer { MaxHeight = 260, Content = new Border { Padding = new Thickness(12), Background = Brushes.White, Child = result } };
        Grid.SetRow(resultScroll, 2); scrollable.Children.Add(resultScroll);
        panel = new StackPanel { Spacing = 8 }; panel.Children.Add(Text("Applying may interrupt mining. Check submitted-but-unverified miners before retrying.", 12));
        panel.Children.Add(Wrap(review, apply, Button("Close", () => win.Close())));
        var footer = panel;
        Grid.SetRow(footer, 3); scrollable.Children.Add(footer);
        win.Content = new ScrollViewer { Content = scrollable, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        // Closing cancels any review or apply in progress and is never blocked.
        win.Closing += (_, e) => { stop.Cancel(); e.Cancel = false; };
        poolEditorOpen = true;
        poolWorkActive = () => !win.IsEnabled;
        stopPoolWork = () => stop.Cancel();
        Update();
        // The editor state is cleared and routes are disposed however the window ends.
        try { await OpenToolAsync(win); } finally { poolEditorOpen = false; poolWorkActive = null; stopPoolWork = null; routes?.Dispose(); Update(); }
        }
        finally { stop.Dispose(); }
    }
    async Task HelpAbout() {
        var panel = new StackPanel { Spacing = 12 }; panel.Children.Add(Text($"BraroRia · " + NotificationsWindow.InstalledVersion, 20)); panel.Children.Add(Text("Your all-in-one ASIC mining platform", 16));
        var win = MakeDialog("Help & About", panel);
        panel.Children.Add(Button("User manual", () => { new UserManualWindow().Show(win); }));
        panel.Children.Add(Button("Website", () => Open("https://www.product-site.example/")));
        panel.Children.Add(Button("Contact & feedback", () => Open("mailto:support@product-site.example")));
        await OpenToolAsync(win);
    }
    async Task Dashboard() {
        var targets = DashboardSelection.Targets(session.Miners, grid.SelectedItems?.Cast<Miner>() ?? Enumerable.Empty<Miner>());
        if (targets.Count == 0) { await Message("Open dashboard", "Select the miners whose dashboards you want to open."); return; }
        // A confirmation is asked only when more than ten dashboards would open.
        if (targets.Count > 10 && !await Confirm("Open miner dashboards", $"Open {targets.Count} miner dashboards in your browser? Each address opens separately.", "Open all")) return;
        // WhatsMiner dashboards open over https and the others over http. There is a 100 ms pause
        // between launches.
        foreach (var m in targets) { Open((m.DeviceType == "WhatsMiner" ? "https" : "http") + "://" + m.Ip + "/"); await Task.Delay(100); }
        status.Text = $"Requested {targets.Count} dashboards in your default browser.";
    }
    async Task Export() {
        var file = await StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions { Title = "Export displayed miner readings", SuggestedFileName = "miners.csv" });
        // A null file means the picker was cancelled.
        if (file is null) return;
        await using var stream = await file.OpenWriteAsync();
        // Encoding.UTF8 writes a byte order mark at the start of the file.
        using var writer = new StreamWriter(stream, System.Text.Encoding.UTF8);
        await writer.WriteLineAsync("IP,Type,Model,Hashrate,Average hashrate,Temperature C,Worker,Pool 1,Pool 2,Pool 3,Serial,MAC,Firmware,Uptime");
        // Only the displayed rows are written, in display order. Every field is quoted and inner
        // quotes are doubled, so a"b becomes "a""b".
        foreach (var m in visible) await writer.WriteLineAsync(string.Join(",", new[] { m.Ip, m.DeviceType, m.Model, m.HashrateDisplay, m.AverageHashrateDisplay, m.TemperatureDisplay, m.Worker, m.Pool1, m.Pool2, m.Pool3, m.Serial, m.Mac, m.Firmware, m.Uptime }.Select(value => '"' + value.Replace("\"", "\"\"") + '"')));
    }
    async Task Policies(bool requireAcceptance) {
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(Text("Your all-in-one ASIC mining platform", 24)); panel.Children.Add(Text("Use only on miners and networks you own or are authorized to administer.", 16));
        panel.Children.Add(Text(ReadBundle("TERMS.txt"), 13)); panel.Children.Add(Text(ReadBundle("PRIVACY.txt"), 13));
        var win = MakeDialog("Terms & privacy", panel);
        if (requireAcceptance) {
            // The accepted policy version and a round-trip UTC timestamp are saved before approved
            // is set.
            var accept = Button("Accept terms & continue", () => { preferences.AcceptedPolicy = PolicyVersion; preferences.AcceptedAt = DateTimeOffset.UtcNow.ToString("O"); preferences.Save(); approved = true; win.Close(); });
            var agree = new CheckBox { Content = "I accept the terms, have read the privacy notice and will use the app only with authorization." };
            // Accept is enabled only while the box is ticked.
            accept.IsEnabled = false; agree.IsCheckedChanged += (_, _) => accept.IsEnabled = agree.IsChecked == true;
            panel.Children.Add(agree); panel.Children.Add(accept);
            // Closing the dialog without accepting closes the main window. Close is posted so it
            // runs after this closing event.
            win.Closing += (_, _) => { if (!approved) Dispatcher.UIThread.Post(Close); };
        }
        await win.ShowDialog(this);
    }
    static TextBlock Text(string text, double size) => new() { Text = text, FontSize = size, Foreground = Brush.Parse("#18333F"), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Every child's margin is overwritten to space the wrapped controls.
    /// </summary>
    static WrapPanel Wrap(params Control[] controls) { var p = new WrapPanel(); foreach (var c in controls) { c.Margin = new Thickness(0, 0, 8, 8); p.Children.Add(c); } return p; }
    static StackPanel Row(params Control[] controls) { var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9 }; foreach (var c in controls) p.Children.Add(c); return p; }
    /// <summary>
    /// Exceptions thrown by the action are shown in a message box instead of being raised from the
    /// click event.
    /// </summary>
    Button Button(string label, Action action) { var b = new Button { Content = label, Padding = new Thickness(12, 8) }; b.Click += async (_, _) => { try { action(); } catch (Exception error) { await Message("BraroRia", error.Message); } }; return b; }
    Button Button(string label, Func<Task> action) { var b = new Button { Content = label, Padding = new Thickness(12, 8) }; b.Click += async (_, _) => { try { await action(); } catch (Exception error) { await Message("BraroRia", error.Message); } }; return b; }

    /// <summary>
    /// UseShellExecute lets the system's default handler open the address. A failure is shown, not
    /// thrown.
    /// </summary>
    void Open(string uri) { try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); } catch (Exception error) { _ = Message("Open link", error.Message); } }
    /// <summary>
    /// The Close button is added after the body, so it is always the last item in the dialog.
    /// </summary>
    Window MakeDialog(string title, Control body) { var panel = new StackPanel { Spacing = 15, Margin = new Thickness(22) }; panel.Children.Add(Text(title, 23)); panel.Children.Add(body); var win = new LocalizedWindow { Title = "BraroRia — " + title, Width = 640, Height = 590, MinWidth = 460, MinHeight = 300, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = new ScrollViewer { Content = panel } }; panel.Children.Add(Button("Close", () => win.Close())); return win; }
}
