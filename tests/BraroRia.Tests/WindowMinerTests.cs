/*
 * Headless UI tests drive the Linux MainWindow against the StandIn rigs through helpers imported
 * from WindowTests. Scanned accepts the terms, types a range and scans. It then waits for
 * "Complete" and for the pool recovery check to report 0 pending, and most tests here start from
 * it. Windows are found by title with Last, controls by watermark or label, and each test closes
 * its windows with CloseAll. Pools written to the rigs and profiles saved in the test profile
 * folder persist for later tests.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using BraroRia.Core;
using BraroRia.Linux;
using BraroRia.Miners;
using BraroRia.StandIn;
using static BraroRia.Tests.WindowTests;

namespace BraroRia.Tests;

/// <summary>The main window's jobs on the stand-in miners, as a user runs them.</summary>
[Collection("stand-in")]
public class WindowMinerTests(StandInMiners standIn)
{
    /// <summary>
    /// The default range covers all eight rigs, .11 to .18.
    /// </summary>
    static async Task<MainWindow> Scanned(string range = "127.0.0.11-18")
    {
        var main = await Accepted();
        Find<TextBox>(main, t => t.Watermark == "Add a single IP, range or CIDR").Text = range;
        await Click(main, "Scan network");
        // Contains matches a TextBlock whose whole text is "Complete", not a substring.
        await WaitFor(() => Texts(main).Contains("Complete"));
        // The recovery check saves each miner's pools after the scan.
        await WaitFor(() => Texts(main).Any(t => t.Contains("· 0 pending")));
        return main;
    }
    /// <summary>
    /// Reads the miners straight from the first DataGrid's ItemsSource, so the tests see the grid's
    /// Miner objects.
    /// </summary>
    static List<Miner> Rows(MainWindow main) => ((IEnumerable<Miner>)Find<DataGrid>(main, _ => true).ItemsSource!).ToList();

    [AvaloniaFact]
    public async Task PoolsAndWorkersAreReviewedAppliedAndVerified()
    {
        var main = await Scanned();
        // Ticks exactly the Goldshell and NerdQaxe rows and unticks every other row.
        foreach (var m in Rows(main)) m.Selected = m.DeviceType is "Goldshell" or "NerdQaxe";
        await Click(main, "Pools & workers");
        var pools = Last("Pools & workers");
        Find<CheckBox>(pools, c => c.Content as string == "Change pool address").IsChecked = true;
        Find<TextBox>(pools, t => t.Watermark == "stratum+tcp://pool:port").Text = "stratum+tcp://window.example:3333";
        Find<TextBox>(pools, t => t.Watermark == "Pool account or worker prefix").Text = "desk";
        // Settling lets the preview update. The prefix "desk" is numbered per selected miner,
        // giving desk.1 and desk.2.
        await Settle();
        Assert.Contains("Preview: desk.1 / desk.2", Texts(pools));
        await Click(pools, "Review changes");
        // Credentials are only sent after this confirmation.
        await Click(Last("Send credentials?"), "Apply");
        await WaitFor(() => Texts(pools).Any(t => t.Contains("Worker:") && t.Contains("→ desk.2")));
        await Click(pools, "Apply reviewed changes");
        // Two dialogs titled "Apply pool changes?" are confirmed in turn.
        await Click(Last("Apply pool changes?"), "Apply");
        await Click(Last("Apply pool changes?"), "Apply");
        await WaitFor(() => Texts(pools).Any(t => t.Contains("2 of 2 miners verified")));
        // The Goldshell at Rigs[2] got desk.1 and the NerdQaxe at Rigs[5] got desk.2.
        Assert.Equal(("stratum+tcp://window.example:3333", "desk.1"), (standIn.Rigs[2].Pools[0].Url, standIn.Rigs[2].Pools[0].User));
        Assert.Equal("desk.2", standIn.Rigs[5].Pools[0].User);
        await CloseAll();
    }

    [AvaloniaFact]
    public async Task AnIpReportIsIdentifiedAndUsed()
    {
        var main = await Accepted();
        await Click(main, "IP Finder");
        var finder = Last("IP Finder");
        await Click(finder, "Start IP Finder");
        await WaitFor(() => Texts(finder).Any(t => t.StartsWith("Listening on UDP") && t.Contains("14235")));
        // The payload uses the Antminer "ip,mac" form, sent to port 14235, where the finder
        // reported listening.
        using (var udp = new UdpClient()) await udp.SendAsync(Encoding.ASCII.GetBytes("127.0.0.16,02:00:00:00:00:10"), new IPEndPoint(IPAddress.Loopback, 14235));
        // Each report appears as a button labelled with its IP, reported brand and MAC.
        await WaitFor(() => finder.GetVisualDescendants().OfType<Button>().Any(b => (b.Content as string ?? "").StartsWith("127.0.0.16 — Antminer · MAC 02:00:00:00:00:10")));
        Find<Button>(finder, b => (b.Content as string ?? "").StartsWith("127.0.0.16 — ")).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        // Clicking the report identifies the address itself. The rig at .16 reads as a NerdQaxe,
        // whatever brand the report claimed.
        await WaitFor(() => Texts(finder).Contains("NerdQaxe · NerdQAxe++"));
        await Click(finder, "Use IP");
        // "Use IP" leaves only that address in the main grid.
        Assert.Equal(["127.0.0.16"], Rows(main).Select(m => m.Ip));
        await Click(finder, "Stop IP Finder");
        await WaitFor(() => Texts(finder).Contains("Idle."));
        await CloseAll();
    }

    [AvaloniaFact]
    public async Task ASavedProfileIsEditedAndRestoredToTheMiner()
    {
        var main = await Scanned();
        await Click(main, "Manage saved profiles");
        var manager = Last("Manage saved profiles");
        var list = Find<ListBox>(manager, _ => true);
        // The scan's recovery check saved one profile per rig, eight in all.
        Assert.Equal(8, ((IEnumerable<string>)list.ItemsSource!).Count());
        Assert.Contains(Texts(manager), t => t.Contains("8 saved · 8 online"));
        list.SelectedItems!.Add(((IEnumerable<string>)list.ItemsSource!).Single(l => l.StartsWith("Antminer S19")));
        await Click(manager, "Edit saved pools & workers");
        var editor = Last("Antminer S19");
        // The edit goes only into the saved profile. The three confirmations that follow save it,
        // apply it and restore it to the miner.
        Find<TextBox>(editor, t => t.Watermark == "Pool 1 worker").Text = "kept.77";
        await Click(editor, "Save profile changes");
        await Click(Last("Confirm saved profile changes"), "Save profile");
        await Click(Last("Apply saved profile to miner?"), "Apply to miner");
        await Click(Last("Restore saved pools & workers"), "Restore");
        await WaitFor(() => Texts(Last("Pool restoration results")).Any(t => t.Contains("Verified")));
        // The restore reached the rig: its first pool worker is now kept.77.
        Assert.Equal("kept.77", standIn.Rigs[0].Pools[0].User);
        await CloseAll();
    }

    [AvaloniaFact]
    public async Task AScanStopsMonitoringAndAStoppedScanLeavesItOff()
    {
        // Only .16 and .17 are scanned, so the first scan finishes quickly.
        var main = await Scanned("127.0.0.16-17");
        string Monitoring() => (string)Find<Button>(main, b => b.Content is "Start monitoring" or "Stop monitoring" or "Starts after scan").Content!;
        // Monitoring switches itself on once the first scan completes.
        await WaitFor(() => Monitoring() == "Stop monitoring");
        // Adding a /22 (1,024 addresses) keeps the second scan running long enough to stop it.
        Find<TextBox>(main, t => t.Watermark == "Add a single IP, range or CIDR").Text = "127.0.0.16-17; 127.0.32.0/22";
        await Click(main, "Scan network");
        // While a scan runs, the monitoring button reads "Starts after scan".
        await WaitFor(() => Monitoring() == "Starts after scan");
        await Click(main, "Stop scan");
        await WaitFor(() => Texts(main).Contains("Scan stopped; partial results retained."));
        // A stopped scan leaves monitoring off instead of starting it.
        Assert.Equal("Start monitoring", Monitoring());
        // The partial scan added no rows for unidentified devices.
        Assert.DoesNotContain(Rows(main), m => m.Model == "Unidentified network device");
        await CloseAll();
    }

    [AvaloniaFact]
    public async Task AProfileOfAMacThatTwoMinersReportIsKept()
    {
        // Two Antminers report one MAC; the recovery check saves a profile for it from the first.
        var twins = new[] { new Rig("Antminer", "127.0.0.21", 20), new Rig("Antminer", "127.0.0.22", 20) };
        // The twins are served only inside this block and stop when it ends.
        await using (await StandIn.StandIn.StartAsync(twins))
        {
            var main = await Scanned("127.0.0.21-22");
            await Click(main, "Manage saved profiles");
            var manager = Last("Manage saved profiles");
            await Click(manager, "Refresh status");
            // The manager's counts after refresh: none online, and one marked unsafe.
            Assert.Contains(Texts(manager), t => t.Contains("· 0 online ·") && t.Contains("· 1 unsafe"));
            // A full MAC with its colons finds the profile.
            Find<TextBox>(manager, t => t.Watermark == "Search miner, MAC, current or saved IP").Text = twins[0].Mac;
            await Click(manager, "Edit saved pools & workers");
            // The editor window is titled with the MAC, and closing it returns to the manager.
            Last(twins[0].Mac).Close();
            var list = Find<ListBox>(manager, _ => true);
            list.SelectedItems!.Add(((IEnumerable<string>)list.ItemsSource!).Single());
            await Click(manager, "Delete selected");
            // Deleting is refused with a message asking for offline profiles only.
            Assert.Contains(Texts(Last("Delete saved profiles")), t => t.StartsWith("Select only offline"));
            await CloseAll();
        }
        // Forgets the twins' profile in the run's profile folder, the same place XDG_DATA_HOME
        // points to, so later tests do not see it.
        new PoolRecoveryStore(Path.Combine(TestProfile.Ensure(), "BraroRia", "pool-recovery")).Forget(twins[0].Mac);
    }
}
