using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DSPTaskMaster;

/// <summary>
///     The in-game HUD: a stack of task rows, one per pinned task, anchored in the
///     top-right corner of the screen. <see cref="OverlayAnimator" /> calls back in once
///     per frame to drive the fade-out.
///
///     Each row is icon + name, then a progress bar whose fill colour carries the status,
///     with the numbers under it and a status tag on the right. Finished rows show the
///     word Done, then fade out.
/// </summary>
public class TaskOverlay
{
    /// <summary>
    /// Caps only the active tasks; rows still showing Done are added on top of this.
    /// </summary>
    private const int MaxRows = 5;

    private const float Width = 270f;

    private const float HeaderHeight = 22f;

    private const float RowHeight = 42f;

    /// <summary>
    /// A finished row stays fully opaque this long, then fades over DoneFadeSeconds and is removed.
    /// With 4 and 1, it is gone 5 seconds after the task finished.
    /// </summary>
    private const float DoneShowSeconds = 4f;

    private const float DoneFadeSeconds = 1f;
    private static readonly Color Accent = new(0.35f, 0.72f, 1f, 0.9f);
    private static readonly Color AccentSoft = new(0.35f, 0.72f, 1f, 0.16f);

    private static readonly Color HeaderText = new(0.81f, 0.9f, 1f, 1f);
    private static readonly Color Line = new(0.63f, 0.8f, 1f, 0.18f);
    private static readonly Color RowSeparator = new(1f, 1f, 1f, 0.05f);

    // Research progress is a unit count, not a fraction of a target, so its bar takes
    // this colour rather than the colour of an amount target.
    private static readonly Color ResearchColor = new(0.88f, 0.76f, 0.25f, 1f);
    private readonly Dictionary<TodoItem, Row> _rows = new();

    // Research speed is measured from successive samples.
    private readonly Dictionary<TodoItem, (long Units, float At, double PerSec)> _research = new();

    // The last diagnosed reason per slow production target.
    private readonly Dictionary<TodoItem, string> _reasons = new();

    // Diagnosing a slow target is costly, so the work is spread over frames.
    private readonly ReasonScheduler _reasonScheduler = new();
    private GameObject _root;
    private RectTransform _rootRt;
    private Canvas _canvas;

    // Drag is tracked rather than read from the event data: Unity's own flag is cleared at
    // end-drag time, which is too late to cancel the click that arrives right after release.
    private bool _dragged;
    private Text _headerRight;

    /// <summary>Hides the overlay.</summary>
    public void Hide()
    {
        if (_root != null && _root.activeSelf) _root.SetActive(false);
    }

