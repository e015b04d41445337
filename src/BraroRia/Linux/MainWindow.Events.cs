/*
 * Wires the main window's buttons, filters and window events to the scan session, tool windows,
 * policy and update checks, and pool recovery. Modeless tool windows are tracked by title in
 * openTools, so asking for a tool that is already open brings it to the front instead of opening a
 * second copy. After a scan, the recovery check compares saved backups with the live miners and
 * lets the user act on matches. The recoveryChecking and recoveryAgain flags collapse overlapping
 * runs of that check. Closing is held back while maintenance or queued pool work is running.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using BraroRia.Core;
using BraroRia.Miners;
using BraroRia.Miners.Antminer;
using BraroRia.Mobile.Core;
using BraroRia.Networking;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using BraroRia.AppServices;

namespace BraroRia.Linux;

public sealed partial class MainWindow : LocalizedWindow
{
    /// <summary>
    /// The returned task completes when the tool window closes. RunContinuationsAsynchronously
    /// keeps the awaiting code from running inside the Closed handler. TrySetResult ignores any
    /// repeated Closed event.
    /// </summary>
    internal static Task ShowToolAsync(Window owner, Window tool){var closed=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);tool.Closed+=delegate{closed.TrySetResult();};tool.Show(owner);return closed.Task;}
    /// <summary>
    /// The key is the window title, or "Tool" when there is none. The finally block frees the key
    /// even when showing the window throws, so the tool can be opened again.
    /// </summary>
    async Task OpenToolAsync(Window tool){string key=tool.Title??"Tool";if(ActivateTool(key))return;openTools[key]=tool;try{await ShowToolAsync(this,tool);}finally{openTools.Remove(key);}}
    /// <summary>
    /// Checks saved backups against the scanned miners and offers a selection dialog for the
    /// matches; it changes nothing unless the user picks an action.
    /// </summary>
    async Task CheckPoolRecoveryAfterScanAsync()
    {
        // The check does not start until the session has its initial readings.
        await session.WaitForInitialReadingsAsync();
        // A call that arrives while a check is running sets recoveryAgain. The finally block then
        // starts one more pass, so several triggers during a run lead to a single rerun.
        if (recoveryChecking) { recoveryAgain = true; return; }
        if (rebooting || poolEditorOpen || session.Busy || closing) return;
        recoveryChecking = true;
        try
        {
            using var service = new MinerMaintenanceService(
                (brand, ip) => session.LoginFor(brand, ip),
                null);
            // Caps the whole batch check at one hour.
            using var timeout = new CancellationTokenSource(TimeSpan.FromHours(1));
            // The scan count is read on the thread pool and is used only in the summary text.
            int savedScans = await Task.Run(() => poolRecovery.ListScans().Count);
            // The progress object is created here on the UI thread, so its callback can update
            // recoverySummary directly. Pending is Total minus Checked: for example, 10 total with
            // 7 checked shows 3 pending.
            var progress = new Progress<RecoveryBatchProgress>(p => recoverySummary.Text = $"Automatically saved: {savedScans} miners · recovery configurations: {p.Ready} ready · {p.Total - p.Checked} pending · {p.Failed} failed · {p.Matching} need review");
            var result = await service.CheckRecoveryBatchAsync(session.Miners.ToList(), poolRecovery, progress, timeout.Token);
            // A backup, keyed by MAC plus save time, is offered only the first time it is shown,
            // so later scans do not prompt for it again.
            var candidates = result.Candidates.Where(c => !recoveryPrompts.Contains(c.Backup.Mac + c.Backup.SavedAt.UtcTicks)).ToList();
            // These conditions are checked again because they may have changed during the long
            // await. Candidates are marked as shown only after this check passes.
            if (candidates.Count == 0 || session.Busy || rebooting || poolEditorOpen || closing) return;
            foreach (var c in candidates) recoveryPrompts.Add(c.Backup.Mac + c.Backup.SavedAt.UtcTicks);

            var dialog = new LocalizedWindow { Title="Miner recovery — matching backups", Width=860, Height=560, WindowStartupLocation=WindowStartupLocation.CenterOwner };
            var rows = new StackPanel { Spacing=6 };
            var choices=new List<(CheckBox Box,PoolRecoveryCandidate Candidate)>();
            // Each checkbox is paired with its candidate, so the ticked boxes can later be turned
            // back into candidates.
            foreach(var candidate in candidates){ var item=new CheckBox { Content=$"{candidate.Miner.Ip} · {candidate.Miner.Mac} · {candidate.Miner.Model} · saved {candidate.Backup.SavedAt.ToLocalTime():g}" }; choices.Add((item,candidate)); rows.Children.Add(item); }
            dialog.Content = new StackPanel {
                Margin = new Thickness(20),
                Spacing = 12,
                Children = {
                    Text($"{candidates.Count} miners have the same MAC but different pools. Select miners to recover. Profiles stay on this device until you delete them. No automatic restoration.", 14),
                    new ScrollViewer { Content=rows, MaxHeight=330 },
                    Row(
                        Button("Select all", ()=>{foreach(var c in choices) c.Box.IsChecked=true;}),
                        Button("Restore selected", ()=>dialog.Close("restore")),
                        Button("Save current as profile", ()=>dialog.Close("save")),
                        Button("Set up selected as new", ()=>dialog.Close("new")),
                        Button("Later", ()=>dialog.Close("later"))) } };
            // The result is the string passed to Close, or null if the window is closed from its
            // frame.
            string? action = await dialog.ShowDialog<string?>(this);
            var chosen = choices.Where(c => c.Box.IsChecked == true).Select(c => c.Candidate).ToList();
            // With nothing ticked, or with Later or the window closed, the existing miner
            // selection is left untouched.
            if (chosen.Count == 0 || action is null or "later") return;
            // Rewrites the session-wide selection. A miner is selected exactly when its MAC
            // matches a chosen candidate, ignoring case. This selection stays in place after the
            // action finishes.
            foreach (var miner in session.Miners) miner.Selected = chosen.Any(c => c.Miner.Mac.Equals(miner.Mac, StringComparison.OrdinalIgnoreCase));
            // The "new" path forgets a saved backup only after the user confirms, and then opens
            // pool setup.
            if (action == "restore") await RestoreSavedPools();
            else if (action == "save") await SaveRecoveryProfiles();
            else if (action == "new") { if (await Confirm("Set up as new", $"Discard saved backups for {chosen.Count} selected miners and open new pool setup?", "Continue")) { foreach (var c in chosen) poolRecovery.Forget(c.Miner.Mac, false); await Pools(); } }
        }
        catch (Exception e) { recoverySummary.Text = "Recovery preparation: " + e.Message; }
        finally { recoveryChecking = false; if (recoveryAgain) { recoveryAgain = false; _ = CheckPoolRecoveryAfterScanAsync(); } }
    }
    async Task ScanClickedAsync() { await Scan(); }
    /// <summary>
    /// Does nothing until the policy has been accepted. Start and stop failures are shown to the
    /// user instead of being thrown.
    /// </summary>
    async Task ToggleMonitoringAsync()
    {
        if (!approved) return;
        try
        {
            if (session.Monitoring) await session.StopMonitoringAsync();
            else await session.StartMonitoringAsync(preferences.MonitorSeconds);
        }
        catch (Exception e) { await Message("Monitoring", e.Message); }
    }
    async Task RangesClickedAsync() { await Ranges(); }
    async Task PoolsClickedAsync() { await Pools(); }
    async Task SettingsClickedAsync() { await Settings(); }
    async Task RestartClickedAsync() { await RestartSelected(); }
    async Task FactoryResetClickedAsync() { await FactoryResetSelected(); }
    async Task NotificationsClickedAsync() { await new NotificationsWindow().ShowDialog(this); }
    async Task HelpClickedAsync() { await HelpAbout(); }
    void OpenWebsite() => Open("https://vendor-site.example/");
    void OpenSupportMail() => Open("mailto:support@vendor-site.example");
    async Task PoliciesClickedAsync() { await Policies(false); }
    /// <summary>
    /// Builds a small bordered card with a caption above a value that the caller keeps and updates.
    /// </summary>
    internal static Border Stat(string caption, TextBlock value)=>new(){Background=Brushes.White,BorderBrush=Brush.Parse("#D9E3EC"),BorderThickness=new Thickness(1),Padding=new Thickness(12,7),MinWidth=130,
        Child=new StackPanel{Spacing=3,Children={Text(caption,11),value}}};
    void StopScanClicked() { session.StopScan(); }
    async Task FinderClickedAsync()
    {
        await Finder();
    }
    async Task SavedProfilesClickedAsync()
    {
        await ManageSavedProfiles();
    }
    async Task LogsClickedAsync() { await Logs(); }
    async Task DashboardClickedAsync() { await Dashboard(); }
    async Task ExportClickedAsync() { await Export(); }
    void FilterTextChanged(object? sender, TextChangedEventArgs e) => RefreshRows();
    void FilterSelectionChanged(object? sender, SelectionChangedEventArgs e) => RefreshRows();
    void FilterToggled(object? sender, RoutedEventArgs e) => RefreshRows();
    void OptionToggled(object? sender, RoutedEventArgs e) => RefreshRows();
    /// <summary>
    /// WindowOpened asks for policy acceptance when the stored version differs; if it is still not
    /// accepted afterwards, it stops there. The introduction is shown once for each introduction
    /// version string, and a failed save is ignored. The update check runs last.
    /// </summary>
    async void SummaryTapped(object? sender, TappedEventArgs e) => await Dashboard(); async void WindowOpened(object? sender, EventArgs e)
    {
        approved = preferences.AcceptedPolicy == PolicyVersion;
        if(!approved)await Policies(true);
        if(!approved)return;
        if(preferences.IntroductionVersion!="1.2.0")
        {
            await new IntroductionWindow().ShowDialog(this);
            preferences.IntroductionVersion="1.2.0";try{preferences.Save();}catch{}
        }
        await AppServices.UpdateService.Current.CheckAsync(false);
    }async void UpdateCheckTick(object? sender, EventArgs e){if(approved)await AppServices.UpdateService.Current.CheckAsync(false);}
    /// <summary>
    /// The first accepted close request cancels the actual close, sets closing and stops work.
    /// After that, later close requests return early without cancelling. While rebooting, closing
    /// is refused. If pool work is active, the close is cancelled and stopping is requested, so the
    /// user has to close again.
    /// </summary>
    void WindowClosing(object? sender, WindowClosingEventArgs e)
    {
        if (closing) return;
        if (rebooting) { e.Cancel = true; status.Text = "Wait for maintenance to finish before closing."; return; }
        if (poolWorkActive?.Invoke() == true)
        {
            e.Cancel = true;
            stopPoolWork?.Invoke();
            status.Text = "Stopping queued pool changes. Wait for active requests to finish, then close.";
            return;
        }
        e.Cancel = true; closing = true;
        reportsStop?.Cancel();
        session.StopScan();
        _ = CloseGracefully();
    }
    /// <summary>
    /// Quotes a CSV field and doubles any inner quotes. A field that starts with a formula
    /// character gets a leading apostrophe so spreadsheets treat it as text: =SUM(A1) becomes
    /// "'=SUM(A1)". Null becomes "".
    /// </summary>
    internal static string Csv(string? text)
    {
        text ??= ""; if (text.Length > 0 && "=+-@\t\r".Contains(text[0])) text = "'" + text;
        return "\"" + text.Replace("\"", "\"\"") + "\"";
    }
    /// <summary>
    /// Reads the named file from the Policies folder under the application directory. Any read
    /// failure returns a fixed notice instead.
    /// </summary>
    internal static string Policy(string name){try{return File.ReadAllText(Path.Combine(AppContext.BaseDirectory,"Policies",name));}catch{return "Policy file is unavailable. Contact support@vendor-site.example before using this release.";}}
    /// <summary>
    /// An entry whose window is no longer visible is removed, which lets the caller open a fresh
    /// window.
    /// </summary>
    bool ActivateTool(string title)
    {
        if(!openTools.TryGetValue(title,out var tool))return false;
        if(!tool.IsVisible){openTools.Remove(title);return false;}
        tool.Activate();return true;
    }
    /// <summary>
    /// Returns three lines: connection state and model, current and saved IP with the MAC, then
    /// backup status with the save time. The connection is judged against the current miners at the
    /// present moment.
    /// </summary>
    string ProfileSummary(SavedProfileEntry p)
    {
        var connection = SavedProfileConnection.From(p, session.Miners, DateTimeOffset.Now);
        return $"{connection.State.ToUpperInvariant()}   ·   {p.Model}\nCurrent IP {connection.CurrentIp}   ·   Saved IP {p.PreviousIp}   ·   MAC {p.Mac}\n{(p.Backup is null ? "Scan data only" : "Pools & workers ready")}   ·   {p.SavedAt.ToLocalTime():g}";
    }
    /// <summary>
    /// Both helpers work out the connection afresh on each call, against the live miner list and
    /// the current time.
    /// </summary>
    bool ProfileOnline(SavedProfileEntry p) => SavedProfileConnection.From(p, session.Miners, DateTimeOffset.Now).Online;
    (SavedProfileEntry Saved, SavedProfileConnection Connection) WithConnection(SavedProfileEntry p) =>
        (p, SavedProfileConnection.From(p, session.Miners, DateTimeOffset.Now));
}
