/*
 * Saved recovery profiles from poolRecovery are shown to the user in three ways: a notice at
 * startup when exactly one exists, a filtered search that reports no match, opens a single match
 * directly or offers a picker, and a detail dialog for one profile. The detail dialog combines the
 * profile's stored data with a live connection state, derived from session.Miners and the current
 * time, and shows editable pool and worker rows. Saving builds an edited backup, compares it with
 * the stored one, asks for confirmation, replaces it in poolRecovery and clears recoveryPrompts.
 * If a listed miner then shares the profile's MAC, the user can apply the profile to that miner
 * through RestoreSavedPools. Every dialog here is opened modally, and its task is not awaited.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BraroRia.Core;
using BraroRia.Diagnostics;
using BraroRia.Miners;
using System.Text;
using Avalonia;

namespace BraroRia.Linux;

public sealed partial class MainWindow : LocalizedWindow
{
    /// <summary>
    /// Shows a notice only when exactly one saved profile exists; with zero or several profiles
    /// nothing is shown.
    /// </summary>
    private async Task PromptSavedProfilesOnStartup()
    {
        List<SavedProfileEntry> savedProfiles = SavedProfilesAtStartup();

        if (savedProfiles.Count == 1)
        {
            await Message("Saved miner data", savedProfiles[0].Description);
        }
    }

    /// <summary>
    /// Filters the saved profiles by a normalized text query and a state filter, then branches on
    /// the match count: zero shows a message, one opens the detail dialog, and more build a picker
    /// window.
    /// </summary>
    private void ShowSavedProfileBrowser(string query, string stateFilter)
    {
        var filterBuilder = new StringBuilder();

        // Lowercases the query, keeps letters, digits, dots and colons (so IP and MAC searches
        // match), turns each run of space, hyphen or underscore into one space, and drops every
        // other character. Example: "AA:BB--cc" becomes "aa:bb cc".
        foreach (char character in query.ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(character) || character is '.' or ':')
            {
                filterBuilder.Append(character);
            }
            else if (character is ' ' or '-' or '_' &&
                     filterBuilder.Length > 0 &&
                     filterBuilder[^1] != ' ')
            {
                filterBuilder.Append(' ');
            }
        }

        // Trim only has to remove a trailing space, as in "aa-" giving "aa " and then "aa",
        // because a space is never appended to an empty builder. A query made only of punctuation
        // ends up empty, and string.Contains with an empty string is true, so then every profile
        // passes the text test.
        string normalized = filterBuilder.ToString().Trim();

        List<SavedProfileEntry> matches = SavedProfilesAtStartup()
            .Where(profile =>
            {
                // The connection state depends on the live miner list and the time of the call, so
                // it is computed again for the picker and the detail dialog and can differ between
                // them.
                SavedProfileConnection connection = SavedProfileConnection.From(profile, session.Miners, DateTimeOffset.Now);
                bool textMatch = new[]
                {
                    profile.Model,
                    profile.Mac,
                    profile.PreviousIp,
                    connection.CurrentIp
                }.Any(value => value.Contains(normalized, StringComparison.OrdinalIgnoreCase));

                // "Ready to restore" is not compared with the state text: it needs the miner
                // online and a stored backup. Any other filter value must equal connection.State
                // exactly, with case-sensitive comparison.
                bool stateMatch = stateFilter == "All profiles" ||
                                  (stateFilter == "Ready to restore"
                                      ? connection.Online && profile.Backup is not null
                                      : connection.State == stateFilter);

                return textMatch && stateMatch;
            })
            .ToList();

        if (matches.Count == 0)
        {
            // The message task is discarded, so the method returns without waiting for the user.
            _ = Message("Saved miner data", "No saved profiles matched that search.");
            return;
        }

        if (matches.Count == 1)
        {
            // A single match skips the picker and opens the detail dialog directly.
            ShowSavedProfile(matches[0]);
            return;
        }

        var picker = new Window
        {
            Title = "Saved miner data",
            Width = 760,
            Height = 520,
            MinWidth = 520,
            MinHeight = 360,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(new TextBlock
        {
            Text = $"{matches.Count} saved profiles match. Choose one to view and edit.",
            FontWeight = FontWeight.Bold
        });

        foreach (SavedProfileEntry profile in matches)
        {
            SavedProfileConnection connection = SavedProfileConnection.From(profile, session.Miners, DateTimeOffset.Now);
            string line = $"{profile.Description}  •  {connection.State.ToLowerInvariant()}";

            var button = new Button
            {
                Content = new TextBlock
                {
                    Text = line,
                    TextWrapping = TextWrapping.Wrap
                }
            };

            button.Click += (_, _) =>
            {
                // The picker closes before the detail dialog opens, so only one of the two is
                // shown at a time.
                picker.Close();
                ShowSavedProfile(profile);
            };

            stack.Children.Add(button);
        }

        var scroller = new ScrollViewer
        {
            Content = stack
        };

        var close = new Button
        {
            Content = "Close",
            HorizontalAlignment = HorizontalAlignment.Right
        };
        close.Click += (_, _) => picker.Close();

        var root = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 12
        };
        root.Children.Add(scroller);
        root.Children.Add(close);

        picker.Content = root;
        // The task from ShowDialog is discarded, so this returns at once while the picker stays
        // modal to the main window.
        _ = picker.ShowDialog(this);
    }

    private void ShowSavedProfile(SavedProfileEntry profile)
    {
        var dialog = new Window
        {
            Title = profile.Description,
            Width = 880,
            Height = 600,
            MinWidth = 680,
            MinHeight = 460,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var details = new StackPanel
        {
            Spacing = 12
        };

        details.Children.Add(MinerInfoSection("Miner", new[]
        {
            ("Model", profile.Model),
            ("MAC", profile.Mac),
            ("Previous IP", profile.PreviousIp),
            ("Saved", profile.SavedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"))
        }));

        if (profile.Backup is PoolRecoveryBackup backup)
        {
            // Each line of the pool status summary is shown under the same "Result" label.
            details.Children.Add(MinerInfoSection("Saved pool status", backup.PoolStatusSummary().Select(value => ("Result", value))));
            details.Children.Add(MinerInfoSection("Hashrate", new[]
            {
                ("Reported", profile.Overview.Summary != "Compact model; pool/summary not collected" ? profile.Overview.Summary : "Waiting for first full read."),
                ("Pool accepted", profile.Overview.PoolAccepted == -1 ? "Unknown" : profile.Overview.PoolAccepted.ToString()),
                ("Pool rejected", profile.Overview.PoolRejected == -1 ? "Unknown" : profile.Overview.PoolRejected.ToString())
            }));
        }
        else
        {
            details.Children.Add(MinerInfoSection("Profile", new[] { ("Saved pools", "No saved pools were found in this profile.") }));
        }

        SavedProfileConnection connection = SavedProfileConnection.From(profile, session.Miners, DateTimeOffset.Now);
        // The badge's label is reused in the state row below, so the badge and the row show the
        // same text.
        var badge = StateBadge(connection.State);

        details.Children.Add(new StackPanel
        {
            Children =
            {
                badge.Border
            }
        });
        details.Children.Add(MinerInfoSection("Current online state", new[]
        {
            ("State", badge.Label),
            ("Current IP", connection.CurrentIp),
            ("Status", connection.Detail)
        }));

        var editableSection = MinerInfoSection(
            "Edit saved pools and workers",
            new[] { ("Changes", "Editing a saved profile never changes a miner until you later restore it.") });

        // Rows are added in slot order, and this order is the order in which the assignments are
        // passed to EditAssignments on save.
        var fields = new List<(TextBox Pool, TextBox Worker)>();

        if (profile.Backup is PoolRecoveryBackup editableBackup)
        {
            // A row is created for every slot up to MinerPoolSlots, whatever the backup stores; a
            // missing url or user gives an empty text box.
            for (int index = 0; index < PoolRecoveryBackup.MinerPoolSlots; index++)
            {
                var entry = editableBackup.Configuration["pools"]?[index];
                var field = EditableProfileRow(index + 1, entry?["url"]?.ToString() ?? "", entry?["user"]?.ToString() ?? "");
                editableSection.Children.Add(field.Container);
                fields.Add((field.Pool, field.Worker));
            }
        }

        details.Children.Add(editableSection);

        var scroller = new ScrollViewer { Content = details };
        var close = new Button { Content = "Close", MinWidth = 90 };
        close.Click += (_, _) => dialog.Close();
        // The button is disabled when there is no backup, and the handler checks for a backup
        // again before it edits anything.
        var save = new Button { Content = "Save profile changes", Classes = { "primary" }, IsEnabled = profile.Backup is not null };

        save.Click += async (_, _) =>
        {
            try
            {
                if (profile.Backup is not PoolRecoveryBackup target)
                {
                    return;
                }

                // A null box text is turned into an empty string, so each slot always yields a
                // pool and a worker string.
                PoolRecoveryBackup edited = PoolRecoveryStore.EditAssignments(target, fields.Select(field =>
                    (field.Pool.Text ?? "", field.Worker.Text ?? "")).ToList());

                // When nothing differs, no confirmation is asked and the store is left unchanged.
                if (PoolRecoveryStore.SameAssignments(target.Configuration, edited.Configuration))
                {
                    await Message("Saved profile", "The saved pools and workers already match. No changes made.");
                    return;
                }

                bool confirmed = await Confirm(
                    "Confirm saved profile changes",
                    "Save these pool and worker changes to the recovery profile? This does not change a miner.",
                    "Save profile");

                if (!confirmed)
                {
                    return;
                }

                // The store is replaced before recoveryPrompts is cleared and the dialog is
                // closed, so the saved profile stays stored even if the later apply step is
                // declined or fails.
                poolRecovery.Replace(target, edited);
                recoveryPrompts.Clear();
                dialog.Close();

                // The first listed miner whose MAC matches the profile, compared without regard to
                // case, is offered for an immediate restore.
                if (session.Miners.FirstOrDefault(m => m.Mac.Equals(target.Mac, StringComparison.OrdinalIgnoreCase)) is Miner currentProfileMatch)
                {
                    bool applyNow = await Confirm(
                        "Apply saved profile to miner?",
                        $"Profile saved. Also apply it to the miner listed at {currentProfileMatch.Ip}? A fresh MAC check and readback are required.",
                        "Apply to miner");

                    if (applyNow)
                    {
                        // Every other miner is deselected, and only the matched one is selected,
                        // before RestoreSavedPools is awaited.
                        foreach (Miner miner in session.Miners)
                        {
                            miner.Selected = ReferenceEquals(miner, currentProfileMatch);
                        }

                        await RestoreSavedPools();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from editing, saving or restoring is shown as its message, so it
                // does not escape the async click handler.
                await Message("Saved profile", ex.Message);
            }
        };

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Children = { save, close }
        };

        // The buttons are docked below, so the scrolling details never push them out of view.
        DockPanel.SetDock(buttons, Dock.Bottom);
        // The scroller is the last child, so the DockPanel fills the remaining space with it above
        // the docked buttons.
        dialog.Content = new DockPanel
        {
            Margin = new Thickness(18),
            Children =
            {
                buttons,
                scroller
            }
        };

        _ = dialog.ShowDialog(this);
    }

    /// <summary>
    /// Reads the store again on every call, so each search sees the current profiles.
    /// </summary>
    List<SavedProfileEntry> SavedProfilesAtStartup() => poolRecovery.ListProfiles().ToList();
    static StackPanel MinerInfoSection(string title, IEnumerable<(string Label, string Value)> rows)
    {
        var section = new StackPanel { Spacing = 4 };
        section.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeight.Bold });
        foreach (var (label, value) in rows) section.Children.Add(new TextBlock { Text = $"{label}: {value}", TextWrapping = TextWrapping.Wrap });
        return section;
    }
    static (Border Border, string Label) StateBadge(string state)
    {
        // The known states "Online", "Offline" and "Not seen" get their own labels, and any other
        // state text becomes "Not checked recently".
        var label = state switch { "Online" => "Online now", "Offline" => "Offline", "Not seen" => "Not seen in the current list", _ => "Not checked recently" };
        // Online uses one background colour, and every other state uses the second colour.
        return (new Border { Background = Brush.Parse(state == "Online" ? "#DDF3E4" : "#F6EBDD"), CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 4), HorizontalAlignment = HorizontalAlignment.Left, Child = new TextBlock { Text = label } }, label);
    }
    static (Control Container, TextBox Pool, TextBox Worker) EditableProfileRow(int number, string url, string user)
    {
        var pool = new TextBox { Text = url, Watermark = "Pool server address" };
        // The number comes from the caller as a one-based slot index, so it matches the "Pool N"
        // heading above the boxes.
        var worker = new TextBox { Text = user, Watermark = $"Pool {number} worker" };
        return (new StackPanel { Spacing = 4, Children = { new TextBlock { Text = $"Pool {number}", FontWeight = FontWeight.SemiBold }, pool, worker } }, pool, worker);
    }
}
