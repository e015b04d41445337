/*
 * Builds and shows a modal terms-and-policies dialog. A shell window comes from Win with one
 * star-sized row, and a stack of headings, wrapped text and link buttons goes into row 1 of its
 * Grid content. The rate-limit paragraph takes its request ceiling and health-check interval from
 * OceanPoolRules, so the shown numbers follow those constants. Each link button opens its target
 * through the shell, and a launch failure appears in a message box instead of escaping the click
 * handler.
 */
using BraroRia.Core;
using BraroRia.Localization;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using MessageBox = System.Windows.MessageBox;

namespace BraroRia;

public partial class MainWindow
{

    /// <summary>Opens the introduction in a dialog owned by this window.</summary>
    private void ShowWelcome(object sender, RoutedEventArgs e) => new IntroductionWindow { Owner = this }.ShowDialog();

    private void ShowPolicies(Window owner)
    {
        var dialog = Win(owner, T("Terms and policies"), new GridLength(1, GridUnitType.Star));
        // If Win's content is not a Grid, the method returns quietly and no dialog appears.
        if (dialog.Content is not Grid shell) return;
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = T("Terms · policies · licensing"), FontSize = 22, FontWeight = FontWeights.Bold });
        panel.Children.Add(new TextBlock { Text = T("This program uses supported pool APIs only where available. Other cryptocurrency networks and miner compatibility can change at any time."), Margin = new Thickness(0, 12, 0, 18), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = string.Format(T("Ocean.xyz rules: ≤{0} requests/second, clients need a user_agent in profile/settings, and supported API uses read-only API keys. Background health checks are sampled about every {1} seconds, after a miner is identified."), OceanPoolRules.MaxRequestsPerSecond, OceanPoolRules.HealthCheckIntervalSeconds), Margin = new Thickness(0, 0, 0, 18), TextWrapping = TextWrapping.Wrap });
        // UseShellExecute = true lets a web address open in the default handler; without it
        // Process.Start would try to run the string as an executable.
        void AddLink(string text, string target) { var b = new Button { Content = text, Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0,0,0,10) }; b.Click += (_,_) => { try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); } catch (Exception ex) { LocalizedMessageBox.Show(ex.Message, "Open link"); } }; panel.Children.Add(b); }
        AddLink(T("Ocean.xyz Terms of Service"), "https://ocean.xyz/terms");
        AddLink(T("Ocean.xyz API rules"), "https://ocean.xyz/docs/api/apirules");
        AddLink(T("Ocean.xyz API Getting Started"), "https://ocean.xyz/docs/api/gettingStarted");
        AddLink(T("Open source code on GitHub"), "https://github.com/example-maker/braroria");
        AddLink(T("Apache 2.0 license"), "https://www.apache.org/licenses/LICENSE-2.0");
        // Without this the panel would sit in row 0 of the shell grid.
        Grid.SetRow(panel, 1);
        shell.Children.Add(panel);
        // Blocks until the user closes the dialog.
        dialog.ShowDialog();
    }

}
