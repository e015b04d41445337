using System.Net;
using System.Text;
using System.Text.RegularExpressions;
namespace BraroRia.Networking;
public static partial class IpReportListener{
/// <summary>
/// Decodes one IP report by the port it arrived on. Antminer and WhatsMiner send text naming the
/// IP and MAC; IceRiver, iBeLink and Goldshell send the MAC as a 32-byte NUL-padded field, and the
/// sender is the miner. Anything else, or a MAC field that Mac refuses, gives null. An unknown MAC is "—".
/// </summary>
public static IpReport? Parse(byte[] packet,string sender,int port){
 var brand=port switch{AntminerPort=>"Antminer",WhatsMinerPort=>"WhatsMiner",IceRiverPort=>"IceRiver",IBeLinkPort=>"iBeLink",GoldshellPort=>"Goldshell",_=>null};
 if(brand==null||packet.Length==0)return null;
 string? ip,mac;
 if(port is AntminerPort or WhatsMinerPort){var text=Encoding.ASCII.GetString(packet);ip=Regex.Match(text,@"(?<![\d.])(?:\d{1,3}\.){3}\d{1,3}(?![\d.])").Value;mac=Regex.Match(text,@"(?<![0-9A-Fa-f])[0-9A-Fa-f]{2}([:-])(?:[0-9A-Fa-f]{2}\1){4}[0-9A-Fa-f]{2}(?![0-9A-Fa-f]|[:-][0-9A-Fa-f])").Value;}
 else{if(packet.Length<32)return null;ip=sender;mac=Mac(0,packet);if(mac==null)return null;}
 if(!IPAddress.TryParse(ip,out var address)||address.AddressFamily!=System.Net.Sockets.AddressFamily.InterNetwork||address.ToString()!=ip)return null;
 mac=mac is not null&&Regex.IsMatch(mac,"^(?:[0-9A-Fa-f]{2}[:-]){5}[0-9A-Fa-f]{2}$")?mac.Replace('-',':').ToUpperInvariant():"—";
 return new IpReport(ip,mac,sender,DateTimeOffset.Now){Brand=brand};}}