    public void Update()
    {
        var plugin = Plugin.Instance;
        if (!plugin.OverlayEnabled.Value || !IsInGame() || UIManager.Instance.IsWindowOpen)
        {
            Hide();
            // Finished rows are dropped at once rather than faded, so they don't come back
            // mid-fade when the overlay is shown again.
            ClearDoneRows();
            return;
        }

        var planetId = plugin.GetDisplayPlanetId();

        // The resource lines are skipped here: they are for checking off the list, and in
        // a HUD row they're just noise.
        var visible = plugin.GetTodoItems()
            .Where(t => t.Type != TaskType.Manual)
            .Where(t => t.PlanetId == 0 || planetId != 0 && t.PlanetId == planetId)
            .ToList();
        var active = TaskList.OverlayOrder(visible.Where(t => !t.IsCompleted), planetId);

        // Drop cached per-task state for tasks that are no longer visible, so the caches
        // can't grow without bound over a long session.
        foreach (var gone in _reasons.Keys.Where(t => !visible.Contains(t)).ToList())
        {
            _reasons.Remove(gone);
            _reasonScheduler.Forget(gone);
        }

        foreach (var gone in _research.Keys.Where(t => !visible.Contains(t)).ToList()) _research.Remove(gone);

        // Active tasks first (the cap applies to them), then any just-finished task still
        // showing as Done.
        var shown = active.Take(MaxRows).ToList();
        // Finished rows are appended in the dictionary's enumeration order, after the capped
        // active rows, so more than MaxRows rows can be on screen at once.
        foreach (var entry in _rows)
        {
            if (!entry.Value.Task.IsCompleted || !visible.Contains(entry.Value.Task) || shown.Contains(entry.Value.Task))
            {
                continue;
            }

            shown.Add(entry.Value.Task);
        }

        if (shown.Count == 0)
        {
            Hide();
            return;
        }

        // Build fails while the game's overlay canvas doesn't exist. _root then stays null, so the
        // build is tried again on the next call.
        if (_root == null && !Build()) return;
        if (!_root.activeSelf) _root.SetActive(true);

        // Rows for tasks that are no longer shown are removed.
        foreach (var gone in _rows.Keys.Where(t => !shown.Contains(t)).ToList())
        {
            // Destroy takes effect at the end of the frame, but the entry is removed now, so the
            // row is never updated again.
            UnityEngine.Object.Destroy(_rows[gone].Go);
            _rows.Remove(gone);
        }

        // Analysing a slow target is costly, so at most one diagnosis is refreshed per frame.
        var due = _reasonScheduler.PickDue(shown.Where(NeedsReason), Time.unscaledTime);
        // PickDue can return null when nothing is due, and then no analysis runs this frame.
        if (due != null) RefreshReason(due);

        // Index 0 is the header, so rows start at 1. The corner ticks are also children, but they
        // ignore layout, so their place among the siblings doesn't matter.
        var i = 1;
        foreach (var task in shown)
        {
            if (!_rows.TryGetValue(task, out var row))
            {
                row = CreateRow(task);
                _rows[task] = row;
            }

            // Rows follow the shown order, just below the header.
            row.Go.transform.SetSiblingIndex(i++);
            UpdateRow(row);
        }

        var planetName = planetId != 0 ? TaskText.PlanetName(planetId) : Loc.T("overlay.global");

        // Done tasks aren't counted, so the figure reads as work still to do.
        _headerRight.text = Loc.T("overlay.header", planetName, active.Count);
    }

    /// <summary>Removes rows holding finished tasks.</summary>
    private void ClearDoneRows()
    {
        foreach (var done in _rows.Keys.Where(t => t.IsCompleted).ToList())
        {
            UnityEngine.Object.Destroy(_rows[done].Go);
            _rows.Remove(done);
        }
    }

    /// <summary>The overlay's conditions: gameplay running, not a demo, no UI hidden.</summary>
    private static bool IsInGame()
    {
        if (DSPGame.IsMenuDemo || !GameMain.isRunning || GameMain.mainPlayer == null) return false;

        var uiGame = UIRoot.instance?.uiGame;
        if (uiGame == null || uiGame.hideAllUI0 || uiGame.hideAllUI1) return false;
        if (uiGame.starmap != null && uiGame.starmap.active) return false;
        if (uiGame.dysonEditor != null && uiGame.dysonEditor.active) return false;
        return !UIItemPicker.isOpened;
    }

    private void UpdateRow(Row row)
    {
        var task = row.Task;
        var now = Time.unscaledTime;
        // The finish time is stamped only once. Zero means not finished, and a task that becomes
        // incomplete again has its stamp cleared.
        if (task.IsCompleted && row.DoneSince <= 0f) row.DoneSince = now;
        if (!task.IsCompleted) row.DoneSince = 0f;

        var progress = TaskText.Progress(task);

        // The fill's right anchor is the progress fraction, so 0.5 fills half the bar.
        row.Fill.anchorMax = new Vector2(progress, 1f);
        row.Right.text = TaskText.OverlayValue(task);
        row.Left.text = LeftText(task);

        // Rate targets below capacity carry a tick at the current rate.
        var below = task.Type == TaskType.ProductionTarget && task.TargetAmount > 0 && task.IsBelowCapacity();
        row.Tick.gameObject.SetActive(below);
        if (below)
        {
            // The cast makes this a float division. Example: actual 30 against a target of 60 puts
            // the tick at 0.5, halfway along the bar.
            var ratio = Mathf.Clamp01(task.ActualAmount / (float)task.TargetAmount);
            row.Tick.anchorMin = new Vector2(ratio, 0f);
            row.Tick.anchorMax = new Vector2(ratio, 1f);
        }

        string statusText;
        Tone tone;
        if (task.IsCompleted)
        {
            statusText = Loc.T("status.done");
            tone = Tone.Done;
        }
        else
        {
            (statusText, tone) = StatusTag(task);
        }

        // Drives the red edge and the bar colour.
        row.Problem = tone == Tone.Problem;
        SetStatus(row.Status, statusText, tone);
        // Precedence: finished beats research, and research beats the problem colour, so research
        // bars never turn red.
        row.FillImage.color = task.IsCompleted
            ? GameStyle.StatusMet
            : task.Type == TaskType.Research
                ? ResearchColor
                : row.Problem
                    ? GameStyle.StatusLagging
                    : GameStyle.StatusBelow;
        row.Edge.enabled = row.Problem;
    }

