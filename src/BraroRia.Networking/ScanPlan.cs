/*
 * Turns a text expression into a sorted list of IPv4 address strings without duplicates. Entries
 * are split on semicolons, commas and whitespace, and each becomes a CIDR block, a dash range or a
 * single address, stored as numbers before formatting.
 */
using System.Text.RegularExpressions;
using BraroRia.Core;
namespace BraroRia.Networking;
public static class ScanPlan{
 public static IReadOnlyList<string> Parse(string expression){
  expression=Regex.Replace(expression.Replace("~","-").Replace("–","-"),@"\s*-\s*","-");
  var unique=new SortedSet<uint>();
  foreach(var raw in expression.Split([';',',',' ','\t','\r','\n'],StringSplitOptions.RemoveEmptyEntries)){
   IpRange range;
   // The /16 minimum caps one CIDR at 65,536 addresses.
   if(raw.Contains('/')){var p=raw.Split('/');if(p.Length!=2||!int.TryParse(p[1],out var parsedPrefix)||parsedPrefix is<16 or>32)throw new ArgumentException("CIDR prefixes /16 through /32 are supported.");
    var mask=uint.MaxValue<<(32-parsedPrefix);var address=IpRange.Parse(p[0]);range=new(address&mask,(address&mask)|~mask);}
   else if(raw.Contains('-')){var p=raw.Split('-');if(p.Length!=2)throw new ArgumentException("Use 192.168.70.0-255 or a full start-end range.");var end=p[1].Contains('.')?p[1]:p[0][..(p[0].LastIndexOf('.')+1)]+p[1];range=IpRange.Create(p[0],end);}
   else {var ip=IpRange.Parse(raw);range=new(ip,ip);}
   for(ulong value=range.Start;value<=range.End;value++){unique.Add((uint)value);if(unique.Count>65536)throw new ArgumentException("Limit one scan to 65,536 unique addresses. There is no fixed 700- or 1,500-miner limit.");}
  }
  if(unique.Count==0)throw new ArgumentException("Enter an IP, range or CIDR network.");
  // SortedSet yields ascending numeric order without duplicates.
  return unique.Select(IpRange.Format).ToList();
 }
}
