/*
 * Tries the identify callback at 2500 and then 4500 ms. It returns the first ASIC result at the
 * requested IP, or null after both attempts.
 */
using BraroRia.Core;

namespace BraroRia.Networking;

/// <summary>Second-chance identification for responsive addresses.</summary>
public static class ScanIdentification{
 public static async Task<Miner?> RunAsync(string ip,Func<string,int,bool,CancellationToken,Task<Miner>> identify,CancellationToken token){
  foreach(var timeout in new[]{2500,4500}){
   token.ThrowIfCancellationRequested();
   Miner? miner=null;
   // Errors not caused by cancellation count as a miss and fall through to the longer timeout.
   try { miner=await identify(ip,timeout,true,token).ConfigureAwait(false); } catch(Exception) when(!token.IsCancellationRequested){}
   token.ThrowIfCancellationRequested();
   if(miner?.IsAsic==true && miner.Ip==ip) return miner;
  }
  return null;
 }
}
