/*
 * Reads one miner log, either current or history, through a client chosen by brand. It keeps the
 * last snapshot of each kind in memory and shows the chosen snapshot in three read-only tabs: the
 * original preview, an offline explanation, and a readable rendering. Changing the source, date or
 * mask setting re-renders from the stored snapshot without reading again. Only one read runs at a
 * time, and closing the window cancels it and drops all log text. The file also defines
 * MinerTable, a DataGrid that turns sideways or Shift+wheel input into horizontal scrolling.
 */
using System.Net;
using System.Text;
using BraroRia.AppServices;
using BraroRia.Diagnostics;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;

namespace BraroRia.Linux;

/// <summary>
/// Explicit offline log collection for supported miner brands. No action writes to a miner or
/// changes account credentials.
/// </summary>
public sealed class MinerLogsWindow : LocalizedWindow
{
    private readonly string ip;
    private readonly string brand;
    private readonly IMinerLogClient client;
    /// <summary>
    /// Holds the last snapshot read for each kind, so switching the source back shows it again
    /// without another read; it is cleared when the window closes.
    /// </summary>
    private readonly Dictionary<MinerLogKind, MinerLogSnapshot> snapshots = new();
    private readonly ComboBox source; private readonly ComboBox dates;
    private readonly CheckBox mask; private readonly TextBlock status;
    private readonly TextBox raw; private readonly TextBox explanation;
    private readonly TextBox translated;
    private readonly Button read; private readonly Button cancel;
    private readonly Button save; private readonly Button report;
    /// <summary>
    /// Non-null only while a read is running; Read uses it to ignore a second click, and Cancel and
    /// Closed use it to stop the read.
    /// </summary>
    private CancellationTokenSource? pending;
    private MinerLogSnapshot? active;
    private bool closed;
    /// <summary>
    /// Set while UpdateDates replaces the date list, so the SelectionChanged events fired by that
    /// reset do not each start a render.
    /// </summary>
    private bool updating;
    /// <summary>
    /// Increased by each Render so a slower background result from an earlier render can be
    /// recognised and dropped.
    /// </summary>
    private int renderId;
    private readonly Button readableSave;

    private static TextBox Viewer() => new()
    {
        IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
        FontFamily = new FontFamily("monospace"), FontSize = 13, Padding = new Thickness(10)
    };

