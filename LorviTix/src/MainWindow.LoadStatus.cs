/*
 * Keeps the per-file rows of a load session up to date as preview and exact conversion jobs start,
 * report progress and finish, and turns them into the status line, the progress bar and the
 * details popup. Finishing a row and setting the stage or engine text call QueueLoadStatusRefresh,
 * which folds bursts of updates into one background dispatcher pass of RefreshLoadStatusUi. Job
 * starts and progress updates only change the row and wait for the next refresh. The popup rows
 * are rendered by that pass only while the popup is open, and opening the popup renders them
 * itself. ObserveLoadStatus samples the same texts into a LoadStatusObservation, which
 * LoadObservationJson writes out as JSON.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace LorviTix;

// Load status of a running load wave: the per-file rows, the status line and the details popup.
public partial class MainWindow
{
    // Pressure mode shared by the opening precounts of concurrent batches; read atomically.
    static double CatalogPressureModes;

    static void TraceRenderInitCheckpoint(string text) => Trace.WriteLine("[RenderInit] " + text);

    /// <summary>
    /// Weighted overall progress of a batch in per mille: every entry counts with its weight,
    /// rejected paths included, so the bar does not jump when a file drops out.
    /// </summary>
    static decimal WeightedProgressPerMille(string?[] paths, int[] percents, long[] weights)
    {
        // Each entry adds its weight to the total and weight × clamped percent × 10 to the done
        // sum, so the quotient is in per mille. Example: weights 3 and 1 at 50% and 100% give 1500
        // + 1000 = 2500 over 4, which is 625. paths only sets the count, so percents and weights
        // need at least as many entries.
        decimal total = 0m, done = 0m;
        for (int i = 0; i < paths.Length; i++)
        {
            total += weights[i];
            done += weights[i] * (decimal)Math.Clamp(percents[i], 0, 100) * 10m;
        }
        // A zero or negative total weight, an empty batch included, yields 0 instead of a division
        // by zero.
        return total <= 0m ? 0m : done / total;
    }

    // The preview flag tells the preview job (true) from the exact job (false).
    void MarkLoadJobStarted(LoadStatusSession session, int index, bool preview)
    {
        // StartedMs keeps the first start of either job, so elapsed time counts from whichever job
        // of the row began first; no refresh is queued here.
        var row = session.Rows[index];
        if (preview) row.PreviewJobActive = true;
        else row.ExactJobActive = true;
        if (row.StartedMs < 0) row.StartedMs = session.NowMs;
    }

    /// <summary>
    /// Clears only the job flag and marks that half converted; the row's State is unchanged and no
    /// refresh is queued, so a row only becomes terminal through FinishLoadRow.
    /// </summary>
    void MarkLoadJobFinished(LoadStatusSession session, int index, bool preview)
    {
        var row = session.Rows[index];
        if (preview)
        {
            row.PreviewJobActive = false;
            row.PreviewConverted = true;
        }
        else
        {
            row.ExactJobActive = false;
            row.ExactConverted = true;
        }
    }

    void TrackLoadProgress(LoadStatusSession session, int index, ConverterProcessService.ProgressUpdate update, bool preview = false)
    {
        var row = session.Rows[index];
        // A progress update can arrive before MarkLoadJobStarted, so it sets the start time too if
        // it is still unset.
        if (row.StartedMs < 0) row.StartedMs = session.NowMs;
        // Once set, FromCache stays true; later updates without a cache hit never clear it.
        if (update.IsCacheHit) row.FromCache = true;
        // Progress of a preview goes to the preview half, also while the exact job runs beside it;
        // everything else is the exact model. Percentages only grow.
        if (preview)
        {
            row.PreviewPercent = Math.Max(row.PreviewPercent, update.Percent);
            row.PreviewPhase = update.Phase;
        }
        else
        {
            row.ExactPercent = Math.Max(row.ExactPercent, update.Percent);
            row.ExactPhase = update.Phase;
            // ReadingExact follows the latest exact phase: true while it is "load", false as soon
            // as any other phase is reported.
            row.ReadingExact = update.Phase == "load";
        }
    }

    void MarkLoadDone(LoadStatusSession session, int index) => FinishLoadRow(session, index, LoadRowState.Done, "");

    void MarkLoadFailed(LoadStatusSession session, int index, string reason) => FinishLoadRow(session, index, LoadRowState.Failed, reason);

    void MarkLoadPreviewOnly(LoadStatusSession session, int index, string reason)
    {
        // Setting PreviewShown first keeps MaybeRecordPreviewPreempted from logging this row
        // afterwards.
        session.Rows[index].PreviewShown = true;
        FinishLoadRow(session, index, LoadRowState.PreviewOnly, reason);
    }

    void MarkLoadRemoved(LoadStatusSession session, int index) => FinishLoadRow(session, index, LoadRowState.Removed, "");

    void MarkLoadPreviewFailed(LoadStatusSession session, int index)
    {
        // Only the preview half is marked failed; the row stays non-terminal so its exact job can
        // still finish it, and no refresh is queued.
        var row = session.Rows[index];
        row.PreviewJobActive = false;
        row.PreviewPhase = "failed";
    }

    // A preview job still running when its exact model arrives has been overtaken.
    void MaybeRecordPreviewPreempted(LoadStatusSession session, int index)
    {
        var row = session.Rows[index];
        // Nothing is logged when no preview is running or a preview was already shown; clearing
        // the flag makes a second call for the same row do nothing.
        if (!row.PreviewJobActive || row.PreviewShown) return;
        row.PreviewJobActive = false;
        LoadTimingLog.Append("preview-preempted", row.Name, session.NowMs);
    }

    void SetLoadStage(LoadStatusSession session, string text)
    {
        // The stage text is what the status line shows while no row has a running job.
        session.IdleText = text;
        QueueLoadStatusRefresh();
    }

    void SetLoadEngineInfo(LoadStatusSession session, int index, string note, string detail)
    {
        // A null note or detail is stored as an empty string.
        session.Rows[index].EngineNote = note ?? "";
        session.Rows[index].EngineDetail = detail ?? "";
        QueueLoadStatusRefresh();
    }

    void FinishLoadRow(LoadStatusSession session, int index, LoadRowState state, string reason)
    {
        var row = session.Rows[index];
        row.State = state;
        row.Reason = reason;
        // Both job flags are cleared so RefreshLoadStatusUi never picks a finished row as the one
        // at work.
        row.PreviewJobActive = false;
        row.ExactJobActive = false;
        // FinishedMs is set only once, so a later finish call changes state and reason but keeps
        // the first finish time for the elapsed display.
        if (row.FinishedMs < 0) row.FinishedMs = session.NowMs;
        QueueLoadStatusRefresh();
    }

    // Refreshes coalesce: many updates before the dispatcher runs give one refresh.
    void QueueLoadStatusRefresh()
    {
        // The flag stays true until the queued callback runs, so every call in between returns
        // here.
        if (_loadStatusRefreshQueued) return;
        _loadStatusRefreshQueued = true;
        // Background priority runs the refresh after input and rendering work already waiting on
        // the dispatcher.
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            // Cleared before rendering, so an update made during or after this refresh queues a
            // new one.
            _loadStatusRefreshQueued = false;
            RefreshLoadStatusUi();
        }));
    }

    void RefreshLoadStatusUi()
    {
        var session = _loadStatus;
        // Without a session there is nothing to show, and a null title control means the window's
        // controls are not there yet.
        if (session is null || loadStatusTitle is null) return;
        var finished = session.Rows.Count(row => row.Terminal);
        // An inactive session always shows a full bar and "Klaar", whatever OverallPercent holds.
        var percent = session.Active ? Math.Clamp(session.OverallPercent, 0, 100) : 100;
        // The fill maps 0–100 onto a 220-unit width: 45% gives 99.
        loadProgressFill.Width = 220 * percent / 100.0;
        loadStatusTitle.Text = session.Cancelling ? "Annuleren…"
            : session.Active ? $"{session.Verb} {percent}%"
            : "Klaar";
        // The first non-terminal row with a running preview or exact job is named as the one at
        // work.
        var running = session.Rows.FirstOrDefault(row => !row.Terminal && (row.PreviewJobActive || row.ExactJobActive));
        // With several rows the line reads finished/total and the running name, e.g. "2/5 ·
        // a.ifc"; a single row shows its own status text instead of a count, and both fall back to
        // IdleText when no job runs.
        loadStatusDetail.Text = session.Rows.Length > 1
            ? $"{finished}/{session.Rows.Length} · {(running is null ? session.IdleText : running.Name)}"
            : running is null ? session.IdleText : LoadRowStatusText(running, session);
        if (loadDetailsPopup?.IsOpen == true) RenderLoadDetailsRows();
    }

    void RenderLoadDetailsRows()
    {
        // The whole list is rebuilt from the current rows on every call.
        loadDetailsRows.Children.Clear();
        foreach (var (name, status) in LoadDetailsRowTexts())
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var statusText = new TextBlock { Text = status, Foreground = Br("#44535f"), FontSize = 10.5, Margin = new Thickness(10, 0, 0, 0) };
            // The status is added first and docked right, so the name, as the last child, fills
            // the remaining width and is trimmed with an ellipsis when too long.
            DockPanel.SetDock(statusText, Dock.Right);
            row.Children.Add(statusText);
            row.Children.Add(new TextBlock { Text = name, Foreground = Br("#253241"), FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis });
            loadDetailsRows.Children.Add(row);
        }
    }

    List<(string Name, string Status)> LoadDetailsRowTexts()
    {
        var session = _loadStatus;
        // No session gives an empty list, so the popup shows no rows.
        return session is null
            ? []
            : [.. session.Rows.Select(row => (row.Name, LoadRowStatusText(row, session)))];
    }

    // Done rows end in their elapsed time; rows still at work end in an ellipsis.
    static string LoadRowStatusText(LoadStatusRow row, LoadStatusSession session)
    {
        // A row never started shows 0 s; a running row measures up to NowMs and a finished one up
        // to FinishedMs. Example: started at 1200 ms, finished at 4700 ms gives 3.5 s. The decimal
        // separator follows the current culture.
        var seconds = row.StartedMs < 0 ? 0 : ((row.FinishedMs < 0 ? session.NowMs : row.FinishedMs) - row.StartedMs) / 1000.0;
        var elapsed = $"{seconds:0.0} s";
        // Terminal states win over the job flags; among running rows reading beats conversion and
        // the exact job beats the preview, so a row with both jobs active shows the exact
        // percentage.
        return row.State switch
        {
            LoadRowState.Done => (row.FromCache ? "uit cache · " : "klaar · ") + elapsed,
            LoadRowState.Failed => "mislukt · " + row.Reason,
            LoadRowState.PreviewOnly => PreviewOnlyLabel + " · " + row.Reason,
            LoadRowState.Cancelled => "geannuleerd",
            LoadRowState.Removed => "verwijderd",
            _ when row.ReadingExact || row.ReadingPreview => "laden…",
            _ when row.ExactJobActive => $"converteren {row.ExactPercent}%…",
            _ when row.PreviewJobActive => $"voorvertoning {row.PreviewPercent}%…",
            _ => "wachten…"
        };
    }

    /// <summary>
    /// Matches the prefixes of the in-progress texts LoadRowStatusText produces; the ordinal
    /// comparison keeps culture out of it.
    /// </summary>
    static bool IsLoadPhaseText(string text) =>
        text.StartsWith("converteren", StringComparison.Ordinal)
        || text.StartsWith("voorvertoning", StringComparison.Ordinal)
        || text.StartsWith("laden", StringComparison.Ordinal);

    void ObserveLoadStatus(LoadStatusObservation observation)
    {
        if (loadStatusLine.Visibility == Visibility.Visible)
        {
            // Only the first text seen while the line is visible is kept as the sample.
            observation.StatusLineSeen = true;
            if (observation.StatusLineSample.Length == 0)
                observation.StatusLineSample = $"{loadStatusTitle.Text} {loadStatusDetail.Text}".Trim();
        }
        // While a load runs the sidebar keeps still: no session note may appear there.
        if (modelSessionList.Visibility == Visibility.Visible && modelSessionList.Children.Count > 0)
        {
            observation.SidebarCalm = false;
            // Takes the first TextBlock of each Border note's panel child; a note laid out any
            // other way contributes an empty string.
            observation.SidebarDuringLoad = string.Join(" ", modelSessionList.Children.OfType<Border>()
                .Select(note => (note.Child as Panel)?.Children.OfType<TextBlock>().FirstOrDefault()?.Text ?? ""));
        }
        foreach (var (name, status) in LoadDetailsRowTexts())
        {
            if (!observation.RowTexts.TryGetValue(name, out var seen))
                observation.RowTexts[name] = seen = [];
            // Only changes are kept: "wachten…", "wachten…", "laden…" is stored as ["wachten…",
            // "laden…"].
            if (seen.Count == 0 || seen[^1] != status) seen.Add(status);
        }
    }

    static JsonNode? LoadObservationJson(LoadStatusObservation observation)
    {
        var rows = new JsonObject();
        // Each row name maps to its ordered list of successive distinct texts.
        foreach (var (name, seen) in observation.RowTexts)
            rows[name] = new JsonArray(seen.Select(text => (JsonNode?)text).ToArray());
        return new JsonObject
        {
            ["statusLineSeen"] = observation.StatusLineSeen,
            ["statusLineSample"] = observation.StatusLineSample,
            ["sidebarCalm"] = observation.SidebarCalm,
            ["sidebarDuringLoad"] = observation.SidebarDuringLoad,
            ["rows"] = rows
        };
    }

    // Steps of the timing log that produce or find a cache artifact.
    static bool IsCacheArtifactStep(string step) => step is "cache-hit" or "convert" or "preview";

    /// <summary>
    /// A missing "kind" detail gives an empty string.
    /// </summary>
    static string ScheduleRole(LoadTimingLog.Entry entry) => entry.Detail("kind")?.GetString() ?? "";

    static string LoadEntryKind(LoadTimingLog.Entry entry) => entry.Detail("kind")?.GetString() ?? "";

    static string VisibleEntryKind(LoadTimingLog.Entry entry) => entry.Detail("kind")?.GetString() ?? "";

    private void LoadDetails_Click(object sender, RoutedEventArgs e)
    {
        // The button only toggles the popup; its Opened and Closed handlers do the rest.
        loadDetailsPopup.IsOpen = !loadDetailsPopup.IsOpen;
    }

    private void LoadDetailsPopup_Opened(object? sender, EventArgs e)
    {
        loadDetailsChevron.RenderTransformOrigin = new Point(0.5, 0.5);
        // Rotating about its center flips the chevron in place.
        loadDetailsChevron.RenderTransform = new RotateTransform(180);
        // Rows are rendered on open because a refresh only updates them while the popup is already
        // open.
        RenderLoadDetailsRows();
    }

    private void LoadDetailsPopup_Closed(object? sender, EventArgs e)
    {
        loadDetailsChevron.RenderTransform = Transform.Identity;
        // EndLoadStatus leaves the button up while the popup is open; it goes once both are done.
        if (_loadStatus?.Active != true) btnLoadDetails.Visibility = Visibility.Collapsed;
    }
}
