/*
 * Modal dialog that asks for a miner's dashboard login. Clicking "Read identity" with a non-blank
 * username builds a NetworkCredential from the PasswordBox's secure password, records whether the
 * login should apply to all discovered miners, clears the password box and closes with a true
 * dialog result.
 */
using System.Net;
using System.Windows;
using System.Windows.Controls;

namespace BraroRia;

/// <summary>Explicitly requests a selected miner's login for this GUI session.</summary>
public sealed class MinerLoginWindow : Window
{
    /// <summary>
    /// Stays null unless the dialog was accepted with a username.
    /// </summary>
    public NetworkCredential? Credential { get; private set; }
    public bool ApplyToAll { get; private set; }

    /// <summary>
    /// count only fills the apply-to-all checkbox text.
    /// </summary>
    public MinerLoginWindow(string ip, int count)
    {
        Title = "BraroRia — miner login"; Width = 440; Height = 370; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var p = new StackPanel { Margin = new(24) }; Content = p;
        p.Children.Add(new TextBlock { Text = "Read identity from " + ip, FontSize = 20, FontWeight = FontWeights.SemiBold });
        p.Children.Add(new TextBlock { Text = "Enter the login you use in the miner browser dashboard. This reads its serial number and hostname. Login stays in memory until this app closes.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 10, 0, 14) });
        p.Children.Add(new TextBlock { Text = "Username" });
        var user = new TextBox { Text = "root", Padding = new(8), Margin = new(0, 4, 0, 10) }; p.Children.Add(user);
        p.Children.Add(new TextBlock { Text = "Password" });
        var password = new PasswordBox { Padding = new(8), Margin = new(0, 4, 0, 10) }; p.Children.Add(password);
        var all = new CheckBox { Content = $"Use this login for all {count} discovered miners this session", Margin = new(0, 4, 0, 10) }; p.Children.Add(all);
        var save = new Button { Content = "Read identity", Padding = new(10), IsDefault = true }; p.Children.Add(save);
        save.Click += (_, _) =>
        {
            // A blank username ignores the click and leaves the dialog open.
            if (string.IsNullOrWhiteSpace(user.Text)) return;
            Credential = new(user.Text, password.SecurePassword); ApplyToAll = all.IsChecked == true; password.Clear(); DialogResult = true;
        };
        // Focus goes to the password because the username is prefilled with root.
        Loaded += (_, _) => password.Focus();
    }
}
