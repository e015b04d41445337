/*
 * Drives a window that lists saved miner profiles and lets the user filter, select, restore, edit
 * or delete them. ReloadProfiles loads entries from poolRecovery and calls ApplyFilter.
 * ApplyFilter narrows them by search text and filter choice, then rebuilds labels, a map from each
 * display string to its entry. The list shows only those strings, and SelectedProfiles maps the
 * selected ones back to entries. Restore, edit and delete act on that selection, and each reloads
 * the profiles once it finishes, whatever the outcome of its action.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using BraroRia.Core;
using BraroRia.Diagnostics;
using BraroRia.Miners;
using BraroRia.Miners.Antminer;
using BraroRia.Mobile.Core;

namespace BraroRia.Linux;

public sealed partial class MainWindow
{
    private sealed partial class SavedProfileManager
    {
        public ListBox list;
        public Dictionary<string, SavedProfileEntry> labels;
        public TextBox search;
        public ComboBox filter;
        public List<SavedProfileEntry> displayed;
        public List<SavedProfileEntry> profiles;
        public TextBlock summary;
        public TextBlock selection;
        public LocalizedWindow window;
        public MainWindow owner;

        internal void CloseWindow() { window.Close(); }

        internal List<SavedProfileEntry> SelectedProfiles()
        {
            // Selected strings absent from the current labels are dropped, and a null selection
            // yields an empty list.
            var keys = list.SelectedItems?.OfType<string>().Where(labels.ContainsKey).ToList();
            return keys?.Select(l => labels[l]).ToList() ?? new();
        }
        internal void ApplyFilter()
        {
            var q = search.Text?.Trim() ?? "";
            string f = filter.SelectedItem as string ?? "All profiles";
            // An unrecognised filter choice keeps every profile. "Offline" also requires LastSeen,
            // so never-seen profiles are excluded. The search matches a case-insensitive substring
            // of the MAC, the last known IP, or the IP of a currently matched miner.
            displayed = profiles.Where(p => (f == "Only online" ? owner.gm(p) : f == "Offline" ? p.LastSeen.HasValue && !owner.gm(p) : f == "Saved pools" ? p.Backup != null : true) && (q.Length == 0 || (p.MacAddress + " " + (p.LastKnownIp ?? "") + " " + (SavedProfileConnection.From(p, owner.session.Miners, DateTimeOffset.Now).Miner?.Ip ?? "")).Contains(q, StringComparison.OrdinalIgnoreCase))).ToList();
            // ToDictionary throws if two displayed profiles produce the same key.
            labels = displayed.ToDictionary(owner.gl, x => x);
            list.ItemsSource = labels.Keys.ToList();
            // Counts cover all profiles, not just the filtered ones.
            summary.Text = $"{profiles.Count} saved profiles   ·   {profiles.Count(owner.gm)} online";
            // Replacing ItemsSource drops the selection, so its text is reset.
            selection.Text = "No profiles selected";
        }
        internal void ReloadProfiles() { profiles = owner.poolRecovery.ListProfiles().ToList(); ApplyFilter(); }
        internal void OnSearchChanged(object a, Avalonia.Controls.TextChangedEventArgs b) => ApplyFilter();
        internal void OnFilterChanged(object a, Avalonia.Controls.SelectionChangedEventArgs b) => ApplyFilter();
        internal void OnSelectionChanged(object a, Avalonia.Controls.SelectionChangedEventArgs b) => selection.Text = $"{SelectedProfiles().Count} profiles selected";
        internal void SelectAllProfiles() => list.SelectAll();
        internal void SelectRestorable()
        {
            list.UnselectAll();
            // Only visible profiles that have a backup and are online get selected.
            foreach (var item in labels.Where(x => x.Value.Backup != null && SavedProfileConnection.From(x.Value, owner.session.Miners, DateTimeOffset.Now).Online)) list.SelectedItems.Add(item.Key);
        }
        internal void ClearSelection() => list.UnselectAll();
        internal async Task RestoreSelectedAsync()
        {
            var selected = SelectedProfiles();
            if (selected.Count == 0) { await owner.Message("Select profiles", "Select online profiles with saved pools and workers."); return; }
            var restorable = selected.Select(p => (p, SavedProfileConnection.From(p, owner.session.Miners, DateTimeOffset.Now))).ToList();
            // One offline or unsaved profile cancels the whole restore, so nothing is partly
            // restored.
            if (restorable.Any(x => x.p.Backup == null || !x.Item2.Online)) { await owner.Message("Restore saved pools", "Select online profiles with saved pools and workers. Scan again to find missing miners."); return; }
            await owner.RestoreSavedTargetsAsync(restorable.Select(x => x.Item2.Miner).ToList());
            ReloadProfiles();
        }
        internal async Task EditSelectedAsync()
        {
            var selected = SelectedProfiles(); if (selected.Count != 1) { await owner.Message("Edit saved profile", "Select one profile to edit."); return; }
            // Without a backup there is nothing to edit, so the profile's description is shown
            // instead.
            if (selected[0].Backup is { } backup) await owner.EditSavedProfile(backup); else await owner.Message("Saved scan data", selected[0].Description);
            ReloadProfiles();
        }
        internal async Task DeleteSelectedAsync()
        {
            var selected = SelectedProfiles(); if (selected.Count == 0) return;
            if (!await owner.Confirm("Delete saved profiles", $"Delete {selected.Count} profiles and pause automatic saving for these MAC addresses? No miner settings change.", "Delete")) return;
            foreach (var profile in selected) owner.poolRecovery.Forget(profile.Mac, true);
            ReloadProfiles();
        }
    }


}
