/*
 * Chooses the miners a dashboard action targets, preferring checked inventory rows over
 * highlighted ones.
 */
using System.Collections.Generic;
using System.Linq;

namespace BraroRia.Core;

public static class DashboardSelection
{
    public static IReadOnlyList<Miner> Targets(IEnumerable<Miner> inventory, IEnumerable<Miner> highlighted)
    {
        var selected = inventory.Where(m => m.Selected).ToList();
        // DistinctBy keeps the first miner for each Ip.
        return (selected.Count > 0 ? selected : highlighted)
            .DistinctBy(m => m.Ip)
            .ToList();
    }
}
