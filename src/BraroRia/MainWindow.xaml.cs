/*
 * Gives the main window several jobs. It opens a dialog for editing the pools and workers in a
 * saved recovery profile, and can then push that profile to the connected miner with the same MAC.
 * It keeps the IP range list in step across the checkbox list, the typed text box and a JSON file,
 * with loadingRanges muting checkbox events during rebinds. After a scan it runs a recovery batch
 * check and offers a review of backups not yet shown, tracked in recoveryPrompts, with
 * recoveryChecking and recoveryAgain folding overlapping requests into one more pass. It also adds
 * horizontal wheel scrolling for MinersGrid and loads policy text.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using BraroRia.Core;
using BraroRia.Miners;
using BraroRia.Networking;
using BraroRia.Localization;
using BraroRia.Diagnostics;
using Microsoft.Win32;

namespace BraroRia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds a non-modal dialog in code with one card per pool slot. It reads the url and user of
    /// each slot from profile.Configuration["pools"], so that array must hold at least
    /// MinerPoolSlots entries, each with both keys.
    /// </summary>
    private void EditSavedProfile(Window owner, PoolRecoveryBackup profile, Action refreshed)
    {
        var dialog = new Window
        {
            Owner = owner,
            Title = "Edit saved pools & workers",
            Width = 900,
            Height = 790,
            MinWidth = 700,
            MinHeight = 540,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(ProfileText("EDIT SAVED COPY", 12));
        panel.Children.Add(ProfileText("Pools & workers", 28));
        panel.Children.Add(ProfileText($"{profile.Model}  •  {profile.Mac}  •  Saved IP {profile.PreviousIp}", 14));
        panel.Children.Add(ProfileCard(ProfileText("Save prepares this profile for later recovery. It does not change a connected miner. Existing pool passwords are preserved.", 13)));
        panel.Children.Add(ProfileText("Worker example: account.001. Enter the exact name; no number or dot is added automatically.", 12));
        // Filled in slot order, so the tuples passed to EditAssignments line up with the pool
        // indexes.
        var fields = new List<(TextBox Url, TextBox Worker)>();
        for (var index = 0; index < PoolRecoveryBackup.MinerPoolSlots; index++)
        {
            var stack = new StackPanel();
            // Index 0 gives "01   Primary pool" and index 2 gives "03   Backup pool 2".
            stack.Children.Add(ProfileText(index == 0 ? "01   Primary pool" : $"0{index + 1}   Backup pool {index}", 18));
            var row = new Grid();
            // The address column takes two star units and the worker column one, which gives the
            // address about two thirds of the row.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            var addressStack = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
            addressStack.Children.Add(ProfileText("Pool server address", 13));
            var address = new TextBox { Text = profile.Configuration["pools"][index]["url"]!.ToString(), Padding = new Thickness(8) };
            addressStack.Children.Add(address);
            row.Children.Add(addressStack);
            var workerStack = new StackPanel();
            workerStack.Children.Add(ProfileText("Worker name", 13));
            var worker = new TextBox { Text = profile.Configuration["pools"][index]["user"]!.ToString(), Padding = new Thickness(8) };
            workerStack.Children.Add(worker);
            Grid.SetColumn(workerStack, 1);
            row.Children.Add(workerStack);
            stack.Children.Add(row);
            panel.Children.Add(ProfileCard(stack));
            fields.Add((address, worker));
        }
        var save = new Button { Content = "Save profile changes", Padding = new Thickness(18, 12, 18, 12), Margin = new Thickness(24, 10, 24, 16), HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        save.Click += (_, _) =>
        {
            try
            {
                // Any exception thrown while building the edited copy is caught below and shown in
                // this dialog, which stays open.
                var updated = PoolRecoveryStore.EditAssignments(profile, fields.Select(field => (field.Url.Text, field.Worker.Text)).ToList());
                // Compares the assignments before asking for confirmation, so an unchanged form
                // never reaches Replace.
                if (PoolRecoveryStore.SameAssignments(profile.Configuration, updated.Configuration))
                {
                    LocalizedMessageBox.Show(dialog, "The saved pools and workers already match. No changes were made.", "Saved profile", MessageBoxButton.OK, MessageBoxImage.None);
                    return;
                }
                if (LocalizedMessageBox.Show(dialog, "Save these pool and worker changes to this recovery profile? The connected miner will not be changed by saving.", "Confirm saved profile changes", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                    return;
                // Replace comes before refreshed() so the caller's list is rebuilt from the stored
                // profile.
                poolRecovery.Replace(profile, updated);
                refreshed();
                dialog.Close();
                // Clearing the prompt set lets every backup be offered again on the next recovery
                // check.
                recoveryPrompts.Clear();
                // Matches on MAC without regard to case and takes only the first listed miner.
                var connected = Miners.FirstOrDefault(m => m.Mac.Equals(profile.Mac, StringComparison.OrdinalIgnoreCase));
                if (connected is not null && LocalizedMessageBox.Show(owner, "Profile saved. Also apply these pools and workers to the miner currently listed at " + connected.Ip + "? A fresh MAC check and readback will be required.", "Apply saved profile to miner?", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes)
                {
                    // Leaves the matched miner as the only selected row before RestoreSavedPools
                    // runs, and refreshes the grid so its checkboxes show the new flags.
                    foreach (var item in Miners) item.Selected = ReferenceEquals(item, connected);
                    MinersGrid.Items.Refresh();
                    RestoreSavedPools(this, new RoutedEventArgs());
                }
            }
            catch (Exception exception) { LocalizedMessageBox.Show(dialog, exception.Message, "Saved profile"); }
        };
        dialog.SetResourceReference(BackgroundProperty, "ThemeSurface");
        var shell = new DockPanel();
        shell.SetResourceReference(Panel.BackgroundProperty, "ThemeSurface");
        // The button is docked at the bottom and added before the ScrollViewer, so the
        // ScrollViewer fills the rest and the button stays visible while the cards scroll.
        DockPanel.SetDock(save, Dock.Bottom);
        shell.Children.Add(save);
        shell.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        dialog.Content = shell;
        // Show does not block, so this method returns before the user saves; refreshed runs later,
        // from the click handler.
        dialog.Show();
    }

    /// <summary>
    /// Static, so one setting covers every window; when null, the range file sits in the settings
    /// file's folder.
    /// </summary>
    public static string? RangeDirectoryOverride { get; set; }
    private string RangeFile => Path.Combine(RangeDirectoryOverride ?? Path.GetDirectoryName(SettingsPath)!, "range-selections.json");

    /// <summary>
    /// Loading order is the JSON range file, then the legacy settings text, then detected local
    /// networks. Each source is tried only when the one before it yielded nothing.
    /// </summary>
    private void InitializeRanges()
    {
        loadingRanges = true;
        var loaded = false;
        try
        {
            // Missing, unreadable or malformed JSON all leave loaded false, so the legacy path
            // runs.
            if (File.Exists(RangeFile)) { rangeEntries = new(JsonSerializer.Deserialize<List<RangeEntry>>(File.ReadAllText(RangeFile)) ?? []); loaded = true; }
        }
        catch { }
        if (!loaded)
        {
            var legacy = "";
            try { if (File.Exists(SettingsPath)) legacy = File.ReadAllText(SettingsPath); } catch { }
            foreach (var part in legacy.Split([';', ',', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
                rangeEntries.Add(new RangeEntry { Expression = part.Trim() });
            if (rangeEntries.Count == 0)
                foreach (var detected in LocalNetworks.Detect()) rangeEntries.Add(new RangeEntry { Expression = detected });
        }
        // Sorting returns a new collection, so ItemsSource must be set after it.
        SortRanges();
        RangeChoices.ItemsSource = rangeEntries;
        RangeInput.Text = SelectedRanges();
        loadingRanges = false;
        if (rangeEntries.Count == 0)
            ScanState.Text = "No IP ranges selected. Use IP ranges + to add a range or detect networks.";
    }

    /// <summary>
    /// Replaces the list with trimmed copies of the entries, dropping blank expressions, so the
    /// caller's objects are never bound or mutated. The finally block clears loadingRanges even if
    /// sorting or binding throws, and the result is saved afterwards.
    /// </summary>
    private void ApplyRangeEntries(IReadOnlyList<RangeEntry> entries)
    {
        loadingRanges = true;
        try
        {
            rangeEntries = new(entries
                .Where(e => !string.IsNullOrWhiteSpace(e.Expression))
                .Select(e => new RangeEntry { Expression = e.Expression.Trim(), Enabled = e.Enabled }));
            SortRanges();
            RangeChoices.ItemsSource = rangeEntries;
            RangeInput.Text = SelectedRanges();
            RangeInput.ToolTip = RangeInput.Text;
        }
        finally { loadingRanges = false; }
        SaveRanges();
    }

    /// <summary>
    /// Joins with "; ", a form AdoptTypedRanges can split back into the same expressions.
    /// </summary>
    private string SelectedRanges() => string.Join("; ", rangeEntries.Where(e => e.Enabled).Select(e => e.Expression));
    private void SortRanges() => rangeEntries = new(rangeEntries.OrderBy(e => { try { return IpRange.Parse(e.Expression.Split('/', '-')[0]); } catch { return uint.MaxValue; } }));
    /// <summary>
    /// Creates the folder first; any write failure is ignored, so the selection stays in memory
    /// only.
    /// </summary>
    private void SaveRanges() { try { Directory.CreateDirectory(Path.GetDirectoryName(RangeFile)!); File.WriteAllText(RangeFile, JsonSerializer.Serialize(rangeEntries)); } catch { } }

    private void RangeSelectionChanged(object sender, RoutedEventArgs e)
    {
        // Ignores events raised while entries are being rebound, and events that arrive before
        // RangeInput exists.
        if (loadingRanges || RangeInput is null) return;
        if (sender is CheckBox checkBox && checkBox.DataContext is RangeEntry range)
            range.Enabled = checkBox.IsChecked == true;
        RangeInput.Text = SelectedRanges();
        SaveRanges();
    }

    private void AdoptTypedRanges()
    {
        var typed = RangeInput.Text.Split([';', ',', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        loadingRanges = true;
        foreach (var range in rangeEntries) range.Enabled = typed.Contains(range.Expression);
        foreach (var value in typed)
            if (!rangeEntries.Any(e => e.Expression.Equals(value, StringComparison.OrdinalIgnoreCase))) rangeEntries.Add(new RangeEntry { Expression = value });
        SortRanges(); RangeChoices.ItemsSource = rangeEntries; loadingRanges = false; SaveRanges();
    }

    private async Task CheckPoolRecoveryAfterScanAsync()
    {
        // Waits for the first miner readings so the batch sees their current data.
        if (initialReadings is not null) await initialReadings.Completion;
        // A request that arrives during a check only sets recoveryAgain, so any number of
        // overlapping requests leads to one more pass.
        if (recoveryChecking) { recoveryAgain = true; return; }
        if (factoryResetRunning || poolEditorOpen || scanPreparing || scan is not null || lifetime.IsCancellationRequested) return;
        // Linked to lifetime, so closing the window also cancels the check.
        recoveryChecking = true; recoveryStop = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        try
        {
            using var service = new MinerMaintenanceService((brand, _) => settings.ForBrand(brand));
            var savedScans = await Task.Run(() => poolRecovery.ListScans().Count);
            // Progress captures the UI context, so the summary updates on the UI thread. With
            // Total 10 and Checked 7 the text shows 3 pending.
            var progress = new Progress<RecoveryBatchProgress>(p => RecoverySummary.Text = $"Automatically saved: {savedScans} miners · recovery configurations: {p.Ready} ready · {p.Total - p.Checked} pending · {p.Failed} failed · {p.Matching} need review");
            var batch = await service.CheckRecoveryBatchAsync(Miners.ToList(), poolRecovery, progress, recoveryStop.Token);
            // Each backup, keyed by MAC plus saved time, is offered only once until the set is
            // cleared; it is recorded when the review is shown.
            var candidates = batch.Candidates.Where(c => !recoveryPrompts.Contains(c.Backup.Mac + c.Backup.SavedAt.UtcTicks)).ToList();
            // The same conditions are tested again because a scan, reset or editor may have
            // started during the awaits.
            if (candidates.Count == 0 || scan is not null || factoryResetRunning || poolEditorOpen || recoveryStop.IsCancellationRequested) return;
            foreach (var c in candidates) recoveryPrompts.Add(c.Backup.Mac + c.Backup.SavedAt.UtcTicks);
            ShowRecoveryReview(candidates);
        }
        catch (OperationCanceledException) { RecoverySummary.Text = "Recovery preparation paused. Scan again to continue; only Ready backups are available."; }
        finally { recoveryStop?.Dispose(); recoveryStop = null; recoveryChecking = false; if (recoveryAgain) { recoveryAgain = false; _ = CheckPoolRecoveryAfterScanAsync(); } }
    }

    /// <summary>
    /// Opens a non-modal review window with one selectable row per candidate; nothing changes on a
    /// miner until the restore is confirmed.
    /// </summary>
    private void ShowRecoveryReview(List<PoolRecoveryCandidate> candidates)
    {
        var rows = new ObservableCollection<RecoveryRow>(candidates.Select(c => new RecoveryRow(c)));
        var dialog = new Window { Owner = this, Title = "Miner recovery — review matching backups", Width = 980, Height = 600, MinWidth = 700, MinHeight = 430, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var table = new DataGrid { ItemsSource = rows, AutoGenerateColumns = false, CanUserAddRows = false, Margin = new Thickness(0, 12, 0, 12) };
        // Two-way binding that updates on each click, so the action buttons read the current
        // checkbox state.
        table.Columns.Add(new DataGridCheckBoxColumn { Header = "Select", Binding = new Binding(nameof(RecoveryRow.Selected)) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged } });
        foreach (var (Header, Path) in new[] { ("Current IP", nameof(RecoveryRow.Ip)), ("MAC address", nameof(RecoveryRow.Mac)), ("Miner", nameof(RecoveryRow.Model)), ("Backup saved", nameof(RecoveryRow.Saved)) })
            table.Columns.Add(new DataGridTextColumn { Header = Header, Binding = new Binding(Path), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        var buttons = new WrapPanel();
        // Local helper that adds buttons to the WrapPanel in the order they are declared.
        Button Command(string text, Action action) { var button = new Button { Content = text, Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 8, 8) }; button.Click += (_, _) => action(); buttons.Children.Add(button); return button; }
        Command("Select all", () => { foreach (var r in rows) r.Selected = true; });
        Command("Restore selected pools & workers", async () => {
            var chosen = rows.Where(r => r.Selected).Select(r => r.Candidate.Backup).Where(b => b is not null).Cast<PoolRecoveryBackup>().ToList();
            if (chosen.Count == 0) { LocalizedMessageBox.Show(dialog, "Select a miner or load one after reviewing its MAC address.", "Restore pools"); return; }
            if (LocalizedMessageBox.Show(dialog, $"Restore pool 1, pool 2, pool 3 and worker names for {chosen.Count} selected miners from their saved copies?", "Restore saved pools", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            // Clears the prompt set and deselects every miner before the dialog closes and the
            // chosen backups are restored.
            recoveryPrompts.Clear();
            foreach (var backup in chosen) foreach (var item in Miners) item.Selected = false;
            dialog.Close();
            await RestoreBackupsAsync(chosen);
        });
        Command("Save current settings as profile", () => {
            // Uses the focused row (CurrentItem), not the checkbox column.
            if (table.CurrentItem is not RecoveryRow row) { LocalizedMessageBox.Show(dialog, "Select a miner first. The backup will be saved under its MAC address.", "Create saved copy"); return; }
            SaveRecovery(row, "Current settings");
        });
        Command("Set up selected as new", () => { SetupSelectedAsNew(rows.Where(r => r.Selected).ToList()); dialog.Close(); });
        Command("Later", dialog.Close);
        var panel = new DockPanel { Margin = new Thickness(20) };
        var intro = new TextBlock { Text = $"{candidates.Count} miners have matching MAC addresses and different pool settings. Select the miners to recover. No settings are changed until you confirm restoration. Profiles stay on this device until you delete them.", TextWrapping = TextWrapping.Wrap };
        DockPanel.SetDock(intro, Dock.Top); panel.Children.Add(intro);
        // Buttons are docked before the table is added, so the table fills the middle area.
        DockPanel.SetDock(buttons, Dock.Bottom); panel.Children.Add(buttons);
        panel.Children.Add(table);
        dialog.Content = panel; dialog.Show();
    }

    private void InitializeHorizontalScrolling()
    {
        // The hook needs a window handle, which exists only once SourceInitialized fires; it is
        // removed again on Closed.
        SourceInitialized += (_, _) =>
        {
            scrollSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            scrollSource?.AddHook(ScrollMessage);
        };
        Closed += (_, _) => { scrollSource?.RemoveHook(ScrollMessage); scrollSource = null; };
        MinersGrid.PreviewMouseWheel += (_, e) =>
        {
            // Shift with the vertical wheel negates the delta, so a forward notch of 120 moves the
            // view 120 units left.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0 && ScrollHorizontal(-e.Delta)) e.Handled = true;
        };
    }

    /// <summary>
    /// Uses the first ScrollViewer inside the grid. It returns false when there is none, when it
    /// has no horizontal room, or when the delta is zero, so callers leave the event unhandled. An
    /// offset of 50 with a delta of -120 clamps to 0.
    /// </summary>
    internal bool ScrollHorizontal(double delta)
    {
        if (Descendant<ScrollViewer>(MinersGrid) is not { ScrollableWidth: > 0 } scroll || delta == 0) return false;
        scroll.ScrollToHorizontalOffset(Math.Clamp(scroll.HorizontalOffset + delta, 0, scroll.ScrollableWidth));
        return true;
    }

    private nint ScrollMessage(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        const int wheel = 0x020E;
        // Acts only on the message matched by the wheel constant, and only while this window is
        // active.
        if (message != wheel || !IsActive) return 0;
        var raw = lParam.ToInt64();
        // The low and high words of lParam are cast to short so negative screen coordinates on
        // extra monitors keep their sign.
        var screen = new Point((short)(raw & 0xFFFF), (short)((raw >> 16) & 0xFFFF));
        var local = MinersGrid.PointFromScreen(screen);
        // Messages whose point falls outside the grid's rendered area are passed on untouched.
        if (!new Rect(default, MinersGrid.RenderSize).Contains(local)) return 0;
        // The signed high word of wParam is the wheel delta; handled is set only when
        // ScrollHorizontal moved the view.
        var direction = (short)((wParam.ToInt64() >> 16) & 0xFFFF);
        handled = ScrollHorizontal(direction);
        return 0;
    }

    private static string PolicyAcceptancePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraroRia", "policy-acceptance.txt");
    /// <summary>
    /// Reads the named file from the Policies folder beside the application; any failure returns a
    /// fixed notice instead of throwing.
    /// </summary>
    private static string Policy(string name) { try { return File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Policies", name)); } catch { return "Policy file unavailable. Re-extract the entire application ZIP before using the app. Contact support@helpdesk.example."; } }
    private void ShowUserManual(object sender, RoutedEventArgs e) => new UserManualWindow { Owner = this }.Show();
    /// <summary>
    /// The support window opens modal, while the manual opens without blocking.
    /// </summary>
    private void ShowSupport(object sender, RoutedEventArgs e) => BuildSupportWindow().ShowDialog();
}
