/*
 * Turns a CIDR expression into a short address range for display, and returns the input unchanged
 * when the prefix or address can't be parsed.
 */
using BraroRia.Core;
namespace BraroRia.Mobile.Core;
public static class NetworkRangeDisplay
{
    public static string FromCidr(string expression)
    {
        var parts = expression.Split('/');
        if (parts.Length != 2 || !int.TryParse(parts[1], out var bits) || bits is < 16 or > 32)
            return expression;
        uint value;
        try { value = IpRange.Parse(parts[0]); }
        catch { return expression; }
        var mask = bits == 32 ? uint.MaxValue : uint.MaxValue << (32 - bits);
        var start = value & mask;
        var end = start | ~mask;
        var first = IpRange.Format(start);
        if (start == end)
            return first;
        return start >> 8 == end >> 8 ? first + "-" + (end & 255) : first + "-" + IpRange.Format(end);
    }
}