    /// <summary>The left of the bar: the actual rate, made and used, generation and demand, or what remains.</summary>
    private string LeftText(TodoItem task)
    {
        switch (task.Type)
        {
            case TaskType.ProductionTarget:
                return Loc.T("overlay.actual", TaskText.Fmt(task.ActualAmount));
            case TaskType.Research:
                return ResearchEta(task);
            case TaskType.Surplus:
                return Loc.T("overlay.madeUsed", TaskText.Fmt(task.ActualAmount), TaskText.Fmt(task.TotalAmount));
            case TaskType.Power:
                return Loc.T("overlay.genDemand", TaskText.FmtPower(task.ActualAmount),
                    TaskText.FmtPower(task.TotalAmount));
            case TaskType.Building:
                // Example: a target of 10 with 7 built shows 3 to go.
                var remaining = task.TargetAmount - task.CurrentAmount;
                // Past the target there is nothing left to go.
                return remaining <= 0 ? "" : Loc.T("overlay.toGo", TaskText.Fmt(remaining));
            default:
                return "";
        }
    }

    /// <summary>The status tag and the tone it is drawn in; the tone drives the bar colour too.</summary>
    internal (string Text, Tone Tone) StatusTag(TodoItem task)
    {
        switch (task.Type)
        {
            case TaskType.ProductionTarget:
                if (task.CurrentAmount <= 0) return (Loc.T("status.noMachines"), Tone.Problem);
                if (!task.IsBelowCapacity()) return (Loc.T("status.producing"), Tone.Info);
                // Until a diagnosis is cached, the generic slow tag is shown.
                return _reasons.TryGetValue(task, out var r) ? (r, Tone.Problem) : (Loc.T("status.slow"), Tone.Problem);

            case TaskType.Research:
                return (TaskText.ResearchStatusText(task.Research),
                    task.Research == ResearchStatus.Researching ? Tone.Info : Tone.Muted);

            case TaskType.Building:
                return (Loc.T("status.building"), Tone.Info);

            case TaskType.Surplus:
                // A balance of exactly zero counts as a surplus.
                return task.CurrentAmount >= 0
                    ? (Loc.T("status.surplus"), Tone.Info)
                    : (Loc.T("status.deficit"), Tone.Problem);

            case TaskType.Sphere:
                return (Loc.T("status.sphere"), Tone.Info);

            case TaskType.Power:
                return task.IsDeficit
                    ? (Loc.T("status.powerShort"), Tone.Problem)
                    : (Loc.T("status.power"), Tone.Info);

            default:
                return (Loc.T("status.collecting"), Tone.Info);
        }
    }

    // Only running production targets below capacity are diagnosed.
    private static bool NeedsReason(TodoItem task)
    {
        // This mirrors the slow branch of StatusTag, so reasons are only worked out for rows that
        // would show one.
        return task.Type == TaskType.ProductionTarget && !task.IsCompleted && task.CurrentAmount > 0 &&
               task.IsBelowCapacity();
    }

