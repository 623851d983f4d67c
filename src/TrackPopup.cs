using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace DSPTaskMaster;

/// <summary>
///     The Track popup beside the task window: tabs that add tracked tasks (item goals,
///     research, building counts, planet and sphere power) at the end of the list. It
///     stays open for the next one.
/// </summary>
internal class TrackPopup
{
    private const float Width = 380f;

    private const float TabHeight = 22f;

    /// <summary>
    /// Matches past this many are not listed; one line gives how many are left out.
    /// </summary>
    private const int MaxResearchRows = 12;

    // Where the game's item picker opens, from the screen centre.
    private static readonly Vector2 PickerPos = new(-300f, 180f);

    /// <summary>
    /// The order fixes each tab's index. Build makes pages 0 to 3 in this order and ShowTab
    /// refreshes tabs 1 and 3 by number, so moving a key means changing those too.
    /// </summary>
    private static readonly string[] TabKeys = { "track.tabItem", "track.tabResearch", "track.tabBuildings", "track.tabPower" };

    private readonly GameObject[] _pages = new GameObject[TabKeys.Length];
    private readonly Button[] _tabs = new Button[TabKeys.Length];
    private int _tab;

    private GameObject _popup;
    private RectTransform _rt;

    private Pick _item;
    private InputField _itemTarget;

    private Transform _researchPage;
    private InputField _search;

    private Pick _building;
    private InputField _count;

    // The planet and star the Power tab shows, as they were when it was shown.
    private int _planetId;
    private int _starId;
    private Text _planet;
    private InputField _spare;
    private Text _star;
    private InputField _sphere;

    public bool IsOpen => _popup != null && _popup.activeSelf;

    public void Toggle()
    {
        if (IsOpen)
        {
            Close();
            return;
        }

        // Built once, on first open. After that the same objects are only hidden and shown, so
        // picks and typed text survive closing.
        if (_popup == null) Build();
        _popup.SetActive(true);

        // To the right of the task window, as tall as it.
        var window = UIManager.Instance.WindowRect;
        // The pivot is the top-left corner, so this puts that corner 8 units past the window's
        // width from the window's own position, level with it. Place and size are set on every
        // open, so the popup follows a moved or resized window.
        _rt.anchoredPosition = window.anchoredPosition + new Vector2(window.sizeDelta.x + 8f, 0f);
        _rt.sizeDelta = new Vector2(Width, window.sizeDelta.y);
        // Reopens on the last tab shown, which also refreshes it.
        ShowTab(_tab);
    }

    public void Close()
    {
        if (_popup != null) _popup.SetActive(false);
    }

    /// <summary>Shows one tab's page and fills in what may have changed since.</summary>
    private void ShowTab(int tab)
    {
        _tab = tab;
        for (var i = 0; i < _pages.Length; i++)
        {
            _pages[i].SetActive(i == tab);
            _tabs[i].targetGraphic.color = i == tab ? GameStyle.AccentButtonColor : GameStyle.ButtonColor;
        }

        // The research list and the power numbers are read again each time.
        if (tab == 1) RefreshResearch();
        if (tab == 3) RefreshPower();
    }

    private void Build()
    {
        _popup = new GameObject("TaskMasterTrack");
        _popup.layer = LayerMask.NameToLayer("UI");
        _rt = _popup.AddComponent<RectTransform>();
        _rt.SetParent(UIRoot.instance.overlayCanvas.transform, false);
        _rt.anchorMin = _rt.anchorMax = new Vector2(0.5f, 0.5f);
        _rt.pivot = new Vector2(0f, 1f);
        GameStyle.CreateWindowBackground(_popup);

        // The tabs and the close button along the top edge: stretched, then with the
        // bottom anchored to the top too.
        var tabs = NewGroup<HorizontalLayoutGroup>("Tabs", _rt, false);
        TaskOverlay.Stretch(tabs, 8f, 8f, 8f, -8f - TabHeight);
        tabs.anchorMin = new Vector2(0f, 1f);
        for (var i = 0; i < TabKeys.Length; i++)
        {
            // A copy per pass. The lambdas would otherwise share i and all see TabKeys.Length
            // after the loop, an index past the pages.
            var tab = i;
            _tabs[i] = NewButton(tabs, TabKeys[i], 76f, () => ShowTab(tab));
        }

        var close = UIManager.NewButton("CloseButton", tabs, "×", 24f);
        GameStyle.StyleIconButton(close, 14f);
        close.onClick.AddListener(Close);

        BuildItemPage(NewPage(0));
        BuildResearchPage(NewPage(1));
        BuildBuildingPage(NewPage(2));
        BuildPowerPage(NewPage(3));
    }

