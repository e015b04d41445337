/*
 * Drives a saved-miners panel. It rebuilds savedMinerRows from poolRecovery's profiles, matched
 * against the live Miners list, and filters them through the default collection view by search
 * text and status. It also keeps the selection summary and button enablement in step. A rebuild
 * keeps the user's selection by MAC. Restore, delete, edit and details act on the table's current
 * selection, and delete and edit reload the list afterwards. Action and Tool create buttons wired
 * to plain callbacks.
 */
using System.ComponentModel;
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Threading;
using BraroRia.Core;
using BraroRia.Miners;
using BraroRia.Networking;
using BraroRia.Storage;
using BraroRia.Localization;
using Button = System.Windows.Controls.Button;
using ColorConverter = System.Windows.Media.ColorConverter;
using ComboBox = System.Windows.Controls.ComboBox;
using DataGrid = System.Windows.Controls.DataGrid;
using Style = System.Windows.Style;
using TextBox = System.Windows.Controls.TextBox;
using MessageBox = System.Windows.MessageBox;

namespace BraroRia;

public partial class MainWindow : Window
{
    private void ShowSavedMiners(Window owner)
    {
        // Remembers the selected MACs before the rows are replaced; before the table exists the
        // set is empty.
        var selected = savedMinersTable?.SelectedItems.OfType<SavedProfileRow>().Select(r => r.Mac)
            .ToHashSet(StringComparer.OrdinalIgnoreCase) ?? [];
        savedMinerRows.Clear();
        // Each row is built against the current Miners, so its online state reflects the latest
        // scan.
        foreach (var entry in poolRecovery.ListProfiles()) savedMinerRows.Add(new(entry, Miners));
        FilterSavedMiners();
        // Items is the filtered view, so only rows that still pass the filter are reselected.
        foreach (var row in savedMinersTable?.Items.OfType<SavedProfileRow>().Where(r => selected.Contains(r.Mac)) ?? [])
            savedMinersTable?.SelectedItems.Add(row);
        UpdateSavedMinerSelection();
    }

    private void FilterSavedMiners()
    {
        var query = savedMinersSearch.Text.Trim();
        // With no status chosen the filter behaves as "All profiles".
        var filter = savedMinersStatus.SelectedItem as string ?? "All profiles";
        // An empty query matches every row, because Contains("") is true. "Ready to restore" means
        // online with a saved profile; any other status must equal State exactly.
        CollectionViewSource.GetDefaultView(savedMinerRows).Filter = o => o is SavedProfileRow r &&
            new[] { r.Model, r.Mac, r.Ip, r.CurrentIp }.Any(v => v.Contains(query, StringComparison.OrdinalIgnoreCase)) &&
            (filter == "All profiles" || (filter == "Ready to restore"
                ? r.Connection.Online && r.Profile is not null
                : r.State == filter));
        // These counts cover all rows, not just the filtered ones.
        savedMinersCounts.Text = $"{savedMinerRows.Count} saved profiles     •     {savedMinerRows.Count(r => r.Connection.Online)} online     •     {savedMinerRows.Count(r => r.Profile is not null)} with saved pools & workers";
        UpdateSavedMinerSelection();
    }

    private void SavedMinersSearchChanged(object sender, TextChangedEventArgs e) => FilterSavedMiners();

    private void SavedMinersStatusChanged(object sender, SelectionChangedEventArgs e) => FilterSavedMiners();

    private void SavedMinersSelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateSavedMinerSelection();

    private void UpdateSavedMinerSelection()
    {
        // Returns early when the table or label is not built yet, because FilterSavedMiners can
        // call this first.
        if (savedMinersTable is null || savedMinersSelection is null) return;
        var selected = savedMinersTable.SelectedItems.OfType<SavedProfileRow>().ToList();
        // For example, 3 selected with 2 online and holding profiles reads "3 selected · 2 ready
        // to restore".
        savedMinersSelection.Text = $"{selected.Count} selected · {selected.Count(r => r.Connection.Online && r.Profile is not null)} ready to restore";
        if (savedMinersRestore is not null)
            savedMinersRestore.IsEnabled = selected.Count > 0 &&
                selected.All(r => r.Connection.Online && r.Profile is not null);
        // Editing needs exactly one selected row with a profile.
        if (savedMinersEdit is not null) savedMinersEdit.IsEnabled = selected.Count == 1 && selected[0].Profile is not null;
    }

