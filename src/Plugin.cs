/*
 * Hosts the mod inside the game: Awake binds the config values, attaches the UI component and
 * registers with the mod-save library, so tasks travel in and out of each save through Export,
 * Import and IntoOtherSave. Each frame, Update checks the two toggle keys and whether the local
 * planet changed; a change refreshes tasks and UI at once. Once per second it refreshes task
 * values through the tracker, raises alerts, updates window and overlay, and can record timings.
 * The task list, the planet ids, the alert state and the tracker are shared by these paths, and
 * SetTodoItems swaps the list and resets all of them together.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using crecheng.DSPModSave;
using UnityEngine;

namespace DSPTaskMaster
{
    [BepInPlugin("com.belsario.dsp.taskmaster", "DSP TaskMaster", "1.2.0")]
    [BepInDependency("crecheng.DSPModSave", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin, IModCanSave
    {
        /// <summary>
        /// Set in Awake. Loc reads it and stays with English while it is still null.
        /// </summary>
        public static Plugin Instance;
        
        /// <summary>
        /// GetTodoItems hands out this very list. A caller that keeps it holds the old list once
        /// SetTodoItems puts a new one in place.
        /// </summary>
        private List<TodoItem> _todoItems = new List<TodoItem>();
        /// <summary>
        /// Collects Time.deltaTime between the once-per-second passes. It is set back to 0 rather
        /// than reduced by one second, so a frame's overshoot is dropped.
        /// </summary>
        private float _checkTimer = 0f;
        /// <summary>
        /// Last non-zero planet id the player stood on. It is kept while the game reports no local
        /// planet, used by GetDisplayPlanetId, and written into the save so a game saved in space
        /// still knows its planet.
        /// </summary>
        private int _lastPlanetId = 0;
        /// <summary>
        /// Planet id seen in the previous frame. -1 differs from the 0 reported off-planet, so the
        /// first Update after start or after SetTodoItems always counts as a planet change and
        /// refreshes at once.
        /// </summary>
        private int _lastLocalId = -1;
        private readonly Alerts _alerts = new Alerts();
        private readonly TaskTracker _tracker = new TaskTracker();
        private readonly PerfLog _perf = new PerfLog();

        public ConfigEntry<KeyboardShortcut> ToggleKey;
        public ConfigEntry<KeyboardShortcut> ToggleKeyAlt;
        public ConfigEntry<string> Language;
        public ConfigEntry<float> WindowX;
        public ConfigEntry<float> WindowY;
        public ConfigEntry<float> WindowWidth;
        public ConfigEntry<float> WindowHeight;
        public ConfigEntry<bool> AlertsEnabled;
        public ConfigEntry<bool> AlertBehind;
        public ConfigEntry<bool> OverlayEnabled;
        public ConfigEntry<float> OverlayX;
        public ConfigEntry<float> OverlayY;
        public ConfigEntry<float> ScanBudgetMs;
        public ConfigEntry<bool> LogTimings;

        /// <summary>
        /// Exposes the protected BepInEx Logger, so static helpers such as Loc can write through
        /// this plugin's log source.
        /// </summary>
        public BepInEx.Logging.ManualLogSource Log => Logger;

        private void Awake()
        {
            Instance = this;
            // Language is chosen before any text exists: there is no in-game
            // switcher, the first translated text decides, so a change takes
            // effect on the next game start.
            Language = Config.Bind(
                "General",
                "Language",
                "auto",
                "Language of the mod's own texts. auto = the game's language if the lang folder has a translation for it, otherwise English. en = always English. Any other value is a file name from the lang folder (without .txt). Takes effect after restarting the game.");
            ToggleKey = Config.Bind(
                "Window",
                "Toggle key",
                new KeyboardShortcut(KeyCode.T, KeyCode.LeftAlt),
                "Opens and closes the task window.");
            // A KeyboardShortcut matches only its exact modifier set, so Alt+T needs one binding
            // per Alt key. Clearing this one leaves only the left-Alt binding working.
            ToggleKeyAlt = Config.Bind(
                "Window",
                "Toggle key (alternative)",
                new KeyboardShortcut(KeyCode.T, KeyCode.RightAlt),
                "Second key for the task window (a shortcut matches only its exact modifier keys). Clear it to disable.");
            WindowX = Config.Bind("Window", "X", 0f, "Left edge relative to the screen center (UI units). Set Width to 0 to reset.");
            WindowY = Config.Bind("Window", "Y", 0f, "Top edge relative to the screen center (UI units).");
            // Width and Height at 0 mean automatic size. The X description also uses Width 0 as
            // the way to reset the window's placement.
            WindowWidth = Config.Bind("Window", "Width", 0f, "Window width in UI units. 0 = automatic (fits screen size).");
            WindowHeight = Config.Bind("Window", "Height", 0f, "Window height in UI units. 0 = automatic (fits screen size).");
            AlertsEnabled = Config.Bind("Alerts", "Enabled", true, "Show an on-screen message when a tracked task reaches its target.");
            AlertBehind = Config.Bind("Alerts", "Behind", true, "Also alert when a production task falls behind or drops below its target.");
            OverlayEnabled = Config.Bind("Overlay", "Enabled", true, "Show a small list of open tasks at the screen edge while the window is closed.");
            OverlayX = Config.Bind("Overlay", "X", 0f, "Right edge offset from the screen's right edge (UI units, negative = left). 0/0 = default position.");
            OverlayY = Config.Bind("Overlay", "Y", 0f, "Top edge offset from the screen's top edge (UI units, negative = down). 0/0 = default position.");
            // UpdateTasks raises this to at least 0.1 ms, so a zero or negative value still lets
            // the background scan move on.
            ScanBudgetMs = Config.Bind("Performance", "Scan budget (ms)", 2f, "Time per second for re-reading the machines of planets you are not on or viewing. The current and viewed planet are always read every second. Higher = capacity and building counts of other planets update faster.");
            LogTimings = Config.Bind("Performance", "Log timings", false, "Write how long the per-second update takes to the BepInEx log every 10 seconds.");
            gameObject.AddComponent<UIManager>();
            DSPModSavePlugin.AddModSaveManually(this);
            Logger.LogInfo("Plugin com.belsario.dsp.taskmaster is loaded!");
        }

        public int GetCurrentPlanetId()
        {
            // 0 stands for "not on a planet" throughout the plugin: GetDisplayPlanetId and Update
            // both test for it.
            return GameMain.localPlanet == null ? 0 : GameMain.localPlanet.id;
        }

        public bool IsOnPlanet()
        {
            return GameMain.localPlanet != null;
        }

        /// <summary>
        /// Planet the plugin is anchored to: the one you are on, or - while the
        /// game counts you as nowhere - the last one you were on.
        /// </summary>
        public int GetDisplayPlanetId()
        {
            int current = GetCurrentPlanetId();
            // Landing on planet 103 returns 103. After take-off the current id is 0, so 103 is
            // still returned. Before any landing or loaded save it returns 0.
            return current == 0 ? _lastPlanetId : current;
        }

        public void Export(System.IO.BinaryWriter w)
        {
            // The anchor planet is saved with the tasks, so Import can restore _lastPlanetId even
            // when the game was saved in space.
            SaveManager.Write(w, _todoItems, GetDisplayPlanetId());
        }

        public void Import(System.IO.BinaryReader r)
        {
            try
            {
                // The planet id read from the save goes into SetTodoItems, so the anchor survives
                // a reload.
                List<TodoItem> loaded = SaveManager.Read(r, out int planetId);
                SetTodoItems(loaded, planetId);
                Logger.LogInfo($"Loaded {loaded.Count} tasks from save.");
            }
            catch(System.Exception ex)
            {
                Logger.LogError($"Could not read tasks from save: {ex.Message}");
                // A failed read falls back to an empty list. Otherwise the tasks of the previously
                // loaded game would stay attached to this one.
                SetTodoItems(new List<TodoItem>());
            }
        }

        public void IntoOtherSave()
        {
            // Starts this game with no tasks and fresh alert and tracker state, so tasks of the
            // previously loaded game do not carry over.
            SetTodoItems(new List<TodoItem>());
        }

        public List<TodoItem> GetTodoItems()
        {
            return _todoItems;
        }

        /// <summary>
        /// Called from the UI after a target was edited: the value the alert
        /// last raised on refers to a different target now, so the next arrival
        /// must talk again.
        /// </summary>
        public void OnTargetEdited(TodoItem item)
        {
            _alerts.Forget(item);
        }

        public void SetTodoItems(List<TodoItem> items, int lastPlanetId = 0)
        {
            // A null list becomes an empty one, so the rest of the plugin can always iterate
            // _todoItems.
            _todoItems = items ?? new List<TodoItem>();
            _lastPlanetId = lastPlanetId;
            // Forces the next Update to see a planet change, which runs UpdateTasks and RefreshUI
            // for the new list without waiting for the one-second pass.
            _lastLocalId = -1;
            // Alert and tracker state belongs to the replaced items. Resetting both keeps values
            // remembered from the old list from being compared with the new one.
            _alerts.Reset();
            _tracker.Reset();
            // Import can run before the UI component has set its Instance, so every UI call in
            // this class is guarded.
            if(UIManager.Instance != null)
            {
                UIManager.Instance.RefreshUI();
            }
        }

        private void Update()
        {
            if(ToggleKey.Value.IsDown() || ToggleKeyAlt.Value.IsDown())
            {
                if(UIManager.Instance != null)
                {
                    UIManager.Instance.ToggleWindow();
                }
            }

            int currentLocalId = GetCurrentPlanetId();
            // Example: stepping from planet 103 into space gives 0 ≠ 103. _lastLocalId becomes 0,
            // _lastPlanetId stays 103, and the UI and tasks refresh at once.
            if(currentLocalId != _lastLocalId)
            {
                _lastLocalId = currentLocalId;
                if(currentLocalId != 0)
                {
                    _lastPlanetId = currentLocalId;
                }
                if(UIManager.Instance != null)
                {
                    // UpdateTasks below reads UIManager.ViewedPlanetId, so whatever this call
                    // changes is already in place for the immediate refresh.
                    UIManager.Instance.OnLocalPlanetChanged();
                }
                // Fresh numbers at once: the answer to travelling is never
                // something the player has to wait a second for.
                UpdateTasks();
                if(UIManager.Instance != null)
                {
                    UIManager.Instance.RefreshUI();
                }
            }

            _checkTimer += Time.deltaTime;
            // A frame of 1.3 s triggers one pass and drops the extra 0.3 s. Slow frames never
            // queue up several passes.
            if(_checkTimer >= 1.0f)
            {
                _checkTimer = 0f;
                // Read once so that every section and the report in this pass follow the same
                // setting.
                bool timing = LogTimings.Value;
                long start = PerfLog.Start();
                UpdateTasks();
                if(timing)
                {
                    _perf.Add("tasks", start);
                    // Each pass overwrites the note, so the ten-second report shows only the
                    // planet counts of its last pass.
                    _perf.Note($"planets read {_tracker.LastScanned} of {_tracker.LastNeeded}");
                }
                // Runs after UpdateTasks so alerts compare against the values refreshed in this
                // same pass.
                Alerts.Announce(_alerts.Check(_todoItems));
                if(UIManager.Instance != null)
                {
                    start = PerfLog.Start();
                    UIManager.Instance.UpdateValues();
                    if(timing)
                    {
                        _perf.Add("window", start);
                    }
                    start = PerfLog.Start();
                    UIManager.Instance.UpdateOverlay();
                    if(timing)
                    {
                        _perf.Add("overlay", start);
                    }
                }
                // Each pass counts as one second, so PerfLog reports every tenth timed pass. While
                // timing is off Tick is not called, and sections already collected wait.
                string report = timing ? _perf.Tick(1f) : null;
                if(report != null)
                {
                    Logger.LogInfo(report);
                }
            }
        }

        /// <summary>
        /// Times a part of the per second update against the Log timings
        /// config value, so no section pays the stopwatch without the user
        /// asking for the numbers.
        /// </summary>
        public void AddTiming(string section, long start)
        {
            // LogTimings is null until Awake binds it. The check lets callers time sections at any
            // point.
            if(LogTimings != null && LogTimings.Value)
            {
                _perf.Add(section, start);
            }
        }

        private void UpdateTasks()
        {
            // A set, so the display and viewed planet are scanned only once when they are the same
            // planet.
            HashSet<int> immediatePlanetIds = new HashSet<int>();
            // The planet the player is on and the one viewed are always read right away,
            // no scan budget may make them answer a second late.
            immediatePlanetIds.Add(GetDisplayPlanetId());
            if(UIManager.Instance != null)
            {
                immediatePlanetIds.Add(UIManager.Instance.ViewedPlanetId);
            }
            // Example: a config value of 0 or -5 becomes 0.1 ms.
            _tracker.ScanBudgetMs = System.Math.Max(0.1, ScanBudgetMs.Value);
            _tracker.Update(_todoItems, immediatePlanetIds);
        }
    }
}
