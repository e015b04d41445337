/*
 * Builds a three-step pool chooser in which a provider list drives a coin list, and the coin list
 * drives an endpoint list, all read from PoolPresetCatalog. The selection handlers cascade:
 * changing the provider reloads coins and endpoints, and changing the coin reloads endpoints.
 * Choosing an endpoint refreshes the help note and enables the action button. The button hands the
 * chosen preset's URL to the caller-supplied callback; the picker keeps no state of its own beyond
 * its controls.
 */
using System.Windows;
using System.Windows.Controls;
using BraroRia.Core;

namespace BraroRia;

/// <summary>Provider → coin → endpoint chooser.</summary>
public sealed class PoolPresetPicker : StackPanel
{
    /// <summary>
    /// The use callback receives only a non-null preset URL, and only when the button is clicked.
    /// </summary>
    public PoolPresetPicker(Action<string> use)
    {
        var provider = new ComboBox { ItemsSource = PoolPresetCatalog.Providers.ToList(), MinWidth = 180, Margin = new Thickness(0, 4, 16, 8), HorizontalContentAlignment = HorizontalAlignment.Left, ToolTip = "Pool provider" };
        var coin = new ComboBox { MinWidth = 170, Margin = new Thickness(0, 4, 0, 8), HorizontalContentAlignment = HorizontalAlignment.Left, ToolTip = "Coin — must match the miner's algorithm" };
        var endpoint = new ComboBox { Margin = new Thickness(0, 4, 0, 8), HorizontalContentAlignment = HorizontalAlignment.Left, ToolTip = "Pool endpoint" };
        var note = new TextBlock { Text = "Choose a provider, then a coin that matches your miner. Custom addresses remain available below.", TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new Thickness(4) };
        var add = new Button { Content = "Use address in selected pool", IsEnabled = false, Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(4), HorizontalAlignment = HorizontalAlignment.Left };
        HorizontalAlignment = HorizontalAlignment.Stretch; Margin = new Thickness(12);
        // Two equal star columns place the provider and coin choosers side by side, with the
        // endpoint list below them at full width.
        var columns = new Grid();
        columns.ColumnDefinitions.Add(new ColumnDefinition());
        columns.ColumnDefinitions.Add(new ColumnDefinition());
        var providerPanel = new StackPanel();
        providerPanel.Children.Add(new TextBlock { Text = "1. Pool provider", FontWeight = FontWeights.SemiBold });
        providerPanel.Children.Add(provider);
        columns.Children.Add(providerPanel);
        var coinPanel = new StackPanel();
        coinPanel.Children.Add(new TextBlock { Text = "2. Mining coin", FontWeight = FontWeights.SemiBold });
        coinPanel.Children.Add(coin);
        Grid.SetColumn(coinPanel, 1);
        columns.Children.Add(coinPanel);
        Children.Add(columns);
        Children.Add(new TextBlock { Text = "3. Pool server address", FontWeight = FontWeights.SemiBold });
        Children.Add(endpoint);
        Children.Add(note);
        Children.Add(add);
        // Selecting index 0 after each reload means a new provider immediately shows its first
        // coin and that coin's first endpoint. The endpoint list is also rebuilt here, so it is
        // right even if the coin index does not change. A missing selection is passed to the
        // catalog as an empty string rather than null.
        provider.SelectionChanged += (_, _) => { coin.ItemsSource = PoolPresetCatalog.Coins(provider.SelectedItem as string ?? "").ToList(); coin.SelectedIndex = 0; endpoint.ItemsSource = PoolPresetCatalog.For(provider.SelectedItem as string ?? "", coin.SelectedItem as string ?? "").ToList(); endpoint.SelectedIndex = 0; };
        // Rebuilds the endpoint list from the current provider and coin pair, then selects its
        // first entry.
        coin.SelectionChanged += (_, _) => { endpoint.ItemsSource = PoolPresetCatalog.For(provider.SelectedItem as string ?? "", coin.SelectedItem as string ?? "").ToList(); endpoint.SelectedIndex = 0; };
        // A preset with no Url keeps the button disabled. For a preset with coin X and algorithm
        // Y, the note reads "X · Y. " followed by the rig-address hint when required, then the
        // preset's own note.
        endpoint.SelectionChanged += (_, _) => { var selected = endpoint.SelectedItem as PoolPreset; add.IsEnabled = selected?.Url is not null; note.Text = selected is null ? "Choose a provider and coin. Only use a coin matching your miner’s algorithm." : selected.Coin + " · " + selected.Algorithm + ". " + (selected.RequiresRigAddress ? "Paste the address assigned to your rig into the pool URL field below. " : "") + selected.Note; };
        // The selection and Url are checked again at click time, so a stale or URL-less endpoint
        // never reaches the callback.
        add.Click += (_, _) => { if (endpoint.SelectedItem is PoolPreset selected && selected.Url is not null) use(selected.Url); };
    }
}
