/*
 * Reads a miner's current or history log over the network through a brand-specific client, keeps
 * one snapshot per log kind in memory, and shows the selected one in three read-only tabs: an
 * offline explanation, the original log text and a readable rendering of it. Read fetches a
 * snapshot for the chosen source, stores it and makes it active, then UpdateDates refills the date
 * filter and calls Render. Source, date and masking changes also lead to Render, which does its
 * heavy work off the UI thread and uses a counter so only the newest render writes its results.
 * Save recomputes the chosen text with the current mask and date settings and writes it as a file.
 * Closing cancels any running read and clears the stored logs and views.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BraroRia.AppServices;
using BraroRia.Diagnostics;
using Microsoft.Win32;

namespace BraroRia;

public sealed class MinerLogsWindow : Window
{
    private readonly string ip;
    private readonly string brand;
    private readonly IMinerLogClient client;
    /// <summary>
    /// One snapshot per kind, so reading History leaves an earlier Current snapshot in place, and
    /// switching the source back brings it up again.
    /// </summary>
    private readonly Dictionary<MinerLogKind, MinerLogSnapshot> snapshots = new();
    private readonly ComboBox source;
    private readonly ComboBox dates;
    private readonly CheckBox mask;
    private readonly TextBlock status;
    private readonly TextBox raw, explanation, translated;
    private readonly Button read, cancel, save, report, readableSave;
    /// <summary>
    /// Non-null only while a read runs; Read uses it as a guard against overlapping reads, and both
    /// the Cancel button and window close cancel through it.
    /// </summary>
    private CancellationTokenSource? pending;
    private MinerLogSnapshot? active;
    /// <summary>
    /// updating mutes Render while UpdateDates swaps the date list, because replacing ItemsSource
    /// and resetting SelectedIndex raise SelectionChanged; closed stops late async completions from
    /// writing to cleared controls.
    /// </summary>
    private bool closed, updating;
    /// <summary>
    /// Raised on each Render; an awaited render whose captured value no longer matches drops its
    /// results.
    /// </summary>
    private int renderId;

    private static TextBox Viewer() => new()
    {
        IsReadOnly = true,
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        FontFamily = new System.Windows.Media.FontFamily("Consolas"),
        FontSize = 13,
        Padding = new Thickness(10)
    };

    /// <summary>
    /// credentials is only handed to the brand's client factory here.
    /// </summary>
    public MinerLogsWindow(string ip, Func<string, NetworkCredential?> credentials, string brand = "Antminer")
    {
        this.ip = ip;
        this.brand = brand;
        client = MinerLogClients.Create(brand, credentials);
        source = new ComboBox { ItemsSource = new[] { "Current log", "History log" }, SelectedIndex = 0, MinWidth = 140 };
        // Each brand list has two entries because Kind treats index 1 as History and anything else
        // as Current.
        if (brand == "WhatsMiner") source.ItemsSource = new[] { "System log (current)", "Saved miner-state log (history)" };
        if (brand == "Goldshell") source.ItemsSource = new[] { "Miner system log (current)", "Miner history" };
        if (brand == "iPollo") source.ItemsSource = new[] { "Running log (kernel)", "Error log (retained events)" };
        // Reset after a brand may have replaced ItemsSource, so the first entry is selected either
        // way.
        source.SelectedIndex = 0;
        dates = new ComboBox { MinWidth = 150 };
        mask = new CheckBox { Content = "Mask account details", IsChecked = true, VerticalAlignment = VerticalAlignment.Center };
        status = new TextBlock { Text = "Choose a log and press Read. Reading never changes miner settings.", TextWrapping = TextWrapping.Wrap };
        raw = Viewer(); explanation = Viewer(); translated = Viewer();
        read = new Button { Content = "Read from miner" };
        cancel = new Button { Content = "Cancel read", IsEnabled = false };
        save = new Button { Content = "Save log…" };
        report = new Button { Content = "Save explanation…" };
        readableSave = new Button { Content = "Save readable log…" };
        Title = "Miner logs & diagnosis"; Width = 960; Height = 730; MinWidth = 660; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; Background = System.Windows.Media.Brushes.White;
        translated.Tag = raw.Tag = explanation.Tag = "Verbatim";
        raw.FlowDirection = FlowDirection.LeftToRight;
        var row = new WrapPanel();
        foreach (var c in new Control[] { source, read, cancel, dates, mask, save, report, readableSave })
        {
            c.Margin = new Thickness(0, 0, 8, 8);
            row.Children.Add(c);
        }
        var tabs = new TabControl();
        tabs.Items.Add(new TabItem { Header = "Summary & details", Content = explanation });
        tabs.Items.Add(new TabItem { Header = "Original log", Content = raw });
        tabs.Items.Add(new TabItem { Header = "Readable log", Content = translated });
        var panel = new Grid { Margin = new Thickness(16) };
        panel.RowDefinitions.Add(new() { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new() { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        panel.RowDefinitions.Add(new() { Height = GridLength.Auto });
        panel.Children.Add(row);
        Grid.SetRow(status, 1); status.Margin = new Thickness(0, 0, 0, 10); panel.Children.Add(status);
        Grid.SetRow(tabs, 2); panel.Children.Add(tabs);
        var footer = new TextBlock { Text = "Offline analysis · Logs stay in memory until you save a file · Review masking before sharing · Antminer / verified WhatsMiner, Goldshell and iPollo firmware", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        Grid.SetRow(footer, 3); panel.Children.Add(footer);
        Content = panel;
        // Picks the stored snapshot for the new kind, or null if that kind was never read, then
        // rebuilds the dates, which renders.
        source.SelectionChanged += (_, _) => { active = snapshots.GetValueOrDefault(Kind); UpdateDates(); };
        dates.SelectionChanged += (_, _) => Render();
        mask.Checked += (_, _) => Render();
        mask.Unchecked += (_, _) => Render();
        read.Click += async (_, _) => await Read();
        cancel.Click += (_, _) => pending?.Cancel();
        save.Click += (_, _) => Save(false);
        report.Click += (_, _) => Save(true);
        readableSave.Click += (_, _) => Save(false, true);
        // closed is set first so awaits still in flight see it and skip their UI updates.
        Closed += (_, _) => { closed = true; pending?.Cancel(); active = null; snapshots.Clear(); raw.Clear(); explanation.Clear(); translated.Clear(); };
        // With no snapshot yet, this shows the "no log loaded" text and disables the three save
        // buttons.
        UpdateDates();
    }

    /// <summary>
    /// Index 1 gives History; index 0, or -1 with nothing selected, gives Current.
    /// </summary>
    private MinerLogKind Kind => source.SelectedIndex == 1 ? MinerLogKind.History : MinerLogKind.Current;
    private void UpdateDates()
    {
        // "All dates" always comes first, followed by the snapshot's own dates, so index 0 selects
        // it.
        updating = true; dates.ItemsSource = new[] { "All dates" }.Concat(active?.Dates ?? Array.Empty<string>()).ToArray();
        dates.SelectedIndex = 0; updating = false; Render();
    }

    private async void Render()
    {
        if (updating || closed) return;
        int version = ++renderId;
        save.IsEnabled = report.IsEnabled = readableSave.IsEnabled = active is not null;
        if (active is null)
        {
            translated.Text = "";
            raw.Text = "";
            explanation.Text = AppLocalizer.T("No log loaded for this source. History is read separately.");
            return;
        }
        // Values are read on the UI thread before Task.Run, since the worker must not touch
        // controls and active may change during the await.
        var loaded = active;
        string? selectedDate = dates.SelectedItem as string;
        // An indeterminate checkbox (null) still counts as masked.
        bool shouldMask = mask.IsChecked != false;
        raw.Text = "";
        explanation.Text = AppLocalizer.T("Preparing offline explanation...");
        try
        {
            (string originalLog, string explanationText) = await Task.Run(() =>
                (loaded.Preview(shouldMask, selectedDate), LogDiagnosis.Explain(loaded, shouldMask, selectedDate)));
            // If the mask is toggled twice quickly, renders 5 and 6 both start; when render 5
            // finishes, renderId is 6, so its results are discarded.
            if (closed || version != renderId) return;
            raw.Text = originalLog;
            explanation.Text = AppLocalizer.Explanation(explanationText);
            // The readable tab is built from the same preview text that fills the original tab,
            // and this runs on the UI thread.
            translated.Text = ReadableLog.Render(originalLog);
            save.Content = "Save " + loaded.Kind.ToString().ToLowerInvariant() + " log...";
        }
        catch (Exception exception)
        {
            if (!closed && version == renderId) explanation.Text = AppLocalizer.T("Explanation could not be prepared: " + exception.Message);
        }
    }

    private async Task Read()
    {
        // A click while a read is running does nothing.
        if (pending is not null) return;
        // The read times out after 50 seconds; the Cancel button cancels this same source, and it
        // is disposed only when the method ends, after finally has cleared pending.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(50));
        // The source list stays locked during the read, so the kind captured below matches what
        // the user picked.
        pending = stop; read.IsEnabled = source.IsEnabled = false; cancel.IsEnabled = true;
        status.Text = "Reading log using the " + brand + " login from Settings…";
        try
        {
            var kind = Kind;
            var snapshot = await client.ReadAsync(ip, kind, stop.Token);
            if (closed) return;
            // Replaces any earlier snapshot of the same kind.
            snapshots[kind] = snapshot; active = snapshot; UpdateDates();
            status.Text = $"{snapshot.Model} · {kind} · {snapshot.Lines.Count:N0} lines · read {snapshot.FetchedAt:yyyy-MM-dd HH:mm:ss zzz}. Miner clock/timezone is unchanged.";
        }
        catch (OperationCanceledException)
        {
            if (!closed) status.Text = "Read cancelled or timed out. No settings were changed.";
        }
        catch (Exception exception)
        {
            if (!closed) status.Text = "Log read failed: " + exception.Message;
        }
        finally
        {
            pending = null;
            if (!closed) { read.IsEnabled = source.IsEnabled = true; cancel.IsEnabled = false; }
        }
    }

    private void Save(bool diagnosis, bool readable = false)
    {
        if (active is null) return;
        // readable takes precedence over diagnosis in the title, the name suffix and the text; for
        // example, a readable save gives Antminer-History-<yyyyMMdd-HHmmss>-readable.txt.
        var dialog = new SaveFileDialog { Title = readable ? "Save readable log" : diagnosis ? "Save explanation" : "Save miner log", Filter = "Text file (*.txt)|*.txt", FileName = $"{brand}-{active.Kind}-{active.FetchedAt:yyyyMMdd-HHmmss}{(readable ? "-readable" : diagnosis ? "-explanation" : "")}.txt" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // The text is recomputed from the active snapshot with the current mask and date, not
            // copied from the tabs, so it can differ from a render still in progress.
            string finalText = readable ? ReadableLog.Render(active.Export(mask.IsChecked != false, dates.SelectedItem as string))
                : diagnosis ? AppLocalizer.Explanation(LogDiagnosis.Explain(active, mask.IsChecked != false, dates.SelectedItem as string))
                : active.Export(mask.IsChecked != false, dates.SelectedItem as string);
            // Passing false to UTF8Encoding means no byte order mark is written.
            File.WriteAllText(dialog.FileName, finalText, new UTF8Encoding(false));
            status.Text = "Saved. You can attach this file to a message for your technician. Review it before sharing.";
        }
        catch (Exception exception) { status.Text = "Could not save: " + exception.Message; }
    }
}