    private void BuildItemPage(Transform page)
    {
        // The callback reads _item, which holds the Pick once the constructor returns; the
        // callback only runs later, on a pick.
        _item = new Pick(page, "track.pickItem", "track.noItem", item => _item.Show(item, TaskText.ItemName(item.ID)));
        var strip = NewGroup<HorizontalLayoutGroup>("Target", page, false);
        _itemTarget = UIManager.NewInput("Target", strip, Loc.T("track.target"), 64f);
        NewButton(strip, "track.produce", 96f, () => AddItem(_item, _itemTarget, TaskType.ProductionTarget, UIManager.Instance.AddPlanetId));
        NewButton(strip, "track.surplus", 96f, () => AddItem(_item, _itemTarget, TaskType.Surplus, UIManager.Instance.AddPlanetId));
        // Inventory goals take planet 0; the other two use the planet that tasks are added for.
        NewButton(strip, "track.inventory", 90f, () => AddItem(_item, _itemTarget, TaskType.InventoryTarget, 0));
        Line(page, Loc.T("track.itemHint"), 64f);
    }

    private void BuildResearchPage(Transform page)
    {
        _researchPage = page;
        _search = UIManager.NewInput("Search", page, Loc.T("track.searchResearch"), 0f);
        // Every keystroke rebuilds the whole list.
        _search.onValueChanged.AddListener(text => RefreshResearch());
    }

    private void BuildBuildingPage(Transform page)
    {
        _building = new Pick(page, "track.pickBuilding", "track.noBuilding", PickBuilding);
        _count = NewAddStrip(page, "track.count", () => AddItem(_building, _count, TaskType.Building, UIManager.Instance.AddPlanetId));
        Line(page, Loc.T("track.buildingHint"), 32f);
    }

    private void BuildPowerPage(Transform page)
    {
        Line(page, Loc.T("track.planet")).fontStyle = FontStyle.Bold;
        _planet = Line(page, "");
        _planet.color = GameStyle.TextColor;
        // Uses _planetId from the last RefreshPower, not the planet viewed when Add is pressed.
        // Power passes item 0; the sphere below passes the star id where an item id goes.
        _spare = NewAddStrip(page, "track.spare", () => AddTarget(_spare, TaskType.Power, 0, _planetId));
        Line(page, Loc.T("track.powerHint"), 48f);

        Line(page, Loc.T("track.star")).fontStyle = FontStyle.Bold;
        _star = Line(page, "");
        _star.color = GameStyle.TextColor;
        _sphere = NewAddStrip(page, "track.sphere", () => AddTarget(_sphere, TaskType.Sphere, _starId, 0));
        Line(page, Loc.T("track.sphereHint"), 48f);
    }

    // A non-building is named but not taken.
    private void PickBuilding(ItemProto item)
    {
        var name = TaskText.ItemName(item.ID);
        // Show(null, ...) also clears Item, so Add adds nothing until a buildable item is picked.
        if (item.CanBuild) _building.Show(item, name);
        else _building.Show(null, Loc.T("track.notABuilding", name));
    }

    private static void AddItem(Pick pick, InputField box, TaskType type, int planetId)
    {
        // Without a picked item nothing is added and the box is not read.
        if (pick.Item != null) AddTarget(box, type, pick.Item.ID, planetId);
    }

