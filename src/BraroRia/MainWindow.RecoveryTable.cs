/*
 * Shows a modal dialog that lists miners with saved pool backups and lets the user tick some of
 * them and choose what happens next. Each ticked row's MAC is copied onto the main Miners list as
 * its selection, and control then passes to EditPools or SaveRecoveryProfiles. The main-window
 * flags scan, poolEditorOpen and factoryResetRunning block the actions that open pool editing.
 * Each button commits pending grid edits first, so the actions read the latest checkbox values.
 */
using BraroRia.Localization;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DataGrid = System.Windows.Controls.DataGrid;

namespace BraroRia;

public partial class MainWindow
{

    /// <summary>Selection-first recovery view. Flat read-only table, first column
    /// selects the rows. Pool edits flow through the existing selection.</summary>
    private void ShowRecovery(Window owner)
    {
        // Each recovery entry becomes one row, and an entry with no backup shows 0 configured
        // pools.
        var rows = new ObservableCollection<RecoveryRow>(_recovery.Select(r => new RecoveryRow(r.MacAddr, r.CurrentIp, r.Device, r.Time, r.Backup?.PoolCount ?? 0)));
        var dialog = Win(owner, T("Restore Saved Pools"), new GridLength(1, GridUnitType.Star), new GridLength(1, GridUnitType.Auto));
        // This is a direct cast, so content that is not a Grid throws here, unlike ShowPolicies,
        // which returns quietly.
        var grid = (Grid)dialog.Content;

        // There are three styles: header is 20pt bold, detail is 14pt regular with a wide bottom
        // margin, and the default body is 15pt semibold. The "Found Saved Pools" title uses the
        // body style.
        UIElement TextLine(string text, bool header = false, bool detail = false) => new TextBlock
        {
            Text = text,
            FontSize = header ? 20 : detail ? 14 : 15,
            FontWeight = header ? FontWeights.Bold : detail ? FontWeights.Regular : FontWeights.SemiBold,
            Margin = header ? new Thickness(0, 20, 0, 12) : detail ? new Thickness(0, 6, 0, 28) : new Thickness(0, 0, 0, 6),
            TextWrapping = TextWrapping.Wrap
        };

        var intro = new StackPanel();
        intro.Children.Add(TextLine(T("Found Saved Pools")));
        // Plural picks the template by count: 1 gives "1 miner has previously saved pools…", and 3
        // gives "3 miners have…".
        intro.Children.Add(TextLine(string.Format(L.Current.Plural(rows.Count, "{0} miner has previously saved pools. Restore pools?", "{0} miners have previously saved pools. Restore pools?"), rows.Count), detail: true));
        grid.Children.Add(intro);

        var table = new DataGrid
        {
            ItemsSource = rows, AutoGenerateColumns = false, IsReadOnly = true,
            HeadersVisibility = DataGridHeadersVisibility.Column, CanUserReorderColumns = false,
            SelectionMode = DataGridSelectionMode.Single, SelectionUnit = DataGridSelectionUnit.FullRow,
            RowHeight = 30, Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(218, 223, 232)),
            FontSize = 13.5, AlternatingRowBackground = new SolidColorBrush(Color.FromRgb(250, 251, 252))
        };
        table.IsSynchronizedWithCurrentItem = true;
        // Keeps the highlighted row in step with the current cell, so moving the current cell also
        // moves the single selection.
        table.CurrentCellChanged += (_, _) => table.SelectedItem = table.CurrentItem;
        // The tick column is built in code; its checkbox binds IsChecked two-way to Selected, so
        // clicking it writes straight into the row.
        var selectColumn = new DataGridTemplateColumn { Header = T("Update"), Width = new DataGridLength(92) };
        var selectTemplate = new DataTemplate();
        var checkBox = new FrameworkElementFactory(typeof(System.Windows.Controls.CheckBox));
        checkBox.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        var binding = new System.Windows.Data.Binding(nameof(RecoveryRow.Selected)) { Mode = System.Windows.Data.BindingMode.TwoWay };
        checkBox.SetBinding(System.Windows.Controls.CheckBox.IsCheckedProperty, binding);
        selectTemplate.VisualTree = checkBox;
        selectColumn.CellTemplate = selectTemplate;
        table.Columns.Add(selectColumn);
        table.Columns.Add(new DataGridTextColumn { Header = T("Model"), Binding = new System.Windows.Data.Binding(nameof(RecoveryRow.Model)), Width = new DataGridLength(210) });
        table.Columns.Add(new DataGridTextColumn { Header = T("Current IP"), Binding = new System.Windows.Data.Binding(nameof(RecoveryRow.Ip)), Width = new DataGridLength(130) });
        table.Columns.Add(new DataGridTextColumn { Header = T("MAC"), Binding = new System.Windows.Data.Binding(nameof(RecoveryRow.Mac)), Width = new DataGridLength(155) });
        table.Columns.Add(new DataGridTextColumn { Header = T("Backup"), Binding = new System.Windows.Data.Binding(nameof(RecoveryRow.Created)), Width = new DataGridLength(120) });
        table.Columns.Add(new DataGridTextColumn { Header = T("Configured pools"), Binding = new System.Windows.Data.Binding(nameof(RecoveryRow.PoolCount)), Width = new DataGridLength(110) });
        grid.Children.Add(table);
        Grid.SetRow(table, 1);

