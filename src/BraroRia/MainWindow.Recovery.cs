/*
 * Holds the pool-rate constants and the part of MainWindow that restores, captures and discards
 * saved pool profiles and builds the saved-profiles window. The restore and set-up-as-new actions
 * refuse to run while a scan, a factory reset or the pool editor is active, then ask the user to
 * confirm. Restore marks itself with factoryResetRunning and SetBusy, so the other guarded actions
 * stay blocked until it ends. Profiles are loaded, saved, recorded and forgotten by MAC through
 * poolRecovery. The saved-profiles window keeps its controls in fields so that the handlers it
 * wires up can reach them.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BraroRia.AppServices;
using BraroRia.Core;
using BraroRia.Localization;
using BraroRia.Miners;

namespace BraroRia;

/// <summary>Pool-rate limits of the Ocean.xyz pool, shown in the terms.</summary>
public static class OceanPoolRules
{
    public const int MaxRequestsPerSecond = 1;
    public const int HealthCheckIntervalSeconds = 60;
}

/// <summary>
/// The members the window's other parts call: the scan button, the saved-profile and recovery
/// actions and the small builders they share.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Scanning everything uses the same handler as Start, with the same sender and arguments.
    /// </summary>
    private void ScanAll(object sender, RoutedEventArgs e) => Start(sender, e);
    /// <summary>
    /// Shorthand so the recovery prompts pass their text through AppLocalizer.
    /// </summary>
    private static string T(string text) => AppLocalizer.T(text);
    private static TextBlock ProfileText(string text, double size) => new() { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
    private static Border ProfileCard(UIElement child) => new() { Child = child, Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(0xD9, 0xE3, 0xEC)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 12) };
    /// <summary>
    /// Depth-first search of the visual tree: each child is tested and then searched before its
    /// next sibling, so the first match in that order is returned. Returns null when nothing
    /// matches.
    /// </summary>
    private static TChild? Descendant<TChild>(DependencyObject root) where TChild : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            if (VisualTreeHelper.GetChild(root, i) is var child && (child as TChild ?? Descendant<TChild>(child)) is { } found) return found;
        return null;
    }
    /// <summary>
    /// A dialog owned by owner whose content is a grid with the given rows.
    /// </summary>
    private static Window Win(Window owner, string title, params GridLength[] rows)
    {
        var grid = new Grid { Margin = new Thickness(20) };
        // An Auto row is always added first, so the given rows start at index 1; for example,
        // Win(owner, t, Star) gives the rows Auto and Star.
        foreach (var row in rows.Prepend(GridLength.Auto)) grid.RowDefinitions.Add(new RowDefinition { Height = row });
        var window = new Window { Owner = owner, Title = "BraroRia — " + title, Width = 900, Height = 620, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = grid };
        // A resource reference, so the background follows later changes to ThemeSurface.
        window.SetResourceReference(BackgroundProperty, "ThemeSurface");
        return window;
    }
    /// <summary>
    /// Each result becomes its own paragraph, separated by a blank line.
    /// </summary>
    private void ShowMaintenanceResults(string title, List<string> results) => LocalizedMessageBox.Show(this, string.Join("\n\n", results), title);

    /// <summary>
    /// Restores each miner's saved pools and workers after one confirmation; a miner without a
    /// profile stops the whole restore before anything is sent.
    /// </summary>
    private async Task RestoreSavedTargetsAsync(IReadOnlyList<Miner?> selected)
    {
        // A non-null scan means a scan is running; any one of the three conditions blocks the
        // restore.
        if (scan is not null || factoryResetRunning || poolEditorOpen) { LocalizedMessageBox.Show(this, "Finish the current operation first.", "Restore saved pools"); return; }
        var miners = selected.OfType<Miner>().ToList();
        if (miners.Count == 0) { LocalizedMessageBox.Show(this, "Select rediscovered miners to restore their saved pools and workers.", "Restore saved pools"); return; }
        var backups = new List<(Miner Miner, PoolRecoveryBackup Backup)>();
        // Every profile is loaded before the prompt. The first Load that throws shows its message
        // and ends the restore with nothing sent.
        try { foreach (var miner in miners) backups.Add((miner, poolRecovery.Load(miner.Mac))); }
        catch (Exception ex) { LocalizedMessageBox.Show(this, ex.Message, "Saved pool settings"); return; }
        // The prompt lists the IP, MAC and local save time of each miner. No is the default, and
        // any answer but Yes cancels.
        if (LocalizedMessageBox.Show(this, $"Restore pool addresses, workers and pool passwords for {backups.Count} miner(s)? Mining may restart. MAC addresses must match.\n\n" + string.Join("\n", backups.Select(b => $"{b.Miner.Ip} — {b.Miner.Mac} — {b.Backup.SavedAt.ToLocalTime():g}")),
            "Restore saved pools & workers", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        // factoryResetRunning also serves as the flag that the guards here and in
        // SetupSelectedAsNew check. The finally block clears it even when the loop fails.
        factoryResetRunning = true; SetBusy(true);
        try
        {
            // Each brand's login comes from the session settings.
            using var service = new MinerMaintenanceService((brand, _) => settings.ForBrand(brand));
            var results = new List<string>();
            foreach (var (miner, backup) in backups)
            {
                // A failure on one miner is recorded and the loop moves to the next. The profile
                // is marked Online only when the outcome is verified.
                try { var outcome = await service.RestorePoolsAsync(miner, backup, lifetime.Token); results.Add($"{miner.Ip}: {outcome.Status}"); if (outcome.Verified) poolRecovery.Record(miner.Mac, SavedProfileState.Online, "Saved pools restored", miner.Ip); }
                catch (Exception ex) { results.Add($"{miner.Ip}: restore not confirmed — {ex.Message}"); }
            }
            ShowMaintenanceResults("Pool restoration results", results);
        }
        finally { factoryResetRunning = false; SetBusy(false); }
    }

    /// <summary>
    /// Maps each backup to the listed miner with the same MAC, ignoring case. A backup with no such
    /// miner becomes null, which RestoreSavedTargetsAsync drops through OfType.
    /// </summary>
    private Task RestoreBackupsAsync(List<PoolRecoveryBackup> backups) =>
        RestoreSavedTargetsAsync(backups.Select(b => Miners.FirstOrDefault(m => m.Mac.Equals(b.Mac, StringComparison.OrdinalIgnoreCase))).ToList());

    /// <summary>
    /// Saves the pools the miner reports now as its profile, replacing the saved copy.
    /// </summary>
    private async void SaveRecovery(RecoveryRow row, string label)
    {
        try
        {
            using var service = new MinerMaintenanceService((brand, _) => settings.ForBrand(brand));
            // The pools are read before the prompt, so a read failure shows its message and
            // nothing is asked or saved.
            var backup = await service.CapturePoolsAsync(row.Candidate.Miner, lifetime.Token);
            if (LocalizedMessageBox.Show(this, $"Replace the saved profile of {row.Ip} with its {label.ToLowerInvariant()}? No miner settings change.", "Save recovery profile", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            // The stored profile is replaced only after Yes; the miner itself is not written to.
            poolRecovery.Save(backup);
            recoveryPrompts.Clear();
            Footer.Text = $"Saved the current pools of {row.Ip} as its recovery profile.";
        }
        catch (Exception ex) { LocalizedMessageBox.Show(this, ex.Message, "Save recovery profile"); }
    }

    private void SetupSelectedAsNew(List<RecoveryRow> selected)
    {
        // Same guard as the restore. After it, an empty selection returns without asking.
        if (scan is not null || poolEditorOpen || factoryResetRunning)
        {
            LocalizedMessageBox.Show(this, T("Wait for the current scan or pool action to finish."), T("Recovery"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (selected.Count == 0) return;
        if (LocalizedMessageBox.Show(this, string.Format(T("Discard the saved pool backups for {0} selected miners and open new pool setup?"), selected.Count),
            T("Set up as new"), MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK) return;
        // The backups are forgotten before the pool editor is opened.
        foreach (var row in selected)
            poolRecovery.Forget(row.Mac, false);
        // Rebuilds the selection so that exactly the chosen MACs are selected (ignoring case) and
        // every other miner is deselected, because EditPools is then called on that selection.
        foreach (var miner in Miners)
            miner.Selected = selected.Any(r => r.Mac.Equals(miner.Mac, StringComparison.OrdinalIgnoreCase));
        // The grid is redrawn because Selected was changed on the existing items.
        MinersGrid.Items.Refresh();
        EditPools(this, new RoutedEventArgs());
    }

    /// <summary>
    /// Fields rather than locals, so the search, filter, selection and command handlers can reach
    /// the open window's controls. Each opening of the window replaces them.
    /// </summary>
    private DataGrid? savedMinersTable;
    private readonly ObservableCollection<SavedProfileRow> savedMinerRows = new();
    /// <summary>
    /// Placeholders until ShowSavedProfiles creates the real controls.
    /// </summary>
    private TextBox savedMinersSearch = new();
    private ComboBox savedMinersStatus = new();
    private TextBlock savedMinersCounts = new(), savedMinersSelection = new();
    private Button? savedMinersRestore, savedMinersEdit;

    /// <summary>
    /// The saved-profiles window: search, state filter, selection and the profile commands.
    /// </summary>
    private void ShowSavedProfiles(object sender, RoutedEventArgs e)
    {
        // When ActivateTool returns true, no second window is built.
        if (this.ActivateTool<SavedProfilesWindow>()) return;
        var window = new SavedProfilesWindow { Owner = this, Title = "BraroRia — Manage saved profiles", Width = 1060, Height = 760, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        savedMinersSearch = new TextBox { Margin = new Thickness(0, 0, 0, 8) };
        savedMinersSearch.TextChanged += SavedMinersSearchChanged;
        // SelectedIndex 0 starts the filter on All profiles.
        savedMinersStatus = new ComboBox { ItemsSource = new[] { "All profiles", "Online", "Offline", "Not seen", "Not checked", "Ready to restore" }, SelectedIndex = 0, Width = 200, HorizontalAlignment = HorizontalAlignment.Left };
        savedMinersStatus.SelectionChanged += SavedMinersStatusChanged;
        savedMinersCounts = ProfileText("", 14); savedMinersSelection = ProfileText("", 13);
        savedMinersTable = new DataGrid { ItemsSource = savedMinerRows, AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Extended };
        // Seven text columns, each bound by property name to a SavedProfileRow member, sharing the
        // width equally.
        foreach (var (column, path) in new[] { ("State", nameof(SavedProfileRow.State)), ("Model", nameof(SavedProfileRow.Model)), ("MAC address", nameof(SavedProfileRow.Mac)), ("Current IP", nameof(SavedProfileRow.CurrentIp)), ("Saved IP", nameof(SavedProfileRow.Ip)), ("Saved", nameof(SavedProfileRow.Saved)), ("Profile", nameof(SavedProfileRow.Kind)) })
            savedMinersTable.Columns.Add(new DataGridTextColumn { Header = column, Binding = new System.Windows.Data.Binding(path), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        savedMinersTable.SelectionChanged += SavedMinersSelectionChanged;
        var tools = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        Tool(tools, "Select all", SelectAllSavedMiners);
        Tool(tools, "Select ready", SelectReadySavedMiners);
        Tool(tools, "Clear selection", ClearSavedMinerSelection);
        Tool(tools, "Refresh status", () => ShowSavedMiners(window));
        var actions = new WrapPanel();
        // Only the restore and edit buttons are kept in fields; the other action buttons are not
        // kept.
        savedMinersRestore = Action(actions, "Restore selected pools & workers", () => RestoreSavedMiners(window));
        savedMinersEdit = Action(actions, "Edit saved pools & workers", () => EditSavedMiner(window));
        Action(actions, "View saved data", () => ShowSavedMinerDetails(window));
        Action(actions, "Delete selected", () => ForgetSavedMiners(window));
        Action(actions, "Resume automatic saving", () => ResumeAutomaticSavedMiners(window));
        Action(actions, "Close", () => CloseSavedMiners(window));
        var header = new StackPanel { Children = { ProfileText("Manage saved profiles", 26), savedMinersCounts, savedMinersSearch, savedMinersStatus, tools } };
        var footer = new StackPanel { Children = { savedMinersSelection, actions } };
        var layout = new DockPanel { Margin = new Thickness(20) };
        DockPanel.SetDock(header, Dock.Top); layout.Children.Add(header);
        DockPanel.SetDock(footer, Dock.Bottom); layout.Children.Add(footer);
        layout.Children.Add(savedMinersTable);
        window.Content = layout;
        window.SetResourceReference(BackgroundProperty, "ThemeSurface");
        // The rows are filled before the window is opened.
        ShowSavedMiners(window);
        // The task is discarded, so ShowSavedProfiles returns without waiting for the window.
        _ = OpenToolAsync(window);
    }

    /// <summary>The saved-profiles window's own type, so one instance is reused.</summary>
    private sealed class SavedProfilesWindow : Window;
}
