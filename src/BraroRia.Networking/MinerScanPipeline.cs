/*
 * Runs a miner scan as a staged pipeline over three unbounded channels. Each address that answers
 * the FastScanner presence pass goes into pending, where identity workers try to identify it
 * within 1200 ms. Misses wait in retries until that first pass ends. Identified miners are
 * published, then either queued to readings for the detail workers or read inline when
 * deferReadings is set. Shared counters feed the phase reports, and a linked cancellation source
 * lets any failing worker stop every stage.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Channels;
using BraroRia.Core;
namespace BraroRia.Networking;
public static class MinerScanPipeline {
 public static async Task<ScanResult> RunAsync(IReadOnlyList<string> addresses,Func<string,int,bool,CancellationToken,Task<Miner>> presence,Func<string,int,bool,CancellationToken,Task<Miner>> identify,Func<Miner,CancellationToken,Task> details,Func<Miner,CancellationToken,Task> publish,IProgress<ScanProgress> progress,CancellationToken token,bool allDevices=false,int concurrency=16,IEnumerable<string>? preferredAddresses=null,int detailsTimeoutMs=6000,IProgress<MinerScanPhase>? phases=null,bool deferReadings=false){
  if(detailsTimeoutMs<1||detailsTimeoutMs>30000)throw new ArgumentOutOfRangeException(nameof(detailsTimeoutMs));
  var watch=Stopwatch.StartNew();
  // Example: concurrency 16 gives 16 identity and retry workers, 32 fast-pass slots and 8 detail
  // workers, while 40 clamps to 32 and 64.
  var parallel=Math.Clamp(concurrency,1,32);
  var identities=Math.Clamp(parallel*2,1,64);
  var preferred=preferredAddresses?.ToHashSet(StringComparer.Ordinal)??[];
  var priority=addresses.Where(preferred.Contains).ToHashSet(StringComparer.Ordinal);
  // OrderBy is stable, so addresses a,b,c with c preferred become c,a,b.
  var ordered=addresses.OrderBy(ip=>priority.Contains(ip)?0:1).ToArray();
  using var stop=CancellationTokenSource.CreateLinkedTokenSource(token);
  var ct=stop.Token;
  Channel<Miner> pending=Channel.CreateUnbounded<Miner>(),retries=Channel.CreateUnbounded<Miner>(),readings=Channel.CreateUnbounded<Miner>();
  var responding=0;var identified=0;var read=0;var retrying=0;
  void Phase()=>phases?.Report(new(Volatile.Read(ref responding),Volatile.Read(ref identified),Volatile.Read(ref read),Volatile.Read(ref retrying)));
  // A failure in any worker cancels the shared source so the other channel reads stop, then
  // rethrows to the awaiting WhenAll.
  async Task Worker(Func<Task> work){try{await work().ConfigureAwait(false);}catch{stop.Cancel();throw;}}
  // Only an ASIC reporting the requested IP counts, and errors not caused by cancellation become
  // null.
  async Task<Miner?> Identify(string ip,int timeout,bool retry){try{var x=await identify(ip,timeout,retry,ct).ConfigureAwait(false);return x?.IsAsic==true&&x.Ip==ip?x:null;}catch(Exception)when(!ct.IsCancellationRequested){return null;}}
  async Task Finish(Miner miner){Interlocked.Increment(ref identified);await publish(miner,ct).ConfigureAwait(false);Phase();if(deferReadings)await details(miner,ct).ConfigureAwait(false);else await readings.Writer.WriteAsync(miner,ct).ConfigureAwait(false);}
  // Details fill a copy under their own deadline, leaving the instance Finish already published
  // untouched, and a timeout still publishes the copy with a partial status.
  var detailWorkers=Enumerable.Range(0,Math.Min(8,parallel)).Select(_=>Task.Run(()=>Worker(async()=>{await foreach(var item in readings.Reader.ReadAllAsync(ct)){var copy=Clone(item);using var deadline=CancellationTokenSource.CreateLinkedTokenSource(ct);deadline.CancelAfter(detailsTimeoutMs);try{await details(copy,deadline.Token).ConfigureAwait(false);}catch(Exception) when(!ct.IsCancellationRequested){copy.IdentityStatus="Identified — some details unavailable";}
    ct.ThrowIfCancellationRequested();await publish(copy,ct).ConfigureAwait(false);Interlocked.Increment(ref read);Phase();}})))
   .ToArray();
  var identityWorkers=Enumerable.Range(0,parallel).Select(_=>Task.Run(()=>Worker(async()=>{await foreach(var row in pending.Reader.ReadAllAsync(ct)){var miner=row.IsAsic?row:await Identify(row.Ip,1200,true).ConfigureAwait(false);if(miner is not null)await Finish(miner).ConfigureAwait(false);else await retries.Writer.WriteAsync(row,ct).ConfigureAwait(false);}}))).ToArray();
  Task[] retryWorkers=[];
  try{
   var result=await new FastScanner().RunAsync(
     ordered,
     (ip,timeout,retry,t)=>presence(ip,retry&&priority.Contains(ip)?1800:timeout,retry,t),
     async(row,t)=>{
      Interlocked.Increment(ref responding);Phase();if(allDevices)await publish(row,t).ConfigureAwait(false);
      await pending.Writer.WriteAsync(row,t).ConfigureAwait(false);
     },
     progress,ct,identities,650,900,1,preferredAddresses:priority,retryConcurrency:identities).ConfigureAwait(false);
   // Draining identity workers before closing retries ensures nothing writes to it afterwards, so
   // retries start only after the first pass.
   pending.Writer.TryComplete();
   await Task.WhenAll(identityWorkers).ConfigureAwait(false);
   retries.Writer.TryComplete();
   retryWorkers=Enumerable.Range(0,parallel).Select(_=>Task.Run(()=>Worker(async()=>{
     await foreach(var row in retries.Reader.ReadAllAsync(ct)){Interlocked.Increment(ref retrying);Phase();Miner? miner=null;
      // At most three attempts with growing timeouts, stopping at the first hit.
      foreach(var delay in new[]{2500,4500,6500}){miner=await Identify(row.Ip,delay,true).ConfigureAwait(false);ct.ThrowIfCancellationRequested();if(miner is not null)break;}
      Interlocked.Decrement(ref retrying);if(miner is null&&allDevices){row.Model="Unidentified network device";row.Status="IP reachable — miner not identified";await publish(row,ct).ConfigureAwait(false);} else if(miner is not null)await Finish(miner).ConfigureAwait(false);Phase();}
   }))).ToArray();
   await Task.WhenAll(retryWorkers).ConfigureAwait(false);
   // Retry workers can still queue readings through Finish, so readings closes only after they
   // end.
   readings.Writer.TryComplete();
   await Task.WhenAll(detailWorkers).ConfigureAwait(false);
   return result with{Elapsed=watch.Elapsed};
  }finally{stop.Cancel();pending.Writer.TryComplete();retries.Writer.TryComplete();readings.Writer.TryComplete();try{await Task.WhenAll([..identityWorkers,..retryWorkers,..detailWorkers]).ConfigureAwait(false);}catch(OperationCanceledException) when(stop.IsCancellationRequested){}}
 }
 /// <summary>
 /// The copy keeps defaults for any Miner property not listed here.
 /// </summary>
 public static Miner Clone(Miner m)=>new(){Ip=m.Ip,DeviceType=m.DeviceType,IsAsic=m.IsAsic,Model=m.Model,Name=m.Name,Serial=m.Serial,Mac=m.Mac,Firmware=m.Firmware,Algorithm=m.Algorithm,IdentityStatus=m.IdentityStatus,Hashrate=m.Hashrate,AverageHashrate=m.AverageHashrate,HashrateUnit=m.HashrateUnit,AverageHashrateUnit=m.AverageHashrateUnit,Temperature=m.Temperature,Uptime=m.Uptime,UptimeSeconds=m.UptimeSeconds,Worker=m.Worker,Pool=m.Pool,Fans=m.Fans,StatsJson=m.StatsJson,Details=m.Details,Status=m.Status,LastRead=m.LastRead};
}
