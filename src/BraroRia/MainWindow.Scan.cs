/*
 * Runs a network scan over the typed IP ranges and turns the window from idle into live monitoring
 * when the scan finishes. Start first stops any previous reading queue, parses and saves the
 * ranges, then bumps the generation counter and cancels refresh and monitoring so older work is
 * invalidated. Discovery runs through MinerScanPipeline, which hands each identified miner to a
 * MinerReadingQueue so readings load in parallel with the rest of the scan. Progress reports come
 * back through the Dispatcher, and the finally block always clears the scan token and busy state
 * so a new Start can run.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using BraroRia.AppServices;
using BraroRia.Core;
using BraroRia.Diagnostics;
using BraroRia.Localization;
using BraroRia.Miners;
using BraroRia.Networking;
using BraroRia.Storage;

namespace BraroRia;

public partial class MainWindow
{
    private async void Start(object sender, RoutedEventArgs e)
    {
        // Re-entry guard: a running scan or a Start still stopping old readings makes further
        // clicks do nothing.
        if (scan is not null || scanPreparing)
            return;
        scanPreparing = true;
        try
        {
            try
            {
                // Old readings are stopped before a new queue replaces them, and a failure there
                // aborts the start rather than leaving two queues running.
                recoveryStop?.Cancel();
                if (initialReadings is not null)
                { await initialReadings.StopAsync(); initialReadings.Dispose(); initialReadings = null; }
            }
            catch (Exception ex) { ScanState.Text = $"Could not stop previous readings: {ex.Message}"; return; }
        }
        finally { scanPreparing = false; }
        IReadOnlyList<string> ranges;
        try
        {
            ranges = ScanPlan.Parse(RangeInput.Text);
            AdoptTypedRanges();
        }
        catch (Exception ex) { LocalizedMessageBox.Show(this, ex.Message, "IP ranges"); return; }
        // Saving the range text is best effort, so a settings write failure never blocks the scan.
        try { Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!); File.WriteAllText(SettingsPath, RangeInput.Text); } catch { }
        // Start invalidates all work from the previous scan and refresh cycle.
        watchedAddresses = ranges;
        generation++;
        refresh?.Cancel();
        monitor.Stop();
        MonitorButton.SetResourceReference(ContentControl.ContentProperty, "StartMonitoring");
        // Linking to the window lifetime means closing the window cancels the scan as well as the
        // Stop path does.
        scan = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        var token = scan.Token;
        SetBusy(true);
        Miners.Clear();
        Found.Text = "0";
        RecoverySummary.Text = "Miner data saves automatically while scanning. Recovery configurations prepare after readings.";
        Checked.Text = $"0 / {ranges.Count:N0}";
        ProgressText.Text = "0%";
        ProgressPhase.Text = "Finding IPs";
        var scanCompleted = false;
        var allDevices = ScanMode.SelectedIndex == 1;
        watchAllDevices = allDevices;
        FoundCaption.Text = allDevices ? "Devices found" : BraroRia.Localization.LanguageService.Text("MinersFound");
        using var diagnostics = new ScanDiagnostics(new { settings.ConcurrentScans, settings.FastTimeoutMs, settings.RetryTimeoutMs, settings.RetryPasses, settings.DeepRecovery }, ranges, allDevices ? "all-devices" : "miners");
        adapter.DiscoveryTrace = (ip, protocol, stage, outcome) => diagnostics.Write(new { stage = "protocol", ip, protocol, phase = stage, outcome });
        Footer.ToolTip = diagnostics.FilePath is null ? "Scan diagnostics unavailable" : "Scan log: " + diagnostics.FilePath;
        var timer = Stopwatch.StartNew();
        var phase = new Progress<MinerScanPhase>(p => Dispatcher.Invoke(() =>
        {
            // Reports can arrive after cancellation, and this check keeps them from overwriting
            // the "Stopped" text.
            if (token.IsCancellationRequested) return;
            ProgressPhase.Text = p.Retrying > 0 ? "Retrying slow devices" : "Identifying responding devices";
            ScanState.Text = $"{p.Identified} miners found · {p.Responding} responding devices · {p.Retrying} slow devices retrying · {timer.Elapsed.TotalSeconds:F1}s. Remaining IP and identity checks continue to avoid missing miners; readings load separately.";
            diagnostics.Write(new { stage = "phase", responding = p.Responding, identified = p.Identified, detailsRead = p.DetailsRead, retrying = p.Retrying, elapsedSeconds = timer.Elapsed.TotalSeconds });
        }));
        var progress = new Progress<ScanProgress>(p => Dispatcher.Invoke(() =>
        {
            if (token.IsCancellationRequested)
                return;
            // Percentage is integer division of the current pass, so 37 of 250 shows 14%, and an
            // empty pass shows 100% instead of dividing by zero.
            Checked.Text = $"{p.Checked:N0} / {p.Total:N0}"; Found.Text = Miners.Count.ToString("N0"); ProgressText.Text = $"{(p.PassTotal == 0 ? 100 : p.PassDone * 100 / p.PassTotal)}%";
            // The bar tracks all checks, not the pass, and the double literal keeps fractional
            // progress on small ranges.
            ProgressBar.Value = p.Total == 0 ? 0 : p.Checked * 100d / p.Total;
            ProgressPhase.Text = p.Pass == 1 ? "Finding IPs" : "Rechecking unanswered IPs";
            // The shown parallelism is capped at 32 to match the clamp passed to the pipeline.
            ScanState.Text = $"Checking {p.CurrentIp} · {Math.Min(32, settings.ConcurrentScans)} parallel · {p.Elapsed.TotalSeconds:F1}s elapsed";
        }));
        // The token is ignored here, so a save started near cancellation still runs to completion.
        async Task SaveReading(Miner m, CancellationToken ct) => await SaveAsync(m, null);
        try
        {
            // Each miner joins the reading worker the instant its identity is read.
            initialReadings = new MinerReadingQueue(EnrichSingle, SaveReading, lifetime.Token, 8, 6000);
            await MinerScanPipeline.RunAsync(ranges,
                async (ip, timeout, deep, attemptToken) => (await deviceDiscovery.DiscoverAsync(ip, timeout, deep, attemptToken))!,
                async (ip, timeout, retry, attemptToken) => (await adapter.DiscoverAsync(ip, timeout, retry, attemptToken))!,
                initialReadings.Enqueue,
                SaveReading, progress, token, allDevices,
                Math.Clamp(settings.ConcurrentScans, 1, 32), detailsTimeoutMs: 6000, phases: phase, deferReadings: true);
            // Completing the queue lets already enqueued miners finish their readings after
            // discovery ends.
            initialReadings.Complete();
            diagnostics.Write(new { stage = "complete", elapsedMs = timer.ElapsedMilliseconds, devices = Miners.Count, ips = Miners.Select(m => m.Ip).ToArray() });
            // Set before the UI updates so the finally block keeps the reading queue even if a
            // later line throws.
            scanCompleted = true;
            LastScanSeconds = timer.Elapsed.TotalSeconds;
            ProgressText.Text = "100%"; ProgressPhase.Text = "Complete";
            Found.Text = Miners.Count.ToString("N0");
            Checked.Text = $"{ranges.Count:N0} / {ranges.Count:N0}";
            ScanState.Text = $"{Miners.Count:N0} responding IPs · {Miners.Count(m => m.IsAsic):N0} miners identified · {LastScanSeconds:F1}s total";
            lastNewMinerSweep = DateTimeOffset.UtcNow;
            monitor.Start();
            MonitorButton.SetResourceReference(ContentControl.ContentProperty, "StopMonitoring");
            MonitorButton.ToolTip = "Updates readings and continuously searches the scanned ranges for newly connected devices.";
            Footer.Text = "Live monitoring is on. Newly connected miners will be added automatically; stop monitoring to pause.";
        }
        catch (OperationCanceledException) { ScanState.Text = $"Stopped after {timer.Elapsed.TotalSeconds:F1}s · partial results retained"; ProgressPhase.Text = "Stopped"; }
        catch (Exception ex) { ScanState.Text = "Scan failed: " + ex.Message; }
        finally
        {
            // The trace lambda captures diagnostics, which is disposed when this method exits, so
            // the hook is cleared first.
            adapter.DiscoveryTrace = null;
            // Success retains the scanner connection used by monitoring; every other
            // outcome stops it immediately so abandoned scans cannot overlap a restart.
            // A reading that failed while stopping leaves the queue stopped all the same, so it
            // is dropped and the scan below is still cleared.
            if (!scanCompleted && initialReadings is not null)
                try { await initialReadings.StopAsync(); } catch (Exception) { initialReadings.Dispose(); initialReadings = null; }
            // Always cancels and clears the scan token, which also releases the re-entry guard in
            // Start.
            scan.Cancel(); scan.Dispose(); scan = null; SetBusy(false);
            if (scanCompleted)
                CheckPoolRecoveryAfterScanAsync();
        }
    }
}
