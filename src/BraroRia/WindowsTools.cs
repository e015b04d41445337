/*
 * Builds four dialog windows in code: settings with per-brand logins, the pool editor, the
 * first-run introduction and the user manual. SettingsWindow edits a copy of the logins and sets a
 * validated ToolSettings in Result only when Apply succeeds. PoolEditorWindow works in two steps:
 * Review asks the pool configuration service for one plan per miner, and Apply writes exactly
 * those plans one at a time. A shared busy flag and cancellation source stop overlapping clicks
 * and make closing wait for active requests. IntroductionWindow steps through a fixed slide list,
 * and UserManualWindow shows the manual catalog with search.
 */
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BraroRia.AppServices;
using BraroRia.Core;
using BraroRia.Localization;
using BraroRia.Miners;
using BraroRia.Miners.Antminer;
using BraroRia.Mobile.Core;

namespace BraroRia;

/// <summary>
/// Settings: miner logins per brand (session only), scan concurrency and timeouts, and the
/// monitoring interval. Result holds the accepted settings.
/// </summary>
public sealed class SettingsWindow : Window
{
    public ToolSettings? Result { get; private set; }

    public SettingsWindow(ToolSettings current)
    {
        Title = "BraroRia — Settings & miner logins"; Width = 560; Height = 620; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Credentials are copied, so edits here leave the logins of current unchanged.
        var logins = current.Logins.ToDictionary(p => p.Key, p => new NetworkCredential(p.Value.UserName, p.Value.Password));
        var brand = new ComboBox { ItemsSource = logins.Keys.ToList(), SelectedIndex = 0 };
        var user = new TextBox(); var pass = new PasswordBox();
        // Fills the fields from the copied login of the selected brand. It runs once here and
        // again on each brand change.
        void Load() { if (brand.SelectedItem is string b) { user.Text = logins[b].UserName; pass.Password = logins[b].Password; } }
        brand.SelectionChanged += (_, _) => Load(); Load();
        var saveLogin = new Button { Content = "Keep this login", Margin = new Thickness(0, 6, 0, 14) };
        // Only this button stores the typed login, trimming the user name but not the password.
        // Switching brand without pressing it drops what was typed.
        saveLogin.Click += (_, _) => { if (brand.SelectedItem is string b) logins[b] = new NetworkCredential(user.Text.Trim(), pass.Password); };
        TextBox Number(int value) => new() { Text = value.ToString() };
        var (parallel, seconds, fast, slow, passes) = (Number(current.ConcurrentScans), Number(current.MonitorSeconds), Number(current.FastTimeoutMs), Number(current.RetryTimeoutMs), Number(current.RetryPasses));
        var deep = new CheckBox { Content = "Deep recovery of slow miners", IsChecked = current.DeepRecovery };
        var error = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap };
        var ok = new Button { Content = "Apply", IsDefault = true, Margin = new Thickness(0, 10, 0, 0) };
        ok.Click += (_, _) =>
        {
            try
            {
                // A non-numeric entry throws with the field's name. The catch below shows it in
                // red, and the dialog stays open.
                int Read(TextBox box, string name) => int.TryParse(box.Text.Trim(), out var n) ? n : throw new ArgumentException($"Enter a whole number for {name}.");
                // The edited copy of the dictionary becomes the result's logins, and every number
                // is read fresh from its box.
                var result = new ToolSettings { Logins = logins, ConcurrentScans = Read(parallel, "concurrency"), MonitorSeconds = Read(seconds, "the interval"), FastTimeoutMs = Read(fast, "the first timeout"), RetryTimeoutMs = Read(slow, "the retry timeout"), RetryPasses = Read(passes, "retry passes"), DeepRecovery = deep.IsChecked == true };
                // Range checks come after parsing, so a concurrency of 200 parses but Validate
                // refuses it.
                result.Validate();
                // Result is set before DialogResult, which closes a modally shown dialog.
                Result = result; DialogResult = true;
            }
            catch (ArgumentException ex) { error.Text = ex.Message; }
        };
        var panel = new StackPanel { Margin = new Thickness(20) };
        foreach (var item in new UIElement[] { new TextBlock { Text = "Miner logins (kept for this session)" }, brand, user, pass, saveLogin,
            new TextBlock { Text = "Concurrent IP probes (1–128)" }, parallel, new TextBlock { Text = "Monitoring interval, seconds (5–300)" }, seconds,
            new TextBlock { Text = "First-pass timeout, ms" }, fast, new TextBlock { Text = "Retry timeout, ms" }, slow, new TextBlock { Text = "Retry passes (0–3)" }, passes, deep, error, ok })
            panel.Children.Add(item);
        Content = new ScrollViewer { Content = panel };
    }
}

