/*
 * Every Show overload funnels into Run, which builds a modal Window holding a title, scrollable
 * message text and a row of buttons. The caption, message and button labels all pass through
 * AppLocalizer.T, and the flow direction follows the language. The result starts as the choice
 * that means declining, and a button click replaces it, so closing the window any other way
 * returns that starting value.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BraroRia.AppServices;

namespace BraroRia.Localization;

/// <summary>Themed, localized replacements for MessageBox. It respects the owner but never requires WPF to localize its hard-coded native labels.</summary>
public static class LocalizedMessageBox
{
    /// <summary>
    /// Overloads without a caption use "BraroRia", which also goes through T.
    /// </summary>
    public static MessageBoxResult Show(string message) => Run(null, message, "BraroRia", MessageBoxButton.OK, MessageBoxImage.None);
    public static MessageBoxResult Show(string message, string caption) => Run(null, message, caption, MessageBoxButton.OK, MessageBoxImage.None);
    public static MessageBoxResult Show(string message, string caption, MessageBoxButton buttons) => Run(null, message, caption, buttons, MessageBoxImage.None);
    public static MessageBoxResult Show(string message, string caption, MessageBoxButton buttons, MessageBoxImage image) => Run(null, message, caption, buttons, image);
    public static MessageBoxResult Show(Window? owner, string message) => Run(owner, message, "BraroRia", MessageBoxButton.OK, MessageBoxImage.None);
    public static MessageBoxResult Show(Window? owner, string message, string caption, MessageBoxButton buttons, MessageBoxImage image, MessageBoxResult defaultResult)
        => Run(owner, message, caption, buttons, image, defaultResult);
    public static MessageBoxResult Show(Window? owner, string message, string caption, MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None)
        => Run(owner, message, caption, buttons, image);

    private static MessageBoxResult Run(Window? owner, string message, string caption, MessageBoxButton buttons, MessageBoxImage image, MessageBoxResult preferred = MessageBoxResult.None)
    {
        // Falls back to the active window. If no window is active, owner stays null and the box
        // centers on the screen.
        owner ??= Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
        // YesNo starts at No, OK starts at OK, and OKCancel and YesNoCancel start at Cancel. This
        // is the value returned when the box is closed from the title bar.
        var result = buttons == MessageBoxButton.YesNo ? MessageBoxResult.No : buttons == MessageBoxButton.OK ? MessageBoxResult.OK : MessageBoxResult.Cancel;
        var window = new Window
        {
            Title = AppLocalizer.T(caption), Width = 540, SizeToContent = SizeToContent.Height, MaxHeight = 650,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = owner?.IsVisible != true ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false, Background = Brushes.White, FlowDirection = AppLocalizer.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
        };
        // WPF throws when Owner is set to a window that has never been shown, so a hidden owner is
        // not attached and the box centers on the screen.
        if (owner?.IsVisible == true) window.Owner = owner;
        var panel = new StackPanel { Margin = new Thickness(22) };
        panel.Children.Add(new TextBlock { Text = AppLocalizer.T(caption), FontSize = 20, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 12) });
        panel.Children.Add(new ScrollViewer
        {
            MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new TextBlock { Text = AppLocalizer.T(message), TextWrapping = TextWrapping.Wrap, FontSize = 14 },
        });
        var buttonPanel = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 20, 0, 0) };
        // Buttons are added in this order, and the WrapPanel lays them out right-aligned.
        var actions = buttons == MessageBoxButton.YesNo ? new[] { ("Yes", MessageBoxResult.Yes), ("No", MessageBoxResult.No) }
            : buttons == MessageBoxButton.YesNoCancel ? new[] { ("Yes", MessageBoxResult.Yes), ("No", MessageBoxResult.No), ("Cancel", MessageBoxResult.Cancel) }
            : buttons == MessageBoxButton.OKCancel ? new[] { ("OK", MessageBoxResult.OK), ("Cancel", MessageBoxResult.Cancel) }
            : new[] { ("OK", MessageBoxResult.OK) };
        foreach (var action in actions)
        {
            // The default button is the preferred result when one is given, and otherwise the
            // starting result. The cancel button is always the starting result. For example, YesNo
            // with preferred Yes makes Enter choose Yes and Esc choose No. A preferred value that
            // matches no button leaves no default button.
            var button = new Button { Content = AppLocalizer.T(action.Item1), MinWidth = 85, Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(8, 0, 0, 0), IsDefault = action.Item2 == (preferred == MessageBoxResult.None ? result : preferred), IsCancel = action.Item2 == result };
            // The result is set before Close, so ShowDialog returns the clicked choice.
            button.Click += (_, _) => { result = action.Item2; window.Close(); };
            buttonPanel.Children.Add(button);
        }
        panel.Children.Add(buttonPanel);
        window.Content = panel;
        // Blocks until the window closes. Only then is the result read.
        window.ShowDialog();
        return result;
    }
}
