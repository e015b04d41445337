/*
 * Runs the main window's recovery actions: factory-resetting selected miners after first saving
 * their pools to a local profile store, restoring saved pools and workers, saving profiles on
 * demand, and a window to browse, filter, edit and delete saved profiles. Each action that talks
 * to miners checks the busy, rebooting and pool-editor flags, sets rebooting and calls Update,
 * stops monitoring, works through the miners one by one with a disposable MinerMaintenanceService,
 * and collects one result line per miner. A failure on one miner is caught and reported, so the
 * loop goes on. In finally, rebooting is cleared and monitoring restarts if it had been running.
 */
using BraroRia.Core;
using BraroRia.Miners;
using BraroRia.Mobile.Core;
using Avalonia;
using Avalonia.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace BraroRia.Linux;

public sealed partial class MainWindow : LocalizedWindow
{
    private Task Dialog(string title, Control body) => MakeDialog(title, body).ShowDialog(this);
    private Task Message(string title, string text) { var w = MakeDialog(title, Text(text)); w.Width = 560; w.Height = 340; return w.ShowDialog(this); }
    /// <summary>
    /// Returns true only when the accept button is pressed. Closing the window any other way leaves
    /// answer false.
    /// </summary>
    private async Task<bool> Confirm(string title, string text, string acceptLabel = "Apply")
    {
        var answer = false; var body = new StackPanel { Spacing = 18 };
        body.Children.Add(Text(text, 15));
        var win = MakeDialog(title, body); win.Width = 520; win.Height = 340;
        // The button is added after win exists, so its handler can close the same window it sits
        // in.
        body.Children.Add(Button(acceptLabel, () => { answer = true; win.Close(); }));
        await win.ShowDialog(this);
        return answer;
    }

