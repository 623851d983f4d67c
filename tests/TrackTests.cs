/*
 * Uses the Track popup through its buttons, pickers and text fields as a player would. Each test
 * starts the plug-in with no tasks, opens the task window and the popup, fills fields and clicks
 * the add buttons. It then reads the tasks created as (type, item, target, planet) tuples. Some
 * tests run one more second to show a new task takes its numbers from the world.
 */
using System.Linq;
using DSPTaskMaster;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The Track popup, used through its controls as a player uses them.</summary>
    public class TrackTests : PluginTest
    {
        [Fact]
        public void ItemTabAddsProduceInventoryAndSurplusTargets()
        {
            OpenTrack();
            Assert.Contains("No item picked", World.ScreenTexts());
            Click("Pick item...");
            UIItemPicker.Pick(LDB.items.Select(World.Gear));
            Field("Target").text = "150";
            // Produce adds the task for the current planet, while the inventory task is global.
            Click("Produce /min");
            Click("In inventory");
            // Switching the scope makes the following surplus task global, with planet 0.
            Click("Add: Planet");
            Click("Surplus /min");

            Assert.Equal(new[]
            {
                (TaskType.ProductionTarget, World.Gear, 150, World.PlanetId),
                (TaskType.InventoryTarget, World.Gear, 150, 0),
                (TaskType.Surplus, World.Gear, 150, 0)
            }, Tasks());
            Engine.Run(1f);
            // Three assemblers at 45/min give 135.
            Assert.Equal(135L, Task(0).CurrentAmount);
        }

        [Fact]
        public void ResearchTabListsWhatIsLeftAndAddsTheClickedTech()
        {
            OpenTrack();
            Click("Research");
            var texts = World.ScreenTexts();
            // Each remaining tech shows its state right under its name.
            Assert.Equal(new[] { "Basic Logistics System", "Available", "Automatic Metallurgy", "Locked" }, texts.Skip(texts.IndexOf("Basic Logistics System")).Take(4));
            Assert.DoesNotContain("Electromagnetism", texts);

            // "metal" matches "Automatic Metallurgy", so the search ignores case.
            Field("Search research...").text = "metal";
            Assert.DoesNotContain("Basic Logistics System", World.ScreenTexts());
            ClickOn("Automatic Metallurgy");
            Field("Search research...").text = "rocket";
            // A search with no match shows a note and leaves the task already added in place.
            Assert.Contains("No research matches.", World.ScreenTexts());

            Assert.Equal(new[] { (TaskType.Research, World.Metallurgy, 0, 0) }, Tasks());
            Engine.Run(1f);
            // After a second the new tech task reads as queued.
            Assert.Equal(ResearchStatus.InQueue, Task(0).Research);
        }

        [Fact]
        public void BuildingsTabAddsACountOfThePickedBuilding()
        {
            OpenTrack();
            Click("Buildings");
            Assert.Contains("No building picked", World.ScreenTexts());
            Click("Pick building...");
            UIItemPicker.Pick(LDB.items.Select(World.Assembler));
            Field("Count").text = "5";
            // Several Add buttons are on screen, so the search is limited to the Count field's
            // parent.
            Click("Add", Field("Count").transform.parent.gameObject);

            Assert.Equal(new[] { (TaskType.Building, World.Assembler, 5, World.PlanetId) }, Tasks());
            Engine.Run(1f);
            // Three assemblers are placed on the planet.
            Assert.Equal(3L, Task(0).CurrentAmount);
        }

        [Fact]
        public void PowerTabAddsSparePowerForThePlanetAndSphereForItsStar()
        {
            OpenTrack();
            Click("Power");
            // The planet line shows 7 MW generated against 3 MW demand.
            Assert.Contains("Earth  (gen 7 MW, demand 3 MW)", World.ScreenTexts());
            Assert.Contains("Sol", World.ScreenTexts());
            Click("Add: Planet");
            Field("Spare").text = "2";
            Click("Add", Field("Spare").transform.parent.gameObject);
            Field("Sphere").text = "50";
            Click("Add", Field("Sphere").transform.parent.gameObject);

            Assert.Equal(new[] { (TaskType.Power, 0, 2, World.PlanetId), (TaskType.Sphere, World.StarId, 50, 0) }, Tasks());
            Engine.Run(1f);
            // 7 - 3 = 4 MW spare, and the star's sphere reads 30.
            Assert.Equal((4L, 30L), (Task(0).CurrentAmount, Task(1).CurrentAmount));
        }

        [Fact]
        public void BadTargetsAndANonBuildingAddNothing()
        {
            OpenTrack();
            Click("Pick item...");
            UIItemPicker.Pick(LDB.items.Select(World.Gear));
            // Empty, zero, negative and non-numeric targets are each tried on all three buttons.
            foreach (var bad in new[] { "", "0", "-5", "abc" })
            {
                Field("Target").text = bad;
                Click("Produce /min");
                Click("Surplus /min");
                Click("In inventory");
            }

            Click("Buildings");
            Click("Pick building...");
            UIItemPicker.Pick(LDB.items.Select(World.Gear));
            // Picking a non-building shows a note, and Add then creates nothing.
            Assert.Contains("Gear is not a building. Pick a building.", World.ScreenTexts());
            Field("Count").text = "5";
            Click("Add", Field("Count").transform.parent.gameObject);

            Click("Power");
            Field("Spare").text = "0";
            Click("Add", Field("Spare").transform.parent.gameObject);
            Field("Sphere").text = "-5";
            Click("Add", Field("Sphere").transform.parent.gameObject);
            // None of the attempts above created a task.
            Assert.Empty(Plugin.GetTodoItems());
        }

        private void OpenTrack()
        {
            // Starts with no tasks, lets a first read run, opens the window with Alt+T and then
            // opens the popup.
            Start();
            Engine.Run(1.5f);
            Engine.Frame(0.1f, KeyCode.LeftAlt, KeyCode.T);
            Click("Track...");
        }

        /// <summary>
        /// Tasks as (type, item, target, planet) tuples, in list order.
        /// </summary>
        private (TaskType, int, int, int)[] Tasks() => Plugin.GetTodoItems().Select(t => (t.Type, t.ItemId, t.TargetAmount, t.PlanetId)).ToArray();
    }
}
