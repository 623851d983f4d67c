/*
 * Checks the details panel that a click on a task row opens. Each test starts the plug-in with
 * tasks, runs the world long enough for a first read, and opens the task window with Alt+T. It
 * then clicks a row and compares the panel's texts in screen order. Open and Details share that
 * path, and Details cuts the screen list so only the newest panel is compared. Some steps then
 * change a stat or a target and run one more second to show the panel follows.
 */
using System.Collections.Generic;
using System.Linq;
using DSPTaskMaster;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The details window a click on a production, surplus or power row opens.</summary>
    public class DetailsTests : PluginTest
    {
        [Fact]
        public void ProductionDetailsShowTheMachinesBuildingsInputsAndPlanets()
        {
            // Of the three assemblers, one waits for Iron Ingot and one has a full output. So the
            // tag reads MISSING INPUT, and the panel lists the shortfall in buildings (4 needed, 3
            // placed) and in input (150 needed, 120 made).
            var lines = Open("Gear", Gear());

            Assert.Equal(new[]
            {
                "MISSING INPUT", "×", "Why it's behind", "Machines",
                "1 of 3 working normally", "1 of 3 missing input", "Waiting for Iron Ingot",
                "1 of 3 have a full output", "Output isn't taken away fast enough, so they slow down",
                "Buildings for 150/min", "Assembling Machine Mk.I", "4 needed   3 placed",
                "Inputs needed for 150/min", "Iron Ingot", "150 needed   120 made", "Arc Smelter", "3 needed   2 placed",
                Loc.T("details.noteCurrent"), "Track inputs (1)", "Whole chain (2)",
                "Per planet (last minute)", "Earth", "+100   (100 made)"
            }, lines);
        }

        [Fact]
        public void TrackButtonsInsertTheInputsRightBelowTheTask()
        {
            // Each case starts a fresh plug-in through Open. "Track inputs" adds only the direct
            // input, while "Whole chain" adds the input and its ore.
            foreach (var (button, added) in new[] { ("Track inputs (1)", new[] { World.IronIngot }), ("Whole chain (2)", new[] { World.IronIngot, World.IronOre }) })
            {
                Open("Gear", Gear(), new TodoItem(null, TaskType.Surplus, World.IronIngot, 10, World.PlanetId));
                Click(button);

                // New tasks go right after the gear task, each with the gear's 150 target, and in
                // front of the Iron Ingot surplus task that was already in the list.
                var expected = new[] { (World.Gear, 150) }.Concat(added.Select(id => (id, 150))).Append((World.IronIngot, 10));
                Assert.Equal(expected, Plugin.GetTodoItems().Select(t => (t.ItemId, t.TargetAmount)));
                // Added tasks take the gear task's planet.
                Assert.All(Plugin.GetTodoItems(), t => Assert.Equal(World.PlanetId, t.PlanetId));
                // Nothing is left to add.
                var lines = Details();
                // Once the inputs are tracked, the panel shows the tracked note and no chain
                // button.
                Assert.Contains("Inputs tracked", lines);
                Assert.DoesNotContain(lines, l => l.StartsWith("Whole chain"));
            }
        }

        [Fact]
        public void SurplusDetailsShowMadeMinusUsedPerPlanet()
        {
            var lines = Open("Iron Ingot surplus", new TodoItem(null, TaskType.Surplus, World.IronIngot, 10, World.PlanetId));
            // 120 made less 100 used on Earth gives +20, which meets the target of 10, so the tag
            // is DONE.
            Assert.Equal(new[] { "DONE", "×", "Per planet (last minute)", "Earth", "+20   (120 made)", Loc.T("details.surplusNote") }, lines);

            // Refreshed each second.
            World.SetStat(World.IronIngot, 120, 130);
            // With use raised to 130, one second later the line reads 120 - 130 = -10.
            Engine.Run(1f);
            Assert.Contains("-10   (120 made)", Details());
        }

        [Fact]
        public void PowerDetailsListTheGeneratorsAndWhatIsMissing()
        {
            // Item id 0 because a power task tracks no item. The planet has 4 MW spare, so a 10 MW
            // target leaves 6 MW missing, offered as either 3 thermal plants or 20 wind turbines.
            var lines = Open("Earth power", new TodoItem(null, TaskType.Power, 0, 10, World.PlanetId));
            Assert.Equal(new[]
            {
                "POWER", "×", "Generators on this planet",
                "Thermal Power Plant", "3 placed   6.48 MW", "Wind Turbine", "4 placed   1.2 MW",
                "Target", "10 MW", "6 MW missing: buildings needed", "3 x Thermal Power Plant", "20 x Wind Turbine",
                Loc.T("details.powerNote")
            }, lines);

            // 4 MW spare meets a 3 MW target.
            Task(0).SetTarget(3);
            Engine.Run(1f);
            // Skip(7) passes the tag, the close button, the heading and the two generator rows (a
            // name and a count each), landing on "Target".
            Assert.Equal(new[] { "Target", "3 MW", "Enough spare power for the target." }, Details().Skip(7).Take(3));
        }

        /// <summary>
        /// Gear production task at 150/min on the example planet, used by the tests above.
        /// </summary>
        private static TodoItem Gear() => new TodoItem(null, TaskType.ProductionTarget, World.Gear, 150, World.PlanetId);

        // Opens the task window and clicks on the row holding the text.
        private List<string> Open(string row, params TodoItem[] tasks)
        {
            Start(tasks);
            // 1.5 s lets tasks get their first numbers before the window opens.
            Engine.Run(1.5f);
            // One 0.1 s frame with Alt+T held opens the task window.
            Engine.Frame(0.1f, KeyCode.LeftAlt, KeyCode.T);
            ClickOn(row);
            return Details();
        }

        // The details window's texts: from its status tag on, the last window shown.
        private static List<string> Details()
        {
            var texts = World.ScreenTexts();
            // The status tag sits right before the panel's close "×", so starting one before the
            // last "×" gives the newest panel's texts to the end. With no "×", LastIndexOf returns
            // -1 and Skip(-2) returns every text.
            return texts.Skip(texts.LastIndexOf("×") - 1).ToList();
        }
    }
}
