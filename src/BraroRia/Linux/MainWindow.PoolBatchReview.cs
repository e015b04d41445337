/*
 * Reviews and then applies one pool, worker and password change across a batch of miners.
 * ReviewChanges rebuilds the route service and asks it for a plan per miner, one at a time. It
 * lists each miner's old and new values and enables Apply only when every miner produced a plan.
 * ApplyReviewedChanges writes those stored plans in order after confirmation, then always clears
 * them, so each apply needs a fresh review. The shared busy flag rejects a second run while the
 * first is still awaiting.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using BraroRia.Miners;
using BraroRia.Miners.Antminer;
using BraroRia.Mobile.Core;

namespace BraroRia.Linux;

public sealed partial class MainWindow
{
    private sealed partial class PoolBatchReview
    {
        internal async void ReviewChanges()
        {
            if (busy) return;
            busy = true;
            qo(false);
            qj();
            try
            {
                // The previous route service is disposed before its replacement, which reads the
                // restart toggle once, at creation.
                routes?.Dispose();
                routes = new MobilePoolRoutes(qa.session, miners, ((ToggleButton)restart).IsChecked == true);
                // Parsing happens before any miner is contacted; bad input goes to the catch block
                // as the shown message.
                if (!int.TryParse(start.Text, out int first) || !int.TryParse(digits.Text, out int width))
                    throw new ArgumentException("Enter a valid start number and digit count.");
                var lines = new List<string>();
                for (int i = 0; i < miners.Count; i++)
                {
                    int local = i;
                    // A toggle that is off sends null for its field; the URL is trimmed and
                    // becomes empty when the box has no text. Miners are reviewed sequentially, so
                    // a failure part way leaves only the earlier plans.
                    var plan = await routes.Service.ReviewAsync(miners[i].Ip, new PoolChangeRequest
                    {
                        Slot = ((SelectingItemsControl)slot).SelectedIndex,
                        Url = ((ToggleButton)cp).IsChecked == true ? url.Text?.Trim() ?? "" : null,
                        Worker = ((ToggleButton)cw).IsChecked == true ? qf(local, first, width) : null,
                        Password = ((ToggleButton)passwordFlag).IsChecked == true ? secret.Text ?? "" : null
                    }, stop.Token);
                    plans.Add(plan);
                    lines.Add($"{miners[i].Ip}\nPool: {plan.OldUrl} → {plan.NewUrl}\nWorker: {plan.OldWorker} → {plan.NewWorker}");
                }
                // With 4 miners and 3 plans, Apply stays disabled.
                result.Text = string.Join("\n\n", lines);
                ((InputElement)apply).IsEnabled = plans.Count == miners.Count;
            }
            catch (Exception ex)
            {
                qj();
                result.Text = "Review failed: " + ex.Message;
            }
            finally
            {
                busy = false;
                qo(true);
            }
        }

        internal async void ApplyReviewedChanges()
        {
            // Nothing happens when busy, when no review exists, when there are no plans, or when
            // the user declines.
            if (busy || routes == null || plans.Count == 0 || !await qa.Confirm("Apply reviewed settings?", $"Apply the reviewed changes to {plans.Count} selected miners?", "Apply")) return;
            busy = true;
            qo(false);
            ((InputElement)apply).IsEnabled = false;
            var results = new List<PoolWriteResult>();
            // The count is taken before applying so the summary compares results against the
            // number selected.
            int selected = plans.Count;
            try
            {
                // Iterating a copy keeps enumeration valid if plans changes during the awaits.
                foreach (var plan in plans.ToList())
                {
                    results.Add(await routes.Service.ApplyAsync(plan, stop.Token));
                    // Text is rebuilt after each write to show progress so far.
                    result.Text = string.Join("\n\n", results.Select(o => $"{o.Ip}: {o.Status}"));
                }
                await qa.Message("Miner settings results", PoolBatchSummary.Describe(results, selected));
            }
            catch (Exception ex) { result.Text += "\nInterrupted: " + ex.Message + ". Check miners before retrying."; }
            finally { plans.Clear(); busy = false; qo(true); }
        }
    }
}