    // Empty text, 0 and negatives add nothing.
    private static void AddTarget(InputField box, TaskType type, int itemId, int planetId)
    {
        if (!TaskList.TryParseTarget(box.text, out var target)) return;
        UIManager.Instance.AddTask(new TodoItem(null, type, itemId, target, planetId));
    }

    /// <summary>
    ///     Lists the techs not unlocked yet whose name holds the search text, up to the cap,
    ///     below the search box.
    /// </summary>
    private void RefreshResearch()
    {
        // Child 0 is the search box and stays. Counting down keeps each index valid, whether
        // Destroy removes at once or at frame end.
        for (var i = _researchPage.childCount - 1; i > 0; i--) Object.Destroy(_researchPage.GetChild(i).gameObject);

        var history = GameMain.history;
        if (history == null || LDB.techs == null)
        {
            Line(_researchPage, Loc.T("track.researchNeedsGame"));
            return;
        }

        // Hidden techs and those already unlocked are left out.
        var open = LDB.techs.dataArray.Where(t => !t.IsHiddenTech && !history.TechUnlocked(t.ID)).ToList();
        var search = _search.text.Trim();
        var found = open.Where(t => GameData.TechName(t).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        // The two notes never both show: one means no open techs at all, the other means open
        // techs but none matching.
        if (open.Count == 0) Line(_researchPage, Loc.T("track.nothingToResearch"));
        else if (found.Count == 0) Line(_researchPage, Loc.T("track.noResearchMatch"));

        foreach (var tech in found.Take(MaxResearchRows)) AddResearchRow(tech, history.CanEnqueueTech(tech.ID));
        // With 20 matches: 12 rows, then a line for the 8 left out.
        if (found.Count > MaxResearchRows) Line(_researchPage, Loc.T("track.moreResearch", found.Count - MaxResearchRows));
    }

    private void AddResearchRow(TechProto tech, bool available)
    {
        var row = TaskOverlay.NewImage("Tech", _researchPage, GameStyle.RowColor);
        // Needed so the click trigger receives pointer events.
        row.raycastTarget = true;
        row.rectTransform.sizeDelta = new Vector2(0f, 22f);
        var name = TaskOverlay.NewText("Name", row.transform, GameData.TechName(tech), 12, GameStyle.TextColor, TextAnchor.MiddleLeft);
        TaskOverlay.Stretch(name.rectTransform, 6f, 80f, 0f, 0f);
        var status = TaskOverlay.NewText("Status", row.transform, Loc.T(available ? "track.available" : "track.locked"), 10,
            available ? GameStyle.StatusMet : GameStyle.MutedText, TextAnchor.MiddleRight);
        TaskOverlay.Stretch(status.rectTransform, 6f, 6f, 0f, 0f);
        TaskOverlay.AddTrigger(row.gameObject.AddComponent<EventTrigger>(), EventTriggerType.PointerClick,
            (data) => UIManager.Instance.AddTask(new TodoItem(null, TaskType.Research, tech.ID, 0)));
    }

    /// <summary>The viewed planet with its power now, and its star; the boxes only where there is one.</summary>
    private void RefreshPower()
    {
        // The ids are kept as they are now and the Add buttons use them, so a planet change is
        // seen only when the tab is shown again.
        _planetId = UIManager.Instance.ViewedPlanetId;
        var star = GameMain.data?.galaxy?.PlanetById(_planetId)?.star;
        // 0 stands for no star, as _planetId 0 stands for no planet.
        _starId = star?.id ?? 0;

        _planet.text = Loc.T("track.powerNeedsPlanet");
        if (_planetId != 0)
        {
            GameData.GetPowerMW(_planetId, out var gen, out var demand);
            _planet.text = Loc.T("track.planetPower", TaskText.PlanetName(_planetId), TaskText.FmtPower(gen), TaskText.FmtPower(demand));
        }

        _star.text = star != null ? TaskText.StarName(_starId) : Loc.T("track.noStar");
        // Hiding the strip (the box's parent) stops Add from adding power for planet 0 or a sphere
        // for star 0.
        _spare.transform.parent.gameObject.SetActive(_planetId != 0);
        _sphere.transform.parent.gameObject.SetActive(star != null);
    }

    /// <summary>A tab's page: its controls top to bottom, under the tabs.</summary>
    private Transform NewPage(int tab)
    {
        var page = NewGroup<VerticalLayoutGroup>("Page", _rt, true);
        // A top inset of 16 plus TabHeight, 38 in all, puts the page under the tab strip.
        TaskOverlay.Stretch(page, 8f, 8f, 16f + TabHeight, 8f);
        _pages[tab] = page.gameObject;
        return page;
    }

    /// <summary>
    ///     Lines its children up, each at its own height: a page down, filling its width, or
    ///     a strip across, each at its own width.
    /// </summary>
    private static RectTransform NewGroup<T>(string name, Transform parent, bool fillWidth) where T : HorizontalOrVerticalLayoutGroup
    {
        var go = new GameObject(name);
        var rt = go.AddComponent<RectTransform>();
        rt.SetParent(parent, false);
        // 22 fits one strip; a page's size comes from Stretch afterwards.
        rt.sizeDelta = new Vector2(0f, 22f);
        var layout = go.AddComponent<T>();
        layout.spacing = 6f;
        layout.childControlWidth = fillWidth;
        layout.childForceExpandWidth = fillWidth;
        // Height is never controlled, so each child keeps the height it set, such as the 22, 32,
        // 48 or 64 given to Line.
        layout.childControlHeight = false;
        layout.childForceExpandHeight = false;
        return rt;
    }

    private static Button NewButton(Transform parent, string key, float width, UnityAction onClick)
    {
        var button = UIManager.NewButton(key, parent, Loc.T(key), width);
        button.onClick.AddListener(onClick);
        return button;
    }

    // A target box with its Add button.
    private static InputField NewAddStrip(Transform page, string placeholderKey, UnityAction add)
    {
        var strip = NewGroup<HorizontalLayoutGroup>("Add", page, false);
        var box = UIManager.NewInput("Target", strip, Loc.T(placeholderKey), 80f);
        NewButton(strip, "common.add", 54f, add);
        return box;
    }

    // A wrapped line of text across the page.
    private static Text Line(Transform page, string text, float height = 22f)
    {
        var line = TaskOverlay.NewText("Line", page, text, 12, GameStyle.MutedText, TextAnchor.MiddleLeft);
        line.horizontalOverflow = HorizontalWrapMode.Wrap;
        line.rectTransform.sizeDelta = new Vector2(0f, height);
        return line;
    }

    /// <summary>A button that opens the game's item picker, with the picked item's icon and name beside it.</summary>
    private class Pick
    {
        public ItemProto Item;
        private readonly Image _icon;
        private readonly Text _name;

        public Pick(Transform page, string labelKey, string noneKey, Action<ItemProto> onPick)
        {
            var strip = NewGroup<HorizontalLayoutGroup>("Pick", page, false);
            // Closing the picker without a pick answers null, which keeps the last pick.
            NewButton(strip, labelKey, 110f, () => UIItemPicker.Popup(PickerPos, item =>
            {
                if (item != null) onPick(item);
            }));
            _icon = TaskOverlay.NewImage("Icon", strip, Color.white);
            _icon.rectTransform.sizeDelta = new Vector2(22f, 22f);
            _icon.enabled = false;
            _name = TaskOverlay.NewText("Name", strip, Loc.T(noneKey), 12, GameStyle.TextColor, TextAnchor.MiddleLeft);
            _name.rectTransform.sizeDelta = new Vector2(220f, 22f);
        }

        public void Show(ItemProto item, string text)
        {
            Item = item;
            _icon.sprite = item != null ? GameData.ItemIcon(item.ID) : null;
            // An Image with no sprite is drawn as a plain white square, so it stays hidden until
            // there is an icon.
            _icon.enabled = _icon.sprite != null;
            _name.text = text;
        }
    }
}
