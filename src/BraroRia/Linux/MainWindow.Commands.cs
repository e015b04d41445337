/*
 * Command handlers for the main miner window: filtering and sorting the device grid, scanning,
 * editing IP ranges, miner logins and network settings, the IP Finder tool, log viewing and
 * restarts. Most handlers return at once while the session is busy, and several stop monitoring
 * before they start; Scan and RestartSelected start it again afterwards. They share the session,
 * preferences, history, the visible list bound to the grid, and window flags such as approved,
 * rebooting, poolEditorOpen and reportsStop. Range edits go through SaveRanges, which writes the
 * selected expression into the ranges box that Scan later reads.
 */
using System.Diagnostics;
using System.Net;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BraroRia.Mobile.Core;
using BraroRia.Core;
using BraroRia.Networking;
using BraroRia.Miners;

namespace BraroRia.Linux;

public sealed partial class MainWindow : LocalizedWindow
{
    /// <summary>
    /// Rebuilds the grid rows from session.Miners: search text filters them and history.Compare
    /// orders them, given the chosen comparer and the newest toggle.
    /// </summary>
    private void RefreshRows()
    {
        string q = search.Text?.Trim() ?? "";
        // The order of these keys must match the items of the sort box, because its index selects
        // a key. The clamp turns an index of -1 (nothing selected) into IpSortKey and any index
        // above 14 into Firmware.
        string[] columns = ["IpSortKey", "DeviceType", "Name", "Model", "Hashrate", "AverageHashrate", "Temperature", "Worker", "Pool1", "Pool2", "Pool3", "UptimeSeconds", "Serial", "Mac", "Firmware"];
        DeviceComparer order = new(columns[Math.Clamp(sort.SelectedIndex, 0, columns.Length - 1)], descending.IsChecked == true ? System.ComponentModel.ListSortDirection.Descending : System.ComponentModel.ListSortDirection.Ascending);
        List<Miner> rows = session.Miners.Where(m =>
        {
            // The fields are joined with spaces, so a query can also match across two neighbouring
            // fields, such as the end of the IP and the start of the model.
            string text = string.Join(' ', m.Ip, m.Model, m.Name, m.Worker, m.Serial, m.Mac, m.Pool, m.DeviceType);
            return string.IsNullOrWhiteSpace(q) || text.Contains(q, StringComparison.OrdinalIgnoreCase);
        }).ToList();
        rows.Sort((a, b) => history.Compare(a, b, order, newest.IsChecked == true));
        // The grid source is reassigned only when the new list differs item by item from the
        // current one, so an unchanged result leaves the grid alone.
        if (!rows.SequenceEqual(visible))
        {
            visible = rows;
            grid.ItemsSource = visible;
        }
    }
    private async Task Scan()
    {
        // Without approval, or while another operation runs, the scan is skipped without any
        // message.
        if (!approved || session.Busy) return;
        try
        {
            string expression = ranges.Text?.Trim() ?? "";
            // This parse only validates the text and its result is discarded. A bad expression
            // throws here and is shown by the catch below, before monitoring has been touched.
            ScanPlan.Parse(expression);
            // Monitoring stops before the scan starts; only a completed scan restarts it below.
            await session.StopMonitoringAsync();
            batch = DateTime.UtcNow.Ticks;
            bool all = allDevices.IsChecked == true;
            // Task.Run keeps the scan off the UI thread.
            await Task.Run(() => session.ScanAsync(expression, all));
            // The history entries are copied into a new dictionary, so later changes to the
            // history do not alter the saved preferences.
            preferences.Seen = history.Entries.ToDictionary(p => p.Key, p => p.Value);
            preferences.Save();
            // The pool-recovery check is started and not awaited, so monitoring starts while it
            // may still be running.
            if (session.ScanCompleted) CheckPoolRecoveryAfterScanAsync();
            if (session.ScanCompleted) await session.StartMonitoringAsync(preferences.MonitorSeconds);
            // The empty-result message appears only after a completed scan, not after a failed or
            // stopped one.
            if (session.ScanCompleted && session.Miners.Count == 0) await Message("No responding miners", "Check the IP range, network connection and miner startup state. A valid range can return no results when devices do not respond.");
        }
        catch (Exception e)
        {
            await Message("Scan", e.Message);
        }
    }
    private async Task Ranges()
    {
        if (session.Busy) return;
        var rows = new StackPanel { Spacing = 7 };
        var input = new TextBox { Watermark = "192.168.1.1-254, CIDR or single IP" };
        // Rebuilds every row from preferences.Ranges. It runs after each add, remove or detect, so
        // the dialog always shows the stored list.
        void Update()
        {
            rows.Children.Clear();
            foreach (var row in preferences.Ranges) rows.Children.Add(RangeRow(row));
        }
        // A tick is saved through Enabled, replacing the record in place.
        Control RangeRow(RangeSelection item) { var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 }; var tick = new CheckBox { IsChecked = item.Enabled }; tick.IsCheckedChanged += (_,_) => { var i = preferences.Ranges.IndexOf(item); if (i >= 0) preferences.Ranges[i] = item = item with { Enabled = tick.IsChecked == true }; SaveRanges(); }; var remove = new Button { Content = "Remove" }; remove.Click += (_,_) => { preferences.Ranges.Remove(item); SaveRanges(); Update(); }; row.Children.Add(tick); row.Children.Add(new TextBlock { Text = item.Expression, Width = 280 }); row.Children.Add(remove); return row; }
        // The whole text is parsed before it is split, so one bad entry rejects every piece and
        // nothing is added.
        async Task Add() { try { ScanPlan.Parse(input.Text?.Trim()??""); foreach (string piece in (input.Text??"").Split(',',StringSplitOptions.TrimEntries|StringSplitOptions.RemoveEmptyEntries)) {
            // Re-adding an existing expression moves it to the top, enabled, instead of
            // duplicating it. Only the 128 most recent ranges are kept.
            preferences.Ranges.RemoveAll(r => r.Expression == piece);
            preferences.Ranges.Insert(0, new RangeSelection(piece, true)); }
            // The 128 cap is applied before SaveRanges sorts by address, so the newest entries
            // survive it. The list then ends up in address order and not in insertion order.
            preferences.Ranges = preferences.Ranges.Take(128).ToList(); SaveRanges(); input.Text=""; Update(); } catch(Exception e) { await Message("Range", e.Message); } }
        Update();
        string header = "IP ranges";
        var detectPanel = new StackPanel { Spacing = 12 };
        detectPanel.Children.Add(Text("Tick the ranges to scan. Each Remove button deletes its own row.", 14));
        detectPanel.Children.Add(input);
        // Detection first disables every saved range. It then re-enables the detected ranges that
        // are already saved, matched ignoring case, and appends new ones enabled. A saved range
        // that is not detected stays in the list but unticked.
        detectPanel.Children.Add(Row(Button("Add range",Add),Button("Detect local networks",()=>{var existing=new HashSet<string>(preferences.Ranges.Select(r=>r.Expression),StringComparer.OrdinalIgnoreCase);preferences.Ranges=preferences.Ranges.Select(p=>p with{Enabled=false}).ToList();foreach(var r in DetectRanges()){bool found=existing.Contains(r.Expression);if(found){var i=preferences.Ranges.FindIndex(p=>p.Expression.Equals(r.Expression,StringComparison.OrdinalIgnoreCase));preferences.Ranges[i]=preferences.Ranges[i] with{Enabled=true};}else preferences.Ranges.Add(r);}SaveRanges();Update();})));
        detectPanel.Children.Add(rows);
        await Dialog(header, detectPanel);
    }
    /// <summary>
    /// Sorts the ranges by the first range each expression parses to, so every stored expression
    /// must parse. It then copies the ticked ranges into the ranges box and saves.
    /// </summary>
    private void SaveRanges(){ preferences.Ranges = preferences.Ranges.OrderBy(r=>IpRange.Parse(ScanPlan.Parse(r.Expression)[0])).ToList(); ranges.Text=MobileSession.SelectedExpression(preferences.Ranges); preferences.Save(); }
    /// <summary>
    /// Collects IPv4 unicast addresses from adapters that are up and are Ethernet or Wi-Fi, and
    /// asks LocalSubnet for a suggested range for each. The set removes duplicates when several
    /// addresses suggest the same range. Any failure while reading the interfaces is swallowed, so
    /// the method returns whatever was gathered, possibly nothing.
    /// </summary>
    private static List<RangeSelection> DetectRanges()
    {
        var seen = new HashSet<string>();
        try
        {
            foreach (var adapter in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up && (n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet || n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211)))
                foreach (var address in adapter.GetIPProperties().UnicastAddresses.Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork))
                    if (LocalSubnet.Suggest(address.Address.ToString(), address.PrefixLength) is { } range) seen.Add(range);
        }
        catch
        {
        }
        // Results are sorted as strings and all come back enabled.
        return seen.Order().Select(r=>new RangeSelection(r, true)).ToList();
    }
    private async Task Settings()
    {
        if (session.Busy)
            return;
        // Monitoring stops when the dialog opens and is not restarted here.
        await session.StopMonitoringAsync();

        // The brands offered are the keys of session.Logins, and the first one is preselected.
        var brand = new ComboBox
        {
            ItemsSource = session.Logins.Keys.ToList(),
            SelectedIndex = 0,
            Width = 170
        };
        var target = new TextBox { Watermark = "Optional individual miner IP" };
        var user = new TextBox { Watermark = "Miner dashboard username" };
        var pass = new TextBox { Watermark = "Miner dashboard password", PasswordChar = '●' };
        var parallel = new TextBox { Text = preferences.Concurrency.ToString() };
        var seconds = new TextBox { Text = preferences.MonitorSeconds.ToString() };
        void LoadLogin()
        {
            // With no brand selected, the Antminer login is shown. A login saved for the typed IP
            // wins over the brand's; with none stored, both boxes are cleared.
            var login = session.LoginFor((string?)brand.SelectedItem ?? "Antminer", target.Text?.Trim() ?? "");
            user.Text = login?.UserName;
            pass.Text = login?.Password;
        }
        brand.SelectionChanged += (_, _) => LoadLogin();
        // The login is reloaded when the IP box loses focus, so a typed address shows its own
        // saved login only after the user leaves the box.
        target.LostFocus += (_, _) => LoadLogin();
        LoadLogin();
        string header = "Settings & miner logins";
        var settingsPanel = new StackPanel { Spacing = 12 };
        settingsPanel.Children.Add(CompleteTheme.Selector());
        settingsPanel.Children.Add(Text("Login passwords are masked and stay in memory for this session.", 14));
        settingsPanel.Children.Add(Text("Antminer, Goldshell, IceRiver, WhatsMiner, iPollo and iBeLink defaults are available. Avalon 15XP dashboard login supports pool editing; Nano editing remains deferred. NerdQaxe uses its supported local API.", 13));
        settingsPanel.Children.Add(brand);
        settingsPanel.Children.Add(target);
        settingsPanel.Children.Add(user);
        settingsPanel.Children.Add(pass);
        settingsPanel.Children.Add(Button("Save miner login", async () =>
        {
            try
            {
                string name = (string?)brand.SelectedItem ?? "Antminer";
                if (string.IsNullOrWhiteSpace(user.Text)) throw new ArgumentException("Enter a username.");
                var credential = new NetworkCredential(user.Text.Trim(), pass.Text ?? "");
                var ip = target.Text?.Trim() ?? "";
                // An IP makes this an override for that brand and address. The IP is validated
                // first, and any earlier override for the same pair is replaced. Without an IP,
                // the brand-wide login is replaced instead. An empty password is stored as an
                // empty string.
                if (ip.Length > 0) { IpRange.Parse(ip); session.LoginOverrides.RemoveAll(p => p.Brand == name && p.Ip == ip); session.LoginOverrides.Add(new(name, ip, credential)); }
                else session.Logins[name] = credential;
                await Message("Login saved", "Miner login is active for this session only.");
            }
            catch (Exception ex) { await Message("Login", ex.Message); }
        }));
        settingsPanel.Children.Add(Text("Concurrent IP probes (1–128)", 13));
        settingsPanel.Children.Add(parallel);
        settingsPanel.Children.Add(Text("Monitoring interval, seconds (5–300)", 13));
        settingsPanel.Children.Add(seconds);
        settingsPanel.Children.Add(Button("Save network preferences", async () =>
        {
            // Both values are checked before either is stored, so one invalid entry saves nothing.
            if (!int.TryParse(parallel.Text?.Trim(), out int p) || p is < 1 or > 128)
            {
                await Message("Concurrency", "Use 1–128.");
                return;
            }
            if (!int.TryParse(seconds.Text?.Trim(), out int s) || s is < 5 or > 300)
            {
                await Message("Monitoring", "Use 5–300 seconds.");
                return;
            }
            preferences.Concurrency = p;
            preferences.MonitorSeconds = s;
            // Concurrency is pushed into the live session at once. The new monitoring interval
            // takes effect only the next time monitoring starts.
            session.Concurrency = p;
            preferences.Save();
            await Message("Saved", "Preferences saved.");
        }));
        // xdg-open receives the target as a single argument, so no shell parses it.
        settingsPanel.Children.Add(Button("Website", () => Process.Start(new ProcessStartInfo("xdg-open"){ArgumentList={"https://www.product.example/"}})));
        settingsPanel.Children.Add(Button("Email support", () => Process.Start(new ProcessStartInfo("xdg-open"){ArgumentList={"mailto:support@product.example"}})));
        await Dialog(header, settingsPanel);
    }

    private async Task Finder()
    {
        // When ActivateTool reports an existing tool window with this title, no second one is
        // created.
        if (ActivateTool("BraroRia — IP Finder"))
        {
            return;
        }

        if (!approved || session.Busy)
            return;
        // The stop is started here but awaited only after the tool window closes.
        var monitoringStop = session.StopMonitoringAsync();

        var output = new StackPanel { Spacing = 9 };
        var state = Text("Start listening, then press a compatible miner's IP button. Use IP Report/IPFOUND, not Reset.", 14);
        var manual = new TextBox { Watermark = "Manual miner IP" };
        CancellationTokenSource? listener = null;
        // The burst filter is replaced on each brand change and each start, so earlier reports
        // cannot suppress new ones.
        var filter = new ReportBurstFilter();
        var toggle = Button("Start IP Finder", () => { });
        string selectedBrand = "Auto — all supported miners";
        var brand = new ComboBox { ItemsSource = IpFinderBrands.Names, SelectedIndex = 0 };
        var instructions = Text(IpFinderBrands.Instructions(selectedBrand), 14);
        brand.SelectionChanged += (_, _) =>
        {
            selectedBrand = (string?)brand.SelectedItem ?? "Auto — all supported miners";
            instructions.Text = IpFinderBrands.Instructions(selectedBrand);
            output.Children.Clear();
            filter = new ReportBurstFilter();
        };
        // "Use IP" puts the identified miner in the table beside the others, or refreshes its row.
        Border Card(Miner miner) => new Border{BorderBrush=Brushes.Gray,BorderThickness=new Thickness(1),Padding=new Thickness(8),Child=new StackPanel{Spacing=4,Children={Text(miner.IdentityTitle,14),Text(miner.IdentityDetails,12),Button("Use IP",()=>{if(session.Miners.FirstOrDefault(m=>m.Ip==miner.Ip) is { } row)row.IdentifyAs(miner);else session.Miners.Add(miner);RefreshRows();state.Text=$"{miner.Ip} added to the miner table.";})}}};
        void Show(string pair)
        {
            // The button label starts with the IP, so splitting at the first space recovers it.
            // "Auto" passes a null brand to LoginFor. When IdentifyMinerAsync finds a miner, a
            // card goes to the top of the output; otherwise a read-only note with the brand name
            // is added at the bottom. The status line is reset whether this succeeds or fails.
            var item = Button(pair, () => Dispatcher.UIThread.Post(async () =>{try{string ip=pair.Split(' ')[0].Trim();var login=session.LoginFor(selectedBrand=="Auto — all supported miners"?null:selectedBrand, ip);string brandName=await MobileSession.IdentifyAsync(ip,login);manual.Text=ip;await Dispatcher.UIThread.InvokeAsync(() => state.Text=$"Selected {ip}");var miner=await session.IdentifyMinerAsync(ip);if(miner!=null){await Dispatcher.UIThread.InvokeAsync(()=>output.Children.Insert(0,Card(miner)));}else await Dispatcher.UIThread.InvokeAsync(()=>output.Children.Add(new TextBox{Text=$"IP: {ip}\n{brandName} — WAN address not identified",IsReadOnly=true,TextWrapping=TextWrapping.Wrap}));}catch(Exception x){await Message("IP Finder",x.Message);}finally{await Dispatcher.UIThread.InvokeAsync(()=>state.Text="Press another miner's IP button.");}}));
            output.Children.Insert(0, item); }
        async Task Toggle()
        {
            // A second press only cancels the listener; the finally block below does the cleanup.
            if (listener is not null) { listener.Cancel(); return; }
            listener = new CancellationTokenSource();
            filter = new ReportBurstFilter();
            toggle.Content = "Stop IP Finder";
            // reportsStop gives the rest of the window a handle to stop this listener.
            reportsStop = listener;
            try
            {
                await IpReportListener.ListenAllAsync(r =>
                {
                    // Reports are filtered on the listener's callback before anything is posted to
                    // the UI thread.
                    if (!IpFinderBrands.Matches(selectedBrand, r.Brand) || !filter.Accept(r.Brand, r.Ip, r.Mac, r.Received)) return;
                    Dispatcher.UIThread.Post(() =>
                    {
                        Show($"{r.Ip} — {r.Brand} · MAC {r.Mac} · {r.Received:HH:mm:ss}");
                        // The output is capped at 100 children by dropping the bottom one. Cards
                        // and notes count toward the cap too.
                        if (output.Children.Count > 100) output.Children.RemoveAt(output.Children.Count - 1);
                    });
                }, listener.Token, (ports, errors) => Dispatcher.UIThread.Post(() => state.Text = $"Listening on UDP {string.Join(", ", ports)}. " + string.Join("; ", errors)), null);
            }
            catch (OperationCanceledException) { }
            catch (Exception e) { state.Text = $"Listener error: {e.Message}"; }
            finally
            {
                listener.Dispose();
                listener = null;
                reportsStop = null;
                toggle.Content = "Start IP Finder";
                state.Text = "Idle.";
            }
        }
        // Marking the click handled before awaiting keeps the long-running Toggle from letting the
        // event go further.
        toggle.Click += async (_, ev) => { ev.Handled=true; await Toggle(); };

        string header = "IP Finder";
        var toolPanel = new StackPanel { Spacing = 12 };
        toolPanel.Children.Add(Text("Miner brand", 14));
        toolPanel.Children.Add(brand);
        toolPanel.Children.Add(instructions);
        toolPanel.Children.Add(state);
        toolPanel.Children.Add(Text("Physical protocols: Antminer, WhatsMiner, IceRiver, Goldshell and iBeLink. Repeated packets are grouped into a report burst.", 13));
        toolPanel.Children.Add(toggle);
        toolPanel.Children.Add(manual);
        toolPanel.Children.Add(Button("Read IP + MAC", async () => { try { if (await session.IdentifyMinerAsync(manual.Text?.Trim() ?? "") is { } m) Dispatcher.UIThread.Post(() => output.Children.Insert(0, Card(m))); else await Message("IP Finder", "No miner found."); } catch (Exception e) { await Message("IP Finder", e.Message); } }));
        toolPanel.Children.Add(output);
        Window window = MakeDialog(header, toolPanel);
        // Closing stops an active listener.
        window.Closing += (_, _) => listener?.Cancel();
        await OpenToolAsync(window);
        await monitoringStop;
    }

    private async Task Logs()
    {
        if (session.Busy)
        {
            return;
        }

        // Ticked rows among the visible ones come first; the highlighted grid row is used only
        // when no row is ticked.
        List<Miner> selected = visible.Where(m => m.Selected).ToList();
        if (selected.Count == 0 && grid.SelectedItem is Miner one)
        {
            selected.Add(one);
        }

        if (selected.Count != 1)
        {
            await Message("Miner logs", "Select exactly one supported miner to read its current or history log.");
            return;
        }

        // Only these four device types open the log window; every other type gets an explanation
        // instead.
        if (selected[0].DeviceType is not ("Antminer" or "WhatsMiner" or "Goldshell" or "iPollo"))
        {
            await Message("Miner logs", "Live log reading supports Antminer and verified WhatsMiner/Goldshell/iPollo firmware. Other brands need verified endpoints first.");
            return;
        }

        // The login is passed as a lookup, so the log window resolves credentials for the address
        // it uses, with the miner's device type as brand.
        await OpenToolAsync(new MinerLogsWindow(selected[0].Ip, address => session.LoginFor(selected[0].DeviceType, address), selected[0].DeviceType));
    }

    private async Task RestartSelected()
    {
        // Restarts are refused while another restart runs or while the pool editor is open.
        if (!approved || session.Busy || rebooting || poolEditorOpen) return;
        var selected=visible.Where(m=>m.Selected).OrderBy(m=>m.IpSortKey).ToList();
        // The highlighted row is used as a fallback only when it is an ASIC.
        if(selected.Count==0&&grid.SelectedItem is Miner one)
            if(one.IsAsic)
                selected.Add(one);
        if(selected.Count==0){await Message("Select miners","Tick one or more miner checkboxes first.");return;}
        var unsupported=selected.Where(m=>!MinerMaintenanceService.SupportsRestart(m)).ToList();
        // If any selected miner is unsupported, none are restarted. The message lists up to 12 of
        // the unsupported ones.
        if(unsupported.Count>0)
        {
            await Message("Restart unavailable","No miners were restarted. This release supports restarting Antminer and IceRiver only. Remove unsupported miners from the selection and try again.\n\n"+string.Join("\n",unsupported.Take(12).Select(m=>$"{m.Ip} — {m.DeviceType} {m.Model}")));
            return;
        }
        // The confirmation lists at most 12 miners. With 15 selected it shows 12 lines and then
        // "…and 3 more".
        string list=string.Join("\n",selected.Take(12).Select(m=>m.Ip+" — "+m.Model))+(selected.Count>12?$"\n…and {selected.Count-12} more":"");
        if(!await Confirm("Confirm miner restart",$"You selected {selected.Count} miner{(selected.Count == 1 ? "" : "s")} to restart. Mining will stop temporarily while each miner reboots.\n\n{list}\n\nContinue?","Restart now"))return;
        rebooting=true;scanButton.IsEnabled=false;poolButton.IsEnabled=false;settingsButton.IsEnabled=false;monitorButton.IsEnabled=false;rangesButton.IsEnabled=false;restartButton.IsEnabled=false;
        // Whether monitoring was running is recorded before stopping it, so only a previously
        // running monitor is resumed.
        bool resume=session.Monitoring;
        await session.StopMonitoringAsync();
        var results=new List<string>();
        using var reboot=new MinerMaintenanceService(session.LoginFor, null);
        try
        {
            // Miners restart one at a time in IP order. A failure is recorded against that miner,
            // and the loop goes on to the next.
            foreach(var miner in selected)
            {
                miner.Status="Restart request pending";
                try
                {
                    // The default token means a restart request cannot be cancelled from here.
                    await reboot.RestartAsync(miner, default);
                    miner.Status="Restart accepted — waiting for reconnect";
                    results.Add(miner.Ip+": restart request accepted; reconnect not yet verified.");
                }
                catch(Exception e)
                {
                    miner.Status="Restart not confirmed";
                    results.Add(miner.Ip+": not confirmed ("+e.Message+")");
                }
            }
            await Message("Miner restart results",string.Join("\n",results));
        }
        finally
        {
            rebooting=false;Update();
            // Monitoring is not resumed while the window is closing.
            if(resume&&!closing)await session.StartMonitoringAsync(preferences.MonitorSeconds);
        }
    }
}
