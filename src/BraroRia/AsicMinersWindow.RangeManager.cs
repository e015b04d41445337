/*
 * Provides a modal editor for the list of IP range expressions a scan will cover, where each row
 * carries a Scan checkbox. Rows come from a delimited string or from existing entries, and are
 * copied into Entries, which the grid edits in place. The per-row Remove button validates the rows
 * that would remain and reports them through an optional callback straight away. Save ranges
 * validates every non-blank row, joins the enabled ones into Result and closes with DialogResult
 * true. Both paths commit pending grid edits before reading Entries, and both reject input that
 * ScanPlan.Parse throws on.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using BraroRia.Core;
using BraroRia.Localization;
using BraroRia.Networking;

namespace BraroRia;

/// <summary>An editable IP range with an enabled checkbox.</summary>
public sealed class RangeEntry : Observable
{
    /// <summary>
    /// Expression is a plain auto-property, while Enabled goes through the base class's Set helper.
    /// </summary>
    public string Expression { get; set; } = "";
    public bool Enabled { get => enabled; set => Set(ref enabled, value); }
    private bool enabled = true;
}

public sealed class RangeManagerWindow : Window
{
    public ObservableCollection<RangeEntry> Entries { get; } = new();
    public string? Result { get; private set; }

    public RangeManagerWindow(string current) : this(current.Split([';', ',', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(text => new RangeEntry { Expression = text.Trim() }), null) { }

    /// <summary>
    /// Each source entry is copied, so grid edits do not alter the caller's objects until they come
    /// back through removed or Result.
    /// </summary>
    public RangeManagerWindow(IEnumerable<RangeEntry> current, Action<IReadOnlyList<RangeEntry>>? removed = null)
    {
        // A window built in code needs its own name scope before RegisterName can record the Save
        // button.
        NameScope.SetNameScope(this, new NameScope());
        Title = "BraroRia — IP ranges";
        Width = 810; Height = 400; MinWidth = 550; MinHeight = 300; WindowStartupLocation = WindowStartupLocation.CenterOwner;

        foreach (var source in current)
            Entries.Add(new RangeEntry { Expression = source.Expression, Enabled = source.Enabled });

        var root = new DockPanel { Margin = new Thickness(18), Background = Brushes.WhiteSmoke };
        Content = root;

        var heading = new TextBlock { Text = "Select the ranges to scan together", FontSize = 20, Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(heading, Dock.Top);
        root.Children.Add(heading);

        var description = new TextBlock
        {
            Text = "Tick Scan to include a range. Use its Remove button to delete that exact row. Removal saves immediately; use Save ranges for additions and other edits.",
            Margin = new Thickness(0, 0, 0, 12),
            TextWrapping = TextWrapping.Wrap
        };
        DockPanel.SetDock(description, Dock.Top);
        root.Children.Add(description);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);

        var add = new Button { Content = "+ Add range", Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(3) };
        add.Click += (_, _) => Entries.Add(new RangeEntry());
        buttons.Children.Add(add);

        var grid = new DataGrid
        {
            ItemsSource = Entries,
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            SelectionMode = DataGridSelectionMode.Single,
            SelectionUnit = DataGridSelectionUnit.Cell,
            Margin = new Thickness(0, 0, 0, 10)
        };
        grid.Columns.Add(new DataGridCheckBoxColumn { Header = "Scan", Binding = new Binding(nameof(RangeEntry.Enabled)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 55 });
        grid.Columns.Add(new DataGridTextColumn { Header = "IP address / range", Binding = new Binding(nameof(RangeEntry.Expression)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });

        var discover = new Button { Content = "Detect networks", Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(3) };
        discover.Click += (_, _) =>
        {
            // A detected range is added only when no row already has exactly the same text, so
            // pressing the button again adds no duplicates.
            foreach (var range in LocalNetworks.Detect())
                if (!Entries.Any(entry => entry.Expression == range)) Entries.Add(new RangeEntry { Expression = range });
        };
        buttons.Children.Add(discover);

        // The factory builds one Button per grid row, and each button's DataContext is that row's
        // RangeEntry.
        var remove = new FrameworkElementFactory(typeof(Button));
        remove.SetValue(ContentControl.ContentProperty, "Remove");
        remove.SetValue(Control.PaddingProperty, new Thickness(8, 4, 8, 4));
        remove.AddHandler(Button.ClickEvent, new RoutedEventHandler((sender, args) =>
        {
            if (sender is not Button button || button.DataContext is not RangeEntry entry)
                return;
            // Committing both the cell and the row first makes text still being typed count toward
            // the validation below.
            grid.CommitEdit(DataGridEditingUnit.Cell, true);
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            // The removed row is excluded by reference, so another row with identical text
            // survives; blank rows are dropped from the saved list.
            var remaining = Entries.Where(candidate => !ReferenceEquals(candidate, entry) && !string.IsNullOrWhiteSpace(candidate.Expression)).ToList();
            try
            {
                // If any remaining row fails to parse, the error is shown and the clicked row
                // stays, so nothing invalid is reported.
                foreach (var candidate in remaining) ScanPlan.Parse(candidate.Expression);
            }
            catch (Exception error)
            {
                LocalizedMessageBox.Show(this, error.Message, "Check IP ranges", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }
            Entries.Remove(entry);
            // The callback receives trimmed copies of every remaining row, including disabled
            // ones, so their Scan state is kept.
            removed?.Invoke(remaining.Select(item => new RangeEntry { Expression = item.Expression.Trim(), Enabled = item.Enabled }).ToList());
            args.Handled = true;
        }));
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "",
            Width = 90,
            CanUserSort = false,
            CellTemplate = new DataTemplate { VisualTree = remove }
        });

        var apply = new Button { Content = "Save ranges", IsDefault = true, Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(3), Name = "UseRanges" };
        RegisterName(apply.Name, apply);
        apply.Click += (_, _) =>
        {
            grid.CommitEdit(DataGridEditingUnit.Cell, true);
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            try
            {
                // Blank rows are allowed only when unticked; an enabled blank row stops the save.
                if (Entries.Any(entry => entry.Enabled && string.IsNullOrWhiteSpace(entry.Expression)))
                    throw new ArgumentException("Enter an address for each enabled range, or remove the empty row.");
                foreach (var entry in Entries.Where(entry => !string.IsNullOrWhiteSpace(entry.Expression)))
                    ScanPlan.Parse(entry.Expression);
                // For rows "a" (ticked), "b" (unticked) and " c " (ticked), Result becomes "a; c".
                Result = string.Join("; ", Entries.Where(entry => entry.Enabled).Select(entry => entry.Expression.Trim()));
                // The joined text is parsed once more as a whole, so the combined value must be
                // accepted as well as each part.
                if (!string.IsNullOrWhiteSpace(Result)) ScanPlan.Parse(Result);
                DialogResult = true;
            }
            catch (Exception error)
            {
                // Clearing Result ensures a failed save never leaves a half-built value for the
                // caller to read.
                Result = null;
                LocalizedMessageBox.Show(this, error.Message, "Check IP ranges", MessageBoxButton.OK, MessageBoxImage.None);
            }
        };
        buttons.Children.Add(apply);

        // The grid is added last so the DockPanel gives it the space left between the top text and
        // the bottom buttons.
        root.Children.Add(grid);
    }
}