        var buttons = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        void Action(string label, System.Action action)
        {
            var button = new Button { Content = label, Padding = new Thickness(12, 9, 12, 9), Margin = new Thickness(0, 0, 8, 0) };
            // Commits the cell edit and then the row edit before the action runs, so a checkbox
            // just clicked has reached its row's Selected value.
            button.Click += (_, _) => { table.CommitEdit(); table.CommitEdit(DataGridEditingUnit.Row, true); action(); };
            buttons.Children.Add(button);
        }
        Action(T("Select all"), () =>
        {
            foreach (var row in rows) row.Selected = true;
            // Forces the grid to re-read every row, so the checkboxes show the new values even if
            // the rows do not notify of changes.
            table.Items.Refresh();
        });
        Action(T("Restore saved pools"), () =>
        {
            // Refuses while a scan, the pool editor or a factory reset is active; the dialog stays
            // open so the user can retry.
            if (scan is not null || poolEditorOpen || factoryResetRunning)
            {
                LocalizedMessageBox.Show(dialog, T("Wait for the current scan or pool action to finish."), T("Recovery"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var selected = rows.Where(r => r.Selected).ToList();
            if (selected.Count == 0) return;
            // Every miner's selection is overwritten: ticked MACs (case-insensitive) become
            // selected and all others are cleared, so any earlier selection in the main grid is
            // lost.
            foreach (var miner in Miners)
                miner.Selected = selected.Any(r => r.Mac.Equals(miner.Mac, StringComparison.OrdinalIgnoreCase));
            MinersGrid.Items.Refresh();
            dialog.Close();
            // The dialog closes first, then EditPools runs on the selection built above, with this
            // window as sender.
            EditPools(this, new RoutedEventArgs());
        });
        Action(T("Never ask for these miners"), () =>
        {
            var selected = rows.Where(r => r.Selected).ToList();
            if (selected.Count == 0) return;
            foreach (var miner in Miners)
                miner.Selected = selected.Any(r => r.Mac.Equals(miner.Mac, StringComparison.OrdinalIgnoreCase));
            dialog.Close();
            // Passes the same MAC-based selection to SaveRecoveryProfiles. This path has no busy
            // check and does not refresh MinersGrid.
            SaveRecoveryProfiles(this, new RoutedEventArgs());
        });
        Action(T("Set up as new"), () =>
        {
            if (scan is not null || poolEditorOpen || factoryResetRunning)
            {
                LocalizedMessageBox.Show(dialog, T("Wait for the current scan or pool action to finish."), T("Recovery"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var selected = rows.Where(r => r.Selected).ToList();
            if (selected.Count == 0) return;
            // Cancel is the default button, and any result other than OK returns before a backup
            // is touched.
            if (LocalizedMessageBox.Show(dialog, string.Format(L.Current.Text("Discard the saved pool backups for {0} selected miners and open new pool setup?"), selected.Count),
                T("Set up as new"), MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK) return;
            foreach (var row in selected)
                poolRecovery.Forget(row.Mac, false);
            foreach (var miner in Miners)
                miner.Selected = selected.Any(r => r.Mac.Equals(miner.Mac, StringComparison.OrdinalIgnoreCase));
            MinersGrid.Items.Refresh();
            dialog.Close();
            EditPools(this, new RoutedEventArgs());
        });
        // Closes without changing any row or miner.
        Action(T("Cancel"), dialog.Close);
        grid.Children.Add(buttons);
        Grid.SetRow(buttons, 2);
        dialog.ShowDialog();
    }
}
