/*
 * Checks that tool settings give brand defaults, reject out-of-range values and keep preferences
 * through save and load, and that a manual lookup reports a miner's address, MAC and brand.
 */
namespace BraroRia.Tests;

/// <summary>The Windows program's plain-C# pieces.</summary>
[Collection("stand-in")]
public class WindowsProgramTests
{
    [Fact]
    public void ToolSettingsAreSavedAndRefusedOutOfRange()
    {
        TestProfile.Ensure();
        Assert.Equal("123456789", new ToolSettings().ForBrand("Goldshell")!.Password);
        Assert.Null(new ToolSettings().ForBrand("NerdQaxe"));
        // Each of these values lies just outside its accepted range, so construction succeeds and
        // only the check throws.
        Assert.Throws<ArgumentException>(() => new ToolSettings { MonitorSeconds = 4 }.Validate());
        Assert.Throws<ArgumentException>(() => new ToolSettings { ConcurrentScans = 129 }.Validate());
        // SavePreferences refuses invalid values too, not just Validate.
        Assert.Throws<ArgumentException>(() => new ToolSettings { RetryPasses = 4 }.SavePreferences());
        var custom = new ToolSettings { MonitorSeconds = 45, ConcurrentScans = 8 };
        custom.Logins["Antminer"] = new("root", "changed");
        custom.SavePreferences();
        var loaded = ToolSettings.Load();
        Assert.Equal((45, 8), (loaded.MonitorSeconds, loaded.ConcurrentScans));
        // Logins are kept for the session only.
        Assert.Equal("root", loaded.ForBrand("Antminer")!.Password);
    }

    [Fact]
    public async Task AManualLookupIdentifiesTheMinerAtAnAddress()
    {
        var report = await IpFinderLookup.FindAsync("127.0.0.16", default);
        Assert.Equal(("127.0.0.16", "02:00:00:00:00:10", "NerdQaxe"), (report!.Ip, report.Mac, report.Brand));
        // An address with no miner yields null rather than an exception.
        Assert.Null(await IpFinderLookup.FindAsync("127.0.0.99", default));
        // A malformed address throws instead.
        await Assert.ThrowsAsync<ArgumentException>(() => IpFinderLookup.FindAsync("not an address", default));
    }
}
