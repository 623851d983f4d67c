/*
 * Drives the task window as a player would. Each test starts the plugin with a set of tasks, lets
 * the engine run, and opens the window with Left Alt+T. It then clicks buttons, types into fields
 * or fires pointer events. Finally it checks the task list, the saved settings and the exact texts
 * on screen. Open, Reminder and EndEdit keep that setup in one place, so every test begins from
 * the same opened window on the same planet.
 */
using System.Linq;
using crecheng.DSPModSave;
using DSPTaskMaster;
using Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>The task window's controls, clicked as a player clicks them.</summary>
    public class WindowTests : PluginTest
    {
        private void Open(params TodoItem[] tasks)
        {
            // Start seeds the tasks. The engine then runs 1.5 seconds before a single 0.1 second
            // frame presses Left Alt and T together.
            Start(tasks);
            Engine.Run(1.5f);
            Engine.Frame(0.1f, KeyCode.LeftAlt, KeyCode.T);
        }

        /// <summary>
        /// A manual reminder has zero item and zero amount. Passing 0 as planetId puts it on the
        /// global list, as Call home shows below.
        /// </summary>
        private static TodoItem Reminder(string text, int planetId = World.PlanetId) => new TodoItem(text, TaskType.Manual, 0, 0, planetId);

        // Enter or Esc ends the edit, as the text box reports it.
        private static void EndEdit(InputField field, string text, KeyCode key)
        {
            // The text is set first and the key frame runs before onEndEdit fires. So the same
            // text, such as 200, is kept or dropped depending on whether that frame pressed Return
            // or Escape.
            field.text = text;
            Engine.Frame(0f, key);
            field.onEndEdit.Invoke(field.text);
        }

        [Fact]
        public void DraggingTheHeaderMovesTheWindowAndSavesItsPlacement()
        {
            Open();
            var header = Clickable("Earth");
            // The header's parent is the window, starting at x -288, y 378, size 576 by 756.
            var window = (RectTransform)header.transform.parent;
            Assert.Equal((-288f, 378f, 576f, 756f), (window.anchoredPosition.x, window.anchoredPosition.y, window.sizeDelta.x, window.sizeDelta.y));
            // Every trigger entry on the header gets the same pointer delta of 40, -20.
            foreach (var entry in header.GetComponent<UnityEngine.EventSystems.EventTrigger>().triggers)
            {
                entry.callback.Invoke(new UnityEngine.EventSystems.PointerEventData { delta = new Vector2(40f, -20f) });
            }

            // -288 + 40 = -248 and 378 - 20 = 358, while the size stays 576 by 756. The new X also
            // reaches the config file on disk.
            Assert.Equal((-248f, 358f, 576f, 756f), (Plugin.WindowX.Value, Plugin.WindowY.Value, Plugin.WindowWidth.Value, Plugin.WindowHeight.Value));
            Assert.Contains("X = -248", System.IO.File.ReadAllText(System.IO.Path.Combine(ConfigFolder, "com.belsario.dsp.taskmaster.cfg")));
        }

        [Fact]
        public void ReminderBoxAddsToThePlanetOrGlobalList()
        {
            Open();
            // Surrounding spaces are trimmed, so "  Build a hub  " is stored as "Build a hub".
            Field("Add a reminder...").text = "  Build a hub  ";
            Click("Add");
            // The scope button switches new reminders from the planet to the global list (planet
            // id 0), and then reads Add: Global.
            Click("Add: Planet");
            Field("Add a reminder...").text = "Call home";
            Click("Add");
            // Text of only spaces adds nothing, leaving two tasks.
            Field("Add a reminder...").text = "   ";
            Click("Add");

            Assert.Equal(new[] { ("Build a hub", World.PlanetId), ("Call home", 0) },
                Plugin.GetTodoItems().Select(t => (t.Description, t.PlanetId)));
            Assert.All(Plugin.GetTodoItems(), t => Assert.Equal(TaskType.Manual, t.Type));
            Assert.Contains("Add: Global", World.ScreenTexts());
        }

        [Fact]
        public void CheckBoxMarksAReminderDoneAndOpenAgain()
        {
            Open(Reminder("Build a hub"));
            Click("Check", Row("Build a hub"));
            Assert.True(Task(0).IsCompleted);
            Assert.Contains("✓", World.ScreenTexts());
            // A second click on the same box reopens the task and removes the check mark.
            Click("Check", Row("Build a hub"));
            Assert.False(Task(0).IsCompleted);
            Assert.DoesNotContain("✓", World.ScreenTexts());
        }

        [Fact]
        public void EditTargetSavesOnEnterAndKeepsTheOldOneOtherwise()
        {
            Open(new TodoItem(null, TaskType.ProductionTarget, World.Gear, 150, World.PlanetId),
                new TodoItem(null, TaskType.Power, 0, 10, World.PlanetId));
            // Clicking the progress text opens an input field in the Gear row, prefilled with the
            // current target of 150.
            Click("135/150");
            var field = Row("Gear").GetComponentInChildren<InputField>();
            Assert.Equal("150", field.text);
            Assert.Contains("Enter saves, Esc cancels", World.ScreenTexts());
            EndEdit(field, "120", KeyCode.Return);
            // Saving 120 marks the task completed, and the row then reads 100/120.
            Assert.Equal((120, true), (Task(0).TargetAmount, Task(0).IsCompleted));
            Assert.Contains("100/120", World.ScreenTexts());

            // A zero, non-numeric text, and a value ended with Escape each leave the target at
            // 120.
            foreach (var (text, key) in new[] { ("0", KeyCode.Return), ("abc", KeyCode.KeypadEnter), ("200", KeyCode.Escape) })
            {
                Click("100/120");
                EndEdit(Row("Gear").GetComponentInChildren<InputField>(), text, key);
                Assert.Equal(120, Task(0).TargetAmount);
            }

            // The power row shows its target as +4 MW, and its edit hint names the unit.
            Click("+4 MW");
            Assert.Contains("MW. Enter saves, Esc cancels", World.ScreenTexts());
        }

        [Fact]
        public void DeleteOffersAnUndoUntilItsTimeIsOverOrTheListIsLoaded()
        {
            Open(Reminder("First"), Reminder("Second"));
            // × removes First at once and shows a Deleted: First notice with Undo.
            Click("×", Row("First"));
            Assert.Equal(new[] { "Second" }, Plugin.GetTodoItems().Select(t => t.Description));
            Assert.Contains("Deleted: First", World.ScreenTexts());
            // Undo puts First back ahead of Second and removes the notice.
            Click("Undo");
            Assert.Equal(new[] { "First", "Second" }, Plugin.GetTodoItems().Select(t => t.Description));
            Assert.DoesNotContain("Undo", World.ScreenTexts());

            Click("×", Row("First"));
            // The Undo is still there after 5 seconds and gone after 7, so its lifetime ends in
            // between.
            Engine.Run(5f);
            Assert.Contains("Undo", World.ScreenTexts());
            Engine.Run(2f);
            Assert.DoesNotContain("Undo", World.ScreenTexts());

            // The save is taken before the delete, and loading it drops the pending Undo.
            var save = DSPModSavePlugin.SaveGame();
            Click("×", Row("Second"));
            DSPModSavePlugin.LoadGame(save);
            Assert.DoesNotContain("Undo", World.ScreenTexts());
        }

        [Fact]
        public void ArrowsMoveATaskInsideItsGroupAndHalf()
        {
            // A, B and C are on this planet and Global is in the other group. So A has no Up
            // button and Global no Down, and Button throws when the row lacks one.
            Open(Reminder("A"), Reminder("B"), Reminder("Global", 0), Reminder("C"));
            Assert.Throws<System.InvalidOperationException>(() => Button("Up", Row("A")));
            Assert.Throws<System.InvalidOperationException>(() => Button("Down", Row("Global")));
            // B swaps with C, the next task of its own group, skipping Global in the list.
            Click("Down", Row("B"));
            Assert.Equal(new[] { "A", "C", "Global", "B" }, Plugin.GetTodoItems().Select(t => t.Description));
            // Two Up clicks move B past C, then past A.
            Click("Up", Row("B"));
            Click("Up", Row("B"));
            Assert.Equal(new[] { "B", "A", "Global", "C" }, Plugin.GetTodoItems().Select(t => t.Description));
        }

        [Fact]
        public void HideDoneLeavesCountsOfTheHiddenTasks()
        {
            Open(Reminder("Open"), Reminder("Done"), Reminder("Global done", 0));
            Click("Check", Row("Done"));
            Click("Check", Row("Global done"));
            Click("Hide done");

            var texts = World.ScreenTexts();
            Assert.Contains("Show done", texts);
            Assert.Contains("Open", texts);
            // Each group leaves a count of its hidden tasks. The check on Done is an exact text
            // match.
            Assert.Contains("1 completed hidden", texts);
            Assert.Contains("All 1 tasks done (hidden).", texts);
            Assert.DoesNotContain("Done", texts);
            Click("Show done");
            Assert.Contains("Global done", World.ScreenTexts());
        }

        [Fact]
        public void PlanetOverviewGroupsPlanetsByStarAndViewsOne()
        {
            // A second star, Alpha, with one planet of id 201.
            var alpha = new StarData { id = 2, index = 1, displayName = "Alpha", planetCount = 1 };
            alpha.planets = new[] { new PlanetData { id = 201, displayName = "Alpha I", star = alpha } };
            Open(Reminder("Hub"), new TodoItem(null, TaskType.ProductionTarget, World.Gear, 150, World.PlanetId),
                Reminder("Mine", 201), Reminder("Lost", 999));
            // Lost on planet 999 matches no star and so is listed under Unknown system.
            GameMain.data.galaxy.stars = new[] { GameMain.data.galaxy.stars[0], alpha };
            GameMain.data.galaxy.starCount = 2;
            // Mine is the third task, so Alpha's only task is done and Alpha stays out of the list
            // until Show done (1).
            Task(2).IsCompleted = true;
            Click("planets");

            // Earth counts Hub and the gear target as open, and one task as behind. The planet
            // being viewed shows Viewing instead of a View button. The filter drops the main
            // window's own controls.
            Assert.Equal(new[]
            {
                "Planets with tasks", "×", "Show the planet I'm on", "Show done (1)",
                "Sol  (this system)", "1 planet", "Earth  (you are here)", "2 open   1 behind", "Viewing", "»",
                "Unknown system", "1 planet", "Planet 999", "1 open", "View", "»"
            }, World.ScreenTexts().Where(t => !new[] { "Add a reminder...", "Add", "Add: Planet", "Track...", "Hide done", "planets" }.Contains(t)));

            Click("Show done (1)");
            Assert.Contains("all 1 done", World.ScreenTexts());
            Click("View", Row("Alpha I"));
            Assert.Equal("Alpha I (viewing)", World.ScreenTexts()[0]);
            Assert.Contains("Mine", World.ScreenTexts());
            Assert.DoesNotContain("Hub", World.ScreenTexts());

            Click("planets");
            Click("Show the planet I'm on");
            Assert.Equal("Earth", World.ScreenTexts()[0]);
        }

        [Fact]
        public void NavigationButtonSetsAndClearsTheArrow()
        {
            Open(Reminder("Hub"));
            Click("planets");
            // The » button points the player's navigation at Earth's id and writes a tip. A second
            // click resets it to 0.
            Click("»", Row("Earth  (you are here)"));
            Assert.Equal(World.PlanetId, GameMain.mainPlayer.navigation.indicatorAstroId);
            Assert.Contains("Tip: TaskMaster: navigating to Earth", Output);
            Click("»", Row("Earth  (you are here)"));
            Assert.Equal(0, GameMain.mainPlayer.navigation.indicatorAstroId);
            Assert.Contains("Tip: TaskMaster: navigation to Earth cleared", Output);
        }
    }
}
