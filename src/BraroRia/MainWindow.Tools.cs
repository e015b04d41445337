/*
 * These are the main window's tool handlers for editing pools, reading logs, restarting miners,
 * exporting to CSV, factory resetting and restoring saved pools. Most handlers take their targets
 * from the ticked checkboxes among the grid rows and fall back to highlighted rows only when
 * nothing is ticked. The handlers that write to devices capture whether monitoring was on, stop
 * the monitor timer, cancel any refresh and disable conflicting buttons. A finally block then
 * undoes this, and monitoring restarts only if it had been running and the lifetime token is not
 * cancelled. The fields scan, factoryResetRunning and poolEditorOpen are read as guards so these
 * operations don't overlap.
 */
using BraroRia.Core;
using BraroRia.Localization;
using BraroRia.Miners;
using BraroRia.Miners.Avalon;
using BraroRia.Miners.Antminer;
using BraroRia.Miners.Goldshell;
using BraroRia.Miners.IBeLink;
using BraroRia.Miners.IceRiver;
using BraroRia.Miners.IPollo;
using BraroRia.Miners.NerdQaxe;
using BraroRia.Miners.WhatsMiner;
using BraroRia.Storage;
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace BraroRia;

public partial class MainWindow
{
    private async void EditPools(object sender, RoutedEventArgs e)
    {
        // When ActivateTool returns true, the handler returns without building another editor.
        if (ActivateTool<PoolEditorWindow>()) return;
        // Pool edits are refused while a scan or a factory reset is in progress.
        if (scan != null || factoryResetRunning) return;
        var visible = MinersGrid.Items.Cast<Miner>().ToList();
        var targets = visible.Where(m => m.Selected).ToList();
        // Ticked checkboxes take precedence; highlighted grid rows are used only when no checkbox
        // is ticked.
        if (targets.Count == 0) targets = visible.Where(m => MinersGrid.SelectedItems.Contains(m)).ToList();
        if (targets.Count == 0)
        {
            Footer.Text = "Select miners first using their checkboxes or row selection."; return;
        }
        // One failing miner rejects the whole batch. A miner passes only if it is an ASIC from the
        // seven listed brands, and an Avalon must also have a model that
        // Avalon15ConfigurationClient.SupportsModel accepts.
        if (targets.Any(m => !m.IsAsic || (m.DeviceType != "Antminer" && m.DeviceType != "IceRiver" && m.DeviceType != "Goldshell" && m.DeviceType != "WhatsMiner" && m.DeviceType != "iPollo" && m.DeviceType != "Avalon" && m.DeviceType != "iBeLink") || (m.DeviceType == "Avalon" && !Avalon15ConfigurationClient.SupportsModel(m.Model))))
        {
            LocalizedMessageBox.Show(this,
                "Pool and worker changes support Antminer, Goldshell, IceRiver, WhatsMiner, iPollo, iBeLink. Use the manufacturer interface for NerdQaxe and Avalon Nano. Avalon editing supports 15XP controllers with supported firmware; Nano editing remains deferred."); return;
        }

        // Read before Stop so the finally path knows whether monitoring should be resumed.
        var resume = monitor.IsEnabled;
        monitor.Stop();
        refresh?.Cancel();
        MonitorButton.SetResourceReference(ContentProperty, "StartMonitoring");
        // Each credential lambda ignores the address it receives and returns the stored settings
        // for its brand.
        var antminer = new AntminerConfigurationClient(address => settings.ForBrand("Antminer"));
        using var goldApi = new GoldshellApi { Credentials = address => settings.ForBrand("Goldshell") };
        var goldshell = new GoldshellConfigurationClient(goldApi);
        using var iceApi = new IceRiverApi { Credentials = address => settings.ForBrand("IceRiver") };
        var ice = new IceRiverConfigurationClient(iceApi);
        using var whatsApi = new WhatsMinerApi { Credentials = address => settings.ForBrand("WhatsMiner") };
        var whats = new WhatsMinerConfigurationClient(whatsApi);
        using var ipolloApi = new IPolloApi { Credentials = address => settings.ForBrand("iPollo") };
        var ipollo = new IPolloConfigurationClient(ipolloApi);
        using var ibelinkApi = new IBeLinkApi { Credentials = address => settings.ForBrand("iBeLink") };
        var ibelink = new IBeLinkConfigurationClient(ibelinkApi);
        // These using declarations dispose the clients when the method ends, which is after the
        // awaited editor window closes.
        using var avalon = new Avalon15ConfigurationClient(address => settings.ForBrand("Avalon"));
        using var nerd = new NerdQaxeConfigurationClient();
        // The router maps each target IP to its brand's client, and any unlisted DeviceType falls
        // through to the Antminer client. ToDictionary throws if two targets share an IP, and that
        // happens here before poolEditorOpen is set.
        var transport = new PoolConfigurationRouter(targets.ToDictionary(m => m.Ip, m => m.DeviceType switch { "Avalon" => (IPoolConfigurationTransport)avalon, "NerdQaxe" => nerd, "iBeLink" => ibelink, "iPollo" => ipollo, "WhatsMiner" => whats, "IceRiver" => ice, "Goldshell" => goldshell, _ => antminer }));
        poolEditorOpen = true;
        // Restart and factory reset are disabled while the editor is open.
        RestartButton.IsEnabled = FactoryResetButton.IsEnabled = false;
        try
        {
            // The editor gets a callback that sets whether the NerdQaxe client restarts the device
            // after saving.
            await OpenToolAsync(new PoolEditorWindow(targets, new PoolConfigurationService(transport), value => nerd.RestartAfterSave = value));
        }
        finally { poolEditorOpen = false; SetBusy(scan != null); }
        // Monitoring resumes only if it was on before, no scan is now running and the app is not
        // shutting down.
        if (resume && scan == null && !lifetime.IsCancellationRequested)
        {
            monitor.Start(); MonitorButton.SetResourceReference(ContentProperty, "StopMonitoring");
        }
        Footer.Text = "Pool editor closed. Review each device result; monitoring or a rescan updates mining telemetry.";
    }
    private async void ShowMinerLogs(object sender, RoutedEventArgs e)
    {
        if (ActivateTool<MinerLogsWindow>()) return;
        if (scan != null) { Footer.Text = "Wait for the scan to finish before reading logs."; return; }
        // Unlike the other tools, the fallback here is the single SelectedItem, not every
        // highlighted row.
        var selected = MinersGrid.Items.Cast<Miner>().Where(m => m.Selected).ToList();
        if (selected.Count == 0 && MinersGrid.SelectedItem is Miner selectedMiner) selected.Add(selectedMiner);
        // Log reading needs exactly one miner, so ticking two boxes is refused even if a row is
        // highlighted.
        if (selected.Count != 1) { LocalizedMessageBox.Show(this, "Select exactly one supported miner to read its current or history log.", "Miner logs"); return; }
        if (selected[0].DeviceType is not ("Antminer" or "WhatsMiner" or "Goldshell" or "iPollo")) { LocalizedMessageBox.Show(this, "Live log reading currently supports Antminer and verified WhatsMiner/Goldshell/iPollo firmware. Other brands need verified log endpoints first.", "Miner logs"); return; }
        // The credential lambda captures the first selected miner's DeviceType, so every address
        // the log window asks about gets that brand's settings.
        await OpenToolAsync(new MinerLogsWindow(selected[0].Ip, address => settings.ForBrand(selected[0].DeviceType), selected[0].DeviceType));
    }
    private async void RestartSelected(object sender, RoutedEventArgs e)
    {
        // A disabled RestartButton also means another operation owns the UI, so the handler
        // quietly ignores the click.
        if (scan != null || !RestartButton.IsEnabled) return;
        var visible = MinersGrid.Items.Cast<Miner>().ToList();
        var targets = visible.Where(m => m.Selected).ToList();
        if (targets.Count == 0) targets = visible.Where(m => MinersGrid.SelectedItems.Contains(m)).ToList();
        if (targets.Count == 0) { Footer.Text = "Select miners first using their checkboxes or row selection."; return; }
        // Restart is all-or-nothing: nothing is sent if any target fails SupportsRestart.
        var unsupported = targets.Where(m => !MinerMaintenanceService.SupportsRestart(m)).ToList();
        if (unsupported.Count > 0)
        {
            // At most twelve miners are listed; for example, 15 unsupported miners show twelve
            // lines and then "…and 3 more".
            LocalizedMessageBox.Show(this, "No miners were restarted. The current verified restart action supports Antminer and IceRiver only. Remove unsupported miners from the selection and try again.\n\nUnsupported selection:\n" + string.Join("\n", unsupported.Take(12).Select(m => $"{m.Ip} — {m.DeviceType} {m.Model}")) + (unsupported.Count > 12 ? $"\n…and {unsupported.Count - 12} more" : ""), "Restart not available for every selected miner", image: MessageBoxImage.Information);
            return;
        }
        var list = string.Join("\n", targets.Take(12).Select(m => "• " + m.Ip + " — " + m.Model)) + (targets.Count > 12 ? $"\n…and {targets.Count - 12} more" : "");
        // MessageBoxResult.No is the default, so pressing Enter without choosing cancels the
        // restart.
        if (LocalizedMessageBox.Show(this, $"You selected {targets.Count} miner{(targets.Count == 1 ? "" : "s")} to restart. Mining will stop temporarily while each miner reboots.\n\n{list}\n\nContinue?", "Confirm miner restart", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;

        var resume = monitor.IsEnabled;
        monitor.Stop();
        refresh?.Cancel();
        MonitorButton.SetResourceReference(ContentProperty, "StartMonitoring");
        SetBusy(true);
        StopButton.IsEnabled = MonitorButton.IsEnabled = RestartButton.IsEnabled = false;
        var results = new System.Collections.Generic.List<string>();
        using var reboot = new MinerMaintenanceService((brand, ip) => settings.ForBrand(brand));
        try
        {
            foreach (var miner in targets)
            {
                // Miners are restarted one at a time. Items.Refresh redraws the rows so the
                // pending status shows before the awaited request.
                miner.Status = "Restart request pending";
                MinersGrid.Items.Refresh();
                try
                {
                    // ConfigureAwait(true) brings the continuation back to the UI thread, which
                    // the following Status and grid updates need.
                    await reboot.RestartAsync(miner, lifetime.Token).ConfigureAwait(true);
                    miner.Status = "Restart accepted — waiting for reconnect";
                    results.Add(miner.Ip + ": restart request accepted; reconnect not yet verified.");
                }
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
                {
                    miner.Status = "Restart stopped"; results.Add(miner.Ip + ": stopped while the app was closing."); break;
                }
                catch (Exception ex) { miner.Status = "Restart not confirmed"; results.Add(miner.Ip + ": not confirmed (" + ex.Message + ")"); }
                MinersGrid.Items.Refresh();
            }
            // The warning icon is used when any result line contains "not confirmed", compared
            // without regard to case.
            LocalizedMessageBox.Show(this, string.Join("\n", results), "Miner restart results", image: results.Any(r => r.Contains("not confirmed", StringComparison.OrdinalIgnoreCase)) ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
        finally
        {
            SetBusy(false);
            // These buttons are re-enabled after SetBusy(false) because they were switched off
            // separately before the loop.
            MonitorButton.IsEnabled = true; RestartButton.IsEnabled = true;
            if (resume && !lifetime.IsCancellationRequested)
            {
                monitor.Start(); MonitorButton.SetResourceReference(ContentProperty, "StopMonitoring");
            }
            Footer.Text = "Restart requests completed. Accepted requests are not proof that every miner has fully rebooted; monitor for reconnects.";
        }
    }
    private void ExportCsv(object sender, RoutedEventArgs e)
    {
        // The export covers MinersGrid.Items, meaning every visible row regardless of selection.
        var save = new SaveFileDialog { Filter = "CSV|*.csv", FileName = "BraroRia.csv" };
        if (save.ShowDialog(this) == true)
        {
            // A failed export shows only the exception message in the footer.
            try { LocalFiles.ExportCsv(save.FileName, MinersGrid.Items.Cast<Miner>()); Footer.Text = "Visible miners exported."; } catch (Exception ex) { Footer.Text = ex.Message; }
        }
    }
    private async void FactoryResetSelected(object sender, RoutedEventArgs e)
    {
        if (scan != null || factoryResetRunning || !RestartButton.IsEnabled) return;
        var visible = MinersGrid.Items.Cast<Miner>().ToList();
        var selected = visible.Where(m => m.Selected).ToList();
        if (selected.Count == 0) selected = visible.Where(m => MinersGrid.SelectedItems.Contains(m)).ToList();
        if (selected.Count == 0) { Footer.Text = "Select miners first using their checkboxes or row selection."; return; }
        // The whole batch is refused if any miner fails SupportsFactoryReset.
        if (selected.Any(m => !MinerMaintenanceService.SupportsFactoryReset(m)))
        {
            LocalizedMessageBox.Show(this,
                "No miners were reset. Factory reset is not available for every selected miner, or a hardware address is missing. Deselect unsupported miners or re-scan.",
                "Factory reset unavailable");
            return;
        }
        // Up to twenty miners are listed, with no count of the rest.
        var list = string.Join("\n", selected.Take(20).Select(m => m.Ip + " — " + m.Model));
        var warning =
            $"Factory reset {selected.Count} selected miner(s)? This can erase pool addresses, workers, login and network settings. Mining will stop and IP addresses may change. " +
            "A recovery profile is kept on this device until you delete it. Existing saved profiles are preserved. Network and login settings are not restored by the pool recovery option.\n\n" + list;
        if (LocalizedMessageBox.Show(this, warning, "Factory reset — erases miner settings", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;

        // The phrase to type is derived from the number of selected miners.
        var phrase = MinerMaintenanceService.FactoryResetPhrase(selected.Count);
        var input = new TextBox { Margin = new Thickness(0, 12, 0, 12), MinHeight = 34 };
        var accept = new Button { Content = "Erase settings and reset", IsEnabled = false, Padding = new Thickness(12, 8, 12, 8) };
        var cancel = new Button { Content = "Cancel", IsCancel = true, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 8, 12, 8) };
        var dialog = new Window { Title = "Confirm factory reset", Owner = this, Width = 540, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var panel = new StackPanel { Margin = new Thickness(22) };
        panel.Children.Add(new TextBlock { Text = $"Type {phrase} to confirm resetting {selected.Count} selected miner(s).", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(input);
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { accept, cancel } });
        dialog.Content = panel;
        // The accept button is enabled only when the trimmed input equals the phrase exactly, with
        // a case-sensitive comparison.
        input.TextChanged += (_, _) => accept.IsEnabled = input.Text.Trim() == phrase;
        // Setting DialogResult closes the modal dialog with true; the IsCancel button closes it
        // without a true result.
        accept.Click += (_, _) => dialog.DialogResult = true;
        if (dialog.ShowDialog() != true) return;

        // Set before any await so that EditPools and repeated clicks see the reset in progress.
        factoryResetRunning = true;
        var resume = monitor.IsEnabled;
        monitor.Stop();
        refresh?.Cancel();
        SetBusy(true);
        FactoryResetButton.IsEnabled = MonitorButton.IsEnabled = RestartButton.IsEnabled = false;
        var results = new System.Collections.Generic.List<string>();
        try
        {
            using var service = new MinerMaintenanceService((brand, ip) => settings.ForBrand(brand));
            foreach (var miner in selected)
            {
                try
                {
                    // Save (or keep) the pool recovery profile before any reset is sent.
                    var backup = await service.CapturePoolsAsync(miner, CancellationToken.None);
                    // A failure while capturing or saving the backup goes to the catch below, so
                    // no reset is sent for that miner.
                    poolRecovery.EnsureSaved(backup);
                    // The miner count and the typed confirmation text are passed to the service
                    // together with the reset request.
                    var result = await service.FactoryResetAsync(miner, selected.Count, input.Text, lifetime.Token);
                    miner.Status = "Factory reset accepted — reconnect not verified";
                    results.Add(miner.Ip + ": reset accepted; reboot " + (result.RebootAccepted ? "accepted" : "not confirmed") + ". Re-scan and configure the miner. Factory settings and reconnect are not yet verified.");
                }
                catch (Exception ex) { results.Add(miner.Ip + ": factory reset not confirmed (" + ex.Message + "). Check the miner before retrying."); }
                MinersGrid.Items.Refresh();
                // Cancellation is checked after each miner. An OperationCanceledException from the
                // reset itself is recorded by the general catch like any other failure.
                if (lifetime.IsCancellationRequested) break;
            }
            ShowMaintenanceResults("Factory reset results", results);
        }
        finally
        {
            // Cleared in finally so that pool editing and further resets work again even after an
            // exception.
            factoryResetRunning = false;
            SetBusy(false);
            MonitorButton.IsEnabled = FactoryResetButton.IsEnabled = RestartButton.IsEnabled = true;
            // Monitoring resumes only if it was running before and the app is not closing.
            if (resume && !lifetime.IsCancellationRequested) monitor.Start();
            Footer.Text = "Factory reset requests finished. Re-scan for changed addresses and verify the miners before reconfiguring.";
        }
    }

    /// <summary>
    /// Restoring uses only checkbox-ticked miners from Miners, with no fallback to highlighted
    /// rows.
    /// </summary>
    private async void RestoreSavedPools(object sender, RoutedEventArgs e)
        => await RestoreSavedTargetsAsync(Miners.Where(m => m.Selected).ToList());
}