    public MinerLogsWindow(string ip, Func<string, NetworkCredential?> credentials, string brand = "Antminer")
    {
        this.ip = ip; this.brand = brand;
        // The credentials callback is passed to the brand client as is; this window never reads or
        // stores a login itself.
        client = MinerLogClients.Create(brand, credentials);
        source = new ComboBox { ItemsSource = new[] { "Current log", "History log" }, SelectedIndex = 0, MinWidth = 140 };
        // Brands get their own labels, but the order stays the same: index 0 always maps to
        // Current and index 1 to History through Kind.
        if (brand == "WhatsMiner")
            source.ItemsSource = new[] { "System log (current)", "Saved miner-state log (history)" };
        if (brand == "Goldshell") source.ItemsSource = new[] { "Miner system log (current)", "Miner history" };
        if (brand == "iPollo") source.ItemsSource = new[] { "Running log (kernel)", "Error log (retained events)" };
        // Reassigning ItemsSource can clear the selection, so index 0 is selected again after the
        // brand-specific lists.
        source.SelectedIndex = 0;
        dates = new ComboBox { MinWidth = 150 };
        mask = new CheckBox { Content = "Mask account details", IsChecked = true };
        status = new TextBlock { Text = "Choose a log and press Read. Reading never changes miner settings.", TextWrapping = TextWrapping.Wrap };
        raw = Viewer(); explanation = Viewer(); translated = Viewer();
        read = new Button { Content = "Read from miner" };
        cancel = new Button { Content = "Cancel read", IsEnabled = false };
        save = new Button { Content = "Save log…" };
        report = new Button { Content = "Save explanation…" };
        readableSave = new Button { Content = "Save readable log…" };

        Title = "Miner logs & diagnosis";
        Width = 940; Height = 720; MinWidth = 660; MinHeight = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        raw.Tag = translated.Tag = explanation.Tag = "Verbatim"; raw.FlowDirection = FlowDirection.LeftToRight;
        var bar = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (Avalonia.Controls.Control c in new Avalonia.Controls.Control[] { source, read, cancel, dates, mask, save, report, readableSave })
            { c.Margin = new Thickness(0, 0, 8, 8); bar.Children.Add(c); }
        var tabs = new TabControl { ItemsSource = new[] {
            new TabItem { Header = "Summary & details", Content = explanation },
            new TabItem { Header = "Original log", Content = raw },
            new TabItem { Header = "Readable log", Content = translated } } };
        var grid = new Grid { Margin = new Thickness(16), RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto") };
        grid.Children.Add(bar); Grid.SetRow(status, 1); status.Margin = new Thickness(0, 0, 0, 10); grid.Children.Add(status);
        Grid.SetRow(tabs, 2); grid.Children.Add(tabs);
        var note = new TextBlock { Text = "Offline analysis · Logs stay in memory until saved · Review masking before sharing · Antminer / verified WhatsMiner, Goldshell and iPollo firmware", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        Grid.SetRow(note, 3); grid.Children.Add(note);
        Content = grid;

        // Switches to the stored snapshot for the newly chosen kind, or to null if that kind has
        // not been read yet.
        source.SelectionChanged += (_, _) => { active = snapshots.GetValueOrDefault(Kind); UpdateDates(); };
        dates.SelectionChanged += (_, _) => Render();
        mask.IsCheckedChanged += (_, _) => Render();
        read.Click += async (_, _) => await Read();
        cancel.Click += (_, _) => pending?.Cancel();
        save.Click += async (_, _) => await Save(false);
        report.Click += async (_, _) => await Save(true);
        readableSave.Click += async (_, _) => await Save(false, true);
        // Cancels any running read and empties the viewers and stored snapshots, so log text does
        // not stay in memory after the window closes.
        Closed += (_, _) => { closed = true; pending?.Cancel(); active = null; snapshots.Clear(); raw.Text = explanation.Text = translated.Text = ""; };
        UpdateDates();
    }

    private MinerLogKind Kind => source.SelectedIndex == 1 ? MinerLogKind.History : MinerLogKind.Current;

    private void UpdateDates()
    {
        // "All dates" is always item 0, followed by the snapshot's own dates; Render runs once,
        // after the reset is complete.
        updating = true; dates.ItemsSource = new[] { "All dates" }.Concat(active?.Dates ?? Array.Empty<string>()).ToArray();
        dates.SelectedIndex = 0; updating = false; Render();
    }

    private async void Render()
    {
        if (updating || closed) return;
        int version = ++renderId; save.IsEnabled = report.IsEnabled = readableSave.IsEnabled = active is not null;
        if (active is null) { translated.Text = ""; raw.Text = ""; explanation.Text = AppLocalizer.T("No log loaded for this source. History is read separately."); return; }
        MinerLogSnapshot snapshot = active;
        string? date = dates.SelectedItem as string;
        // Masking stays on unless the box is explicitly unchecked; an indeterminate (null) state
        // still masks.
        bool hide = mask.IsChecked != false;
        raw.Text = ""; explanation.Text = AppLocalizer.T("Preparing offline explanation...");
        try
        {
            // The preview and the explanation are built off the UI thread from a local copy of the
            // snapshot, so a later change to active does not affect this work.
            var work = await Task.Run(() => (snapshot.Preview(hide, date), LogDiagnosis.Explain(snapshot, hide, date)));
            // Example: if a render with version 1 is still running when a mask toggle starts
            // version 2, renderId is 2 when version 1 returns, so its result is discarded.
            if (closed || version != renderId) return;
            raw.Text = work.Item1; explanation.Text = AppLocalizer.Explanation(work.Item2);
            // The readable tab is built from the same masked, date-filtered preview text shown in
            // the original tab.
            translated.Text = ReadableLog.Render(work.Item1);
            save.Content = "Save " + snapshot.Kind.ToString().ToLowerInvariant() + " log...";
        }
        catch (Exception e) { if (!closed && version == renderId) explanation.Text = AppLocalizer.T("Explanation could not be prepared: " + e.Message); }
    }

    private async Task Read()
    {
        if (pending is not null) return;
        // The read is cancelled after 50 seconds or when Cancel is pressed; the source is disposed
        // only after the finally block has cleared pending.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(50));
        // The source box is locked during the read, so the kind captured below still matches the
        // selection when the result arrives.
        pending = stop; read.IsEnabled = source.IsEnabled = false; cancel.IsEnabled = true;
        status.Text = "Reading with the " + brand + " login from Settings…";
        try
        {
            var kind = Kind;
            var snapshot = await client.ReadAsync(ip, kind, stop.Token);
            // A result that arrives after the window has closed is not stored.
            if (closed) return;
            snapshots[kind] = snapshot; active = snapshot; UpdateDates();
            status.Text = $"{snapshot.Model} · {kind} · {snapshot.Lines.Count:N0} lines · read {snapshot.FetchedAt:yyyy-MM-dd HH:mm:ss zzz}. Miner timestamps are unchanged.";
        }
        catch (OperationCanceledException) { if (!closed) status.Text = "Read cancelled or timed out. No settings were changed."; }
        catch (Exception e) { if (!closed) status.Text = "Log read failed: " + e.Message; }
        finally { pending = null; if (!closed) { read.IsEnabled = source.IsEnabled = true; cancel.IsEnabled = false; } }
    }

    private async Task Save(bool diagnosis, bool readable = false)
    {
        if (active is null) return;
        try
        {
            // The suggested name joins brand, kind and fetch time, with a "-readable" or
            // "-explanation" suffix when needed, for example Antminer-History-…-explanation.txt.
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = readable ? "Save readable log" : diagnosis ? "Save explanation" : "Save miner log",
                SuggestedFileName = $"{brand}-{active.Kind}-{active.FetchedAt:yyyyMMdd-HHmmss}{(readable ? "-readable" : diagnosis ? "-explanation" : "")}.txt"
            });
            if (file is null) return;
            await using var stream = await file.OpenWriteAsync();
            // Truncates an existing file so that shorter new text does not leave old bytes at the
            // end.
            stream.SetLength(0);
            using var writer = new StreamWriter(stream, new UTF8Encoding(false));
            // The saved text is rebuilt from the full export with the current mask and date
            // choices, not copied from the viewer boxes.
            string text = readable ? ReadableLog.Render(active.Export(mask.IsChecked != false, dates.SelectedItem as string)) : diagnosis
                ? AppLocalizer.Explanation(LogDiagnosis.Explain(active, mask.IsChecked != false, dates.SelectedItem as string))
                : active.Export(mask.IsChecked != false, dates.SelectedItem as string);
            await writer.WriteAsync(text); status.Text = "Saved. Attach this file to a message for your technician; review before sharing.";
        }
        catch (Exception e) { status.Text = "Could not save: " + e.Message; }
    }
}