    /// <summary>
    ///     Works out why a slow production target is behind, taking the most frequent cause,
    ///     and records when it was analysed.
    /// </summary>
    private void RefreshReason(TodoItem task)
    {
        // The time is taken before the analysis runs, so it marks when the analysis started.
        var at = Time.unscaledTime;
        var reason = Loc.T("status.slow");
        try
        {
            var start = PerfLog.Start();
            var report = ProductionInsight.Analyze(task);
            Plugin.Instance.AddTiming("overlay analysis", start);

            // OrderByDescending is stable, so on a tie the cause listed earlier wins; missing
            // input beats all the others. If every count is zero, the generic slow reason set
            // above stays.
            var dominant = new[]
            {
                (report.MissingInput, Loc.T("status.missingInput")),
                (report.OutputFull, Loc.T("status.backedUp")),
                (report.NoPower, Loc.T("status.noPower")),
                (report.LowPower, Loc.T("status.lowPower")),
                (report.Depleted, Loc.T("status.depleted"))
            }.OrderByDescending(x => x.Item1).First();

            if (dominant.Item1 > 0) reason = dominant.Item2;
        }
        catch (Exception ex)
        {
            Plugin.Instance.Log.LogWarning($"Overlay: could not analyze '{TaskText.Title(task)}': {ex.Message}");
        }

        _reasons[task] = reason;
        _reasonScheduler.Analyzed(task, at);
    }

    private string ResearchEta(TodoItem task)
    {
        var now = Time.unscaledTime;
        // The sample is dropped when research stops, so a later resume measures from scratch and
        // doesn't average in the idle gap.
        if (task.Research != ResearchStatus.Researching || task.TotalAmount <= 0)
        {
            _research.Remove(task);
            return "";
        }

        if (_research.TryGetValue(task, out var sample))
        {
            var dt = now - sample.At;
            // Samples closer than half a second apart are skipped, because a short interval gives
            // a noisy rate.
            if (dt < 0.5f)
            {
                // Too soon to measure again; keep showing what we have.
                return FormatEta(task, sample.PerSec);
            }

            var measured = (double)(task.CurrentAmount - sample.Units) / dt;
            // A drop in the unit count would give a negative rate, so it is floored at zero.
            if (measured < 0) measured = 0;

            // Smoothed, so the figure doesn't jump about.
            var perSec = sample.PerSec > 0 ? sample.PerSec * 0.8 + measured * 0.2 : measured;
            _research[task] = (task.CurrentAmount, now, perSec);
            return FormatEta(task, perSec);
        }

        // First sample: we can't yet say how long, so show nothing rather than a guess.
        _research[task] = (task.CurrentAmount, now, 0);
        return "";
    }

    private static string FormatEta(TodoItem task, double hashesPerSecond)
    {
        if (hashesPerSecond <= 0) return "";

        // Example: 3000 units left at 10/s is 300 s, which shows as 5 minutes. 61 s rounds up to 2
        // minutes. 54000 left at 10/s is 5400 s, which shows as 1.5 hours.
        var seconds = (task.TotalAmount - task.CurrentAmount) / hashesPerSecond;
        if (seconds < 60) return Loc.T("overlay.etaUnderMinute");
        if (seconds < 3600) return Loc.T("overlay.etaMinutes", (int)Math.Ceiling(seconds / 60));
        // Invariant culture keeps a dot as the decimal separator whatever the player's locale.
        return Loc.T("overlay.etaHours", (seconds / 3600).ToString("0.#", CultureInfo.InvariantCulture));
    }

    internal static void SetStatus(Text status, string text, Tone tone)
    {
        // Invariant upper-casing keeps tags the same across cultures.
        status.text = text.ToUpperInvariant();
        switch (tone)
        {
            case Tone.Problem:
                status.color = GameStyle.StatusLagging;
                break;
            case Tone.Done:
                status.color = GameStyle.StatusMet;
                break;
            case Tone.Muted:
                status.color = GameStyle.MutedText;
                break;
            default:
                status.color = Accent;
                break;
        }
    }

    /// <summary>
    ///     Runs every frame via <see cref="OverlayAnimator" />. Only the fade-out of a
    ///     finished task is driven here.
    /// </summary>
    public void Animate()
    {
        if (_root == null || !_root.activeSelf) return;

        var now = Time.unscaledTime;
        List<TodoItem> finished = null;

        foreach (var row in _rows.Values)
        {
            if (row.DoneSince > 0f)
            {
                var age = now - row.DoneSince;
                // Example: at age 4.5 the alpha is 1 - (4.5 - 4) / 1 = 0.5.
                row.Group.alpha = age < DoneShowSeconds
                    ? 1f
                    : Mathf.Clamp01(1f - (age - DoneShowSeconds) / DoneFadeSeconds);
                if (age >= DoneShowSeconds + DoneFadeSeconds)
                {
                    (finished ??= new List<TodoItem>()).Add(row.Task);
                }
            }
            else
            {
                row.Group.alpha = 1f;
            }
        }

        // Rows are removed after the loop, because removing from a dictionary while enumerating it
        // throws.
        if (finished == null) return;
        foreach (var done in finished)
        {
            UnityEngine.Object.Destroy(_rows[done].Go);
            _rows.Remove(done);
        }

        // Update shows the panel again once there is something to show.
        if (_rows.Count == 0) Hide();
    }

