/*
 * Drives the whole plug-in through the example world. Each test starts it with tasks, advances
 * time with Engine.Run and Engine.Frame, and changes world state directly. It then checks the
 * tasks' numbers, the console output for tips and log lines, the save data, the translations and
 * the on-screen texts. The chosen run times fall just before and after the points where reads,
 * alert delays and timing reports happen. Tests run one at a time because the plug-in, the game
 * and Unity share static state.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using crecheng.DSPModSave;
using DSPTaskMaster;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The plug-in's jobs, run by the frame loop as the game runs it.</summary>
    public class PluginTests : PluginTest
    {
        [Fact]
        public void TrackedTasksGetTheirNumbers()
        {
            // One task of each tracked type, planet-bound or global, so a single run fills every
            // kind of number.
            Start(new TodoItem(null, TaskType.ProductionTarget, World.Gear, 150, World.PlanetId),
                new TodoItem(null, TaskType.Surplus, World.IronIngot, 10, World.PlanetId),
                new TodoItem(null, TaskType.InventoryTarget, World.IronOre, 100),
                new TodoItem(null, TaskType.Research, World.Logistics, 0),
                new TodoItem(null, TaskType.Building, World.Assembler, 5, World.PlanetId),
                new TodoItem(null, TaskType.Sphere, World.StarId, 50),
                new TodoItem(null, TaskType.Power, 0, 2, World.PlanetId));
            // 1.5 s covers the first read of the world.
            Engine.Run(1.5f);

            // Three assemblers at 45/min, 100 made last minute.
            Assert.Equal((135L, 100L, false), (Task(0).CurrentAmount, Task(0).ActualAmount, Task(0).IsCompleted));
            // Surplus: 120 made less 100 used gives +20 in CurrentAmount, against a target of 10.
            // ActualAmount holds the made count and TotalAmount the used count.
            Assert.Equal((20L, 120L, 100L, true), (Task(1).CurrentAmount, Task(1).ActualAmount, Task(1).TotalAmount, Task(1).IsCompleted));
            // 120 ore in the inventory meets the target of 100.
            Assert.Equal((120L, true), (Task(2).CurrentAmount, Task(2).IsCompleted));
            // Research in progress reports hashes uploaded against hashes needed: 1,200 of 3,600.
            Assert.Equal((ResearchStatus.Researching, 1200L, 3600L), (Task(3).Research, Task(3).CurrentAmount, Task(3).TotalAmount));
            // Three assemblers placed toward a count of 5.
            Assert.Equal(3L, Task(4).CurrentAmount);
            Assert.Equal(30L, Task(5).CurrentAmount);
            // Power: CurrentAmount is the spare power, 7 generated less 3 demand = 4, which meets
            // the target of 2.
            Assert.Equal((4L, 7L, 3L, true), (Task(6).CurrentAmount, Task(6).ActualAmount, Task(6).TotalAmount, Task(6).IsCompleted));

            // The next second reads the world again.
            World.SetStat(World.IronIngot, 120, 130);
            // With another tech current, the tracked tech reads as queued instead of researching.
            GameMain.history.currentTech = World.Metallurgy;
            Engine.Run(1f);
            // Use now above output gives -10, under the target of 10, so the task reopens.
            Assert.Equal((-10L, false), (Task(1).CurrentAmount, Task(1).IsCompleted));
            Assert.Equal(ResearchStatus.InQueue, Task(3).Research);
        }

        [Fact]
        public void AlertPopsUpWhenAGoalIsReachedAfterItsDelay()
        {
            Start(new TodoItem(null, TaskType.Surplus, World.IronIngot, 30, World.PlanetId));
            Engine.Run(1.5f);
            // 140 made less 100 used = +40, which meets the target of 30.
            World.SetStat(World.IronIngot, 140, 100);
            Engine.Run(1f);
            // One second after the goal is met, the alert delay has not yet passed, so no tip is
            // written.
            Assert.DoesNotContain("Tip:", Output);

            Engine.Run(2f);
            // Two more seconds pass the delay, and the tip shows the reached rate.
            Assert.Contains("Tip: TaskMaster: Surplus Iron Ingot reached (+40/min)", Output);
        }

        [Fact]
        public void AlertPopsUpWhenAProductionGoalFallsBehind()
        {
            Start(new TodoItem(null, TaskType.ProductionTarget, World.Gear, 100, World.PlanetId));
            Engine.Run(1.5f);
            // 50/min made against a target of 100 puts the task behind.
            World.SetStat(World.Gear, 50, 0);
            Engine.Run(8f);
            // Even after 8 s behind, no tip yet: the behind alert waits longer than the reached
            // alert above.
            Assert.DoesNotContain("Tip:", Output);

            Engine.Run(3f);
            // By 11 s the tip fires with the current rate against the target.
            Assert.Contains("Tip: TaskMaster: Produce Gear is behind: 50 / 100 /min", Output);
        }

        [Fact]
        public void SaveGivesTheTasksBackAndUnreadableDataLeavesAnEmptyList()
        {
            // A completed manual reminder with its text, and an open research task.
            Start(new TodoItem("Build a hub", TaskType.Manual, 0, 0, World.PlanetId),
                new TodoItem(null, TaskType.Research, World.Logistics, 0));
            Task(0).IsCompleted = true;
            // SaveGame returns each mod's data by key; this copy is loaded back below.
            var save = DSPModSavePlugin.SaveGame();

            // A save with no entry for the plug-in clears the task list.
            DSPModSavePlugin.LoadGame(new Dictionary<string, byte[]>());
            Assert.Empty(Plugin.GetTodoItems());
            DSPModSavePlugin.LoadGame(save);
            // Only the manual task's description is compared; research is compared with null in
            // that slot.
            Assert.Equal(new[] { ("Build a hub", TaskType.Manual, true, World.PlanetId), (null, TaskType.Research, false, 0) },
                Plugin.GetTodoItems().Select(t => (t.Type == TaskType.Manual ? t.Description : null, t.Type, t.IsCompleted, t.PlanetId)));

            // Data the plug-in reads as version 7 is rejected: the list stays empty and an error
            // is logged instead of an exception escaping.
            save["com.belsario.dsp.taskmaster"] = new byte[] { 7, 0, 0, 0 };
            DSPModSavePlugin.LoadGame(save);
            Assert.Empty(Plugin.GetTodoItems());
            Assert.Contains("[Error  :DSP TaskMaster] Could not read tasks from save: Unsupported task data version 7", Output);
        }

        [Fact]
        public void LangFileBesideTheAssemblyTranslates()
        {
            // The German file goes into a lang folder beside the plug-in assembly, and the finally
            // block removes it again.
            var folder = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "lang");
            Directory.CreateDirectory(folder);
            // window.global keeps only {0}, so its check fails and the English text is used.
            File.WriteAllText(Path.Combine(folder, "de.txt"), "status.done = Fertig\nwindow.global = Global ({0} offen)\n");
            try
            {
                // Clears Loc's cached language so this run reads the new file.
                ResetLoc();
                Start();
                // German is set as the game language and marked loaded before the first lookup
                // below.
                Localization.CurrentLanguage = new Localization.Language { abbr = "de" };
                Localization.Loaded = true;

                Assert.Equal("Fertig", Loc.T("status.done"));
                // The translation lacked {1}, so the English format fills both values.
                Assert.Equal("Global (1 open / 2)", Loc.T("window.global", 1, 2));
                Assert.Contains("[Warning:DSP TaskMaster] de.txt: 'window.global' must use the placeholders {0} {1}, has {0}", Output);
            }
            finally
            {
                Directory.Delete(folder, true);
                ResetLoc();
            }
        }

        // Loc decides its language once per game start.
        private static void ResetLoc()
        {
            // Private static fields found by name: a renamed field makes GetField return null and
            // SetValue throw.
            typeof(Loc).GetField("_resolved", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            typeof(Loc).GetField("_translated", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new Dictionary<string, string>());
        }

        [Fact]
        public void OverlayListsOpenTasksProblemsFirstWithTheDiagnosedReason()
        {
            Start(new TodoItem(null, TaskType.Research, World.Logistics, 0),
                new TodoItem(null, TaskType.Building, World.Assembler, 5, World.PlanetId),
                new TodoItem("Hidden reminder", TaskType.Manual, 0, 0, World.PlanetId),
                new TodoItem(null, TaskType.InventoryTarget, World.IronOre, 150),
                new TodoItem(null, TaskType.ProductionTarget, World.Gear, 150, World.PlanetId));
            Engine.Run(3f);

            var texts = World.ScreenTexts();
            // The gear task has a problem, so it sits first, right under the header with its tag.
            Assert.Equal(new[] { "TASKS", "Earth · 4 open", "Gear", "MISSING INPUT" }, texts.Take(4));
            // Indices must rise: the problem row first, then the building, then the research.
            var order = new[] { "Gear", "Build 5 Assembling Machine Mk.I", "Basic Logistics System" }.Select(t => texts.IndexOf(t)).ToList();
            Assert.Equal(order.OrderBy(i => i), order);
            // The manual reminder does not show in the overlay.
            Assert.DoesNotContain("Hidden reminder", texts);
            // A task that gets done shows as Done, then leaves.
            GameMain.mainPlayer.package.grids[2] = new StorageComponent.Grid { itemId = World.IronOre, count = 30 };
            Engine.Run(1f);
            Assert.Contains("DONE", World.ScreenTexts());
            // Six seconds later the done row has left the overlay.
            Engine.Run(6f);
            Assert.DoesNotContain("Iron Ore", World.ScreenTexts());
        }

        [Fact]
        public void AltTOpensTheWindowWithTheRowsAndTheHeader()
        {
            Start(new TodoItem(null, TaskType.Surplus, World.IronIngot, 10, World.PlanetId),
                new TodoItem(null, TaskType.ProductionTarget, World.Gear, 150, World.PlanetId),
                new TodoItem(null, TaskType.Research, World.Logistics, 0));
            Engine.Run(1.5f);
            Engine.Frame(0.1f, KeyCode.LeftAlt, KeyCode.T);

            // Each row shows its name, short progress, tag, close button, progress line and detail
            // line. Global tasks follow their own header with the open and total counts.
            Assert.Equal(new[]
            {
                "Earth", "planets", "×", "Add a reminder...", "Add", "Add: Planet", "Track...", "Hide done",
                "Gear", "135/150", "MISSING INPUT", "×", "Cap 135 / 150 /min [90%]", "Actual 100/min",
                "Iron Ingot surplus", "+20/min", "DONE", "×", "Surplus +20 / +10 /min [100%]", "Made 120  Used 100",
                "Global (1 open / 1)",
                "Basic Logistics System", "33%", "RESEARCHING", "×", "1,200 / 3,600 hashes [33%]", "Researching"
            }, World.ScreenTexts());

            // The game reopens the surplus and finishes the research with no click: rows and counts follow.
            World.SetStat(World.IronIngot, 120, 115);
            // Setting all hashes uploaded and unlocked finishes the research without a click.
            GameMain.history.techStates[World.Logistics] = new TechState { unlocked = true, hashNeeded = 3600, hashUploaded = 3600 };
            Engine.Run(1f);
            var texts = World.ScreenTexts();
            // The reopened surplus (120 - 115 = +5 against 10) now sorts above the gear row.
            Assert.True(texts.IndexOf("Iron Ingot surplus") < texts.IndexOf("Gear"));
            Assert.Contains("Global (0 open / 1)", texts);

            // In space the window keeps the last planet.
            GameMain.localPlanet = null;
            Engine.Run(0.2f);
            Assert.Equal("Earth (last visited)", World.ScreenTexts()[0]);

            // Alt+T again, here with the right Alt, closes the window, so the overlay header comes
            // first.
            Engine.Frame(0.1f, KeyCode.RightAlt, KeyCode.T);
            Assert.Equal("TASKS", World.ScreenTexts()[0]);
        }

        [Fact]
        public void LogTimingsWritesItsReportEveryTenSeconds()
        {
            Start(new TodoItem(null, TaskType.ProductionTarget, World.Gear, 150, World.PlanetId));
            Plugin.LogTimings.Value = true;
            // At 9.5 s no report is written yet; by 10.5 s one is.
            Engine.Run(9.5f);
            Assert.DoesNotContain("Timings", Output);
            Engine.Run(1f);
            Assert.Contains("Timings (last 10 s): tasks avg", Output);
            // The report counts planets read against planets known.
            Assert.Contains("| planets read 1 of 1", Output);
        }
    }
}
