/*
 * Collects miner announcements over UDP, resolves MAC addresses from the operating system's
 * neighbor table, and runs per-miner reads through a pool of workers. The listeners bind sockets
 * on any local address, pass each datagram with its sender and port to Parse, and forward non-null
 * reports to a callback. LocalNeighborCache keeps one process-wide ARP snapshot, refreshed at most
 * once per second from iphlpapi on Windows or from /proc/net/arp elsewhere. MinerReadingQueue
 * feeds queued miners through a read callback with a per-item deadline and then a publish
 * callback.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
namespace BraroRia.Networking;
public sealed record IpReport(string Ip,string? Mac,string Sender,DateTimeOffset Received){public string Brand{get;init;}="Antminer";}
public static partial class IpReportListener{public const int AntminerPort=14235,IceRiverPort=11503,WhatsMinerPort=8888,IBeLinkPort=6667,GoldshellPort=1314;
/// <summary>
/// The bind happens before started runs, so a bind failure throws first. Cancellation usually
/// surfaces as an OperationCanceledException from ReceiveAsync, which propagates, and the using
/// disposes the socket either way.
/// </summary>
public static async Task ListenAsync(Action<IpReport> received,CancellationToken token,Action? started=null,int port=AntminerPort){using UdpClient udp=new(new IPEndPoint(IPAddress.Any,port));started?.Invoke();
while(!token.IsCancellationRequested){var r=await udp.ReceiveAsync(token);var m=Parse(r.Buffer,r.RemoteEndPoint.Address.ToString(),port);if(m!=null)received(m);}}
/// <summary>
/// Distinct drops repeated ports. A port that fails to bind is recorded in errors instead of
/// aborting, and bound holds the port each socket actually got. For example, ports [14235, 14235,
/// 8888] with 8888 taken give bound [14235] and one error.
/// </summary>
public static async Task ListenAllAsync(Action<IpReport> received,CancellationToken token,Action<IReadOnlyList<int>,IReadOnlyList<string>>? started=null,IReadOnlyList<int>? ports=null)
{using var stop=CancellationTokenSource.CreateLinkedTokenSource(token);var sockets=new List<UdpClient>();var bound=new List<int>();var errors=new List<string>();try{foreach(var port in(ports??[AntminerPort,IceRiverPort,WhatsMinerPort,IBeLinkPort,GoldshellPort]).Distinct())
{try{var udp=new UdpClient(new IPEndPoint(IPAddress.Any,port));sockets.Add(udp);bound.Add(((IPEndPoint)udp.Client.LocalEndPoint!).Port);}catch(SocketException ex){errors.Add($"UDP {port}: {ex.Message}");}}
// This throws only when every port failed, and it carries all the bind messages.
if(sockets.Count==0)throw new IOException("No IP Report ports could be opened. "+string.Join("; ",errors));
started?.Invoke(bound,errors);
// Nothing here catches, so an exception from Parse or received faults this loop's task.
async Task ReceiveAsync(UdpClient udp,int port){while(true){var r=await udp.ReceiveAsync(stop.Token).ConfigureAwait(false);var m=Parse(r.Buffer,r.RemoteEndPoint.Address.ToString(),port);if(m!=null)received(m);}}
var tasks=sockets.Select((udp,i)=>ReceiveAsync(udp,bound[i])).ToArray();
// Awaiting the task that WhenAny returns rethrows its fault, so the first failing port ends the
// whole listener. The finally cancels the other loops, disposes the sockets, and waits for the
// loops, swallowing their errors because stop is already cancelled. The outer finally still
// disposes the sockets if binding or started throws before any loop starts.
try{await(await Task.WhenAny(tasks).ConfigureAwait(false)).ConfigureAwait(false);}finally{stop.Cancel();foreach(var udp in sockets)udp.Dispose();try{await Task.WhenAll(tasks).ConfigureAwait(false);}catch(Exception)when(stop.IsCancellationRequested){}}}
finally{foreach(var udp in sockets)udp.Dispose();}}
/// <summary>
/// Reads a fixed 32-byte NUL-padded field. It needs printable ASCII (32–126) before the first zero
/// and only zeros after it. For example, 17 characters followed by 15 zeros give the 17-character
/// string, while a field with no zero or a leading zero gives null.
/// </summary>
private static string? Mac(int offset,byte[] packet){var span=packet.AsSpan(offset,32);var zero=span.IndexOf((byte)0);if(zero<1||span[..zero].ContainsAnyExceptInRange((byte)32,(byte)126))return null;
for(int i=zero;i<32;i++)if(span[i]!=0)return null;return Encoding.ASCII.GetString(span[..zero]);}}
public static class LocalNeighborCache{
 [System.Runtime.InteropServices.DllImport("iphlpapi.dll",ExactSpelling=true)]private static extern uint GetIpNetTable(nint table,ref uint size,[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)]bool sorted);
 private static readonly object gate=new();private static long readAt;private static IReadOnlyDictionary<string,string> snapshot=new Dictionary<string,string>();
 /// <summary>
 /// readAt starts at 0, so the first call reads the table, and later calls within 1000 ms share the
 /// snapshot. The read happens inside the lock, so concurrent callers wait instead of reading
 /// twice.
 /// </summary>
 public static string? Resolve(string ip)
 {lock(gate){if(Environment.TickCount64-readAt>1000){snapshot=OperatingSystem.IsWindows()?Read():ReadProc();readAt=Environment.TickCount64;}return snapshot.TryGetValue(ip,out var mac)?mac:null;}}
 /// <summary>
 /// Keeps rows whose flags column is 0x2 (complete) and whose MAC is six hex pairs other than all
 /// zeros. It normalizes IPs through IPAddress and uppercases MACs to match Parse. An exception
 /// stops reading but keeps the rows already collected.
 /// </summary>
 private static IReadOnlyDictionary<string,string> ReadProc(){var result=new Dictionary<string,string>(StringComparer.Ordinal);try{foreach(var line in File.ReadLines("/proc/net/arp").Skip(1)){var p=line.Split((char[]?)default,StringSplitOptions.RemoveEmptyEntries);if(p.Length<4||!IPAddress.TryParse(p[0],out var ip)||p[2]!="0x2"||!System.Text.RegularExpressions.Regex.IsMatch(p[3],"^(?:[0-9a-f]{2}:){5}[0-9a-f]{2}$",System.Text.RegularExpressions.RegexOptions.IgnoreCase)||p[3]=="00:00:00:00:00:00")continue;result[ip.ToString()]=p[3].ToUpperInvariant();}}catch{}return result;}
 /// <summary>
 /// The sizing call must return ERROR_INSUFFICIENT_BUFFER (122) with a size from 4 bytes to 16 MiB,
 /// and the second call must return 0; otherwise the result is empty. The offset and stride come
 /// from the struct layouts.
 /// </summary>
 private static IReadOnlyDictionary<string,string> Read(){IntPtr table=IntPtr.Zero;try{uint size=0;if(GetIpNetTable(IntPtr.Zero,ref size,false)!=122||size<4||size>16_777_216)return new Dictionary<string,string>();table=System.Runtime.InteropServices.Marshal.AllocHGlobal((int)size);if(GetIpNetTable(table,ref size,false)!=0)return new Dictionary<string,string>();var bytes=new byte[size];System.Runtime.InteropServices.Marshal.Copy(table,bytes,0,(int)size);return Parse(bytes,(int)System.Runtime.InteropServices.Marshal.OffsetOf<NativeTable>(nameof(NativeTable.First)),System.Runtime.InteropServices.Marshal.SizeOf<NativeRow>());}
 catch{return new Dictionary<string,string>();}finally{if(table!=IntPtr.Zero)System.Runtime.InteropServices.Marshal.FreeHGlobal(table);}}
 /// <summary>
 /// Rejects any count that would read past the data. With 52 bytes, offset 4 and stride 24, at most
 /// (52-4)/24 = 2 rows fit, so a count of 3 returns an empty map. This bound also keeps
 /// offset+i*stride in range.
 /// </summary>
 public static IReadOnlyDictionary<string,string> Parse(ReadOnlySpan<byte> data,int offset=4,int stride=24){var result=new Dictionary<string,string>(StringComparer.Ordinal);if(data.Length<4||offset<4||offset>data.Length||stride<24)return result;uint count=BinaryPrimitives.ReadUInt32LittleEndian(data);if(count>(uint)((data.Length-offset)/stride))return result;
 // Following NativeRow, the field at offset 4 must be 6 and the type at offset 20 must be dynamic
 // (3) or static (4). All-zero and all-FF addresses are skipped. The four IP bytes at offset 16
 // are in network order, and a repeated IP keeps the later row.
 for(int i=0;i<count;i++){var row=data.Slice(offset+i*stride,24);uint family=BinaryPrimitives.ReadUInt32LittleEndian(row[4..]);uint kind=BinaryPrimitives.ReadUInt32LittleEndian(row[20..]);if(family!=6||kind is not 3 and not 4)continue;var physical=row.Slice(8,6).ToArray();if(physical.All(b=>b==0)||physical.All(b=>b==0xFF))continue;var ip=new IPAddress(row.Slice(16,4)).ToString();result[ip]=string.Join(":",physical.Select(b=>b.ToString("X2")));}return result;}
 // MIB_IPNETROW_LH and MIB_IPNETTABLE (iphlpapi.h).
 [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]private struct NativeRow{public uint Index;public uint Length;[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray,SizeConst=8)]public byte[] Physical;public uint Address;public uint Type;}
 /// <summary>
 /// Only its layout is used, through OffsetOf First and SizeOf NativeRow.
 /// </summary>
 [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]private struct NativeTable{public uint Count;public NativeRow First;}
}
public sealed class MinerReadingQueue:IDisposable{
 private readonly System.Threading.Channels.Channel<Core.Miner> queue=System.Threading.Channels.Channel.CreateUnbounded<Core.Miner>();
 private readonly CancellationTokenSource stop;
 private readonly CancellationToken token;
 private readonly Task[] workers;
 public Task Completion{get;}
 /// <summary>
 /// Workers start at once, clamped to 1–16. While the queue is live, a read failure or timeout only
 /// marks the snapshot, which is still published. After cancellation, an OperationCanceledException
 /// ends a worker quietly, but any other exception, including one from publish, faults that worker
 /// and Completion.
 /// </summary>
 public MinerReadingQueue(Func<Core.Miner,CancellationToken,Task> read,Func<Core.Miner,CancellationToken,Task> publish,CancellationToken lifetime,int parallel=8,int timeoutMs=6000)
 {stop=CancellationTokenSource.CreateLinkedTokenSource(lifetime);token=stop.Token;
 workers=Enumerable.Range(0,Math.Clamp(parallel,1,16)).Select(_=>Task.Run(async()=>{try{await foreach(var miner in queue.Reader.ReadAllAsync(token)){
  var snapshot=MinerScanPipeline.Clone(miner);using var deadline=CancellationTokenSource.CreateLinkedTokenSource(token);deadline.CancelAfter(timeoutMs);
  try{await read(snapshot,deadline.Token).ConfigureAwait(false);}catch(Exception)when(!token.IsCancellationRequested){snapshot.IdentityStatus="Identified — some details unavailable";}
  // Once cancelled, a completed transport read must not still publish.
  token.ThrowIfCancellationRequested();await publish(snapshot,token).ConfigureAwait(false);}}
 catch(OperationCanceledException)when(token.IsCancellationRequested){}})).ToArray();Completion=Task.WhenAll(workers);}
 /// <summary>
 /// The unbounded channel accepts items immediately until Complete, after which WriteAsync fails
 /// with ChannelClosedException.
 /// </summary>
 public Task Enqueue(Core.Miner miner,CancellationToken token){token.ThrowIfCancellationRequested();return queue.Writer.WriteAsync(MinerScanPipeline.Clone(miner),token).AsTask();}
 /// <summary>
 /// TryComplete ignores repeated calls, and workers still drain the items already queued.
 /// </summary>
 public void Complete() => queue.Writer.TryComplete();
 public async Task CompleteAsync(){ Complete(); await Completion.ConfigureAwait(false); }
 /// <summary>
 /// Cancelling before completing makes workers drop queued items instead of draining them.
 /// </summary>
 public async Task StopAsync(){ stop.Cancel(); Complete(); await Completion.ConfigureAwait(false); }
 /// <summary>
 /// Does not wait for Completion.
 /// </summary>
 public void Dispose() { stop.Cancel(); Complete(); stop.Dispose(); }
}
public sealed record MinerScanPhase(int Responding,int Identified,int DetailsRead,int Retrying);
