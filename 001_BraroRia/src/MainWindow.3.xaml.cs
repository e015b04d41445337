#pragma warning disable CS1591
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BraroRia.Miners;
using BraroRia.Core;
using BraroRia.Core.Http;
using BraroRia.Core.Models;
using BraroRia.Core.UI;
using BraroRia.Core.Json;
using BraroRia.AppServices.Scan;
using BraroRia.AppServices;
using BraroRia.Networking;
namespace BraroRia
{
    public partial class MainWindow : Window
    {
        async Task PollAllAsync(CancellationToken ct)
        {
            // Callbacks compare against this captured generation and drop results once a newer
            // poll has started.
            int current=generation;
            // This snapshot is taken once, so addresses already listed are skipped. A row added
            // later is found by the lookup below.
            var known=Miners.Select(m=>m.Ip).ToHashSet();
            var options=new ParallelOptions{CancellationToken=ct};
            await Parallel.ForEachAsync(ScanAddresses().Where(ip=>!known.Contains(ip)),options,async (ip,ct)=>
            {
                // Per-address failures are swallowed so one device cannot end the whole loop.
                // Cancellation still propagates.
                try
                {
                    Miner? row=await Dispatcher.InvokeAsync(()=>Miners.FirstOrDefault(m=>m.Ip==ip));
                    if(row==null)
                    {
                        var presence=await deviceDiscovery.DiscoverAsync(ip,650,false,ct).ConfigureAwait(false);
                        if(presence==null)return;
                        await Dispatcher.InvokeAsync(()=>
                        {
                            // The lookup is repeated because another task may have added this
                            // address between awaits.
                            if(current!=generation||ct.IsCancellationRequested)return;
                            row=Miners.FirstOrDefault(m=>m.Ip==ip);
                            // A presence-only row is added only when all devices are watched.
                            // Otherwise row stays null and an unidentified address shows nothing.
                            if(row==null&&watchAllDevices){row=presence;Miners.Add(row);Found.Text=Miners.Count.ToString("N0");}
                        });
                    }
                    var result=await adapter.DiscoverAsync(ip,settings.DeepRecovery?2500:1600,true,ct).ConfigureAwait(false);
                    if(result==null)
                    {
                        if(row!=null)
                            await Dispatcher.InvokeAsync(()=>{row.Status="IP reachable — miner not identified";row.Model="Unidentified network device";row.IdentityUpdated();});
                        return;
                    }
                    await Dispatcher.InvokeAsync(()=>
                    {
                        if(current!=generation||ct.IsCancellationRequested)return;
                        row=Miners.FirstOrDefault(m=>m.Ip==ip);
                        // The return only leaves this dispatcher callback. Row now holds the
                        // result, so enrichment below still runs for a newly added ASIC.
                        if(row==null){row=result;Miners.Add(row);Found.Text=Miners.Count.ToString("N0");return;}
                        // A non-ASIC row is upgraded in place rather than replaced.
                        if(!row.IsAsic)row.IdentifyAs(result);
                    });
                    if(row!=null&&row.IsAsic)
                    {
                        try{await adapter.EnrichAsync(row,ct).ConfigureAwait(false);}
                        catch(Exception) when(!ct.IsCancellationRequested){row.Status="Identified — some details unavailable";}
                    }
                }
                catch (Exception) when (!ct.IsCancellationRequested) { }
            });
        }

        async Task MineScanAsync(bool allDevices,CancellationToken token)
        {
            MainTabs.SelectedIndex=2;
            var timer=Stopwatch.StartNew(); var diagnostics=new ScanDiagnostics();
            try
            {
                await scanCoordinator.ScanLocalNetworkAsync(new ScanMode(allDevices ? ScanScope.AllDevices : ScanScope.AsicsOnly, false), settings, SnapshotMinerStates(), Miners, async (ip, milliseconds, retry, ct) =>
                {
                    var watch=Stopwatch.StartNew();
                    try
                    {
                        var miner=await IdentifyAsync(ip, milliseconds, retry, ct);
                        diagnostics.Write(new { kind="address", ip, milliseconds, retry, elapsedMs=watch.ElapsedMilliseconds, model=miner?.Model });
                        return miner;
                    }
                    catch (Exception ex)
                    {
                        diagnostics.Write(new { kind="address-error", ip, milliseconds, error=ex.GetType().Name });
                        // Rethrown after logging so the coordinator still sees the failure.
                        throw;
                    }
                }, async (snapshot, ct) =>
                {
                    ct.ThrowIfCancellationRequested();
                    // A failed save only changes the summary text. The row update below still
                    // runs.
                    try { poolRecovery.SaveScan(snapshot); }
                    catch (Exception) { await Dispatcher.InvokeAsync(()=>RecoverySummary.Text="Some miner data could not be saved. Check device storage and scan again."); }
                    await Dispatcher.InvokeAsync(()=>
                    {
                        // A snapshot that is already the listed instance needs no copying. A new
                        // address is added only in all-devices mode or when it is an ASIC.
                        var row=Miners.FirstOrDefault(m=>m.Ip==snapshot.Ip);
                        if(row==null){if(allDevices||snapshot.IsAsic)Miners.Add(snapshot);}
                        else if(row!=snapshot)
                        {
                            if(snapshot.IsAsic&&!row.IsAsic)row.IdentifyAs(snapshot);
                            else
                            {
                                row.UpdateReading(snapshot);
                                row.Name=snapshot.Name; row.Serial=snapshot.Serial; row.Mac=snapshot.Mac;
                                row.Firmware=snapshot.Firmware; row.IdentityStatus=snapshot.IdentityStatus; row.IdentityUpdated();
                            }
                        }
                        Found.Text=Miners.Count.ToString("N0");
                    });
                }, p =>
                {
                    if (token.IsCancellationRequested) return;
                    ProgressPhase.Text=p.Retrying>0?"Retrying slow devices":"Identifying responding devices";
                    ScanState.Text=$"{p.Identified} miners found · {p.Responding} responding devices · {p.Retrying} slow devices retrying · {timer.Elapsed.TotalSeconds:F1}s. Remaining IP and identity checks continue to avoid missing miners; readings load in the background.";
                }, p =>
                {
                    if(token.IsCancellationRequested)return;
                    // A pass total of zero shows 100% instead of dividing by zero. For example, 45
                    // of 180 shows 25%.
                    Checked.Text=$"{p.Checked:N0} / {p.Total:N0}"; Found.Text=Miners.Count.ToString("N0"); ProgressText.Text=$"{(p.PassTotal==0?100:p.PassDone*100/p.PassTotal)}%";
                    ProgressPhase.Text=p.Pass==1?"Finding IPs":"Rechecking unanswered IPs";
                    // The shown parallelism is capped at 32, so a setting of 50 displays 32.
                    ScanState.Text=$"Checking {p.CurrentIp} · {Math.Min(32,settings.ConcurrentScans)} parallel · {p.Elapsed.TotalSeconds:F1}s elapsed";
                }, (ip, protocol, state, detail) => diagnostics.Write(new { kind="protocol", at=DateTimeOffset.UtcNow, ip, protocol, state, detail }), token);
                // History is recorded only when the scan finishes without throwing. StopScanning
                // runs either way.
                RecordScanHistory();
            }
            finally { StopScanning(); }
        }
    }
}
#pragma warning restore CS1591
