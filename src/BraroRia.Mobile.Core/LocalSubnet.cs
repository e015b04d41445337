/*
 * Suggests a network range from a device address and prefix length, or returns null when either
 * cannot be used.
 */
using BraroRia.Core;

namespace BraroRia.Mobile.Core;
public static class LocalSubnet {
    public static string? Suggest(string address,int prefix) {
        if (prefix<16||prefix>32) return null;
        uint value; try { value=IpRange.Parse(address); } catch(ArgumentException) { return null; }
        if (value==0||value==uint.MaxValue||value>>24==127||value>>16==0xA9FE||value>=0xE0000000u) return null;
        // Prefix 24 gives 0xFFFFFF00; shifting by 32 is avoided because C# masks the shift count.
        uint mask=(uint)(prefix==32 ? -1 : -1<<(32-prefix));
        return NetworkRangeDisplay.FromCidr(IpRange.Format(value&mask)+"/"+prefix);
    }
}