/// <summary>
/// Table with Avalonia's standard resizable columns plus an intuitive wide-table
/// interaction: direct horizontal wheel input, or Shift + wheel or the sideways wheel.
/// </summary>
public sealed class MinerTable : DataGrid
{
    /// <summary>
    /// Makes the subclass use the standard DataGrid theme instead of looking for a style keyed to
    /// MinerTable.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(DataGrid);

    public MinerTable()
    {
        CanUserResizeColumns = true;
        HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Visible;
        VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto;
        // Registered for the tunnelling phase so the table handles the wheel before inner scroll
        // viewers can use it for vertical scrolling.
        AddHandler(InputElement.PointerWheelChangedEvent, Wheel, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Sideways wheel input wins over Shift; for example, delta (0.5, 0) gives −25, delta (0, 1)
    /// with Shift gives −50, and a plain vertical wheel gives 0.
    /// </summary>
    public static double HorizontalDelta(Vector delta, KeyModifiers keys) =>
        Math.Abs(delta.X) > .001 ? -delta.X * 50 :
        keys.HasFlag(KeyModifiers.Shift) ? -delta.Y * 50 : 0;

    private void Wheel(object? sender, PointerWheelEventArgs e)
    {
        double amount = HorizontalDelta(e.Delta, e.KeyModifiers);
        if (amount == 0) return;
        // Scrolls the first horizontal scrollbar found in the visual tree; nothing happens when it
        // is missing or has no range.
        var bar = this.GetVisualDescendants().OfType<ScrollBar>().FirstOrDefault(b => b.Orientation == Orientation.Horizontal);
        if (bar is null || bar.Maximum <= bar.Minimum) return;
        bar.Value = Math.Clamp(bar.Value + amount, bar.Minimum, bar.Maximum);
        // Marking the event handled stops the same wheel step from also scrolling the table
        // vertically.
        e.Handled = true;
    }
}
