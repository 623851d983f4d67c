/*
 * Owns the Alt+T task window, the overlay, the Track popup, the details panel and the undo-delete
 * helper, as a MonoBehaviour whose Awake publishes it in Instance. The window is built on the
 * first ToggleWindow, and only once the game's overlay canvas exists. RefreshUI destroys and
 * rebuilds every row from Plugin.Instance's task list: the viewed planet's tasks, then the global
 * ones with planet ID 0, or the planet overview when that is switched on. It also records which
 * tasks are done, so UpdateValues can rebuild when the game finishes or reopens a task and
 * otherwise only rewrite each Row's texts and bar. Button handlers change the task list or a view
 * flag and then call RefreshUI.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DSPTaskMaster;

/// <summary>
///     Owns the task window (Alt+T) and the overlay. The window shows the viewed planet's
///     tasks, open ones first, then the global tasks; each row carries the numbers the
///     per-second update refreshes.
/// </summary>
public class UIManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake; DetailsWindow and other code reach the window through it.
    /// </summary>
    public static UIManager Instance;

    private const float HeaderHeight = 30f;

    /// <summary>
    /// Each row has three text lines: name and value at the top, the bar at 22, progress and detail
    /// at 28.
    /// </summary>
    private const float RowHeight = 46f;

    /// <summary>
    /// The toolbar holds two rows of 22-unit controls, at 6 and 32 units below the header.
    /// </summary>
    private const float ToolbarHeight = 60f;

    private const float UndoBarHeight = 30f;

    private readonly TaskOverlay _overlay = new();

    private readonly TrackPopup _track = new();

    private readonly DetailsWindow _details = new();

    /// <summary>
    /// The rows RefreshUI built, which UpdateValues rewrites in place; cleared on each rebuild.
    /// </summary>
    private readonly List<Row> _rows = new();

    private readonly UndoDelete _undo = new();

    // 0 follows the player; the planet overview picks another.
    private int _viewed;

    /// <summary>
    /// Flipped by the toolbar switch; see AddPlanetId.
    /// </summary>
    private bool _addGlobal;

    /// <summary>
    /// Hides done tasks in both halves of the window.
    /// </summary>
    private bool _hideDone;

    // The planet overview shows in the window instead of the tasks.
    private bool _showPlanets;

    /// <summary>
    /// Lets the planet overview also list planets whose tasks are all done.
    /// </summary>
    private bool _planetsShowDone;
    /// <summary>
    /// One character per task, '1' for done and '0' for open, in list order, as of the last
    /// RefreshUI.
    /// </summary>
    private string _doneStates = "";

    private GameObject _window;
    private RectTransform _windowRt;
    private Canvas _canvas;
    private Text _title;
    private InputField _reminder;
    private Text _addSwitch;
    private Text _hideSwitch;
    private GameObject _undoBar;
    private Text _undoText;
    private RectTransform _content;

    /// <summary>
    /// False until Build has run and while the window is hidden.
    /// </summary>
    public bool IsWindowOpen => _window != null && _window.activeSelf;

    internal RectTransform WindowRect => _windowRt;

    /// <summary>Where new tasks go: the viewed planet, or the global list (0).</summary>
    internal int AddPlanetId => _addGlobal ? 0 : ViewedPlanetId;

    /// <summary>The planet whose tasks the window shows.</summary>
    public int ViewedPlanetId => _viewed != 0 ? _viewed : Plugin.Instance.GetDisplayPlanetId();

    private void Awake()
    {
        Instance = this;
    }

    public void OnLocalPlanetChanged()
    {
        // Going back to 0 makes the window follow the player again after a planet change.
        _viewed = 0;
    }

    public void UpdateOverlay()
    {
        _overlay.Update();
    }

    public static Sprite GetTaskIcon(TodoItem task)
    {
        // Item-based tasks show their item's icon and research its tech's icon; reminders, power
        // and sphere tasks get none, and their row shows a grey box.
        switch (task.Type)
        {
            case TaskType.InventoryTarget:
            case TaskType.ProductionTarget:
            case TaskType.Surplus:
            case TaskType.Building:
                return GameData.ItemIcon(task.ItemId);
            case TaskType.Research:
                return GameData.TechIcon(task.ItemId);
            default:
                return null;
        }
    }

    public void ToggleWindow()
    {
        if (IsWindowOpen)
        {
            // Closing the window also closes the Track popup and the details panel, which are
            // placed beside it.
            _window.SetActive(false);
            _track.Close();
            _details.Close();
        }
        else
        {
            // Build fails while the overlay canvas is missing; the window then stays closed and
            // the key press does nothing.
            if (_window == null && !Build()) return;
            _window.SetActive(true);
            // Rows are built each time the window opens, so it never shows a stale list.
            RefreshUI();
        }

        // The overlay steps aside while the window is open.
        UpdateOverlay();
    }

    /// <summary>Rebuilds the window's rows from the task list.</summary>
    public void RefreshUI()
    {
        if (!IsWindowOpen) return;

        // Children takes a copy first; Unity destroys the objects at the end of the frame.
        foreach (var child in Children(_content)) Destroy(child.gameObject);
        _rows.Clear();

        var plugin = Plugin.Instance;
        var tasks = plugin.GetTodoItems();
        // Recorded before the rows are made, so the next UpdateValues compares against the list
        // this rebuild shows.
        _doneStates = DoneStates(tasks);
        var planetId = ViewedPlanetId;
        _title.text = HeaderTitle(planetId);
        _addSwitch.text = Loc.T(AddPlanetId == 0 ? "window.addGlobal" : "window.addPlanet");
        _hideSwitch.text = Loc.T(_hideDone ? "window.showDone" : "common.hideDone");
        // The undo bar shows only while a delete can still be undone for this list.
        _undoBar.SetActive(_undo.IsPendingFor(tasks));
        // The planet overview replaces the title and all rows; UpdateValues is skipped since no
        // rows are made.
        if (_showPlanets)
        {
            _title.text = Loc.T("planets.title");
            AddPlanets(tasks);
            return;
        }

        if (planetId == 0)
        {
            AddLine(Loc.T("window.landOnPlanet"));
        }
        else
        {
            // The viewed planet's tasks come first, split into open and done by AddRows.
            var planetTasks = tasks.Where(t => t.PlanetId == planetId).ToList();
            if (planetTasks.Count == 0) AddLine(Loc.T("window.noPlanetTasks"));
            AddRows(planetTasks);
        }

        var global = tasks.Where(t => t.PlanetId == 0).ToList();
        // With three global tasks, one of them done, the heading gets 2 and 3.
        AddLine(Loc.T("window.global", global.Count(t => !t.IsCompleted), global.Count)).fontStyle = FontStyle.Bold;
        AddRows(global);
        // Fills the new rows' numbers at once, so they are not blank until the next update.
        UpdateValues();
    }

    /// <summary>Refreshes the numbers of the rows shown.</summary>
    public void UpdateValues()
    {
        if (!IsWindowOpen) return;
        // A task done or reopened by the game moves to its half, as after a click.
        if (DoneStates(Plugin.Instance.GetTodoItems()) != _doneStates)
        {
            RefreshUI();
            return;
        }
        foreach (var row in _rows) UpdateRow(row);
        // Expire returns true once a pending delete has timed out, which hides the undo bar.
        if (_undo.Expire(Time.unscaledTime)) _undoBar.SetActive(false);
        // The details panel follows the same update as the rows.
        _details.Refresh();
    }

    /// <summary>Adds a task at the end of the list.</summary>
    internal void AddTask(TodoItem task)
    {
        // The task goes to the end of the list, so it appears last among the open tasks of its
        // half.
        Plugin.Instance.GetTodoItems().Add(task);
        RefreshUI();
    }

    private static string DoneStates(List<TodoItem> tasks) => string.Concat(tasks.Select(t => t.IsCompleted ? '1' : '0'));

    private string HeaderTitle(int planetId)
    {
        if (planetId == 0) return Loc.T("window.noPlanet");
        var name = TaskText.PlanetName(planetId);
        var plugin = Plugin.Instance;
        // A planet picked in the overview is titled as viewed; the player's planet shows its name,
        // or "last visited" when the player is not on it.
        if (planetId != plugin.GetDisplayPlanetId()) return Loc.T("window.viewing", name);
        return plugin.IsOnPlanet() ? name : Loc.T("window.lastVisited", name);
    }

    // Open tasks first, then done ones, each in list order; done ones may be hidden.
    private void AddRows(List<TodoItem> tasks)
    {
        var done = tasks.Where(t => t.IsCompleted).ToList();
        // When hiding done tasks and every task is done, a single line stands in for all of them:
        // three done tasks give one "3 hidden" line and no rows.
        if (_hideDone && done.Count > 0 && done.Count == tasks.Count)
        {
            AddLine(Loc.T("window.allHidden", done.Count));
            return;
        }

        foreach (var task in tasks.Where(t => !t.IsCompleted)) _rows.Add(CreateRow(task));
        // Open tasks keep their rows, and one line counts the done tasks hidden below them.
        if (_hideDone && done.Count > 0) AddLine(Loc.T("window.completedHidden", done.Count));
        if (!_hideDone) foreach (var task in done) _rows.Add(CreateRow(task));
    }

    /// <summary>The planets that have tasks, grouped by star, each with View and navigation.</summary>
    private void AddPlanets(List<TodoItem> tasks)
    {
        // Global tasks are left out, and each group holds one planet's tasks.
        var planets = tasks.Where(t => t.PlanetId != 0).GroupBy(t => t.PlanetId).ToList();
        if (planets.Count == 0)
        {
            AddLine(Loc.T("planets.none"));
            return;
        }

        // Viewing 0 returns the window to the player's planet.
        AddContentButton(Loc.T("planets.follow"), () => View(0));
        // The button only appears when at least one planet has every task done, and it shows that
        // count.
        var done = planets.Count(p => p.All(t => t.IsCompleted));
        if (done > 0)
        {
            AddContentButton(Loc.T("planets.showDone", done), () =>
            {
                _planetsShowDone = !_planetsShowDone;
                RefreshUI();
            });
        }

        var shown = planets.Where(p => _planetsShowDone || p.Any(t => !t.IsCompleted)).ToList();
        if (shown.Count == 0) AddLine(Loc.T("planets.allDone"));

        // Without game data the galaxy is null, every planet's star is null, and they all fall
        // under the unknown-system heading.
        var galaxy = GameMain.data?.galaxy;
        var playerStar = galaxy?.PlanetById(Plugin.Instance.GetDisplayPlanetId())?.star;
        // Planets are grouped by their star object, and the player's own system gets its own
        // wording.
        foreach (var star in shown.GroupBy(p => galaxy?.PlanetById(p.Key)?.star))
        {
            var name = star.Key == null
                ? Loc.T("planets.unknownSystem")
                : star.Key == playerStar
                    ? Loc.T("planets.thisSystem", TaskText.StarName(star.Key.id))
                    : TaskText.StarName(star.Key.id);
            var line = AddLine(name);
            line.fontStyle = FontStyle.Bold;
            // One planet uses the singular text.
            var count = star.Count() == 1 ? Loc.T("common.planetCount.one") : Loc.T("common.planetCount", star.Count());
            var countText = TaskOverlay.NewText("Count", line.transform, count, 11, GameStyle.MutedText, TextAnchor.MiddleRight);
            TaskOverlay.Stretch(countText.rectTransform, 0f, 8f, 0f, 0f);
            foreach (var planet in star) AddPlanet(planet.Key, planet.ToList());
        }
    }

    private void AddPlanet(int planetId, List<TodoItem> tasks)
    {
        var bg = TaskOverlay.NewImage("Planet", _content, GameStyle.RowColor);
        var le = bg.gameObject.AddComponent<LayoutElement>();
        le.minHeight = 30f;
        // A fixed 30-unit row in the overview.
        le.preferredHeight = 30f;

        var name = TaskText.PlanetName(planetId);
        if (planetId == Plugin.Instance.GetCurrentPlanetId()) name = Loc.T("planets.youAreHere", name);
        var nameText = TaskOverlay.NewText("Name", bg.transform, name, 12, GameStyle.TextColor, TextAnchor.MiddleLeft);
        // The name stops 260 units from the right, leaving room for the state and the two buttons.
        TaskOverlay.Stretch(nameText.rectTransform, 10f, 260f, 0f, 0f);

        var open = tasks.Count(t => !t.IsCompleted);
        var behind = tasks.Count(t => t.HasProblem());
        // A planet with nothing open shows its done count; otherwise it shows its open count, and
        // how many are behind when any are.
        var state = open == 0
            ? Loc.T("planets.allDoneCount", tasks.Count)
            : Loc.T("planets.open", open) + (behind > 0 ? "   " + Loc.T("planets.behind", behind) : "");
        var stateText = TaskOverlay.NewText("State", bg.transform, state, 11, behind > 0 ? GameStyle.StatusLagging : GameStyle.MutedText, TextAnchor.MiddleRight);
        // The state ends 110 units from the right, left of View (38 to 102) and Navigate (6 to
        // 32).
        TaskOverlay.Stretch(stateText.rectTransform, 10f, 110f, 0f, 0f);

        var viewing = planetId == ViewedPlanetId;
        // The planet being viewed says so on its button.
        var view = NewButton("View", bg.transform, Loc.T(viewing ? "planets.viewing" : "planets.view"), 64f);
        Pin(view.GetComponent<RectTransform>(), -38f, 4f);
        view.onClick.AddListener(() => View(planetId));

        // The game's own navigation icon where it can be found, else a sign.
        var sprite = GameStyle.GetNavigationSprite();
        var navigate = NewButton("Navigate", bg.transform, sprite == null ? "»" : "", 26f);
        Pin(navigate.GetComponent<RectTransform>(), -6f, 4f);
        if (sprite != null)
        {
            var icon = TaskOverlay.NewImage("Icon", navigate.transform, GameStyle.IconColor);
            icon.sprite = sprite;
            TaskOverlay.Stretch(icon.rectTransform, 4f, 4f, 2f, 2f);
        }

        navigate.onClick.AddListener(() => Navigate(planetId));
    }

    /// <summary>Shows a planet's tasks in the window; 0 follows the player.</summary>
    private void View(int planetId)
    {
        // Leaves the overview and shows that planet's tasks.
        _viewed = planetId;
        _showPlanets = false;
        RefreshUI();
    }

    /// <summary>Points the game's navigation arrow at the planet, or clears it when it points there already.</summary>
    private static void Navigate(int planetId)
    {
        var navigation = GameMain.mainPlayer?.navigation;
        if (navigation == null) return;
        // Clicking a planet the arrow already points at sets the indicator to 0, which clears it.
        var clear = navigation.indicatorAstroId == planetId;
        navigation.indicatorAstroId = clear ? 0 : planetId;
        UIRealtimeTip.Popup(Loc.T(clear ? "alert.navigationCleared" : "alert.navigating", TaskText.PlanetName(planetId)), true, 0);
    }

    private void AddContentButton(string label, UnityEngine.Events.UnityAction action)
    {
        // Width 0, because the vertical layout controls and stretches the width.
        var button = NewButton("Button", _content, label, 0f);
        var le = button.gameObject.AddComponent<LayoutElement>();
        le.minHeight = 24f;
        le.preferredHeight = 24f;
        button.onClick.AddListener(action);
    }

    private Text AddLine(string text)
    {
        var line = TaskOverlay.NewText("Line", _content, text, 12, GameStyle.MutedText, TextAnchor.MiddleLeft);
        line.horizontalOverflow = HorizontalWrapMode.Wrap;
        var le = line.gameObject.AddComponent<LayoutElement>();
        // Fixed at 22 units, so a wrapped line needs room within that height.
        le.minHeight = 22f;
        le.preferredHeight = 22f;
        return line;
    }

    private static IEnumerable<Transform> Children(Transform parent)
    {
        // A copy, so destroying the children does not change the list being walked.
        var children = new List<Transform>();
        for (var i = 0; i < parent.childCount; i++) children.Add(parent.GetChild(i));
        return children;
    }

    private bool Build()
    {
        // Either a missing UI root or a missing canvas stops the build, and ToggleWindow then
        // leaves the window closed.
        var overlayCanvas = UIRoot.instance?.overlayCanvas;
        if (overlayCanvas == null) return false;

        GameStyle.Init();
        // Set before LoadPlacement, which reads the canvas's size.
        _canvas = overlayCanvas;

        _window = new GameObject("TaskMasterWindow");
        _window.layer = LayerMask.NameToLayer("UI");
        _windowRt = _window.AddComponent<RectTransform>();
        _windowRt.SetParent(overlayCanvas.transform, false);
        _windowRt.anchorMin = _windowRt.anchorMax = new Vector2(0.5f, 0.5f);
        // A top-left pivot makes anchoredPosition the window's top-left corner, measured from the
        // canvas centre.
        _windowRt.pivot = new Vector2(0f, 1f);
        LoadPlacement();
        // The background is added after placement, onto the sized window.
        GameStyle.CreateWindowBackground(_window);

        BuildHeader();
        BuildToolbar();
        BuildUndoBar();

        // The rows scroll under the toolbar.
        var viewport = TaskOverlay.NewImage("Viewport", _windowRt, new Color(0f, 0f, 0f, 0f));
        // A transparent graphic that still takes raycasts, so scrolling also works over empty
        // space.
        viewport.raycastTarget = true;
        // The viewport starts below the header and toolbar (90 units down) and ends 34 units above
        // the bottom, clear of the undo bar.
        TaskOverlay.Stretch(viewport.rectTransform, 8f, 8f, HeaderHeight + ToolbarHeight, UndoBarHeight + 4f);
        // Rows scrolled out of the viewport are clipped.
        viewport.gameObject.AddComponent<RectMask2D>();

        var content = new GameObject("Content");
        _content = content.AddComponent<RectTransform>();
        _content.SetParent(viewport.transform, false);
        _content.anchorMin = new Vector2(0f, 1f);
        _content.anchorMax = new Vector2(1f, 1f);
        _content.pivot = new Vector2(0.5f, 1f);
        // Anchored to the top across the viewport's width; its height comes from the
        // ContentSizeFitter below.
        _content.sizeDelta = Vector2.zero;
        var layout = content.AddComponent<VerticalLayoutGroup>();
        layout.spacing = 2f;
        layout.childControlHeight = true;
        layout.childControlWidth = true;
        layout.childForceExpandHeight = false;
        layout.childForceExpandWidth = true;
        content.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        // Vertical scrolling only; the layout already sets the rows' width.
        var scroll = viewport.gameObject.AddComponent<ScrollRect>();
        scroll.content = _content;
        scroll.viewport = viewport.rectTransform;
        scroll.horizontal = false;
        scroll.scrollSensitivity = 20f;
        return true;
    }

    private void BuildHeader()
    {
        var strip = TaskOverlay.NewImage("Header", _windowRt, GameStyle.RowColor);
        strip.raycastTarget = true;
        var rt = strip.rectTransform;
        rt.anchorMin = new Vector2(0f, 1f);
        rt.anchorMax = new Vector2(1f, 1f);
        rt.pivot = new Vector2(0.5f, 1f);
        // A 30-unit strip across the window's top.
        rt.sizeDelta = new Vector2(0f, HeaderHeight);

        _title = TaskOverlay.NewText("Title", strip.transform, "", 14, GameStyle.TextColor, TextAnchor.MiddleLeft);
        _title.fontStyle = FontStyle.Bold;
        TaskOverlay.Stretch(_title.rectTransform, 10f, 40f, 0f, 0f);

        var planets = NewButton("Planets", strip.transform, Loc.T("window.planetsButton"), 60f);
        Pin(planets.GetComponent<RectTransform>(), -36f, 4f);
        // The Planets button switches between the task list and the planet overview.
        planets.onClick.AddListener(() =>
        {
            _showPlanets = !_showPlanets;
            RefreshUI();
        });

        var close = NewButton("CloseButton", strip.transform, "×", 20f);
        var closeRt = close.GetComponent<RectTransform>();
        closeRt.anchorMin = closeRt.anchorMax = closeRt.pivot = new Vector2(1f, 0.5f);
        closeRt.anchoredPosition = new Vector2(-6f, 0f);
        closeRt.sizeDelta = new Vector2(24f, 24f);
        GameStyle.StyleIconButton(close, 14f);
        close.onClick.AddListener(ToggleWindow);

        // Dragging the header moves the window.
        var trigger = strip.gameObject.AddComponent<EventTrigger>();
        TaskOverlay.AddTrigger(trigger, EventTriggerType.Drag, (data) =>
        {
            var pointer = (PointerEventData)data;
            // The pointer moves in screen pixels, and dividing by the canvas scale turns that into
            // canvas units: 30 px at a scale of 1.5 moves the window 20 units.
            var scale = _canvas != null && _canvas.scaleFactor > 0f ? _canvas.scaleFactor : 1f;
            _windowRt.anchoredPosition += pointer.delta / scale;
        });
        // The placement is saved when a drag ends, not on each move.
        TaskOverlay.AddTrigger(trigger, EventTriggerType.EndDrag, (data) => SavePlacement());
    }

    // The reminder box with its Add button, then the switch for where tasks go and Track.
    private void BuildToolbar()
    {
        _reminder = NewInput("Reminder", _windowRt, Loc.T("window.reminderPlaceholder"), 0f);
        var reminderRt = _reminder.GetComponent<RectTransform>();
        Pin(reminderRt, 8f, HeaderHeight + 6f);
        // With the right anchor moved to the window's right, the box stretches; -76 leaves it
        // ending 68 units from the right, 6 units clear of the 54-unit Add button pinned 8 units
        // in.
        reminderRt.anchorMax = Vector2.one;
        reminderRt.sizeDelta = new Vector2(-76f, 22f);
        var add = NewButton("AddReminder", _windowRt, Loc.T("common.add"), 54f);
        Pin(add.GetComponent<RectTransform>(), -8f, HeaderHeight + 6f);
        add.onClick.AddListener(AddReminder);

        var addSwitch = NewButton("AddTo", _windowRt, "", 100f);
        Pin(addSwitch.GetComponent<RectTransform>(), 8f, HeaderHeight + 32f);
        // The label is kept so RefreshUI can name where new tasks go.
        _addSwitch = addSwitch.GetComponentInChildren<Text>();
        addSwitch.onClick.AddListener(() =>
        {
            _addGlobal = !_addGlobal;
            RefreshUI();
        });

        var track = NewButton("Track", _windowRt, Loc.T("window.track"), 80f);
        Pin(track.GetComponent<RectTransform>(), 112f, HeaderHeight + 32f);
        track.onClick.AddListener(_track.Toggle);

        var hide = NewButton("HideDone", _windowRt, "", 90f);
        Pin(hide.GetComponent<RectTransform>(), -8f, HeaderHeight + 32f);
        // The label is kept so RefreshUI can switch between hide and show.
        _hideSwitch = hide.GetComponentInChildren<Text>();
        hide.onClick.AddListener(() =>
        {
            _hideDone = !_hideDone;
            RefreshUI();
        });
    }

    // The bar that offers to undo a delete, along the window's bottom.
    private void BuildUndoBar()
    {
        var bar = TaskOverlay.NewImage("UndoBar", _windowRt, GameStyle.RowColor);
        bar.raycastTarget = true;
        _undoBar = bar.gameObject;
        var rt = bar.rectTransform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = new Vector2(1f, 0f);
        rt.pivot = new Vector2(0.5f, 0f);
        rt.sizeDelta = new Vector2(0f, UndoBarHeight);
        _undoText = TaskOverlay.NewText("Deleted", bar.transform, "", 12, GameStyle.TextColor, TextAnchor.MiddleLeft);
        TaskOverlay.Stretch(_undoText.rectTransform, 10f, 80f, 0f, 0f);
        var undo = NewButton("Undo", bar.transform, Loc.T("window.undo"), 64f);
        var undoRt = undo.GetComponent<RectTransform>();
        undoRt.anchorMin = undoRt.anchorMax = undoRt.pivot = new Vector2(1f, 0.5f);
        undoRt.anchoredPosition = new Vector2(-8f, 0f);
        undo.onClick.AddListener(() =>
        {
            _undo.Undo(Plugin.Instance.GetTodoItems());
            RefreshUI();
        });
        // The bar stays hidden until RefreshUI finds a delete that can be undone.
        _undoBar.SetActive(false);
    }

    /// <summary>Pins a control to the window's top left, or top right for a negative x.</summary>
    private static void Pin(RectTransform rt, float x, float top)
    {
        // A negative x pins from the right: x = -8 puts the control's right edge 8 units from the
        // window's right.
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(x < 0f ? 1f : 0f, 1f);
        rt.anchoredPosition = new Vector2(x, -top);
    }

    private void AddReminder()
    {
        var text = _reminder.text.Trim();
        // Blank or whitespace-only text adds nothing and keeps the box as it is.
        if (text.Length == 0) return;
        // The box is cleared before AddTask rebuilds the rows.
        _reminder.text = "";
        AddTask(new TodoItem(text, TaskType.Manual, 0, 0, AddPlanetId));
    }

    /// <summary>A button with a text label.</summary>
    internal static Button NewButton(string name, Transform parent, string label, float width)
    {
        var img = TaskOverlay.NewImage(name, parent, GameStyle.ButtonColor);
        img.raycastTarget = true;
        GameStyle.ApplyButton(img);
        // Buttons are 22 units tall; a width of 0 leaves the width to a layout group.
        img.rectTransform.sizeDelta = new Vector2(width, 22f);
        var btn = img.gameObject.AddComponent<Button>();
        btn.targetGraphic = img;
        var text = TaskOverlay.NewText("Label", img.transform, label, 12, GameStyle.TextColor, TextAnchor.MiddleCenter);
        TaskOverlay.Stretch(text.rectTransform, 4f, 4f, 0f, 0f);
        return btn;
    }

    /// <summary>A text box with a placeholder.</summary>
    internal static InputField NewInput(string name, Transform parent, string placeholder, float width)
    {
        var img = TaskOverlay.NewImage(name, parent, GameStyle.FieldColor);
        img.raycastTarget = true;
        img.rectTransform.sizeDelta = new Vector2(width, 22f);
        var field = img.gameObject.AddComponent<InputField>();
        field.targetGraphic = img;
        var hint = TaskOverlay.NewText("Placeholder", img.transform, placeholder, 12, GameStyle.MutedText, TextAnchor.MiddleLeft);
        TaskOverlay.Stretch(hint.rectTransform, 6f, 6f, 0f, 0f);
        field.placeholder = hint;
        field.textComponent = TaskOverlay.NewText("Text", img.transform, "", 12, GameStyle.TextColor, TextAnchor.MiddleLeft);
        TaskOverlay.Stretch(field.textComponent.rectTransform, 6f, 6f, 0f, 0f);
        // The placeholder shows while the box is empty.
        field.onValueChanged.AddListener(text => hint.enabled = text.Length == 0);
        return field;
    }

    /// <summary>
    ///     Places the window from the settings; a width of 0 sizes it to the screen and
    ///     centres it.
    /// </summary>
    private void LoadPlacement()
    {
        var plugin = Plugin.Instance;
        // A stored width above 0 means a placement has been saved; a missing height then defaults
        // to 600.
        if (plugin.WindowWidth.Value > 0f)
        {
            var height = plugin.WindowHeight.Value > 0f ? plugin.WindowHeight.Value : 600f;
            _windowRt.sizeDelta = new Vector2(plugin.WindowWidth.Value, height);
            _windowRt.anchoredPosition = new Vector2(plugin.WindowX.Value, plugin.WindowY.Value);
            return;
        }

        // The canvas rectangle is used when it has a height; a 1920×1080 size is assumed
        // otherwise.
        var screen = _canvas.transform is RectTransform crt && crt.rect.height > 0f
            ? crt.rect.size
            : new Vector2(1920f, 1080f);
        // At 1920×1080 this gives 576 × 756: 30 % of the width within 420–640 and 70 % of the
        // height within 360–900.
        var size = new Vector2(Mathf.Clamp(screen.x * 0.3f, 420f, 640f), Mathf.Clamp(screen.y * 0.7f, 360f, 900f));
        _windowRt.sizeDelta = size;
        // Half the size back from the centre: (-288, 378) for 576 × 756, which centres the window
        // under its top-left pivot.
        _windowRt.anchoredPosition = new Vector2(-size.x / 2f, size.y / 2f);
    }

    private void SavePlacement()
    {
        var plugin = Plugin.Instance;
        plugin.WindowX.Value = _windowRt.anchoredPosition.x;
        plugin.WindowY.Value = _windowRt.anchoredPosition.y;
        // Writing the size as well makes the next LoadPlacement take the stored branch.
        plugin.WindowWidth.Value = _windowRt.sizeDelta.x;
        plugin.WindowHeight.Value = _windowRt.sizeDelta.y;
    }

    private Row CreateRow(TodoItem task)
    {
        var bg = TaskOverlay.NewImage("Row", _content, task.IsCompleted ? GameStyle.RowDoneColor : GameStyle.RowColor);
        var row = new Row { Task = task, Go = bg.gameObject };
        var le = row.Go.AddComponent<LayoutElement>();
        le.minHeight = RowHeight;
        le.preferredHeight = RowHeight;
        // Only these three types open the details panel, and their rows take raycasts so the click
        // reaches the trigger.
        if (task.Type is TaskType.ProductionTarget or TaskType.Surplus or TaskType.Power)
        {
            // A click on the row, not on its buttons, opens the details.
            bg.raycastTarget = true;
            TaskOverlay.AddTrigger(row.Go.AddComponent<EventTrigger>(), EventTriggerType.PointerClick, (data) => _details.Show(task));
        }

        if (task.Type == TaskType.Manual)
        {
            // A reminder is checked off by hand.
            var check = NewButton("Check", bg.transform, "✓", 22f);
            // Centred in the row: (46 − 22) / 2 = 12 units from the top.
            Pin(check.GetComponent<RectTransform>(), 11f, (RowHeight - 22f) / 2f);
            // The tick's Text is enabled only while the reminder is done; see UpdateRow.
            row.Check = check.GetComponentInChildren<Text>();
            check.onClick.AddListener(() =>
            {
                // The rows are rebuilt because the reminder moves between the open and done
                // halves.
                task.IsCompleted = !task.IsCompleted;
                RefreshUI();
            });
        }
        else
        {
            var icon = TaskOverlay.NewImage("Icon", bg.transform, Color.white);
            var iconRt = icon.rectTransform;
            iconRt.anchorMin = iconRt.anchorMax = iconRt.pivot = new Vector2(0f, 0.5f);
            iconRt.anchoredPosition = new Vector2(8f, 0f);
            iconRt.sizeDelta = new Vector2(28f, 28f);
            icon.sprite = GetTaskIcon(task);
            // A task with no icon shows a grey square.
            icon.color = icon.sprite != null ? Color.white : Color.gray;
        }

        row.Name = RowText(row, "Name", 12, GameStyle.TextColor, TextAnchor.MiddleLeft, 44f, 260f, -4f);
        // Name and value share the top line; the value stops 160 units from the right, clear of
        // the status tag and the small buttons.
        row.Value = RowText(row, "Value", 12, GameStyle.TextColor, TextAnchor.MiddleRight, 44f, 160f, -4f);
        if (task.HasEditableTarget)
        {
            // A click on the value edits the target.
            row.Value.raycastTarget = true;
            // The value text itself becomes the button.
            var edit = row.Value.gameObject.AddComponent<Button>();
            edit.targetGraphic = row.Value;
            edit.onClick.AddListener(() => EditTarget(row));
        }

        row.Status = RowText(row, "Status", 10, GameStyle.TextColor, TextAnchor.MiddleRight, 0f, 64f, -4f);
        row.Status.fontStyle = FontStyle.Bold;
        // The status gets its own 90 × 15 box anchored to the row's top-right corner.
        row.Status.rectTransform.anchorMin = new Vector2(1f, 1f);
        row.Status.rectTransform.sizeDelta = new Vector2(90f, 15f);

        var list = Plugin.Instance.GetTodoItems();
        // Each arrow appears only where TaskList allows the move, at 44 and 24 units from the
        // right; delete sits at 4.
        if (TaskList.CanMove(list, task, -1)) MoveButton(row, "Up", -44f, -1);
        if (TaskList.CanMove(list, task, 1)) MoveButton(row, "Down", -24f, 1);
        var delete = NewButton("Delete", bg.transform, "×", 18f);
        Pin(delete.GetComponent<RectTransform>(), -4f, 3f);
        delete.GetComponent<RectTransform>().sizeDelta = new Vector2(18f, 18f);
        GameStyle.StyleIconButton(delete, 12f);
        delete.onClick.AddListener(() =>
        {
            // Delete keeps the task for undo and starts its timer on unscaled time, so it runs
            // even while the game is paused.
            _undo.Delete(Plugin.Instance.GetTodoItems(), task, Time.unscaledTime);
            _undoText.text = Loc.T("window.deleted", TaskText.Title(task));
            RefreshUI();
        });

        var bar = TaskOverlay.NewImage("Bar", bg.transform, GameStyle.BarBackground);
        var barRt = bar.rectTransform;
        barRt.anchorMin = new Vector2(0f, 1f);
        barRt.anchorMax = new Vector2(1f, 1f);
        barRt.pivot = new Vector2(0f, 1f);
        barRt.anchoredPosition = new Vector2(44f, -22f);
        // The bar runs from 44 units in to 8 units from the right, 4 units tall, 22 units down.
        barRt.sizeDelta = new Vector2(-52f, 4f);
        row.FillImage = TaskOverlay.NewImage("Fill", bar.transform, GameStyle.StatusBelow);
        row.Fill = row.FillImage.rectTransform;
        row.Fill.anchorMin = Vector2.zero;
        // The fill's width follows its right anchor, which UpdateRow sets to the progress: 0.4
        // fills 40 % of the bar.
        row.Fill.offsetMin = Vector2.zero;
        row.Fill.offsetMax = Vector2.zero;

        row.Progress = RowText(row, "Progress", 10, GameStyle.MutedText, TextAnchor.MiddleLeft, 44f, 8f, -28f);
        // Progress and detail share the third line, left- and right-aligned.
        row.Detail = RowText(row, "Detail", 10, GameStyle.ActualText, TextAnchor.MiddleRight, 44f, 8f, -28f);
        return row;
    }

    // An arrow that moves the task up or down inside its group; the down arrow is the up one turned over.
    private void MoveButton(Row row, string name, float x, int direction)
    {
        var button = NewButton(name, row.Go.transform, "", 18f);
        Pin(button.GetComponent<RectTransform>(), x, 3f);
        button.GetComponent<RectTransform>().sizeDelta = new Vector2(18f, 18f);
        button.GetComponent<Image>().color = GameStyle.SubtleButtonColor;
        var arrow = TaskOverlay.NewImage("Arrow", button.transform, GameStyle.IconColor);
        arrow.sprite = GameStyle.GetArrowSprite();
        TaskOverlay.Stretch(arrow.rectTransform, 4f, 4f, 4f, 4f);
        // Mirrored vertically, so the one arrow sprite points down.
        if (direction > 0) arrow.transform.localScale = new Vector3(1f, -1f, 1f);
        button.onClick.AddListener(() =>
        {
            TaskList.Move(Plugin.Instance.GetTodoItems(), row.Task, direction);
            RefreshUI();
        });
    }

    /// <summary>
    ///     Opens a box holding the task's target over its value. Enter saves a valid target,
    ///     Esc or anything else keeps the old one.
    /// </summary>
    private void EditTarget(Row row)
    {
        // Only one edit box per row; the rebuild after editing removes it.
        if (row.Edit != null) return;
        var task = row.Task;
        row.Edit = NewInput("Target", row.Go.transform, "", 80f);
        Pin(row.Edit.GetComponent<RectTransform>(), -170f, 2f);
        // The invariant culture keeps the text parseable the same way whatever the player's
        // locale.
        row.Edit.text = task.TargetAmount.ToString(CultureInfo.InvariantCulture);
        // Power and sphere targets are entered in MW, the others as plain counts.
        row.Progress.text = Loc.T(task.Type is TaskType.Power or TaskType.Sphere ? "window.editTargetMW" : "window.editTarget");
        row.Edit.onEndEdit.AddListener(text =>
        {
            // onEndEdit also fires on Esc and on losing focus, so the keys pressed this frame tell
            // Enter apart from the rest.
            var enter = Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter);
            if (enter && !Input.GetKeyDown(KeyCode.Escape) && TaskList.TryParseTarget(text, out var target))
            {
                task.SetTarget(target);
                // The plug-in is told the target changed after it is set on the task.
                Plugin.Instance.OnTargetEdited(task);
            }

            // The rebuild removes the edit box whatever the outcome, and shows the old or new
            // target.
            RefreshUI();
        });
        row.Edit.ActivateInputField();
    }

    // A line of text in a row, inset from both sides, hanging from the given height.
    private static Text RowText(Row row, string name, int size, Color color, TextAnchor align, float left, float right, float top)
    {
        var text = TaskOverlay.NewText(name, row.Go.transform, "", size, color, align);
        var rt = text.rectTransform;
        rt.anchorMin = new Vector2(0f, 1f);
        rt.anchorMax = new Vector2(1f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = new Vector2(left, top);
        // Stretched between the left and right insets, 15 units tall, hanging from the given top
        // offset.
        rt.sizeDelta = new Vector2(-left - right, 15f);
        return text;
    }

    private void UpdateRow(Row row)
    {
        var task = row.Task;
        row.Name.text = TaskText.ShortName(task);
        row.Value.text = task.Type == TaskType.Manual ? "" : TaskText.ShortValue(task);
        row.Fill.anchorMax = new Vector2(TaskText.Progress(task), 1f);
        // The edit hint stays on the progress line while the edit box is open.
        if (row.Edit == null) row.Progress.text = task.Type == TaskType.Manual ? "" : TaskText.ProgressLine(task);
        if (row.Check != null) row.Check.enabled = task.IsCompleted;
        row.Detail.text = DetailLine(task);

        var (text, tone) = StatusTag(task);
        TaskOverlay.SetStatus(row.Status, text, tone);
        // Done tasks fill in the met colour, problems in the lagging colour, and everything else
        // in the below-target colour.
        row.FillImage.color = task.IsCompleted
            ? GameStyle.StatusMet
            : tone == TaskOverlay.Tone.Problem
                ? GameStyle.StatusLagging
                : GameStyle.StatusBelow;
    }

    /// <summary>The status tag the overlay shows for a task; none on an open reminder.</summary>
    internal (string Text, TaskOverlay.Tone Tone) StatusTag(TodoItem task)
    {
        // Done takes precedence over every other state.
        if (task.IsCompleted) return (Loc.T("status.done"), TaskOverlay.Tone.Done);
        // An open reminder gets an empty tag, so its status text shows nothing.
        return task.Type == TaskType.Manual ? ("", TaskOverlay.Tone.Muted) : _overlay.StatusTag(task);
    }

    /// <summary>The second line of a row, by the task's type.</summary>
    private static string DetailLine(TodoItem task)
    {
        // Only these four types have a second line; the rest leave it empty.
        switch (task.Type)
        {
            case TaskType.ProductionTarget:
                return Loc.T("window.actual", TaskText.Fmt(task.ActualAmount));
            case TaskType.Surplus:
                return Loc.T("window.madeUsed", TaskText.Fmt(task.ActualAmount), TaskText.Fmt(task.TotalAmount));
            case TaskType.Power:
                return Loc.T("window.genDemand", TaskText.FmtPower(task.ActualAmount), TaskText.FmtPower(task.TotalAmount));
            case TaskType.Research:
                return TaskText.ResearchStatusText(task.Research);
            default:
                return "";
        }
    }

    /// <summary>One task's row in the window.</summary>
    private class Row
    {
        public TodoItem Task;
        public GameObject Go;
        public Text Name;
        public Text Value;
        public Text Status;
        public RectTransform Fill;
        public Image FillImage;
        public Text Progress;
        public Text Detail;
        /// <summary>
        /// Set only on reminders; the rest leave it null.
        /// </summary>
        public Text Check;
        /// <summary>
        /// Non-null only while the row's target edit box is open.
        /// </summary>
        public InputField Edit;
    }
}