    private bool Build()
    {
        var overlayCanvas = UIRoot.instance?.overlayCanvas;
        if (overlayCanvas == null) return false;

        GameStyle.Init();

        _root = new GameObject("TaskMasterOverlay");
        _root.layer = LayerMask.NameToLayer("UI");

        _rootRt = _root.AddComponent<RectTransform>();
        _rootRt.SetParent(overlayCanvas.transform, false);
        _canvas = overlayCanvas;

        // Anchor and pivot are both the top-right corner, so anchoredPosition is an offset from
        // that corner and is zero or negative while on screen.
        _rootRt.anchorMin = _rootRt.anchorMax = new Vector2(1f, 1f);
        _rootRt.pivot = new Vector2(1f, 1f);
        // Width is fixed. The zero height is replaced by the ContentSizeFitter, which sizes the
        // panel to the header plus its rows.
        _rootRt.sizeDelta = new Vector2(Width, 0f);
        _rootRt.anchoredPosition = LoadPosition();

        // Blocks raycasts so a drag over the panel doesn't reach whatever is behind it.
        var bg = GameStyle.CreateWindowBackground(_root);
        // This is the only raycast target on the panel; every image and text built below turns
        // raycasts off.
        bg.raycastTarget = true;

        var layout = _root.AddComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(0, 0, 0, 2);
        layout.spacing = 0f;
        layout.childControlHeight = true;
        layout.childControlWidth = true;
        layout.childForceExpandHeight = false;
        layout.childForceExpandWidth = true;
        _root.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        BuildHeader();
        BuildFrame();

        var trigger = _root.AddComponent<EventTrigger>();
        AddTrigger(trigger, EventTriggerType.Drag, (data) =>
        {
            var pointer = (PointerEventData)data;
            // The pointer delta is in screen pixels and anchoredPosition is in canvas units. At
            // scale 2, a 10 px drag moves the panel 5 units. A zero or missing scale falls back to
            // 1.
            var scale = _canvas != null && _canvas.scaleFactor > 0f ? _canvas.scaleFactor : 1f;
            _rootRt.anchoredPosition += pointer.delta / scale;
        });
        // The flag is reset at each press, so a drag cannot suppress a later click.
        AddTrigger(trigger, EventTriggerType.PointerDown, (data) => { _dragged = false; });
        AddTrigger(trigger, EventTriggerType.BeginDrag, (data) => { _dragged = true; });
        AddTrigger(trigger, EventTriggerType.EndDrag, (data) => SavePosition());
        AddTrigger(trigger, EventTriggerType.PointerClick, (data) =>
        {
            var pointer = (PointerEventData)data;
            // Both checks are needed. _dragged covers the click that arrives after end-drag has
            // already cleared Unity's flag.
            if (_dragged || pointer.dragging) return;

            // Clicks on the header don't open the list window.
            if (IsOnHeader(pointer)) return;

            UIManager.Instance.ToggleWindow();
        });

        // The animator lives on the root, so it stops receiving frames while the root is inactive.
        _root.AddComponent<OverlayAnimator>().Overlay = this;

        return true;
    }