    private void SelectAllSavedMiners() => savedMinersTable!.SelectAll();

    private void SelectReadySavedMiners()
    {
        // Clearing first leaves exactly the visible ready rows selected.
        savedMinersTable!.UnselectAll();
        foreach (var row in savedMinersTable.Items.OfType<SavedProfileRow>().Where(r => r.Connection.Online && r.Profile is not null))
            savedMinersTable.SelectedItems.Add(row);
    }

    private void ClearSavedMinerSelection() => savedMinersTable!.UnselectAll();

    private async void RestoreSavedMiners(Window owner)
    {
        var selected = savedMinersTable!.SelectedItems.OfType<SavedProfileRow>().ToList();
        if (selected.Count == 0) return;
        // Connection is recomputed with the current time rather than read from the row, so a miner
        // that went offline since the list was built is caught.
        if (selected.Any(r => r.Profile is null || !SavedProfileConnection.From(r.Entry, Miners, DateTimeOffset.Now).Online))
        {
            LocalizedMessageBox.Show("Select online profiles with saved pools and workers. Scan again to find missing miners.",
                "Restore saved pools", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // From is called again per row to fetch the live Miner handed to the restore.
        await RestoreSavedTargetsAsync(selected.Select(r => SavedProfileConnection.From(r.Entry, Miners, DateTimeOffset.Now).Miner).ToList());
    }

    private void ForgetSavedMiners(Window owner)
    {
        var selected = savedMinersTable!.SelectedItems.OfType<SavedProfileRow>().ToList();
        if (selected.Count == 0) return;
        // No is the default; only Yes deletes, and each MAC is forgotten with true.
        if (LocalizedMessageBox.Show(owner, $"Delete {selected.Count} saved profiles and pause automatic saving for these MAC addresses? No miner settings will change.",
            "Delete saved profiles", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        foreach (var row in selected) poolRecovery.Forget(row.Mac, true);
        // Reloads so deleted profiles vanish while the remaining selection is kept.
        ShowSavedMiners(owner);
    }

    private void ResumeAutomaticSavedMiners(Window owner)
    {
        if (LocalizedMessageBox.Show(owner, "Resume saving previously deleted miners on the next scan?", "Resume automatic saving",
            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
            poolRecovery.ResumeAutomaticSaving();
    }

    private void EditSavedMiner(Window owner)
    {
        if (savedMinersTable?.SelectedItem is not SavedProfileRow row || row.Profile is null) return;
        // The callback reloads the list once the edit finishes.
        EditSavedProfile(owner, row.Profile, () => ShowSavedMiners(owner));
    }

    private void ShowSavedMinerDetails(Window owner)
    {
        if (savedMinersTable?.SelectedItem is SavedProfileRow row)
            LocalizedMessageBox.Show(owner, row.Entry.Description, "Saved miner data", MessageBoxButton.OK, MessageBoxImage.None);
    }

    private static void CloseSavedMiners(Window owner) => owner.Close();

    /// <summary>
    /// Returns the button so callers can keep it, for example to toggle IsEnabled later; Tool
    /// returns nothing.
    /// </summary>
    private static Button Action(WrapPanel actions, string text, Action click)
    {
        var button = new Button { Content = text, Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 8, 8) };
        button.Click += (_, _) => click();
        actions.Children.Add(button);
        return button;
    }

    private static void Tool(WrapPanel tools, string text, Action click)
    {
        var button = new Button { Content = text, Margin = new Thickness(0, 0, 8, 0) };
        button.Click += (_, _) => click();
        tools.Children.Add(button);
    }

}