/// <summary>
/// Pools &amp; workers: one slot on the selected miners, reviewed on each miner and then applied
/// with read-back, through the library's pool configuration service.
/// </summary>
public sealed class PoolEditorWindow : Window
{
    /// <summary>
    /// Cancelled by RequestStop or by closing while busy; disposed only after the window has
    /// closed.
    /// </summary>
    readonly CancellationTokenSource stop = new();
    /// <summary>
    /// True during a review or an apply. It blocks the other button's work, preset picks and
    /// closing.
    /// </summary>
    bool busy;
    public bool HasPendingWork => busy;
    public void RequestStop() => stop.Cancel();

    public PoolEditorWindow(List<Miner> targets, PoolConfigurationService service, Action<bool> restartNerd)
    {
        Title = "BraroRia — Pools & workers"; Width = 940; Height = 820; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Miners are sorted by IpSortKey, so rows, plans and worker numbers all follow that order.
        var miners = targets.OrderBy(m => m.IpSortKey).ToList();
        var slot = new ComboBox { ItemsSource = new[] { "Pool 1", "Pool 2", "Pool 3" }, SelectedIndex = 0, Width = 120, HorizontalAlignment = HorizontalAlignment.Left };
        var url = new TextBox(); var worker = new TextBox(); var password = new PasswordBox();
        var changeUrl = new CheckBox { Content = "Change pool address" }; var changeWorker = new CheckBox { Content = "Change worker", IsChecked = true }; var changePassword = new CheckBox { Content = "Change pool password" };
        // Numbering starts ticked when more than one miner is selected.
        var numbered = new CheckBox { Content = "Number workers", IsChecked = miners.Count > 1 }; var dot = new CheckBox { Content = "Add a dot before the number (account.1)", IsChecked = true };
        var start = new TextBox { Text = "1", Width = 80 }; var digits = new TextBox { Text = "1", Width = 80 };
        // Visible only when some selected miner has the device type checked here; otherwise
        // collapsed.
        var restart = new CheckBox { Content = "Restart NerdQaxe after verified save", Visibility = miners.Any(m => m.DeviceType == "NerdQaxe") ? Visibility.Visible : Visibility.Collapsed };
        // Preview rows start from each miner's current Pool1 and worker.
        var rows = miners.Select(m => new PoolPreviewRow { Ip = m.Ip, Url = m.Pool1, Worker = m.Worker }).ToList();
        var preview = new DataGrid { ItemsSource = rows, AutoGenerateColumns = true, IsReadOnly = true, Height = 200 };
        var result = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = "Review reads current settings. Apply writes reviewed fields only." };
        var plans = new List<PoolChangePlan>();
        var review = new Button { Content = "Review changes", Margin = new Thickness(0, 0, 8, 0) }; var apply = new Button { Content = "Apply reviewed changes", IsEnabled = false };
        // Builds the worker name for the miner at index from the prefix, start value and digit
        // count. int.Parse throws on a non-number, and Changed and the review handler catch that.
        string WorkerAt(int index) => PoolConfigurationService.WorkerName(WorkerNumbering.Prefix(worker.Text, numbered.IsChecked == true, dot.IsChecked == true), index, int.Parse(start.Text), int.Parse(digits.Text), numbered.IsChecked == true);
        // Any edit drops the reviewed plans and disables Apply, so only a fresh review can be
        // applied. The preview shows the typed url or the miner's current Pool1, and a bad number
        // leaves its message in result.
        void Changed() { plans.Clear(); apply.IsEnabled = false; try { for (var i = 0; i < rows.Count; i++) { rows[i].Worker = changeWorker.IsChecked == true ? WorkerAt(i) : miners[i].Worker; rows[i].Url = changeUrl.IsChecked == true ? url.Text : miners[i].Pool1; rows[i].State = "Not reviewed"; } preview.Items.Refresh(); } catch (Exception ex) { result.Text = ex.Message; } }
        foreach (var box in new[] { url, worker, start, digits }) box.TextChanged += (_, _) => Changed();
        foreach (var flag in new[] { changeUrl, changeWorker, changePassword, numbered, dot }) flag.Click += (_, _) => Changed();
        slot.SelectionChanged += (_, _) => Changed();
        // A preset picked while busy is ignored. Otherwise it fills the address and ticks its
        // change box.
        var picker = new PoolPresetPicker(address => { if (busy) return; url.Text = address; changeUrl.IsChecked = true; Changed(); });
        review.Click += async (_, _) =>
        {
            if (busy) return;
            // busy and the disabled buttons stop a second review or an apply while the plans are
            // built.
            busy = true; review.IsEnabled = apply.IsEnabled = false; plans.Clear();
            try
            {
                // restartNerd receives the restart choice before any plan is made.
                restartNerd(restart.IsChecked == true);
                for (var i = 0; i < miners.Count; i++)
                {
                    // An unticked field is sent as null. The worker name is computed per miner,
                    // while the password is the same for all.
                    var plan = await service.ReviewAsync(miners[i].Ip, new PoolChangeRequest { Slot = slot.SelectedIndex, Url = changeUrl.IsChecked == true ? url.Text.Trim() : null, Worker = changeWorker.IsChecked == true ? WorkerAt(i) : null, Password = changePassword.IsChecked == true ? password.Password : null }, stop.Token);
                    plans.Add(plan); rows[i].State = $"{plan.OldUrl} → {plan.NewUrl} · {plan.OldWorker} → {plan.NewWorker}";
                }
                result.Text = $"{plans.Count} miners reviewed. Apply writes these changes.";
                // Apply is enabled only when every miner has a plan. Any error clears the plans,
                // so a partial review cannot be applied.
                apply.IsEnabled = plans.Count == miners.Count;
            }
            catch (Exception ex) { plans.Clear(); result.Text = "Review error: " + ex.Message; }
            finally { busy = false; review.IsEnabled = true; }
        };
        apply.Click += async (_, _) =>
        {
            // A busy window, no plans, or any answer but Yes leaves everything as it is.
            if (busy || plans.Count == 0 || LocalizedMessageBox.Show(this, $"Change pool slot {slot.SelectedIndex + 1} on {plans.Count} selected miners? Mining may be interrupted.", "Apply pool changes?", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            busy = true; review.IsEnabled = apply.IsEnabled = false;
            var results = new List<PoolWriteResult>(); var total = plans.Count;
            try
            {
                // A copy is iterated, so an edit that runs Changed and clears plans during an
                // await does not break the loop.
                foreach (var plan in plans.ToList())
                {
                    // Cancellation is checked between miners. A cancel ends the loop quietly, and
                    // the summary covers the results gathered so far, out of the original total.
                    stop.Token.ThrowIfCancellationRequested();
                    var written = await service.ApplyAsync(plan, stop.Token); results.Add(written);
                    // Rows are matched by IP, so each status lands on the miner that plan was
                    // written to.
                    rows.First(r => r.Ip == written.Ip).State = written.Status;
                }
            }
            catch (OperationCanceledException) { }
            finally { plans.Clear(); busy = false; review.IsEnabled = true; result.Text = PoolBatchSummary.Describe(results, total); }
        };
        // Closing during work cancels the queue and keeps the window open. A later close succeeds
        // once busy is false.
        Closing += (_, e) => { if (busy) { stop.Cancel(); e.Cancel = true; result.Text = "Stopping queued changes. Wait for active requests to finish, then close."; } };
        Closed += (_, _) => stop.Dispose();
        var panel = new StackPanel { Margin = new Thickness(20) };
        var numbers = new WrapPanel { Children = { new TextBlock { Text = "Start " }, start, new TextBlock { Text = "  Number digits " }, digits } };
        var buttons = new WrapPanel { Margin = new Thickness(0, 10, 0, 0), Children = { review, apply } };
        foreach (var item in new UIElement[] { new TextBlock { Text = $"Pools & workers · {miners.Count} selected miners", FontSize = 22 }, slot, picker, changeUrl, url, changeWorker, worker, numbered, numbers, dot, changePassword, password, restart, preview, buttons, result })
            panel.Children.Add(item);
        Content = new ScrollViewer { Content = panel };
        // Runs once so the preview shows the starting values before any edit.
        Changed();
    }
}

/// <summary>The first-run introduction: four slides of what the program does.</summary>
public sealed class IntroductionWindow : Window
{
    /// <summary>
    /// Image names are looked up under Assets/tour beside the program.
    /// </summary>
    static readonly (string Image, string Title, string Text)[] Slides =
    [
        ("overview.png", "Your all-in-one ASIC mining platform", "The Miners screen shows devices found on your local network."),
        ("pools.png", "Change pools & workers", "Select your miners, enter the pool or worker changes, and review every change before applying."),
        ("finder.png", "Use IP Finder", "Open IP Finder, start listening, then press the miner's physical IP button."),
        ("logs.png", "Logs & diagnosis", "Original entries are retained below each explanation.")
    ];