    private void BuildHeader()
    {
        var header = new GameObject("Header");
        header.transform.SetParent(_rootRt, false);
        header.AddComponent<RectTransform>();
        var le = header.AddComponent<LayoutElement>();
        le.minHeight = HeaderHeight;
        le.preferredHeight = HeaderHeight;

        var strip = NewImage("Strip", header.transform, AccentSoft);
        Stretch(strip.rectTransform, 0f, 0f, 0f, 0f);

        var line = NewImage("Line", header.transform, Line);
        var lineRt = line.rectTransform;
        lineRt.anchorMin = new Vector2(0f, 0f);
        lineRt.anchorMax = new Vector2(1f, 0f);
        lineRt.pivot = new Vector2(0.5f, 0f);
        lineRt.sizeDelta = new Vector2(0f, 1f);

        var left = NewText("Title", header.transform, Loc.T("overlay.title"), 11, HeaderText, TextAnchor.MiddleLeft);
        left.fontStyle = FontStyle.Bold;
        Stretch(left.rectTransform, 10f, 0f, 0f, 0f);

        _headerRight = NewText("Planet", header.transform, "", 10, GameStyle.MutedText, TextAnchor.MiddleRight);
        Stretch(_headerRight.rectTransform, 60f, 10f, 0f, 0f);
    }

