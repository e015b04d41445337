/*
 * Maps scan state to one progress percentage: passes 1 to 3 fill 0 to 90, later passes 90 to 95,
 * the detail phase 95 to 100.
 */
using BraroRia.Networking;
namespace BraroRia.Mobile.Core;
public static class ScanPresentation
{
    public static double Percent(ScanProgress? progress, bool details, int done, int total, bool complete)
    {
        if (complete) return 100;
        if (details) return 95 + 5 * Math.Clamp(total > 0 ? done / (double)total : 1, 0, 1);
        if (progress is null) return 0;
        var passFraction = Math.Clamp(progress.PassTotal > 0 ? progress.PassDone / (double)progress.PassTotal : 1, 0, 1);
        // Pass 2 at 10 of 40 gives 55 + 25 × 0.25 = 61.25.
        return progress.Pass switch { 1 => 55 * passFraction, 2 => 55 + 25 * passFraction, 3 => 80 + 10 * passFraction, _ => 90 + 5 * passFraction };
    }
}
