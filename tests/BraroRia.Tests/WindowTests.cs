/*
 * Shared plumbing and UI tests for the Avalonia desktop program, run on the headless platform. The
 * assembly attribute has HeadlessApp build App headless, and TestProfile points XDG_DATA_HOME at
 * one temporary folder per run, so preferences and saved profiles land there. The static
 * constructor of WindowTests prepares that folder and records every window that opens. Last,
 * CloseAll and the other helpers search that record, and Settle pumps the UI dispatcher between
 * steps because controls are driven directly. Accepted hands each test a main window past the
 * terms and the introduction.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BraroRia.Linux;

[assembly: AvaloniaTestApplication(typeof(BraroRia.Tests.HeadlessApp))]

namespace BraroRia.Tests;

/// <summary>One user profile folder of the tests' own for the whole run.</summary>
public static class TestProfile
{
    /// <summary>
    /// Lazy creates the folder and sets the variable only on the first Ensure, so every caller in
    /// the run shares one folder.
    /// </summary>
    static readonly Lazy<string> folder = new(() => { var path = Directory.CreateTempSubdirectory().FullName; Environment.SetEnvironmentVariable("XDG_DATA_HOME", path); return path; });
    public static string Ensure() => folder.Value;
}

public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>Drives the real main window of the Linux program, with its own profile folder.</summary>
[Collection("stand-in")]
public class WindowTests
{
    static readonly List<Window> opened = [];
    static WindowTests()
    {
        TestProfile.Ensure();
        Directory.CreateDirectory(DesktopPreferences.DirectoryPath);
        // A class handler sees every Window that opens. The list is locked because the helpers
        // read it from test code.
        Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => { lock (opened) opened.Add(w); });
    }

    /// <summary>
    /// Each round runs queued UI jobs, then waits 20 ms, so the default 10 rounds take about 200
    /// ms.
    /// </summary>
    internal static async Task Settle(int rounds = 10) { for (var i = 0; i < rounds; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(20); } }
    /// <summary>
    /// Polls up to seconds × 10 times with Settle(5), about 100 ms each, so the default gives up
    /// after about 30 seconds. The final Assert fails the test if the condition still does not
    /// hold.
    /// </summary>
    internal static async Task WaitFor(Func<bool> done, int seconds = 30) { for (var i = 0; i < seconds * 10 && !done(); i++) await Settle(5); Assert.True(done()); }
    /// <summary>
    /// Returns the newest visible window whose title contains the text. If none matches, it throws
    /// with the titles, visibility and first three texts of every recorded window.
    /// </summary>
    internal static Window Last(string title) { lock (opened) return opened.LastOrDefault(w => w.IsVisible && (w.Title ?? "").Contains(title)) ?? throw new InvalidOperationException(title + " not open; open: " + string.Join(" | ", opened.Select(w => w.Title + " " + w.IsVisible + ": " + string.Join(" ", Texts(w).Take(3))))); }
    /// <summary>Closes what the test left open, so no window is laid out after the test's application is torn down.</summary>
    internal static async Task CloseAll() { List<Window> open; lock (opened) open = opened.Where(w => w.IsVisible).Reverse().ToList(); foreach (var w in open) w.Close(); await WaitFor(() => open.All(w => !w.IsVisible)); }
    /// <summary>
    /// First throws when no control matches.
    /// </summary>
    internal static T Find<T>(Window w, Func<T, bool> match) where T : Control => w.GetVisualDescendants().OfType<T>().First(match);
    /// <summary>
    /// Raises the Click routed event on the button directly, then settles so its handler's work
    /// runs.
    /// </summary>
    internal static async Task Click(Window w, string label) { Find<Button>(w, b => b.Content as string == label).RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); await Settle(); }
    internal static IEnumerable<string> Texts(Window w) => w.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? "");

    internal static async Task<MainWindow> Accepted()
    {
        // Deleting the preferences file makes the terms dialog appear again for each test.
        File.Delete(DesktopPreferences.FilePath);
        var main = new MainWindow(); main.Show(); await Settle();
        var terms = Last("Terms & privacy");
        Find<CheckBox>(terms, c => true).IsChecked = true;
        await Click(terms, "Accept terms & continue");
        // The introduction shows once after acceptance.
        await Click(Last("BraroRia"), "Skip");
        return main;
    }

    [AvaloniaFact]
    public async Task TermsMustBeAcceptedBeforeAnythingRuns()
    {
        File.Delete(DesktopPreferences.FilePath);
        var main = new MainWindow(); main.Show(); await Settle();
        var terms = Last("Terms & privacy");
        // Accept stays disabled until the checkbox is ticked.
        Assert.False(Find<Button>(terms, b => b.Content as string == "Accept terms & continue").IsEnabled);
        terms.Close(); await Settle();
        // Closing the terms without accepting hides the main window as well and stores no accepted
        // policy.
        Assert.False(main.IsVisible);
        Assert.NotEqual(MainWindow.PolicyVersion, DesktopPreferences.Load().AcceptedPolicy);
        await Accepted();
        Assert.Equal(MainWindow.PolicyVersion, DesktopPreferences.Load().AcceptedPolicy);
        // Skipping the introduction records its version as "1.2.0".
        Assert.Equal("1.2.0", DesktopPreferences.Load().IntroductionVersion);
        await CloseAll();
    }

    [AvaloniaFact]
    public async Task RangesAreAddedRefusedTickedAndRemoved()
    {
        var main = await Accepted();
        await Click(main, "IP ranges +");
        var dialog = Last("IP ranges");
        var input = Find<TextBox>(dialog, t => t.Watermark?.StartsWith("192.168") == true);
        // An octet of 300 is refused, with the message shown in a "Range" dialog.
        input.Text = "10.9.0.300";
        await Click(dialog, "Add range");
        Assert.Contains("Use IPv4 addresses, for example 192.168.70.120.", Texts(Last("Range")));
        Last("Range").Close();
        // One comma-separated entry is saved as two ranges, in the order typed.
        input.Text = "10.9.0.1-20, 10.9.1.0/24";
        await Click(dialog, "Add range");
        Assert.Equal(["10.9.0.1-20", "10.9.1.0/24"], DesktopPreferences.Load().Ranges.Where(r => r.Expression.StartsWith("10.9.")).Select(r => r.Expression));
        // The checkbox is found through the TextBlock beside it in the same StackPanel row.
        var tick = Find<CheckBox>(dialog, c => c.Parent is StackPanel p && p.Children.OfType<TextBlock>().Any(t => t.Text == "10.9.1.0/24"));
        var ranges = Find<TextBox>(main, t => t.Watermark == "Add a single IP, range or CIDR");
        tick.IsChecked = false; await Settle();
        Assert.False(DesktopPreferences.Load().Ranges.Single(r => r.Expression == "10.9.1.0/24").Enabled);
        // Unticking a range saves it as disabled and removes it from the main window's scan box.
        Assert.DoesNotContain("10.9.1.0/24", ranges.Text);
        tick.IsChecked = true; await Settle();
        Assert.True(DesktopPreferences.Load().Ranges.Single(r => r.Expression == "10.9.1.0/24").Enabled);
        Assert.Contains("10.9.1.0/24", ranges.Text);
        // Remove is likewise found by the row that shows the range.
        Find<Button>(dialog, b => b.Content as string == "Remove" && b.Parent is StackPanel p && p.Children.OfType<TextBlock>().Any(t => t.Text == "10.9.0.1-20")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Settle();
        Assert.DoesNotContain(DesktopPreferences.Load().Ranges, r => r.Expression == "10.9.0.1-20");
        await CloseAll();
    }

    [AvaloniaFact]
    public async Task SettingsKeepPerAddressLoginsAndRefuseBadLimits()
    {
        var main = await Accepted();
        await Click(main, "Settings");
        var dialog = Last("Settings & miner logins");
        TextBox Box(string watermark) => Find<TextBox>(dialog, t => t.Watermark == watermark);
        var (target, user, pass) = (Box("Optional individual miner IP"), Box("Miner dashboard username"), Box("Miner dashboard password"));
        // The two number boxes have no watermark and are found by their current texts "64" and
        // "15". Concurrency comes first, then monitoring seconds.
        var numbers = dialog.GetVisualDescendants().OfType<TextBox>().Where(t => t.Watermark is null && t.IsVisible && t.Text is "64" or "15").ToList();
        var (parallel, seconds) = (numbers[0], numbers[1]);
        target.Text = "10.0.0.5"; user.Text = "root"; pass.Text = "secret";
        await Click(dialog, "Save miner login");
        Last("Login saved").Close();
        // 129 is out of the 1–128 concurrency range.
        parallel.Text = "129";
        await Click(dialog, "Save network preferences");
        Assert.Contains("Use 1–128.", Texts(Last("Concurrency")));
        Last("Concurrency").Close();
        // Concurrency 12 passes, but 4 seconds is below the 5–300 range, so only the monitoring
        // check refuses.
        parallel.Text = "12"; seconds.Text = "4";
        await Click(dialog, "Save network preferences");
        Assert.Contains("Use 5–300 seconds.", Texts(Last("Monitoring")));
        Last("Monitoring").Close();
        seconds.Text = "30";
        await Click(dialog, "Save network preferences");
        Assert.Equal((12, 30), (DesktopPreferences.Load().Concurrency, DesktopPreferences.Load().MonitorSeconds));
        // The brand-wide login stays; the typed IP shows its own login again.
        target.Text = ""; target.RaiseEvent(new RoutedEventArgs(Avalonia.Input.InputElement.LostFocusEvent)); await Settle();
        Assert.Equal("root", pass.Text);
        // Losing focus reloads the login for the typed address, which is the per-address one saved
        // earlier.
        target.Text = "10.0.0.5"; target.RaiseEvent(new RoutedEventArgs(Avalonia.Input.InputElement.LostFocusEvent)); await Settle();
        Assert.Equal("secret", pass.Text);
        await CloseAll();
    }
}