    private void BuildFrame()
    {
        // Corner ticks, drawn as four L shapes.
        var corners = new[]
        {
            new Vector2(0f, 1f), new Vector2(1f, 1f),
            new Vector2(0f, 0f), new Vector2(1f, 0f)
        };

        foreach (var c in corners)
        {
            var go = new GameObject("Corner");
            go.transform.SetParent(_rootRt, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = rt.pivot = c;
            // Each corner sits 1 unit outside the panel edge.
            rt.anchoredPosition = new Vector2(c.x == 0f ? -1 : 1, c.y == 0f ? -1 : 1);
            rt.sizeDelta = new Vector2(10f, 10f);
            var lr = go.AddComponent<LayoutElement>();
            lr.ignoreLayout = true;

            var h = NewImage("H", go.transform, Accent);
            h.rectTransform.anchorMin = new Vector2(0f, c.y);
            h.rectTransform.anchorMax = new Vector2(1f, c.y);
            h.rectTransform.pivot = new Vector2(0.5f, c.y);
            h.rectTransform.sizeDelta = new Vector2(0f, 2f);

            var v = NewImage("V", go.transform, Accent);
            v.rectTransform.anchorMin = new Vector2(c.x, 0f);
            v.rectTransform.anchorMax = new Vector2(c.x, 1f);
            v.rectTransform.pivot = new Vector2(c.x, 0.5f);
            v.rectTransform.sizeDelta = new Vector2(2f, 0f);
        }
    }

    private Row CreateRow(TodoItem task)
    {
        var row = new Row { Task = task };

        row.Go = new GameObject("Row");
        row.Go.transform.SetParent(_rootRt, false);
        row.Go.AddComponent<RectTransform>();
        var le = row.Go.AddComponent<LayoutElement>();
        le.minHeight = RowHeight;
        le.preferredHeight = RowHeight;

        // Group so the whole row can fade out when it finishes.
        row.Group = row.Go.AddComponent<CanvasGroup>();
        // Rows never take pointer events, so presses, drags and clicks over a row reach the root's
        // background and its triggers.
        row.Group.blocksRaycasts = false;

        // Red stripe on the left edge when a task is stuck.
        row.Edge = NewImage("Edge", row.Go.transform, GameStyle.StatusLagging);
        var er = row.Edge.rectTransform;
        er.anchorMin = new Vector2(0f, 0f);
        er.anchorMax = new Vector2(0f, 1f);
        er.pivot = new Vector2(0f, 0.5f);
        er.offsetMin = new Vector2(0f, 5f);
        er.offsetMax = new Vector2(2f, -5f);

        // A 1px rule along the top of each row marks where one task ends and the next begins.
        var sep = NewImage("Separator", row.Go.transform, RowSeparator);
        var sepRt = sep.rectTransform;
        sepRt.anchorMin = new Vector2(0f, 1f);
        sepRt.anchorMax = new Vector2(1f, 1f);
        sepRt.pivot = new Vector2(0.5f, 1f);
        // -16 insets the rule 8 units from each side.
        sepRt.sizeDelta = new Vector2(-16f, 1f);

        // A faint slot panel behind the icon.
        var slot = NewImage("Slot", row.Go.transform, new Color(1f, 1f, 1f, 0.06f));
        var slotRt = slot.rectTransform;
        slotRt.anchorMin = slotRt.anchorMax = new Vector2(0f, 0.5f);
        slotRt.pivot = new Vector2(0f, 0.5f);
        slotRt.anchoredPosition = new Vector2(10f, 0f);
        slotRt.sizeDelta = new Vector2(28f, 28f);

        row.Icon = NewImage("Icon", slot.transform, Color.white);
        Stretch(row.Icon.rectTransform, 3f, 3f, 3f, 3f);
        var icon = UIManager.GetTaskIcon(task);
        row.Icon.sprite = icon;
        row.Icon.color = icon != null ? Color.white : Color.gray;

        row.Name = NewText("Name", row.Go.transform, TaskText.ShortName(task), 12, GameStyle.TextColor,
            TextAnchor.MiddleLeft);
        row.Name.horizontalOverflow = HorizontalWrapMode.Wrap;
        var nameRt = row.Name.rectTransform;
        nameRt.anchorMin = new Vector2(0f, 1f);
        nameRt.anchorMax = new Vector2(1f, 1f);
        nameRt.pivot = new Vector2(0f, 1f);
        nameRt.anchoredPosition = new Vector2(46f, -4f);
        // -146 leaves the 46-unit left inset plus room on the right for the 90-wide status tag and
        // its 10-unit margin.
        nameRt.sizeDelta = new Vector2(-146f, 15f);

        row.Status = NewText("Status", row.Go.transform, "", 10, HeaderText, TextAnchor.MiddleRight);
        row.Status.fontStyle = FontStyle.Bold;
        var statusRt = row.Status.rectTransform;
        statusRt.anchorMin = new Vector2(1f, 1f);
        statusRt.anchorMax = new Vector2(1f, 1f);
        statusRt.pivot = new Vector2(1f, 1f);
        statusRt.anchoredPosition = new Vector2(-10f, -4f);
        statusRt.sizeDelta = new Vector2(90f, 15f);

        var barBg = NewImage("Bar", row.Go.transform, GameStyle.BarBackground);
        var barRt = barBg.rectTransform;
        barRt.anchorMin = new Vector2(0f, 1f);
        barRt.anchorMax = new Vector2(1f, 1f);
        barRt.pivot = new Vector2(0f, 1f);
        barRt.anchoredPosition = new Vector2(46f, -22f);
        // -56 is the 46-unit left inset plus a 10-unit right margin.
        barRt.sizeDelta = new Vector2(-56f, 4f);

        row.FillImage = NewImage("Fill", barBg.transform, GameStyle.StatusBelow);
        row.Fill = row.FillImage.rectTransform;
        row.Fill.anchorMin = Vector2.zero;
        row.Fill.anchorMax = new Vector2(0f, 1f);
        row.Fill.offsetMin = Vector2.zero;
        row.Fill.offsetMax = Vector2.zero;

        var tickImg = NewImage("Tick", barBg.transform, Color.white);
        row.Tick = tickImg.rectTransform;
        row.Tick.pivot = new Vector2(0.5f, 0.5f);
        row.Tick.sizeDelta = new Vector2(2f, 4f);
        row.Tick.anchoredPosition = Vector2.zero;

        // Amounts hang under the bar ends.
        row.Left = NewText("Left", row.Go.transform, "", 10, GameStyle.MutedText, TextAnchor.MiddleLeft);
        var leftRt = row.Left.rectTransform;
        leftRt.anchorMin = new Vector2(0f, 1f);
        leftRt.anchorMax = new Vector2(1f, 1f);
        leftRt.pivot = new Vector2(0f, 1f);
        leftRt.anchoredPosition = new Vector2(46f, -27f);
        leftRt.sizeDelta = new Vector2(-56f, 13f);

        row.Right = NewText("Right", row.Go.transform, "", 10, GameStyle.MutedText, TextAnchor.MiddleRight);
        var rightRt = row.Right.rectTransform;
        rightRt.anchorMin = new Vector2(0f, 1f);
        rightRt.anchorMax = new Vector2(1f, 1f);
        // This has the same rect as Left and differs only in alignment, so the two texts sit at
        // opposite ends of the bar.
        rightRt.pivot = new Vector2(0f, 1f);
        rightRt.anchoredPosition = new Vector2(46f, -27f);
        rightRt.sizeDelta = new Vector2(-56f, 13f);

        return row;
    }

    internal static Image NewImage(string name, Transform parent, Color color)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var img = go.AddComponent<Image>();
        img.color = color;
        img.raycastTarget = false;
        return img;
    }