    public IntroductionWindow()
    {
        Title = "Welcome to BraroRia"; Width = 820; Height = 620; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var index = 0;
        var title = new TextBlock { FontSize = 24, TextWrapping = TextWrapping.Wrap }; var text = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
        var image = new Image { Height = 360, Stretch = Stretch.Uniform }; var counter = new TextBlock();
        var back = new Button { Content = "Back", Margin = new Thickness(0, 0, 8, 0) }; var next = new Button { Content = "Next" };
        void Show()
        {
            var slide = Slides[index];
            title.Text = slide.Title; text.Text = slide.Text; counter.Text = $"{index + 1} / {Slides.Length}";
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "tour", slide.Image);
            // A missing image file leaves the slide without a picture instead of failing.
            image.Source = File.Exists(path) ? new BitmapImage(new Uri(path)) : null;
            // Back is disabled on the first slide. On the last slide, Next reads Start and closes
            // the window.
            back.IsEnabled = index > 0; next.Content = index == Slides.Length - 1 ? "Start" : "Next";
        }
        back.Click += (_, _) => { index--; Show(); };
        next.Click += (_, _) => { if (index == Slides.Length - 1) Close(); else { index++; Show(); } };
        Content = new StackPanel { Margin = new Thickness(24), Children = { title, text, image, counter, new WrapPanel { Children = { back, next } } } };
        Show();
    }
}

