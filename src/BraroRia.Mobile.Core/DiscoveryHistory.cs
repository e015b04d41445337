/*
 * Records the scan batch in which each IP address was first seen, ignoring case, and uses it to
 * sort miners newest-first before falling back to a device comparer.
 */
using BraroRia.Core;

namespace BraroRia.Mobile.Core;
public sealed class DiscoveryHistory {
    private readonly Dictionary<string,long> entries=new(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<string,long> Entries => entries;
    public void Restore(Dictionary<string,long> saved) {
        foreach (var e in saved) entries.TryAdd(e.Key,e.Value);
    }
    public void Observe(string ip,long scanBatch) => entries.TryAdd(ip,scanBatch);
    public int Compare(Miner a,Miner b,DeviceComparer comparer,bool newestFirst) {
        // An IP never observed counts as batch 0, so it sorts after all observed ones; equal
        // batches fall through to the comparer.
        if (newestFirst) { int r=entries.GetValueOrDefault(b.Ip).CompareTo(entries.GetValueOrDefault(a.Ip)); if (r!=0) return r; }
        return comparer.Compare(a,b);
    }
}