    private async Task FactoryResetSelected()
    {
        // Returns without a message when any of these flags blocks it. Only this action also
        // requires approved.
        if (!approved || session.Busy || rebooting || poolEditorOpen) return;
        // Miners are sorted by IpSortKey, so the confirmation list and the results follow IP
        // order. If nothing is ticked, the grid's highlighted row is used as a single target.
        var selected = visible.Where(m => m.Selected).OrderBy(m => m.IpSortKey).ToList();
        if (selected.Count == 0 && grid.SelectedItem is Miner single) selected.Add(single);
        if (selected.Count == 0) { await Message("Select miners", "Tick the miners you want to reset first."); return; }
        // All or nothing: one unsupported miner cancels the whole batch before any miner is
        // touched.
        if (selected.Any(m => !MinerMaintenanceService.SupportsFactoryReset(m)))
        {
            await Message("Factory reset unavailable", "No miners were reset. Factory reset is not available for every selected miner, or a hardware address is missing. Deselect unsupported miners or re-scan.");
            return;
        }
        // Only the first 12 miners are listed, but the message states the full count.
        var names = string.Join("\n", selected.Take(12).Select(m => m.Ip + " — " + m.Model));
        if (!await Confirm("Factory reset — erases miner settings", $"Reset {selected.Count} selected miner(s)? Pool, worker, login and network settings can be erased. Mining will stop and IP addresses may change. A recovery profile is kept on this device until you delete it. Existing saved profiles are preserved. Network and login settings are not restored by pool recovery.\n\n{names}", "Continue")) return;
        // This second confirmation needs the phrase typed exactly. Surrounding spaces are trimmed,
        // and the comparison is case-sensitive.
        string phrase = MinerMaintenanceService.FactoryResetPhrase(selected.Count);
        var typed = new TextBox { Watermark = phrase };
        var dialog = new LocalizedWindow { Title = "Confirm factory reset", Width = 520, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        Button accept = Button("Erase settings and reset", () => dialog.Close(true)); accept.IsEnabled = false;
        // The accept button is re-checked on every edit, so it becomes disabled again if the text
        // stops matching.
        typed.TextChanged += (_, _) => accept.IsEnabled = typed.Text?.Trim() == phrase;
        dialog.Content = new StackPanel { Margin = new Thickness(22), Spacing = 12, Children = { Text($"Type {phrase} to confirm resetting {selected.Count} selected miner(s)."), typed, Row(accept, Button("Cancel", () => dialog.Close(false))) } };
        // Closing the window without a result gives default(bool), which is false, so the reset is
        // cancelled.
        if (!await dialog.ShowDialog<bool>(this)) return;
        // While rebooting is set, the guards in the other recovery actions turn them away.
        this.rebooting = true; Update();
        // The monitoring state is read before it is stopped, so finally restarts monitoring only
        // if it had been on.
        var resume = session.Monitoring;
        try
        {
            await session.StopMonitoringAsync();
            using var service = new MinerMaintenanceService(session.LoginFor);
            var results = new List<string>();
            foreach (var miner in selected)
            {
                try
                {
                    // The pools are captured and stored before the reset. If either step throws,
                    // that miner is not reset and is reported as not confirmed.
                    var backup = await service.CapturePoolsAsync(miner);
                    poolRecovery.EnsureSaved(backup);
                    // The text the user typed is passed on as entered, not trimmed.
                    var outcome = await service.FactoryResetAsync(miner, selected.Count, typed.Text);
                    // The status is set only after FactoryResetAsync returns. It does not claim
                    // the miner came back online.
                    miner.Status = "Factory reset accepted — reconnect not verified";
                    results.Add($"{miner.Ip}: reset accepted; reboot {(outcome.RebootAccepted ? "accepted" : "not confirmed")}. Re-scan and verify settings before reconfiguring.");
                }
                catch (Exception exception) { results.Add($"{miner.Ip}: reset not confirmed ({exception.Message}). Check the miner before retrying."); }
            }
            // The message has one paragraph per miner, in the sorted order.
            await Message("Factory reset results", string.Join("\n\n", results));
        }
        catch (Exception exception) { await Message("Factory reset", exception.Message); }
        finally
        {
            this.rebooting = false; Update();
            // A failure to restart monitoring goes to the status bar instead of being thrown, so
            // it cannot escape the finally block.
            if (resume) try { await session.StartMonitoringAsync(preferences.MonitorSeconds); } catch (Exception exception) { status.Text = "Monitoring could not resume: " + exception.Message; }
        }
    }

    /// <summary>
    /// Reads session.Miners, not the visible list, so ticked miners hidden by a filter are
    /// included. There is no fallback to the grid row.
    /// </summary>
    private Task RestoreSavedPools() => RestoreSavedTargetsAsync(session.Miners.Where(m => m.Selected).ToList());

    private async Task RestoreSavedTargetsAsync(IReadOnlyList<Miner> selected)
    {
        // Unlike the factory reset, this guard tells the user why nothing happened.
        if (session.Busy || rebooting || poolEditorOpen) { await Message("Restore saved pools", "Finish the current operation first."); return; }
        if (selected.Count == 0) { await Message("Select miners", "Select rediscovered miners to restore their saved pools and workers."); return; }
        var backups = new List<(Miner Miner, PoolRecoveryBackup Backup)>();
        // Every stored profile is loaded by MAC before the confirmation. One missing or unreadable
        // profile cancels the whole restore with its message.
        try { foreach (var miner in selected) backups.Add((miner, poolRecovery.Load(miner.Mac))); }
        catch (Exception exception) { await Message("Saved pool settings", exception.Message); return; }
        // Each line shows the miner's IP, its MAC and the profile's save time in local short
        // date-time format.
        if (!await Confirm("Restore saved pools & workers", $"Restore pool addresses, workers and pool passwords for {selected.Count} miner(s)? Mining may restart. MAC addresses must match. Network, login and power settings are not restored. Profiles stay on this device until you delete them.\n\n" + string.Join("\n", backups.Select(x => $"{x.Miner.Ip} — {x.Miner.Mac} — {x.Backup.SavedAt.ToLocalTime():g}")), "Restore")) return;
        this.rebooting = true; Update();
        var resume = session.Monitoring;
        try
        {
            await session.StopMonitoringAsync();
            using var service = new MinerMaintenanceService(session.LoginFor);
            var results = new List<string>();
            foreach (var item in backups)
            {
                // A profile is marked Online only when the outcome is verified. Unverified
                // outcomes are still listed with their status text.
                try { var outcome = await service.RestorePoolsAsync(item.Miner, item.Backup); results.Add($"{item.Miner.Ip}: {outcome.Status}"); if (outcome.Verified) poolRecovery.Record(item.Miner.Mac, SavedProfileState.Online, "Saved pools restored", item.Miner.Ip); }
                catch (Exception exception) { results.Add($"{item.Miner.Ip}: restore not confirmed — {exception.Message}"); }
            }
            // This method has no outer catch. Errors outside the per-miner loop still pass through
            // the finally, which clears rebooting and restarts monitoring.
            await Message("Pool restoration results", string.Join("\n\n", results));
        }
        finally { this.rebooting = false; Update(); if (resume) await session.StartMonitoringAsync(preferences.MonitorSeconds); }
    }
    private async Task SaveRecoveryProfiles()
    {
        if (session.Busy || rebooting || poolEditorOpen) return;
        var selected = session.Miners.Where(m => m.Selected).ToList();
        if (selected.Count == 0) { await Message("Save recovery profiles", "Select the miners whose current pool settings you want to save."); return; }
        // Uses the same support check as the factory reset, so one unsupported miner stops the
        // whole save.
        if (selected.Any(m => !MinerMaintenanceService.SupportsFactoryReset(m))) { await Message("Save recovery profiles", "Select supported Antminer or IceRiver miners with verified MAC addresses."); return; }
        this.rebooting = true; Update();
        var resume = session.Monitoring;
        try
        {
            await session.StopMonitoringAsync();
            using var service = new MinerMaintenanceService(session.LoginFor);
            var changed = new List<PoolRecoveryBackup>(); var failures = new List<string>();
            var replacements = 0; var matching = 0;
            foreach (var miner in selected)
            {
                try
                {
                    var backup = await service.CapturePoolsAsync(miner);
                    // A capture counts only if at least one pool has both a non-blank url and a
                    // user. Otherwise the miner is listed as unavailable and its stored profile is
                    // not overwritten.
                    if (!backup.Configuration["pools"].AsArray().Any(p => !string.IsNullOrWhiteSpace(p?["url"]?.ToString()) && !string.IsNullOrWhiteSpace(p?["user"]?.ToString()))) throw new InvalidOperationException("No configured pool and worker were returned; existing profile preserved.");
                    try
                    {
                        // A profile whose pool assignments match the stored one is counted and
                        // skipped. A differing one counts as a replacement. FileNotFoundException
                        // means no stored profile exists, so the capture is saved as new without a
                        // prompt. Other load errors make the miner a failure.
                        if (PoolRecoveryStore.SameAssignments(poolRecovery.Load(miner.Mac).Configuration, backup.Configuration)) { matching++; continue; }
                        replacements++;
                    }
                    catch (FileNotFoundException) { }
                    changed.Add(backup);
                }
                catch (Exception exception) { failures.Add($"{miner.Ip}: {exception.Message}"); }
            }
            // Only replacing existing profiles needs confirmation. Declining saves nothing, not
            // even new profiles. Example: one new, one matching and one differing gives
            // replacements = 1, so the prompt is shown, and "no" leaves all three stored profiles
            // as they were.
            if (replacements > 0 && !await Confirm("Update saved recovery profiles", $"Replace {replacements} saved profiles with the pools and workers currently read from the selected miners? Saved profiles only; no miner settings will change.", "Replace saved profiles")) return;
            // Saving waits until after the loop and the prompt, so nothing is written before the
            // user decides.
            foreach (var backup in changed) poolRecovery.Save(backup);
            // Failures are listed one per line under the counts.
            await Message("Save recovery profiles", $"{changed.Count} saved; {matching} already match; {failures.Count} unavailable. Profiles stay until you delete them. No miner settings changed.\n\n" + string.Join("\n", failures));
        }
        catch (Exception exception) { await Message("Save recovery profiles", exception.Message); }
        finally
        {
            this.rebooting = false; Update();
            if (resume) await session.StartMonitoringAsync(preferences.MonitorSeconds);
        }
    }

    private async Task ManageSavedProfiles()
    {
        try
        {
        // The profile list is read off the UI thread. displayed starts as a full copy until
        // Refresh applies the search and the filter.
        var profiles = (await Task.Run(() => poolRecovery.ListProfiles())).ToList(); var displayed = profiles.ToList();
        var window = new LocalizedWindow { Title = "Manage saved profiles", Width = 1060, Height = 780, MinWidth = 800, MinHeight = 600, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var search = new TextBox { Watermark = "Search miner, MAC, current or saved IP" };
        // The position of each entry is the SelectedIndex that Refresh compares against.
        // Reordering this array means updating those checks. Index 0 filters nothing.
        var filter = new ComboBox { ItemsSource = new[] { "All profiles", "Online", "Offline", "Not seen", "Not checked", "Ready to restore" }, SelectedIndex = 0 };
        var list = new ListBox { MinHeight = 150, SelectionMode = SelectionMode.Multiple };
        var summary = Text(""); var selection = Text("No profiles selected", 13);
        // The list shows strings, so this maps each label back to its profile entry.
        var labels = new Dictionary<string, SavedProfileEntry>();
        // Joins the lines of Address with " — ". Profiles with the same label collapse to one row,
        // and labels keeps the last one.
        string Label(SavedProfileEntry p) => string.Join(" — ", p.Address.Split('\n'));
        // Selected strings that are no longer in labels after a refresh are dropped.
        List<SavedProfileEntry> Selected() => list.SelectedItems?.OfType<string>().Where(labels.ContainsKey).Select(l => labels[l]).ToList() ?? [];
        void ShowSelection()
        {
            var current = Selected();
            // Every state other than Online counts toward "review before acting".
            selection.Text = $"{current.Count} selected · {current.Count(p => p.State == SavedProfileState.Online)} online · {current.Count(p => p.State != SavedProfileState.Online)} review before acting";
        }
        void Refresh()
        {
            displayed = [.. profiles.Where(p =>
            {
                if (filter.SelectedIndex == 1 && p.State != SavedProfileState.Online) return false;
                if (filter.SelectedIndex == 2 && p.State != SavedProfileState.Offline) return false;
                if (filter.SelectedIndex == 3 && p.State != SavedProfileState.NotSeen) return false;
                if (filter.SelectedIndex == 4 && p.State != SavedProfileState.NotChecked) return false;
                if (filter.SelectedIndex == 5 && p.State != SavedProfileState.ReadyToRestore) return false;
                // Search works on an uppercased join of these fields, and every space-separated
                // term must appear. Example: "s19 off" matches a model containing S19 whose state
                // text is Offline. An empty search matches everything.
                var text = string.Join(" ", p.Model, p.MacAddress, p.Address, p.CurrentIp, p.State, p.Detail).ToUpperInvariant();
                var query = search.Text?.ToUpperInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries) ?? [];
                return query.All(text.Contains);
            })];
            labels.Clear();
            foreach (var p in displayed) labels[Label(p)] = p;
            list.ItemsSource = displayed.Select(Label).Distinct().ToArray();
            // These counts cover all profiles, not only the displayed ones. Ambiguous is counted
            // both as not seen and, on the next line, as unsafe.
            int online = profiles.Count(p => p.State == SavedProfileState.Online), offline = profiles.Count(p => p.State == SavedProfileState.Offline), missing = profiles.Count(p => p.State is SavedProfileState.NotSeen or SavedProfileState.CheckFailed or SavedProfileState.Unsupported or SavedProfileState.Ambiguous), unknown = profiles.Count(p => p.State == SavedProfileState.NotChecked);
            int ready = profiles.Count(p => p.State == SavedProfileState.ReadyToRestore), blocked = profiles.Count(p => p.State is SavedProfileState.Mismatch or SavedProfileState.PreserveCurrentPool or SavedProfileState.Ambiguous);
            summary.Text = $"Your miner library — {profiles.Count} saved · {online} online · {offline} offline · {missing} not seen · {unknown} not checked · {ready} ready to restore · {blocked} unsafe\nShowing {displayed.Count} of {profiles.Count}. Status is the last scan or monitoring report. Not seen does not prove power-off and is not permission to delete. Scan again to locate missing miners. Saving never changes a miner; Restore verifies the MAC again before applying and confirms first.";
            ShowSelection();
        }
        // Typing or changing the filter rebuilds the list. Changing the selection only updates the
        // selection line.
        search.TextChanged += (_, _) => Refresh(); filter.SelectionChanged += (_, _) => Refresh(); list.SelectionChanged += (_, _) => ShowSelection();
        // "Select online" picks Online entries from the displayed list only. "Refresh status"
        // reloads profiles on the UI thread, not through Task.Run.
        var header = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                Text("YOUR MINER LIBRARY", 12),
                Text("Manage saved profiles", 28),
                Text("Your saved pools and workers, ready when a miner returns.", 16),
                summary,
                Text("Status uses the latest scan or monitoring reading. Not seen does not prove power-off. Scan again to locate missing miners. Restore verifies the MAC again.", 13),
                search, filter,
                Row(Button("Select visible", () => list.SelectAll()), Button("Select online", () => { list.SelectedItems?.Clear(); foreach (var p in displayed.Where(x => x.State == SavedProfileState.Online).ToList()) list.SelectedItems?.Add(Label(p)); }), Button("Clear selection", () => list.SelectedItems?.Clear()), Button("Refresh status", () => { profiles = poolRecovery.ListProfiles().ToList(); Refresh(); }))
            }
        };
        var actions = Row(Button("Restore selected pools & workers", async () =>
        {
            var snapshot = Selected();
            // Only Mismatch blocks this restore. The window closes first. Restore then targets
            // current session miners whose MAC equals a selected profile's MAC, so profiles with
            // no live match are left out.
            if (snapshot.Any(p => p.State == SavedProfileState.Mismatch)) { await Message("Restore saved pools & workers", "Select only supported miners whose stored model and MAC match. Mismatches and unsupported hardware are not changed."); return; }
            window.Close();
            await RestoreSavedTargetsAsync(session.Miners.Where(m => snapshot.Any(p => p.MacAddress == m.Mac)).ToList());
        }), Button("Edit saved pools & workers", async () =>
        {
            var chosen = Selected();
            var p = chosen.Count == 1 ? chosen[0] : null;
            // Without exactly one selected, the profiles matching the search and filter are offered.
            if (p is null) { ShowSavedProfileBrowser(search.Text ?? "", filter.SelectedItem as string ?? "All profiles"); return; }
            // These states block editing and show the profile's own Detail text.
            if (p.State is SavedProfileState.Mismatch or SavedProfileState.PreserveCurrentPool or SavedProfileState.Ambiguous) { await Message("Edit saved profile", $"{p.Detail}. Editing this copy cannot authorize changing this device."); return; }
            window.Close();
            // The editor works on the stored copy and refuses to save over a profile changed
            // meanwhile.
            ShowSavedProfile(p);
        }), Button("View saved data", async () =>
        {
            var chosen = Selected();
            var p = chosen.Count == 1 ? chosen[0] : null;
            // Viewing needs exactly one selected profile, just like editing a single profile.
            if (p is null) { await Message("View saved data", "Select exactly one saved profile."); return; }
            // The redacted identity is read from the profile's file off the UI thread. Read errors
            // are shown instead of closing the window.
            try { await Message("Saved recovery data", await Task.Run(() => poolRecovery.ReadRedactedPublicIdentity(p.SourcePath))); } catch (Exception exception) { await Message("View saved data", exception.Message); }
        }), Button("Delete selected", async () =>
        {
            var p = Selected();
            var unsafeAction = p.Any(x => x.State is SavedProfileState.Online or SavedProfileState.Mismatch or SavedProfileState.PreserveCurrentPool or SavedProfileState.Ambiguous);
            // An empty selection, or any online, mismatched, preserve-current or ambiguous
            // profile, blocks the whole delete.
            if (p.Count == 0 || unsafeAction) { await Message("Delete saved profiles", "Select only offline, not-seen or failed-check profiles that match no miner. Online, replacement or ambiguous MAC addresses must be kept."); return; }
            // After the files are deleted, the whole list is reloaded from the store and
            // refreshed.
            if (await Confirm("Delete saved profiles", $"Delete {p.Count} saved pool recovery profile(s)? Saved pool addresses and optional workers will no longer be available. Miner settings are not changed. Nothing is deleted automatically.", "Delete")) { foreach (var item in p) poolRecovery.Delete(item.SourcePath); profiles = poolRecovery.ListProfiles().ToList(); Refresh(); }
        }), Button("Resume automatic saving", async () =>
        {
            // Nothing changes unless the user confirms.
            if (await Confirm("Resume automatic saving", "Resume saving previously deleted miners on the next scan?", "Resume")) poolRecovery.ResumeAutomaticSaving();
        }), Button("Close", () => window.Close()));
        var footer = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                selection,
                actions,
                Text("Saved locally until you delete them. Editing a saved copy does not change a miner. Restore applies it after confirmation.", 12)
            }
        };
        // The list is added last, so LastChildFill gives it the space left between header and
        // footer. Changing the add order changes which child fills.
        var layout = new DockPanel { Margin = new Thickness(24), LastChildFill = true };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        layout.Children.Add(header);
        layout.Children.Add(footer);
        layout.Children.Add(list);
        window.Content = layout;
        // The initial Refresh fills the list, the summary and the selection line before the window
        // opens.
        Refresh();
        await OpenToolAsync(window);
        }
        catch (Exception exception) { await Message("Saved recovery profiles", exception.Message); }
    }

    /// <summary>
    /// One address and worker pair is built per pool slot and filled from the profile's pools. The
    /// code expects at least MinerPoolSlots pools, each with url and user.
    /// </summary>
    private async Task EditSavedProfile(PoolRecoveryBackup profile)
    {
        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(Text("Edit saved copy", 26));
        body.Children.Add(Text($"{profile.Model} · {profile.Mac} · Saved IP {profile.PreviousIp}", 14));
        body.Children.Add(Text("Saving changes only this profile. Restore applies it separately after confirmation. Existing pool passwords are preserved.", 13));
        var fields = new List<(TextBox Url, TextBox User)>();
        for (var i = 0; i < PoolRecoveryBackup.MinerPoolSlots; i++)
        {
            // Labels come out as "01  Primary pool", then "02  Backup pool 1" and so on.
            body.Children.Add(Text(i == 0 ? "01  Primary pool" : $"0{i + 1}  Backup pool {i}", 18));
            body.Children.Add(Text("Pool server address", 13));
            var url = new TextBox { Text = profile.Configuration["pools"]![i]!["url"]!.ToString() };
            body.Children.Add(url);
            body.Children.Add(Text($"Pool {i + 1} worker", 13));
            var user = new TextBox { Text = profile.Configuration["pools"]![i]!["user"]!.ToString() };
            body.Children.Add(user);
            body.Children.Add(Text("Enter the exact worker, for example account.001. No number or dot is added automatically.", 12));
            fields.Add((url, user));
        }
        var dialog = MakeDialog("Edit saved pools & workers", body);
        body.Children.Add(Button("Save profile changes", async () =>
        {
            try
            {
                // Pool 1 must have both an address and a worker. Other slots may be blank.
                var url1 = fields[0].Url.Text?.Trim() ?? "";
                var worker1 = fields[0].User.Text?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(url1) || string.IsNullOrWhiteSpace(worker1)) throw new InvalidOperationException("Pool 1 address and worker are required.");
                // Snapshot of the pools taken before any slot is updated, used for looking up
                // shortened workers.
                var old = profile.Configuration["pools"]!.AsArray().ToList();
                foreach (var item in fields)
                {
                    var url = item.Url.Text?.Trim() ?? "";
                    var worker = item.User.Text?.Trim() ?? "";
                    // Each slot needs both an address and a worker, or neither.
                    if (string.IsNullOrWhiteSpace(url) != string.IsNullOrWhiteSpace(worker)) throw new InvalidOperationException("Enter both address and worker for each configured pool, or leave that pool blank.");
                    // A worker of ".001" or one ending in a dot is shortened and is completed from
                    // a saved pool. Example: "acct." gives prefix "acct" and matches saved
                    // "acct.007". ".001" gives an empty prefix and matches saved ".001" or any
                    // user starting with a dot.
                    if (worker == ".001" || worker.EndsWith("."))
                    {
                        var prefix = worker[..(worker.EndsWith(".") ? worker.Length - 1 : 0)];
                        var matching = old.FirstOrDefault(p => p![("user")]?.ToString() == worker || p[("user")]?.ToString()?.StartsWith(prefix + ".") == true);
                        // The matching saved pool must have exactly the url typed in this slot.
                        if (matching is null || matching[("url")]?.ToString() != url) throw new InvalidOperationException("A shortened worker value does not match a saved pool. Enter the exact pool address and worker.");
                        worker = matching[("user")]!.ToString();
                    }
                    // A slot's index is its position in fields. Blank slots pass empty strings.
                    profile.UpdateConfiguredPool(Array.IndexOf(fields.ToArray(), item), url, worker);
                }
                // Validation runs after every slot is updated and before anything is written.
                profile.Validate();
                // The store is written off the UI thread. The dialog closes only after a
                // successful save. On an error it stays open and shows the message.
                await Task.Run(() => poolRecovery.Save(profile));
                dialog.Close();
                await Message("Profile saved", "The local saved profile changed. Miner pool settings did not change. Restore this profile separately to apply it to the miner.");
            }
            catch (Exception exception) { await Message("Profile not saved", exception.Message); }
        }));
        // The editor dialog is shown through OpenToolAsync, like the profiles window.
        await OpenToolAsync(dialog);
    }
}