/// <summary>The user manual shipped beside the program, with its search.</summary>
public sealed class UserManualWindow : Window
{
    public UserManualWindow()
    {
        Title = "BraroRia — User manual"; Width = 900; Height = 640; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The manual is read once while the window is built, and a missing file throws from the
        // constructor.
        using var stream = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Manual", "user-manual.json"));
        var catalog = UserManualCatalog.Read(stream);
        var search = new TextBox { Margin = new Thickness(0, 0, 0, 8) };
        var topics = new ListBox { ItemsSource = catalog.Topics, Width = 280 };
        var body = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(16, 0, 0, 0) };
        // Each change of the search text replaces the topic list with a new list of the catalog's
        // matches.
        search.TextChanged += (_, _) => topics.ItemsSource = catalog.Search(search.Text).ToList();
        topics.SelectionChanged += (_, _) => body.Text = topics.SelectedItem is UserManualTopic t
            ? $"{t.Title}\n{t.Section}\n\n{t.Why}\n\n{string.Join("\n", t.Steps.Select((step, i) => $"{i + 1}. {step}"))}\n\nExpected: {t.Expected}\nIf not: {t.Trouble}" : "";
        var layout = new DockPanel { Margin = new Thickness(16) };
        var header = new StackPanel { Children = { new TextBlock { Text = $"BraroRia {catalog.Version} · {catalog.Platform}", FontSize = 20 }, new TextBlock { Text = catalog.Notice, TextWrapping = TextWrapping.Wrap }, search } };
        DockPanel.SetDock(header, Dock.Top); layout.Children.Add(header);
        DockPanel.SetDock(topics, Dock.Left); layout.Children.Add(topics);
        layout.Children.Add(new ScrollViewer { Content = body });
        Content = layout;
        // Selecting index 0 fills the body at once through the SelectionChanged handler.
        topics.SelectedIndex = 0;
    }
}
