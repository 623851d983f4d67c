/*
 * A side panel beside the task window that explains one production, surplus or power task. Show
 * builds the panel once, keeps the task, places it against UIManager's window rectangle and calls
 * Refresh. Refresh, also called from the window's regular update, destroys the old lines and
 * writes new ones by task type: power tasks get PowerInsight's generator report, production tasks
 * get ProductionInsight's machine, building and input report with tracking buttons, and production
 * and surplus tasks both get made-minus-used per planet. The panel closes itself once its task is
 * gone from the plug-in's list. Every line is a Text made by Line in a vertical layout, with an
 * optional value on its right and an icon in the left margin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace DSPTaskMaster;

/// <summary>
///     Details on a production, surplus or power task, beside the task window: why it is
///     behind, the buildings and inputs it needs, and the numbers per planet.
/// </summary>
internal class DetailsWindow
{
    /// <summary>
    /// Panel width in canvas units; the height copies the task window's.
    /// </summary>
    private const float Width = 360f;

    /// <summary>
    /// Height of the status strip at the top; the lines start 4 units below it.
    /// </summary>
    private const float HeaderHeight = 30f;

    // Longer per-planet lists show their first and last half of this many.
    private const int MaxPlanets = 8;

    private GameObject _window;
    private Text _status;
    private RectTransform _content;
    /// <summary>
    /// The task whose details are shown; null while closed.
    /// </summary>
    private TodoItem _task;

    public bool IsOpen => _window != null && _window.activeSelf;

    /// <summary>Opens the details on a task, or refreshes them when it is already shown.</summary>
    public void Show(TodoItem task)
    {
        // The panel is built on the first Show and then reused, shown or hidden.
        if (_window == null) Build();
        _task = task;
        _window.SetActive(true);

        // To the left of the task window, as tall as it.
        var rt = (RectTransform)_window.transform;
        var window = UIManager.Instance.WindowRect;
        // The panel's pivot is its top-right corner and the window's is its top-left, so this puts
        // the panel's top-right 8 units left of the window's top-left, with both anchored at the
        // canvas centre.
        rt.anchoredPosition = window.anchoredPosition - new Vector2(8f, 0f);
        rt.sizeDelta = new Vector2(Width, window.sizeDelta.y);
        Refresh();
    }

    /// <summary>Rebuilds the lines from the world's numbers.</summary>
    public void Refresh()
    {
        // Refresh is called on each window update, so a closed panel must do nothing here.
        if (!IsOpen) return;
        // A task deleted or moved out of the list closes the panel instead of showing stale
        // numbers.
        if (!Plugin.Instance.GetTodoItems().Contains(_task))
        {
            Close();
            return;
        }

        // The same tag and tone as the task's row in the window.
        var (text, tone) = UIManager.Instance.StatusTag(_task);
        TaskOverlay.SetStatus(_status, text, tone);
        // Children are removed from the last index down, so the indices still to visit do not
        // shift; Unity destroys them at the end of the frame.
        for (var i = _content.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(_content.GetChild(i).gameObject);

        // Power tasks have no item, so they skip the per-planet section.
        if (_task.Type == TaskType.Power)
        {
            Power(_task);
            return;
        }

        // Production is only drawn for production targets, but per-planet runs after it even when
        // its analysis failed.
        if (_task.Type == TaskType.ProductionTarget) Production(_task);
        PerPlanet(_task.ItemId);
        if (_task.Type == TaskType.Surplus) Note("details.surplusNote");
    }

    public void Close()
    {
        if (_window != null) _window.SetActive(false);
        _task = null;
    }

    private void Build()
    {
        _window = new GameObject("TaskMasterDetails");
        _window.layer = LayerMask.NameToLayer("UI");
        var rt = _window.AddComponent<RectTransform>();
        rt.SetParent(UIRoot.instance.overlayCanvas.transform, false);
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(1f, 1f);
        GameStyle.CreateWindowBackground(_window);

        // The status tag takes the header strip, 12 units in from the left and 40 from the right
        // to leave room for the close button.
        _status = TaskOverlay.NewText("Status", rt, "", 12, GameStyle.TextColor, TextAnchor.MiddleLeft);
        _status.fontStyle = FontStyle.Bold;
        TaskOverlay.Stretch(_status.rectTransform, 12f, 40f, 0f, 0f);
        _status.rectTransform.anchorMin = new Vector2(0f, 1f);
        // With the top anchor and this bottom offset, the status strip is HeaderHeight tall at the
        // panel's top.
        _status.rectTransform.offsetMin = new Vector2(12f, -HeaderHeight);

        var close = UIManager.NewButton("CloseButton", rt, "×", 20f);
        var closeRt = close.GetComponent<RectTransform>();
        closeRt.anchorMin = closeRt.anchorMax = closeRt.pivot = new Vector2(1f, 1f);
        closeRt.anchoredPosition = new Vector2(-6f, -3f);
        closeRt.sizeDelta = new Vector2(24f, 24f);
        GameStyle.StyleIconButton(close, 14f);
        close.onClick.AddListener(Close);

        // The lines, inset on the left where item icons hang.
        var content = new GameObject("Content");
        _content = content.AddComponent<RectTransform>();
        _content.SetParent(rt, false);
        // The 32-unit left inset is where Line hangs item icons.
        TaskOverlay.Stretch(_content, 32f, 12f, HeaderHeight + 4f, 8f);
        var layout = content.AddComponent<VerticalLayoutGroup>();
        layout.spacing = 2f;
        layout.childControlHeight = true;
        layout.childControlWidth = true;
        layout.childForceExpandHeight = false;
    }

    private void Production(TodoItem task)
    {
        ProductionReport report;
        // A failed analysis shows one line and a log entry instead of breaking the whole refresh.
        try
        {
            report = ProductionInsight.Analyze(task);
        }
        catch (Exception ex)
        {
            Line(Loc.T("details.readFailed"));
            Plugin.Instance.Log.LogError($"Details: could not analyze '{TaskText.Title(task)}': {ex.Message}");
            return;
        }

        Heading(Loc.T("details.whyBehind"));
        Line(Loc.T("details.machines")).color = GameStyle.MutedText;
        var machines = report.Machines;
        // With no machines, the text depends on whether the item is being made at all: other
        // buildings make it, or nothing does.
        if (machines == 0) Line(Loc.T(task.CurrentAmount > 0 ? "details.otherBuildings" : "details.noMakers"));
        // Each state gets a line only when at least one machine is in it, as "count of machines".
        Count("details.working", report.Working, machines);
        Count("details.standby", report.Idle, machines);
        Count("details.missingInput", report.MissingInput, machines);
        if (report.MissingItems.Count > 0)
        {
            Line(Loc.T("details.waitingFor", string.Join(", ", report.MissingItems.Keys.Select(TaskText.ItemName))));
        }

        Count("details.outputFull", report.OutputFull, machines);
        // A full output with some actual output reads as too slow; with none, the output is not
        // being taken away.
        if (report.OutputFull > 0) Line(Loc.T(task.ActualAmount > 0 ? "details.outputSlow" : "details.outputNotTaken"));
        Count("details.noPower", report.NoPower, machines);
        Count("details.lowPower", report.LowPower, machines);
        Count("details.depleted", report.Depleted, machines);

        var main = report.Main;
        // Without a main building there is nothing to size, so the building and input sections are
        // left out.
        if (main == null) return;
        if (main.Planned)
        {
            Line(Loc.T("details.plannedWith", TaskText.ItemName(main.BuildingId), TaskText.FmtRate(main.RatePerMachine)));
        }

        Heading(Loc.T("details.buildingsFor", TaskText.Fmt(task.TargetAmount)));
        Line(TaskText.ItemName(main.BuildingId),
            Loc.T("details.neededPlaced", ProductionInsight.BuildingsNeeded(task.TargetAmount, main), main.Planned ? 0 : main.Count),
            GameData.ItemIcon(main.BuildingId));
        if (main.Veins > 0)
        {
            // The 0.001 keeps an exact multiple from rounding up: a target of 150 at 30 per vein
            // gives ceil(4.999) = 5 veins, and at 40 per vein ceil(3.749) = 4.
            var veins = (int)Math.Ceiling(task.TargetAmount / main.RatePerVein - 0.001);
            Line(Loc.T("details.veins", TaskText.FmtRate(main.RatePerVein)), Loc.T("details.neededCovered", veins, main.Veins));
        }

        if (report.Inputs.Count > 0) Inputs(task, report);
    }

    /// <summary>
    /// One line per input with its need and supply, then a line for the building that makes it,
    /// then a button to add tracking tasks for the inputs not yet tracked.
    /// </summary>
    private void Inputs(TodoItem task, ProductionReport report)
    {
        Heading(Loc.T("details.inputsFor", TaskText.Fmt(task.TargetAmount)));
        foreach (var input in report.Inputs)
        {
            Line(TaskText.ItemName(input.ItemId), Loc.T("details.neededSupply", TaskText.FmtRate(input.NeededPerMin), Supply(input)),
                GameData.ItemIcon(input.ItemId));
            var makers = input.Makers;
            if (makers == null) continue;
            // The building count comes from the input's own per-minute need, not the task's
            // target.
            var needed = ProductionInsight.BuildingsNeeded(input.NeededPerMin, makers);
            Line(TaskText.ItemName(makers.BuildingId), input.MakersPlaced > 0
                ? Loc.T("details.neededPlaced", needed, input.MakersPlaced)
                : Loc.T("details.neededSupply", needed, Loc.T(input.IsImported ? "details.importedShort" : "details.notMadeHere")));
        }

        var main = report.Main;
        // A share of 0.75 gives "25" percent of the input going to other products.
        if (main.InputShare < 1) Line(Loc.T("details.extraProducts", Math.Round((1 - main.InputShare) * 100)));
        Note(main.Planned ? "details.notePlanned" : "details.noteCurrent");

        var tasks = Plugin.Instance.GetTodoItems();
        var plan = InputTracking.Plan(tasks, task,
            report.Inputs.Select(i => new InputNeed(i.ItemId, i.NeededPerMin, i.IsImported && i.Makers == null)));
        var skipped = new List<string>();
        if (plan.AlreadyTracked > 0) skipped.Add(Loc.T("details.alreadyTracked", plan.AlreadyTracked));
        if (plan.Imported > 0) skipped.Add(Loc.T("details.importedSkipped", plan.Imported));
        var beside = string.Join("   ", skipped);
        // With nothing left to add, a plain line stands where the button would, still showing the
        // skipped counts.
        if (plan.Added.Count == 0) Line(Loc.T("details.inputsTracked"), beside);
        else TrackButton(Loc.T("details.trackInputs", plan.Added.Count), beside, task, plan.Added);

        var chain = InputTracking.PlanChain(tasks, task, report.ChainLookup);
        // The whole-chain button only appears when it would add a different set of tasks than the
        // inputs button.
        if (!InputTracking.SameTasks(plan, chain)) TrackButton(Loc.T("details.wholeChain", chain.Added.Count), "", task, chain.Added);
    }

    // Where an input comes from: imports, else what the planet makes or uses of it.
    private static string Supply(InputReport input)
    {
        if (input.IsImported)
        {
            // One station gets its own singular text; other counts use the numbered form.
            var stations = input.ImportStations == 1 ? Loc.T("details.stationOne") : Loc.T("details.stations", input.ImportStations);
            var incoming = input.ImportIncoming > 0 ? Loc.T("details.onTheWay", TaskText.Fmt(input.ImportIncoming)) : "";
            return Loc.T("details.imported", TaskText.Fmt(input.ImportStock), stations, incoming);
        }

        // With imports ruled out, the line shows what the planet makes if that covers its use,
        // else what it uses.
        if (input.AvailablePerMin <= 0) return Loc.T("details.notMadeOrImported");
        return input.MadePerMin >= input.UsedPerMin
            ? Loc.T("details.made", TaskText.Fmt(input.MadePerMin))
            : Loc.T("details.used", TaskText.Fmt(input.UsedPerMin));
    }

    // A button that puts the planned tasks right below the task.
    private void TrackButton(string label, string beside, TodoItem task, List<TodoItem> added)
    {
        var line = Line("", beside);
        // The line is made taller to hold the 22-unit button placed over its left end.
        line.GetComponent<LayoutElement>().minHeight = 26f;
        var button = UIManager.NewButton("TrackInputs", line.transform, label, 130f);
        var rt = button.GetComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 0.5f);
        // The added tasks are inserted just after the task, then the window is rebuilt; that
        // rebuild refreshes this panel too.
        button.onClick.AddListener(() =>
        {
            InputTracking.Insert(Plugin.Instance.GetTodoItems(), task, added);
            UIManager.Instance.RefreshUI();
        });
    }

    // Made minus used of the item on each planet with factories.
    private void PerPlanet(int itemId)
    {
        Heading(Loc.T("details.perPlanet"));
        var planets = new List<(int Id, long Made, long Used)>();
        // Factories are listed by planet, and Distinct keeps each planet once.
        foreach (var planetId in GameData.GetFactories(0).Select(f => f.planetId).Distinct())
        {
            GameData.GetMadeAndUsed(planetId, itemId, out var made, out var used);
            // Planets that neither make nor use the item are left out.
            if (made > 0 || used > 0) planets.Add((planetId, made, used));
        }

        if (planets.Count == 0) Line(Loc.T("details.noPlanet"));
        for (var i = 0; i < planets.Count; i++)
        {
            if (planets.Count > MaxPlanets && i == MaxPlanets / 2)
            {
                Line(Loc.T("details.morePlanets", planets.Count - MaxPlanets));
                // The jump leaves i so that, after the loop's increment, the remaining iterations
                // show the last MaxPlanets / 2 planets.
                i = planets.Count - MaxPlanets / 2;
            }

            var (id, made, used) = planets[i];
            Line(TaskText.PlanetName(id), Loc.T("details.netMade", TaskText.FmtSigned(made - used), TaskText.Fmt(made)));
        }
    }

    private void Power(TodoItem task)
    {
        // Targets are in MW, so a target of 2 with 1.5 reached gives 500000 W missing; zero or
        // less means the target is met.
        var missingW = (task.TargetAmount - task.CurrentAmount) * 1000000.0;
        PowerReport report;
        try
        {
            report = PowerInsight.Analyze(task.PlanetId, missingW);
        }
        catch (Exception ex)
        {
            Line(Loc.T("details.readFailedPower"));
            Plugin.Instance.Log.LogError($"Details: could not read the generators of '{TaskText.Title(task)}': {ex.Message}");
            return;
        }

        Heading(Loc.T("details.generatorsHere"));
        if (report.Placed.Count == 0) Line(Loc.T("details.noGenerators"));
        foreach (var group in report.Placed)
        {
            Line(TaskText.ItemName(group.ItemId), Loc.T("details.genPlaced", TaskText.Fmt(group.Count), TaskText.FmtWatts(group.CapacityW)),
                GameData.ItemIcon(group.ItemId));
        }

        // The target line is bold, with the target in MW on the right.
        Line(Loc.T("details.powerTarget"), TaskText.FmtPower(task.TargetAmount)).fontStyle = FontStyle.Bold;
        if (missingW <= 0)
        {
            Line(Loc.T("details.powerTargetMet"));
        }
        else
        {
            Line(Loc.T("details.toReach", TaskText.FmtWatts(missingW)));
            if (report.Options.Count == 0) Line(Loc.T("details.noGeneratorUnlocked"));
            foreach (var option in report.Options)
            {
                var text = Loc.T("details.buildingsTimes", TaskText.Fmt(option.Needed), TaskText.ItemName(option.ItemId));
                // A daytime note takes precedence over the note for a count averaged from placed
                // buildings.
                if (option.Daytime) text = Loc.T("details.daytime", text);
                else if (option.FromPlaced) text = Loc.T("details.averagePlaced", text);
                Line(text);
            }
        }

        // The note ends the power section whether the target is met or not.
        Note("details.powerNote");
    }

    // "{0} of {1} ..." where any machine is in that state.
    private void Count(string key, int count, int of)
    {
        // Zero counts write nothing.
        if (count > 0) Line(Loc.T(key, count, of));
    }

    private void Heading(string text)
    {
        Line(text).fontStyle = FontStyle.Bold;
    }

    private void Note(string key)
    {
        Line(Loc.T(key)).color = GameStyle.MutedText;
    }

    /// <summary>A line of text, with a value on its right and an icon in the left margin.</summary>
    private Text Line(string text, string right = null, Sprite icon = null)
    {
        // Lines wrap, stand at least 18 units tall, and are returned so callers can set bold or
        // colour.
        var line = TaskOverlay.NewText("Line", _content, text, 12, GameStyle.TextColor, TextAnchor.MiddleLeft);
        line.horizontalOverflow = HorizontalWrapMode.Wrap;
        line.gameObject.AddComponent<LayoutElement>().minHeight = 18f;
        if (right != null)
        {
            var value = TaskOverlay.NewText("Value", line.transform, right, 12, GameStyle.ActualText, TextAnchor.MiddleRight);
            // The value covers the whole line, right-aligned.
            TaskOverlay.Stretch(value.rectTransform, 0f, 0f, 0f, 0f);
        }

        if (icon != null)
        {
            var image = TaskOverlay.NewImage("Icon", line.transform, Color.white);
            image.sprite = icon;
            var rt = image.rectTransform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 0.5f);
            // The 18-unit icon sits 22 units left of the line, inside the content's 32-unit left
            // inset.
            rt.anchoredPosition = new Vector2(-22f, 0f);
            rt.sizeDelta = new Vector2(18f, 18f);
        }

        return line;
    }
}
