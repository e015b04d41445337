/*
 * Adds the main window's tool windows: a pool and worker editor for selected ASIC miners, an about
 * dialog, browser dashboards, CSV export of the shown miners and the terms dialog, plus small
 * control helpers. The pool editor works in two phases. Review builds a request per miner and asks
 * a MobilePoolRoutes service for a plan. Apply then writes those plans one miner at a time. Any
 * input change empties the plan list, so Apply only ever sends what was last reviewed. While the
 * editor is open, the main window can read its busy state and cancel its work through
 * poolWorkActive and stopPoolWork.
 */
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
    /// A second call while the editor is open only brings the existing Pools windows forward.
    /// Nothing opens before the policy is approved, or while the session is busy or a reboot runs.
    /// </summary>
    async Task Pools() {
        if (poolEditorOpen) { foreach (var w in openTools.Values.Where(w => w.Title?.Contains("Pools") == true)) w.Activate(); return; }
        if (!approved || session.Busy || rebooting) return;
        // Miners are sorted by IP key because the list index becomes the worker number, so
        // numbering follows IP order.
        var miners = visible.Where(m => m.Selected && m.IsAsic).OrderBy(m => m.IpSortKey).ToList();
        if (miners.Count == 0) { await Message("Select miners", "Tick the miners you want to change first."); return; }
        // Monitoring is awaited to a stop before the editor reads or writes any miner.
        await session.StopMonitoringAsync();
        var slot = new ComboBox { ItemsSource = new[] { "Pool 1", "Pool 2", "Pool 3" }, SelectedIndex = 0 };
        var poolFlag = new CheckBox { Content = "Change pool address" };
        var workerFlag = new CheckBox { Content = "Change worker", IsChecked = true };
        var passwordFlag = new CheckBox { Content = "Change pool password" };
        // Numbering is ticked by default only when more than one miner is selected.
        var numbered = new CheckBox { Content = "Number workers", IsChecked = miners.Count > 1 };
        // Shown only if any selected miner is a NerdQaxe. Its value is read when a review creates
        // the routes.
        var restart = new CheckBox { Content = "Restart NerdQaxe after verified save", IsVisible = miners.Any(m => m.DeviceType == "NerdQaxe") };
        var url = new TextBox { Watermark = "stratum+tcp://pool:port" };
        var worker = new TextBox { Watermark = "Pool account or worker prefix" };
        var secret = new TextBox { PasswordChar = '●', Watermark = "Pool password (different from miner login)" };
        var start = new TextBox { Text = "1", Width = 90 };
        var digits = new TextBox { Text = "1", Width = 90 };
        var result = Text("Review reads current settings. Apply writes reviewed fields only.", 13);
        result.TextWrapping = TextWrapping.Wrap;
        // The empty action is only a placeholder, and the real handler is attached to Click
        // further down. Apply stays off until a review yields a plan for every miner.
        var apply = Button("Apply reviewed changes", () => { });
        apply.IsEnabled = false;
        // An empty list means the review is stale, and Apply then does nothing.
        List<PoolChangePlan> plans = new List<PoolChangePlan>();
        // Each review creates the routes. They are disposed on a slot change, on the next review
        // and when the window closes.
        MobilePoolRoutes? routes = null;
        // Set while a review or apply runs. It blocks overlapping runs, disables numbering inputs
        // and makes closing cancel instead.
        var busy = false;
        // Cancels the running review or apply. It is disposed only after the window has closed.
        var stop = new System.Threading.CancellationTokenSource();
        try
        {
        var separator = new CheckBox
        {
            Content = "Add a dot before the number (account.1)",
            IsChecked = true
        };
        var workerPreview = Text("", 14);
        // Review and preview both use this helper, so the previewed names are exactly the ones
        // sent. The prefix depends on the numbering and dot flags, and the index, start number and
        // digit count are passed on.
        string WorkerAt(int index, int first, int width) => PoolConfigurationService.WorkerName(WorkerNumbering.Prefix(worker.Text ?? "", numbered.IsChecked == true, separator.IsChecked == true), index, first, width, numbered.IsChecked == true);
        // Numbering inputs are enabled only when numbering is on and nothing is running. The
        // preview lists the first three names and then the last one. For 5 miners it shows indices
        // 0, 1 and 2, then "… last:" with index 4. For 3 miners it shows 0 to 2 and no last part.
        void Preview()
        {
            separator.IsEnabled = digits.IsEnabled = start.IsEnabled = !busy && numbered.IsChecked == true;
            // Start and digits must parse as integers. Anything WorkerName throws is shown as the
            // preview text rather than raised.
            if (!int.TryParse(start.Text, out var first) || !int.TryParse(digits.Text, out var width)) { workerPreview.Text = "Enter whole numbers for Start and Number digits."; return; }
            try
            {
                workerPreview.Text = string.IsNullOrWhiteSpace(worker.Text)
                    ? "Preview: enter a worker name to see assignments."
                    : "Preview: " + string.Join(" / ", Enumerable.Range(0, Math.Min(3, miners.Count)).Select(i => WorkerAt(i, first, width))) + (miners.Count > 3 ? " … last: " + WorkerAt(miners.Count - 1, first, width) : "");
            }
            catch (Exception ex) { workerPreview.Text = ex.Message; }
        }
        // Invalidates the review, so Apply cannot send plans built from older inputs.
        void Changed() { plans.Clear(); apply.IsEnabled = false; }
        workerPreview.Foreground = Brush.Parse("#007E87");
        workerPreview.FontWeight = FontWeight.SemiBold;
        // Only the inputs that affect worker names refresh the preview.
        foreach (var input in new[] { worker, start, digits })
            input.TextChanged += (_, _) => Preview();
        foreach (var flag in new[] { numbered, separator })
            flag.IsCheckedChanged += (_, _) => Preview();
        Preview();
        // Every input, the pool address and password included, also drops the reviewed plans.
        foreach (var input in new[] { url, worker, secret, start, digits })
            input.TextChanged += (_, _) => Changed();
        foreach (var flag in new[] { poolFlag, workerFlag, passwordFlag, numbered, separator, restart })
            flag.IsCheckedChanged += (_, _) => Changed();
        // A slot change also drops the routes, because they were built for the previous review,
        // and asks the user to review again.
        slot.SelectionChanged += (_, _) => { plans.Clear(); apply.IsEnabled = false; routes?.Dispose(); routes = null; Message("Reread required", "Review again after changing slots."); };
        // The picker hands over the chosen preset's address, which fills the pool address. It is
        // ignored while changes are running.
        var preset = new PoolPresetPicker(address => { if (busy) return; url.Text = address; poolFlag.IsChecked = true; });
        var review = Button("Review changes", () => { });
        var fields = new Control[] { preset, slot, poolFlag, workerFlag, passwordFlag, numbered, separator, restart, url, worker, secret, start, digits };
        review.Click += async (_, _) =>
        {
            if (busy) return;
            busy = true; review.IsEnabled = false; apply.IsEnabled = false;
            try
            {
                // Declining returns at once, and the finally block still clears busy and turns
                // Review back on.
                if (!await Confirm("Send credentials?", $"Send current credentials from Settings to all {miners.Count} selected ASICs and read current pool settings?")) return;
                routes?.Dispose();
                // Routes are rebuilt on every review, so the restart choice in force at review
                // time is the one applied.
                routes = new MobilePoolRoutes(session, miners, restart.IsChecked == true);
                // A bad start number or digit count stops the review with a message.
                if (!int.TryParse(start.Text, out int first) || !int.TryParse(digits.Text, out int width))
                    throw new ArgumentException("Enter a valid start number and digit count.");
                plans.Clear();
                var lines = new List<string>();
                for (int i = 0; i < miners.Count; i++)
                {
                    // Miners are reviewed one after another. An unticked field is sent as null.
                    // The URL is trimmed and the password is sent as typed. If one miner fails,
                    // the loop stops and all plans are cleared.
                    var plan = await routes.Service.ReviewAsync(miners[i].Ip, new PoolChangeRequest
                    {
                        Slot = slot.SelectedIndex,
                        Url = poolFlag.IsChecked == true ? url.Text?.Trim() ?? "" : null,
                        Worker = workerFlag.IsChecked == true ? WorkerAt(i, first, width) : null,
                        Password = passwordFlag.IsChecked == true ? secret.Text ?? "" : null
                    }, stop.Token);
                    plans.Add(plan);
                    lines.Add($"{miners[i].Ip}\nPool: {plan.OldUrl} → {plan.NewUrl}\nWorker: {plan.OldWorker} → {plan.NewWorker}");
                }
                // This note counts only miners whose DeviceType is exactly "Avalon".
                var note = miners.Any(m => m.DeviceType == "Avalon") ? Environment.NewLine + miners.Count(m => m.DeviceType == "Avalon") + " Avalon selections will need a manual reboot afterwards." : "";
                result.Text = string.Join("\n\n", lines) + note;
                // Apply turns on only when every selected miner got a plan, so a partial review
                // can never be applied.
                apply.IsEnabled = plans.Count == miners.Count;
                await ReportAsync("Pool preview", $"slot {slot.SelectedIndex + 1}, {plans.Count} reviewed miners of {miners.Count} selected");
            }
            catch (OperationCanceledException) { }
            catch (Exception error) { plans.Clear(); result.Text = "Review error: " + error.Message; apply.IsEnabled = false; } finally { busy = false; review.IsEnabled = true; Preview(); }
        };
        apply.Click += async (_, _) =>
        {
            // Apply needs a review that is still valid. Any change of the inputs empties plans.
            if (busy || routes is null || plans.Count == 0) return;
            busy = true; review.IsEnabled = false; apply.IsEnabled = false;
            result.Text = "Verifying that no selected miner changed since review...";
            var results = new List<PoolWriteResult>();
            // The planned count is captured before writing, so the summaries compare results
            // against what was meant to change.
            int selected = plans.Count;
            try
            {
                // Two confirmations are needed, and declining either returns without writing.
                if (!await Confirm("Apply pool changes?", $"Change pool slot {slot.SelectedIndex + 1} on {plans.Count} selected ASICs?")) return;
                if (!await Confirm("Apply pool changes?", "This may interrupt mining, replace only the chosen pool slot, rewrite the live configuration file and save it. Continue?")) return;
                // Miners are written one at a time, in IP order. Each apply re-reads the miner and
                // refuses when it changed since review, then reads the pools back.
                foreach (var plan in plans.ToList())
                {
                    // Cancellation is checked between miners. A write already sent runs until
                    // ApplyAsync returns or honours the token.
                    stop.Token.ThrowIfCancellationRequested();
                    results.Add(await routes.Service.ApplyAsync(plan, stop.Token));
                    // Status text is rebuilt after each miner so progress shows while later miners
                    // wait.
                    result.Text = string.Join("\n\n", results.Select(o => $"{o.Ip}: {o.Status}"));
                }
                // Only miners with a submitted outcome for their IP count as changed. Reboot and
                // restart notes are built from these.
                var changedMiners = miners.Where(miner => results.Any(outcome => outcome.Ip == miner.Ip && outcome.Submitted)).ToList();
                var rebootTargets = changedMiners.Where(miner => miner.IsAvalonFamily).ToList();
                var restartTargets = changedMiners.Where(miner => miner.DeviceType == "NerdQaxe").ToList();
                // Avalon-family miners get a manual reboot note. No reboot or start is sent from
                // here.
                var reboot = rebootTargets.Count == 0 ? "" : Environment.NewLine + Environment.NewLine + $"Please manually reboot {rebootTargets.Count} changed miners ({string.Join(", ", rebootTargets.Select(m => $"{m.Ip} {m.Model}"))}). The app will not start them automatically.";
                // The NerdQaxe note appears only when the restart box was ticked.
                var restartNote = restart.IsChecked == true && restartTargets.Count > 0 ? Environment.NewLine + $"Requested NerdQaxe restart for {restartTargets.Count} changed miners." : "";
                result.Text = result.Text + Environment.NewLine + Environment.NewLine + PoolBatchSummary.Describe(results, selected) + reboot + restartNote;
                // Outcomes fall into three groups: verified, submitted but not verified, and
                // neither submitted nor verified.
                await ReportAsync("Pool apply", $"slot {slot.SelectedIndex + 1}: {results.Count(r => r.Verified)}/{selected} verified, {results.Count(r => r.Submitted && !r.Verified)} not verified, {results.Count(r => !r.Submitted && !r.Verified)} not applied");
                if (rebootTargets.Count > 0) await Message("Avalon reboot required", $"I applied and verified these pools. Press the WPS button on each changed Avalon miner, or reboot it, before expecting it to mine to them.\n\nMiners that should be restarted:\n{string.Join(Environment.NewLine, rebootTargets.Select(m => $"{m.Ip} {m.Model}"))}");
                // The extra dialog appears whenever any result is unverified, so partial success
                // is never reported silently.
                if (results.Any(r => !r.Verified)) await Message("Some changes were not verified", PoolBatchSummary.Describe(results, selected));
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                result.Text += Environment.NewLine + Environment.NewLine +
                    "Cancelled by the user. Unverified miners must be checked read-only; do not retry until they are known to match this review.";
                await ReportAsync("Pool apply", "cancelled by the user");
                await Message("Cancel requested", PoolBatchSummary.Describe(results, selected));
            }
            catch (Exception error) { result.Text += Environment.NewLine + "Interrupted: " + error.Message + ". Check miners before retrying."; await ReportAsync("Pool apply error", error.Message); }
            // A review is needed again after every apply, so Apply stays off.
            finally { plans.Clear(); busy = false; review.IsEnabled = true; Preview(); }
        };
        // The panel variable is reused for the footer at the end, after this form panel has been
        // placed in row 1.
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(Text(miners.Any(m => m.DeviceType == "Avalon") ? "Avalon 15XP: saved pools may need a manual reboot to activate. No automatic reboot or start is requested." : "Configure protected miner dashboard credentials in Settings before reviewing.", 13));
        panel.Children.Add(Text("1. Choose the pool slot", 16)); panel.Children.Add(slot);
        // The preset picker sits in an expander that starts open. Choosing a preset fills the
        // address and ticks Change pool address.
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
        // The four auto rows hold the header, the form, the result area and the footer, and the
        // whole grid scrolls vertically.
        var scrollable = new Grid { Margin = new Thickness(22), RowDefinitions = new("Auto,Auto,Auto,Auto"), RowSpacing = 12 };
        var header = new StackPanel { Spacing = 5 }; header.Children.Add(Text($"Pools & workers · {miners.Count} selected miners", 23)); header.Children.Add(Text("Review every IP and worker assignment before applying. Other pool slots are preserved.", 13));
        scrollable.Children.Add(header);
        Grid.SetRow(panel, 1); scrollable.Children.Add(panel);
        // The result text scrolls within a 260-pixel maximum, so long batches do not push the
        // buttons out of view.
        var resultScroll = new ScrollViewer { MaxHeight = 260, Content = new Border { Padding = new Thickness(12), Background = Brushes.White, Child = result } };
        Grid.SetRow(resultScroll, 2); scrollable.Children.Add(resultScroll);
        panel = new StackPanel { Spacing = 8 }; panel.Children.Add(Text("Applying may interrupt mining. Check submitted-but-unverified miners before retrying.", 12));
        panel.Children.Add(Wrap(review, apply, Button("Close", () => win.Close())));
        var footer = panel;
        Grid.SetRow(footer, 3); scrollable.Children.Add(footer);
        win.Content = new ScrollViewer { Content = scrollable, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        // Closing while busy cancels the token and keeps the window open. The user closes again
        // once the running request ends.
        win.Closing += (_, e) =>
        {
            if (!busy) return;
            stop.Cancel();
            e.Cancel = true;
            result.Text = "Stopping queued changes. Wait for active requests to finish, then close. Check unverified miners before retrying.";
        };
        // These hooks let the main window see and stop pool work. They are reset when
        // OpenToolAsync completes, and the routes are disposed then too.
        poolEditorOpen = true;
        poolWorkActive = () => busy;
        stopPoolWork = () => stop.Cancel();
        Update();
        try { await OpenToolAsync(win); } finally { poolEditorOpen = false; poolWorkActive = null; stopPoolWork = null; routes?.Dispose(); Update(); }
        }
        finally { stop.Dispose(); }
    }
    /// <summary>
    /// Reports the outcome of a pool review or apply in the main window's status line.
    /// </summary>
    Task ReportAsync(string title, string text) { status.Text = title + ": " + text; return Task.CompletedTask; }
    /// <summary>
    /// Shows the installed version and buttons for the manual, the website and contact. The manual
    /// window is owned by this dialog.
    /// </summary>
    async Task HelpAbout() {
        var panel = new StackPanel { Spacing = 12 }; panel.Children.Add(Text($"BraroRia · " + NotificationsWindow.InstalledVersion, 20)); panel.Children.Add(Text("Your all-in-one ASIC mining platform", 16));
        var win = MakeDialog("Help & About", panel);
        panel.Children.Add(Button("User manual", () => { new UserManualWindow().Show(win); }));
        panel.Children.Add(Button("Website", () => Open("https://www.product-site.example/")));
        panel.Children.Add(Button("Contact & feedback", () => Open("mailto:support@product-site.example")));
        await OpenToolAsync(win);
    }
    /// <summary>
    /// DashboardSelection picks the targets from the session's miners and the grid selection. More
    /// than ten targets need confirmation.
    /// </summary>
    async Task Dashboard() {
        var targets = DashboardSelection.Targets(session.Miners, grid.SelectedItems?.Cast<Miner>() ?? Enumerable.Empty<Miner>());
        if (targets.Count == 0) { await Message("Open dashboard", "Select the miners whose dashboards you want to open."); return; }
        if (targets.Count > 10 && !await Confirm("Open miner dashboards", $"Open {targets.Count} miner dashboards in your browser? Each address opens separately.", "Open all")) return;
        // WhatsMiner dashboards open over https and all others over http. A 100 ms pause separates
        // the launches.
        foreach (var m in targets) { Open((m.DeviceType == "WhatsMiner" ? "https" : "http") + "://" + m.Ip + "/"); await Task.Delay(100); }
        status.Text = $"Requested {targets.Count} dashboards in your default browser.";
    }
    /// <summary>
    /// Writes a header and one row per visible miner to the chosen file. A cancelled picker writes
    /// nothing.
    /// </summary>
    async Task Export() {
        var file = await StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions { Title = "Export displayed miner readings", SuggestedFileName = "miners.csv" });
        if (file is null) return;
        await using var stream = await file.OpenWriteAsync();
        using var writer = new StreamWriter(stream, System.Text.Encoding.UTF8);
        await writer.WriteLineAsync("IP,Type,Model,Hashrate,Average hashrate,Temperature C,Worker,Pool 1,Pool 2,Pool 3,Serial,MAC,Firmware,Uptime");
        // Every field is quoted and inner quotes are doubled, so commas stay inside their field.
        // For example, 5"x is written as "5""x".
        foreach (var m in visible) await writer.WriteLineAsync(string.Join(",", new[] { m.Ip, m.DeviceType, m.Model, m.HashrateDisplay, m.AverageHashrateDisplay, m.TemperatureDisplay, m.Worker, m.Pool1, m.Pool2, m.Pool3, m.Serial, m.Mac, m.Firmware, m.Uptime }.Select(value => '"' + value.Replace("\"", "\"\"") + '"')));
    }
    /// <summary>
    /// Shows the terms and privacy texts. In acceptance mode the accept button works only after the
    /// checkbox is ticked.
    /// </summary>
    async Task Policies(bool requireAcceptance) {
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(Text("Your all-in-one ASIC mining platform", 24)); panel.Children.Add(Text("Use only on miners and networks you own or are authorized to administer.", 16));
        panel.Children.Add(Text(Policy("TERMS.txt"), 13)); panel.Children.Add(Text(Policy("PRIVACY.txt"), 13));
        var win = MakeDialog("Terms & privacy", panel);
        if (requireAcceptance) {
            // Accepting records the policy version and a UTC round-trip timestamp, saves
            // preferences and sets approved before closing.
            var accept = Button("Accept terms & continue", () => { preferences.AcceptedPolicy = PolicyVersion; preferences.AcceptedAt = DateTimeOffset.UtcNow.ToString("O"); preferences.Save(); approved = true; win.Close(); });
            var agree = new CheckBox { Content = "I accept the terms, have read the privacy notice and will use the app only with authorization." };
            accept.IsEnabled = false; agree.IsCheckedChanged += (_, _) => accept.IsEnabled = agree.IsChecked == true;
            panel.Children.Add(agree); panel.Children.Add(accept);
            // Closing without acceptance posts Close for the main window. Posting defers it until
            // the dialog's own close has run.
            win.Closing += (_, _) => { if (!approved) Dispatcher.UIThread.Post(Close); };
        }
        await win.ShowDialog(this);
    }
    /// <summary>
    /// Creates the standard wrapped, vertically centered label used across these windows, with 14
    /// as the default size.
    /// </summary>
    static TextBlock Text(string text, double size = 14) => new() { Text = text, FontSize = size, Foreground = Brush.Parse("#18333F"), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Each control's margin is overwritten with a right and bottom gap of 8 so wrapped rows stay
    /// spaced.
    /// </summary>
    static WrapPanel Wrap(params Control[] controls) { var p = new WrapPanel(); foreach (var c in controls) { c.Margin = new Thickness(0, 0, 8, 8); p.Children.Add(c); } return p; }
    static StackPanel Row(params Control[] controls) { var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9 }; foreach (var c in controls) p.Children.Add(c); return p; }
    /// <summary>
    /// An exception from the action is shown in a message box instead of escaping the click
    /// handler.
    /// </summary>
    Button Button(string label, Action action) { var b = new Button { Content = label, Padding = new Thickness(12, 8) }; b.Click += async (_, _) => { try { action(); } catch (Exception error) { await Message("BraroRia", error.Message); } }; return b; }
    /// <summary>
    /// Async actions need this overload, because the awaited task lets later exceptions reach the
    /// message box.
    /// </summary>
    Button Button(string label, Func<Task> action) { var b = new Button { Content = label, Padding = new Thickness(12, 8) }; b.Click += async (_, _) => { try { await action(); } catch (Exception error) { await Message("BraroRia", error.Message); } }; return b; }

    /// <summary>
    /// Shell execution lets the system's default handler open the address. A failure is shown in a
    /// message that is not awaited.
    /// </summary>
    void Open(string uri) { try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); } catch (Exception error) { _ = Message("Open link", error.Message); } }
    /// <summary>
    /// A dialog holds a title heading, the body and a trailing Close button, centered on its owner
    /// and scrollable.
    /// </summary>
    Window MakeDialog(string title, Control body) { var panel = new StackPanel { Spacing = 15, Margin = new Thickness(22) }; panel.Children.Add(Text(title, 23)); panel.Children.Add(body); var win = new LocalizedWindow { Title = "BraroRia — " + title, Width = 640, Height = 590, MinWidth = 460, MinHeight = 300, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = new ScrollViewer { Content = panel } }; panel.Children.Add(Button("Close", () => win.Close())); return win; }
}