    internal static Text NewText(string name, Transform parent, string text, int size, Color color, TextAnchor align)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var t = go.AddComponent<Text>();
        t.font = GameStyle.GetFont();
        t.text = text;
        t.fontSize = size;
        t.color = color;
        t.alignment = align;
        t.horizontalOverflow = HorizontalWrapMode.Overflow;
        t.verticalOverflow = VerticalWrapMode.Overflow;
        t.raycastTarget = false;
        return t;
    }

    /// <summary>Insets a rect from each side of its parent.</summary>
    internal static void Stretch(RectTransform rt, float left, float right, float top, float bottom)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(left, bottom);
        rt.offsetMax = new Vector2(-right, -top);
    }

    /// <summary>True when the click landed on the header strip rather than on a row below it.</summary>
    private bool IsOnHeader(PointerEventData pd)
    {
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_rootRt, pd.position, pd.pressEventCamera,
                out var local))
        {
            return false;
        }

        // Local coordinates are measured from the top-right pivot, so y is 0 at the top and
        // negative below it. The header spans 0 to -HeaderHeight.
        return local.y > -HeaderHeight;
    }

    internal static void AddTrigger(EventTrigger et, EventTriggerType type, UnityAction<BaseEventData> action)
    {
        var entry = new EventTrigger.Entry { eventID = type };
        entry.callback.AddListener(action);
        et.triggers.Add(entry);
    }

    /// <summary>
    ///     Restores where the overlay was dragged to, or where it should start: at the right
    ///     edge, 30% of the screen height down from the top.
    /// </summary>
    private Vector2 LoadPosition()
    {
        var plugin = Plugin.Instance;
        // Zero on both axes means no position was saved. A panel dragged exactly flush into the
        // corner reads the same and is reset to the default.
        if (plugin.OverlayX.Value != 0f || plugin.OverlayY.Value != 0f)
        {
            return new Vector2(plugin.OverlayX.Value, plugin.OverlayY.Value);
        }

        // Falls back to 1080 while the canvas has no height yet. At 1080 the panel starts 324
        // units down.
        var height = _canvas.transform is RectTransform crt && crt.rect.height > 0f ? crt.rect.height : 1080f;
        return new Vector2(-12f, -(height * 0.30f));
    }

    /// <summary>Stores the position as anchored-from-the-top-right offsets (both non-positive).</summary>
    private void SavePosition()
    {
        // Keep the overlay on screen.
        if (_canvas.transform is RectTransform crt)
        {
            var canvasSize = crt.rect.size;
            var pos = _rootRt.anchoredPosition;
            // Example: on a 1920-wide canvas a 270-wide panel is kept between x = -1650 and x = 0.
            pos.x = Mathf.Clamp(pos.x, -canvasSize.x + _rootRt.rect.width, 0f);
            pos.y = Mathf.Clamp(pos.y, -canvasSize.y + _rootRt.rect.height, 0f);
            _rootRt.anchoredPosition = pos;
        }

        Plugin.Instance.OverlayX.Value = _rootRt.anchoredPosition.x;
        Plugin.Instance.OverlayY.Value = _rootRt.anchoredPosition.y;
    }

    /// <summary>
    ///     One pinned task's row: icon, name, the status tag, and the bar with its amounts
    ///     under it. Built once, then refreshed for as long as it is shown.
    /// </summary>
    private class Row
    {
        public TodoItem Task;
        public GameObject Go;
        public CanvasGroup Group;
        public Image Edge;
        public Image Icon;
        public Text Name;
        public Text Status;
        public RectTransform Fill;
        public Image FillImage;
        public RectTransform Tick;
        public Text Left;
        public Text Right;

        /// <summary>Whether the row is stuck, which controls the red marks around it.</summary>
        public bool Problem;

        /// <summary>When the task finished, so it can stay put and then fade out. Zero while running.</summary>
        public float DoneSince;
    }

    /// <summary>The status-tag colour groups: info is blue, problem is red, done green, muted grey.</summary>
    internal enum Tone
    {
        Info,
        Problem,
        Done,
        Muted
    }
}
