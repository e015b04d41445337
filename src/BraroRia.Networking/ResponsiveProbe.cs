/*
 * Checks whether a host answers by racing TCP connects to three ports, each limited to one second,
 * and reports true if any port connects or refuses.
 */
using System.Net.Sockets;
namespace BraroRia.Networking;
public static class ResponsiveProbe {
 public static async Task<bool> IsResponsiveAsync(string ip,CancellationToken token){
  var ports=new[]{4028,80,443};
  // A refusal still proves the host replied.
  var checks=ports.Select(async p=>{using var stop=CancellationTokenSource.CreateLinkedTokenSource(token);stop.CancelAfter(1000);try{using var socket=new TcpClient();await socket.ConnectAsync(ip,p,stop.Token).ConfigureAwait(false);return true;}catch(SocketException e) when(!token.IsCancellationRequested&&e.SocketErrorCode==SocketError.ConnectionRefused)
   {return true;}catch(Exception)when(!token.IsCancellationRequested){return false;}}).ToArray();
  return (await Task.WhenAll(checks).ConfigureAwait(false)).Any(r=>r);
 }
}
