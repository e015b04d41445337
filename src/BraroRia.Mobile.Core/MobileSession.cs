/*
 * Runs one network session for a mobile client. ScanAsync parses an address range, discovers
 * miners through a shared MinerFleet and fills the observable Miners list. StartMonitoringAsync
 * then refreshes known miners again and again and probes the watched addresses for new ones.
 * Changes to Miners and to the status properties run through the dispatch delegate, and those made
 * through Change also raise Changed, so a UI can apply them on its own thread. Background work
 * refreshes a Clone of a row and writes the result back with Apply, and readings are saved to
 * ScanArchive as they arrive.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Net;
using BraroRia.Core;
using BraroRia.Miners;
using BraroRia.Networking;

namespace BraroRia.Mobile.Core;

public sealed class MobileSession : IDisposable {
    /// <summary>
    /// Copy of the last scan's allDevices flag; monitoring uses it to decide whether a reachable
    /// device that is not a miner gets a row.
    /// </summary>
    private bool watchAllDevices;
    public ObservableCollection<Miner> Miners { get; } = new();
    /// <summary>
    /// Default login per brand name; LoginFor falls back here when no override matches the address.
    /// </summary>
    public Dictionary<string, NetworkCredential> Logins { get; } = new(){["Antminer"]=new("root","root"),["Goldshell"]=new("admin","123456789"),["IceRiver"]=new("admin","12345678"),["WhatsMiner"]=new("admin","admin"),["iPollo"]=new("root","root"),["iBeLink"]=new("root","root"),["Avalon"]=new("root","root")};
    public List<MinerLoginOverride> LoginOverrides { get; } = new();
    /// <summary>
    /// The last matching override wins, so a newer entry for the same IP replaces an older one. A
    /// null brand matches overrides of any brand but never falls back to the defaults, so it yields
    /// null when no override has that IP. Example: brand "Goldshell" at an IP with no override
    /// returns the Goldshell default.
    /// </summary>
    public NetworkCredential? LoginFor(string? brand, string ip) => LoginOverrides.LastOrDefault(p => (brand == null || p.Brand == brand) && p.Ip == ip)?.Credential ?? (brand == null ? null : Logins.GetValueOrDefault(brand));
    public bool Busy { get; private set; }
    public bool Monitoring => monitor != null;
    public string Status { get; private set; } = "Connect to the miners' Wi-Fi, add a range, then scan.";
    public bool ScanCompleted { get; private set; }
    public ScanProgress? Progress { get; private set; }
    public bool ReadingDetails { get; private set; }
    public int DetailsCompleted { get; private set; }
    public int DetailsTotal { get; private set; }
    public int CheckedAddresses { get; private set; }
    public int TotalAddresses { get; private set; }
    /// <summary>
    /// Stored under the local application data folder, in BraroRia/pool-recovery.
    /// </summary>
    public PoolRecoveryStore ScanArchive { get; set; } = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BraroRia","pool-recovery"));
    public string ScanSaveStatus { get; private set; } = "Miner data saves automatically as available.";
    /// <summary>
    /// Addresses from the last parsed scan; monitoring probes the ones that are not yet known
    /// miners.
    /// </summary>
    private IReadOnlyList<string> watchedAddresses = Array.Empty<string>();
    /// <summary>
    /// Requested scan parallelism; ScanParallelism clamps it, so the default of 64 becomes 32.
    /// </summary>
    public int Concurrency { get; set; } = 64;
    public IEnumerable<string> PreferredAddresses { get; set; } = Array.Empty<string>();
    public event Action? Changed;
    /// <summary>
    /// Runs an action on the thread that owns Miners; the constructor's default runs it inline.
    /// </summary>
    private readonly Func<Action, Task> dispatch;
    private readonly MinerFleet fleet=new();
    /// <summary>
    /// scan is linked to lifetime, so Dispose also stops a running scan; monitor is a separate
    /// source, cancelled by StopMonitoringAsync or Dispose.
    /// </summary>
    private CancellationTokenSource? scan; private readonly CancellationTokenSource lifetime=new(); private CancellationTokenSource? monitor; private Task? monitorTask;
    /// <summary>
    /// Queue of slow detail readings left by the last scan; monitoring waits for its Completion
    /// before its first pass.
    /// </summary>
    private MinerReadingQueue? initialReadings;
    private bool disposed;
    /// <summary>
    /// The fleet asks for credentials per IP through these callbacks, so overrides added after
    /// construction still take effect. Six brands are wired here.
    /// </summary>
    public MobileSession(Func<Action,Task>? dispatch=null){dispatch ??= a=>{a(); return Task.CompletedTask;}; this.dispatch=dispatch; fleet.Credentials=ip=>LoginFor("Antminer",ip); fleet.GoldshellCredentials=ip=>LoginFor("Goldshell",ip); fleet.IceRiverCredentials=ip=>LoginFor("IceRiver",ip); fleet.WhatsMinerCredentials=ip=>LoginFor("WhatsMiner",ip); fleet.IPolloCredentials=ip=>LoginFor("iPollo",ip); fleet.IBeLinkCredentials=ip=>LoginFor("iBeLink",ip);}
    /// <summary>
    /// The action and the Changed event run inside the same dispatch, so handlers see the state
    /// after the action.
    /// </summary>
    private Task Change(Action? action=null)=>dispatch(()=>{action?.Invoke(); Changed?.Invoke();});
    /// <summary>
    /// Joins the enabled ranges with "; " into one expression for ScanAsync; disabled ranges are
    /// dropped.
    /// </summary>
    public static string SelectedExpression(IEnumerable<RangeSelection> ranges)=>string.Join("; ",ranges.Where(r=>r.Enabled).Select(r=>r.Expression));
    public void StopScan()=>scan?.Cancel();
    /// <summary>
    /// The callback receives clones, one after identification and one after enrichment, so the
    /// caller can show a miner early without holding the object passed to EnrichAsync. The return
    /// value is the enriched original.
    /// </summary>
    public async Task<Miner> LookupAsync(string ip, CancellationToken token,Action<Miner>? discovered=null) {
        var miner=await fleet.DiscoverAsync(ip,2500,true,token) ?? throw new IOException("No supported miner response.");
        discovered?.Invoke(Clone(miner));
        await fleet.EnrichAsync(miner,token);
        discovered?.Invoke(Clone(miner));
        return miner;
    }
    /// <summary>
    /// The brand that answers at this address with the given login, tried on every protocol.
    /// </summary>
    public static async Task<string> IdentifyAsync(string ip, NetworkCredential? login) {
        // A throwaway fleet, disposed on return, whose every brand callback returns the same login
        // whatever the IP.
        using var probe=new MinerFleet(); Func<string,NetworkCredential?> credentials=_=>login;
        probe.Credentials=probe.GoldshellCredentials=probe.IceRiverCredentials=probe.WhatsMinerCredentials=probe.IPolloCredentials=probe.IBeLinkCredentials=credentials;
        return (await probe.DiscoverAsync(ip,2500,true,CancellationToken.None))?.DeviceType ?? "No supported miner";
    }
    /// <summary>
    /// LookupAsync that gives null when nothing answers.
    /// </summary>
    public async Task<Miner?> IdentifyMinerAsync(string ip) { try { return await LookupAsync(ip,lifetime.Token); } catch(IOException) { return null; } }
    /// <summary>
    /// Completes at once when no scan has queued background readings.
    /// </summary>
    public Task WaitForInitialReadingsAsync()=>initialReadings?.Completion ?? Task.CompletedTask;
    /// <summary>
    /// Discovery results are not written to Miners one by one. Progress and phase reports keep only
    /// their latest value, and snapshots go to a queue that a pump flushes every 150 ms in one
    /// dispatched change. When discovery ends, the queue is drained a final time under
    /// publicationGate and batching is switched off, so later readings from DeliverAsync update
    /// rows directly. An empty expression raises an IOException that this method does not catch.
    /// </summary>
    public async Task ScanAsync(string expression,bool allDevices=false) {
        Busy=true; await Change(); scan?.Cancel(); scan=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        ScanProgress? latest=null; MinerScanPhase? latestPhase=null; var publicationGate=new object(); bool batchPublications=true; int completedReadings=0;
        var progress=new InlineProgress<ScanProgress>(p=>Interlocked.Exchange(ref latest,p)); var phases=new InlineProgress<MinerScanPhase>(p=>Interlocked.Exchange(ref latestPhase,p)); bool completed=false;
        var publications=new ConcurrentQueue<Miner>();
        var pumpStop=new CancellationTokenSource(); IReadOnlyList<string> addresses=Array.Empty<string>();
        // The filter lets only the pump's own cancellation end the loop quietly.
        async Task PumpAsync(){ try{while(true){await Task.Delay(150,pumpStop.Token); await FlushAsync();}}catch(OperationCanceledException) when(pumpStop.IsCancellationRequested){}}
        async Task FlushAsync() {
            // Interlocked.Exchange takes and clears the latest reports, so each is shown at most
            // once and older ones replaced before a flush are dropped.
            var p=Interlocked.Exchange(ref latest,null); var phase=Interlocked.Exchange(ref latestPhase,null); List<Miner> rows=new();
            while(publications.TryDequeue(out var snapshot)) rows.Add(snapshot);
            if(p==null && phase==null && rows.Count==0) return;
            await Change(()=>{
                // A new address is added only when the scan asked for all devices or the snapshot
                // is a miner; a snapshot that is already the row object needs no copy.
                foreach(var snapshot in rows) { var match=Miners.FirstOrDefault(m=>m.Ip==snapshot.Ip); if(match==null) { if(allDevices || snapshot.IsAsic) Miners.Add(snapshot); } else if(match!=snapshot) Apply(match,snapshot); }
                if(p!=null){Progress=p;CheckedAddresses=p.Checked;TotalAddresses=p.Total;Status=$"{p.Checked:N0}/{p.Total:N0} IPs checked · {Miners.Count(m=>m.IsAsic)} miners. Checking the rest of the range.";}
                if(phase!=null){DetailsTotal=phase.Identified;Status=$"{CheckedAddresses:N0}/{TotalAddresses:N0} IPs checked · {phase.Identified} miners · {phase.Retrying} slow devices retrying. Remaining identity checks avoid missing miners; readings load separately.";}
            });
        }
        // Early identity results are saved and queued for the next flush.
        Task PublishSoonAsync(Miner snapshot,CancellationToken ct) {
            ct.ThrowIfCancellationRequested();
            SaveScanData(snapshot);
            publications.Enqueue(snapshot);
            return Task.CompletedTask;
        }
        // Full readings are counted in completedReadings for DetailsCompleted. While batching,
        // they are queued like discoveries; afterwards they update an existing row directly and
        // never add one.
        async Task DeliverAsync(Miner snapshot,CancellationToken ct) {
            SaveScanData(snapshot); Interlocked.Increment(ref completedReadings);
            // The lock pairs with the final drain: a reading either enters the queue before that
            // drain or sees batchPublications false and is applied directly, so none is left
            // behind in the queue.
            bool batch; lock(publicationGate){batch=batchPublications; if(batch)publications.Enqueue(snapshot);} if(batch)return;
            await Change(()=>{ var match=Miners.FirstOrDefault(m=>m.Ip==snapshot.Ip); if(match!=null) Apply(match,snapshot); DetailsCompleted=Volatile.Read(ref completedReadings);});
        }
        try {
            addresses=ScanPlan.Parse(expression);
            if(addresses.Count==0) throw new IOException("Enter one IPv4 address, a CIDR range, or an inclusive last-octet range such as 192.168.1.100-200.");
            // Miners is cleared and the counters reset before the pump starts, so the first flush
            // shows only this scan.
            await Change(()=>{ScanCompleted=false; watchedAddresses=addresses; watchAllDevices=allDevices; CheckedAddresses=0; TotalAddresses=addresses.Count; Miners.Clear(); Status=$"Scanning {addresses.Count:N0} addresses…";}); var pump=PumpAsync();
            await fleet.WaitForIdleAsync(scan.Token);
            var result=await fleet.DiscoverFastAsync(addresses,2500,allDevices:allDevices,maximumParallelism:ScanParallelism(allDevices,Concurrency),progress:progress,preferredAddresses:PreferredAddresses,cancellationToken:scan.Token,phaseProgress:phases,miner:DeliverAsync,discovered:PublishSoonAsync);
            // Forces a last progress report with the final counts, so the flush after the pump
            // stops shows the totals even if the last report was lower.
            Interlocked.Exchange(ref latest,new ScanProgress(result.Checked,result.Total));
            // The pump is stopped and awaited before the final flush, so two flushes never run at
            // once.
            await pumpStop.CancelAsync(); await pump; await FlushAsync();
            // Rows queued after the last flush are added here without the allDevices check that
            // the pump applies.
            await Change(()=>{ lock(publicationGate) { while(publications.TryDequeue(out var queued)) { var match=Miners.FirstOrDefault(m=>m.Ip==queued.Ip); if(match==null) Miners.Add(queued); else Apply(match,queued); } batchPublications=false; DetailsCompleted=Volatile.Read(ref completedReadings); } });
            // Miners whose details ran out of time are read again in the background, with the
            // longer per-miner deadline of the reading queue.
            var partial=(await SnapshotAsync()).Where(m=>m.IsAsic&&m.IdentityStatus=="Identified — some details unavailable").ToList();
            // Replaces the previous scan's queue. Its readings come back through DeliverAsync, now
            // in direct mode, and it shares the scan's token.
            initialReadings?.Dispose(); initialReadings=new MinerReadingQueue(fleet.EnrichAsync,DeliverAsync,scan.Token);
            foreach(var row in partial) await initialReadings.Enqueue(row,scan.Token);
            // DetailsTotal adds the requeued rows to the count taken from the phase reports.
            await Change(()=>{ReadingDetails=partial.Count>0; DetailsTotal+=partial.Count; Status=$"{Miners.Count} found · {addresses.Count:N0} IPs · {result.Elapsed.TotalSeconds:F1}s discovery. Readings continue in the background.";});
            completed=true;
        } catch(Exception e) when(e is OperationCanceledException || scan.IsCancellationRequested) {
            // A probe that fails while the scan stops counts as the stop. The pump is cancelled but
            // not awaited. Status changes unless the whole session is
            // being disposed.
            var cancelled=lifetime.IsCancellationRequested; await pumpStop.CancelAsync();
            // Busy is cleared here because the finally block clears it only when it is still set.
            // The finally block then waits for the reading queue and sets ScanCompleted only when
            // the try ran to its end without cancellation. Only then is the final snapshot passed
            // to ScanArchive.RecordUnseen, and any error from that call is ignored.
            await Change(()=>{ Busy=false; if(!cancelled)Status="Scan stopped; partial results retained.";});
        } finally { pumpStop.Cancel(); if(Busy) await Change(()=>Busy=false); if(initialReadings!=null) await initialReadings.CompleteAsync(); await Change(()=>{ReadingDetails=false; ScanCompleted=completed && !scan.IsCancellationRequested;}); if(ScanCompleted) try{ScanArchive.RecordUnseen(await SnapshotAsync());}catch(Exception){} }
    }
    /// <summary>
    /// allDevices does not change the result; requested is clamped to 1..32, so 0 becomes 1 and 64
    /// becomes 32.
    /// </summary>
    public static int ScanParallelism(bool allDevices,int requested)=>Math.Clamp(requested,1,32);
    /// <summary>
    /// Throws while a scan is busy or before any scan has left rows or addresses; a call made while
    /// already monitoring returns without starting a second loop. Each pass refreshes ASIC rows
    /// four at a time and marks failures as unreachable. Discovery is due 5 s after the start and
    /// then 5 s after each run. With the default 15 s delay between passes, a short first pass
    /// skips discovery, and every later pass runs it.
    /// </summary>
    public async Task StartMonitoringAsync(int seconds=15){ if(Busy || (Miners.Count==0 && watchedAddresses.Count==0)) throw new InvalidOperationException("Scan a network range first and finish the current operation."); if(monitor!=null)return; monitor=new(); var ct=monitor.Token; await Change(); monitorTask=Task.Run(async()=>{try{await WaitForInitialReadingsAsync().WaitAsync(ct);}catch(OperationCanceledException) when(ct.IsCancellationRequested){return;}
        var nextDiscovery=DateTimeOffset.UtcNow.AddSeconds(5);
        try{
        while(!ct.IsCancellationRequested){try{ var rows=await SnapshotAsync(); await Parallel.ForEachAsync(rows.Where(r=>r.IsAsic),new ParallelOptions{MaxDegreeOfParallelism=4,CancellationToken=ct},async(row,token)=>{try{var copy=Clone(row); await fleet.RefreshAsync(copy,3500,token); await dispatch(()=>Apply(row,copy)); SaveScanData(copy);}catch(Exception){await dispatch(()=>row.Status="Temporarily unreachable — last reading retained"); ScanArchive.Record(row.Mac,SavedProfileState.Offline,"Unreachable at the last monitoring pass",row.Ip,scan:true);}});
                if(DateTimeOffset.UtcNow>=nextDiscovery){await DiscoverNewMinersAsync(ct);nextDiscovery=DateTimeOffset.UtcNow.AddSeconds(5);}
            await Change(()=>Status=$"Live monitoring · {Miners.Count} known miners · {DateTime.Now:HH:mm:ss}. New miners are added automatically.");
            }catch(OperationCanceledException) when(ct.IsCancellationRequested){throw;}catch(Exception){await Change(()=>Status="Monitoring interrupted; retaining readings and retrying.");} await Task.Delay(TimeSpan.FromSeconds(seconds),ct);}
        }catch(OperationCanceledException) when(ct.IsCancellationRequested){}},ct);}
    /// <summary>
    /// Probes watched addresses that are not yet ASIC rows, sixteen at a time. A found miner is
    /// published first and enriched on a clone afterwards. When no miner answers, the address is
    /// checked on ports 80, 4028 and 443 instead. Cancellation propagates; other errors are
    /// swallowed, and a miner identified before the error gets a status saying some details are
    /// unavailable.
    /// </summary>
    private async Task DiscoverNewMinersAsync(CancellationToken token) {
        var known=(await SnapshotAsync()).Where(r=>r.IsAsic).Select(r=>r.Ip).ToHashSet(StringComparer.Ordinal);
        var pending=watchedAddresses.Where(ip=>!known.Contains(ip)).ToList();
        var presenceScanner=new DeviceDiscovery(new[]{80,4028,443});
        await Change(()=>Status="Finding newly connected IPs and identifying miners…");
        await Parallel.ForEachAsync(pending,new ParallelOptions{MaxDegreeOfParallelism=16,CancellationToken=token},async(ip,ct)=>{
            Miner? row=null; Miner? miner=null; Miner? copy=null; bool failed=false;
            try{
                miner=await fleet.DiscoverAsync(ip,2500,false,ct);
                if(ct.IsCancellationRequested)return;
                // Do not wait for serial, firmware, pool, and temperature details
                // before publishing a recognized miner.
                if(miner!=null){await dispatch(()=>{if(ct.IsCancellationRequested)return; row=Miners.FirstOrDefault(m=>m.Ip==ip); if(row==null){row=miner; Miners.Add(row);} else if(!row.IsAsic)row.IdentifyAs(miner);});
                    // Enrichment runs on a copy, so the listed row changes only inside dispatch.
                    copy=Clone(row??miner); await fleet.EnrichAsync(copy,ct);
                    await dispatch(()=>{if(row!=null)Apply(row,copy);});}
                else{
                    // AP-controller upgrades can briefly close every management API.
                    // Keep a network presence so their readings return when it reopens.
                    var presence=await presenceScanner.FindAsync(ip,0,null,ct);
                    if(ct.IsCancellationRequested || presence==null)return;
                    // A device that is no miner gets a row of its own only when the last scan asked
                    // for all devices.
                    await dispatch(()=>{if(ct.IsCancellationRequested)return; row=Miners.FirstOrDefault(m=>m.Ip==ip); if(row==null&&watchAllDevices){row=presence; Miners.Add(row);}});
                    // An existing row at this IP is relabelled, because the miner probe found
                    // nothing there, unless it was identified as a miner meanwhile.
                    if(row!=null)await dispatch(()=>{if(row!.IsAsic)return; row.Model="Unidentified network device"; row.Status="IP reachable — miner not identified"; row.IdentityUpdated();});
                }
            }catch(OperationCanceledException){throw;}catch(Exception){failed=true;}
            // row is looked up again because the error may have come before it was assigned; only
            // an identified miner gets this status.
            if(failed && miner!=null){await dispatch(()=>row=Miners.FirstOrDefault(m=>m.Ip==ip)); if(row!=null)await dispatch(()=>row!.Status="Identified — some details unavailable");}
        });
    }
    /// <summary>
    /// The copy is taken inside dispatch, so callers enumerate a list that later dispatched changes
    /// to Miners cannot alter.
    /// </summary>
    private async Task<List<Miner>> SnapshotAsync(){List<Miner> result=new(); await dispatch(()=>result=Miners.ToList()); return result;}
    /// <summary>
    /// Awaits the loop so it has ended before its source is disposed, swallowing its cancellation,
    /// then raises Changed so that Monitoring reads false.
    /// </summary>
    public async Task StopMonitoringAsync(){ if(monitor==null)return; monitor.Cancel(); if(monitorTask!=null) try{await monitorTask;}catch(OperationCanceledException){} monitor.Dispose(); monitor=null; monitorTask=null; await Change();}
    public static Miner Clone(Miner m)=>MinerScanPipeline.Clone(m);
    /// <summary>
    /// Promotes a non-miner row to the snapshot's identity when the snapshot is a miner, then
    /// copies readings and identity fields onto it, so the object held in Miners is kept and only
    /// its fields change.
    /// </summary>
    private static void Apply(Miner row, Miner snapshot) { if(snapshot.IsAsic && !row.IsAsic) row.IdentifyAs(snapshot); row.UpdateReading(snapshot);row.StatsJson=snapshot.StatsJson;row.Name=snapshot.Name;row.Serial=snapshot.Serial;row.Mac=snapshot.Mac;row.Firmware=snapshot.Firmware;row.IdentityStatus=snapshot.IdentityStatus; row.IdentityUpdated();}
    /// <summary>
    /// Repeated calls do nothing; cancelling lifetime also cancels the linked scan token.
    /// </summary>
    public void Dispose(){ if(disposed)return; disposed=true; lifetime.Cancel(); scan?.Cancel(); monitor?.Cancel(); initialReadings?.Dispose(); fleet.Dispose(); lifetime.Dispose();}
    /// <summary>
    /// Save errors are swallowed and only reflected in ScanSaveStatus, which changes without
    /// raising Changed.
    /// </summary>
    private void SaveScanData(Miner miner) { try{ ScanArchive.SaveScan(miner); }catch(Exception) { ScanSaveStatus="Some miner data could not be saved. Check device storage and scan again."; } }
    /// <summary>
    /// Reports run synchronously on the reporting thread, unlike Progress&lt;T&gt;, which posts to
    /// a captured synchronization context; here they only store the latest value.
    /// </summary>
    private sealed class InlineProgress<T>(Action<T> update):IProgress<T>{public void Report(T value)=>update(value);}
}
