/*
 * Calls the plug-in's helpers directly, with hand-built data and no game loop. It covers the
 * planet and reason schedulers, the production rate math, the number and progress texts, the task
 * rules, the alert messages, and the language file parser and checks. Expected values are exact,
 * so each one doubles as a worked example of its rule. The scheduler tests depend on call order,
 * because each call changes state the scheduler keeps.
 */
using System.Collections.Generic;
using DSPTaskMaster;
using Xunit;

namespace Tests
{
    /// <summary>The rules the jobs rest on, without a game.</summary>
    public class RuleTests
    {
        [Fact]
        public void ScanSchedulerScansNewAndPriorityPlanetsNowAndRotatesTheRest()
        {
            var scheduler = new ScanScheduler();
            var must = new List<int>();
            var optional = new List<int>();
            // Planet 1 is missing from the third list and planet 2 is in the second, so both go to
            // must. The others go to optional in order.
            scheduler.Plan(new[] { 1, 2, 3, 4 }, new[] { 2 }, new[] { 2, 3, 4 }, must, optional);
            Assert.Equal(new[] { 1, 2 }, must);
            Assert.Equal(new[] { 3, 4 }, optional);

            scheduler.Advance(1);
            // The same lists are passed again: must empty and optional holding exactly four
            // entries show that Plan replaces their contents instead of appending.
            scheduler.Plan(new[] { 1, 2, 3, 4 }, new int[0], new[] { 1, 2, 3, 4 }, must, optional);
            Assert.Empty(must);
            // After Advance(1), the rotation starts one place on: 2, 3, 4, 1.
            Assert.Equal(new[] { 2, 3, 4, 1 }, optional);
        }

        [Fact]
        public void ReasonSchedulerPicksTheNewestThenTheMostOverdue()
        {
            var scheduler = new ReasonScheduler();
            var planet = new TodoItem(null, TaskType.ProductionTarget, 1, 10, 101);
            var global = new TodoItem(null, TaskType.ProductionTarget, 2, 10);
            // With nothing analyzed yet, the planet task is picked before the global one.
            Assert.Same(planet, scheduler.PickDue(new[] { planet, global }, 0f));
            scheduler.Analyzed(planet, 0f);
            Assert.Same(global, scheduler.PickDue(new[] { planet, global }, 0f));
            scheduler.Analyzed(global, 0f);

            // Both were analyzed at 0: nothing is due at 2.9 s, and the planet task is due at 3 s.
            Assert.Null(scheduler.PickDue(new[] { planet, global }, 2.9f));
            Assert.Same(planet, scheduler.PickDue(new[] { planet, global }, 3f));
            scheduler.Analyzed(planet, 8f);
            // At 10 s the global task, last analyzed at 0, is more overdue than the planet task
            // analyzed at 8.
            Assert.Same(global, scheduler.PickDue(new[] { planet, global }, 10f));
            scheduler.Forget(global);
            // Forget drops the record, so the global task counts as new and is picked even at 4 s.
            Assert.Same(global, scheduler.PickDue(new[] { planet, global }, 4f));
        }

        [Fact]
        public void ProductionMathComputesRatesAsTheGameDoes()
        {
            // An arc smelter (speed 1x) on a 1 s recipe makes 60 a minute; proliferator adds its extra time.
            Assert.Equal(60.0, ProductionMath.CyclesPerMinute(600000, 0, 10000, 0));
            // Setting the second and fourth arguments raises the rate from 60 to 75.
            Assert.Equal(75.0, ProductionMath.CyclesPerMinute(600000, 2400000, 10000, 10000));
            // A zero first argument gives 0.
            Assert.Equal(0.0, ProductionMath.CyclesPerMinute(0, 0, 10000, 0));

            // Index 0 is an empty vein; the miner points only at vein 1.
            var veins = new[] { default(VeinData), new VeinData { productId = 1007, amount = 25000 } };
            var miner = new MinerComponent { type = EMinerType.Vein, veinCount = 4, veins = new[] { 1 }, period = 1200000, speed = 10000 };
            // The vein miner yields 60/min, compared to 6 decimals, and reports the vein's product
            // id.
            Assert.Equal(60.0, ProductionMath.MinerRatePerMinute(ref miner, veins, 0.5f, out var product), 6);
            Assert.Equal(1007, product);
            miner.type = EMinerType.Oil;
            // Oil rate is the vein amount times the game's oil speed multiplier times 30.
            Assert.Equal(25000 * VeinData.oilSpeedMultiplier * 30.0, ProductionMath.MinerRatePerMinute(ref miner, veins, 1f, out _), 3);
            miner.type = EMinerType.None;
            // A miner of type None makes nothing.
            Assert.Equal(0.0, ProductionMath.MinerRatePerMinute(ref miner, veins, 1f, out _));
        }

        [Fact]
        public void TaskTextFormatsNumbersInvariantly()
        {
            // 99,999 stays whole with commas, while larger values shorten to one decimal with k, M
            // or G, and a negative value keeps its sign.
            Assert.Equal(new[] { "11.9M", "137.5k", "99,999", "-1,234", "2.5G" },
                new[] { TaskText.Fmt(11934341), TaskText.Fmt(137456), TaskText.Fmt(99999), TaskText.Fmt(-1234), TaskText.Fmt(2500000000) });
            Assert.Equal(new[] { "+5", "0", "-5" }, new[] { TaskText.FmtSigned(5), TaskText.FmtSigned(0), TaskText.FmtSigned(-5) });
            // Small rates keep one decimal; 1,234.5 rounds to a whole 1,235.
            Assert.Equal(new[] { "12.3", "1,235" }, new[] { TaskText.FmtRate(12.34), TaskText.FmtRate(1234.5) });
            // FmtPower takes MW: 1,500 gives 1.5 GW and -2,000,000 gives -2 TW. FmtWatts takes
            // watts: 499,900 gives 499.9 kW.
            Assert.Equal(new[] { "999 MW", "1.5 GW", "-2 TW", "+3 MW" },
                new[] { TaskText.FmtPower(999), TaskText.FmtPower(1500), TaskText.FmtPower(-2000000), TaskText.FmtPowerSigned(3) });
            Assert.Equal(new[] { "499.9 kW", "1.5 MW", "2 GW" },
                new[] { TaskText.FmtWatts(499900), TaskText.FmtWatts(1500000), TaskText.FmtWatts(2e9) });

            var research = new TodoItem(null, TaskType.Research, 1, 0) { TotalAmount = 0 };
            // Research with no hashes total reads Not started, and once completed it reads
            // Unlocked.
            Assert.Equal("Not started", TaskText.ProgressLine(research));
            research.IsCompleted = true;
            Assert.Equal("Unlocked", TaskText.ProgressLine(research));
            Assert.Equal("No target set", TaskText.ProgressLine(new TodoItem(null, TaskType.ProductionTarget, 1, 0)));
            // Negative power shows a percentage floored at 0.
            Assert.Equal("-5 MW / 20 MW [0%]", TaskText.ProgressLine(new TodoItem(null, TaskType.Power, 0, 20, 101) { CurrentAmount = -5 }));
        }

        [Fact]
        public void TodoItemRulesForBehindProblemsAndTargets()
        {
            var production = new TodoItem(null, TaskType.ProductionTarget, 1, 100) { CurrentAmount = 120, ActualAmount = 89, IsCompleted = true };
            // Capacity 120 is enough, but 89 made of 100 is behind; 90, i.e. 90% of the target, is
            // not. Behind alone is not a problem.
            Assert.True(production.IsBehind());
            Assert.False(production.HasProblem());
            production.ActualAmount = 90;
            Assert.False(production.IsBehind());

            production.IsCompleted = false;
            production.CurrentAmount = 80;
            production.ActualAmount = 71;
            // Open at capacity 80: 71 made is below capacity and a problem, while 72 (90% of 80)
            // is not.
            Assert.True(production.IsBelowCapacity());
            Assert.True(production.HasProblem());
            production.ActualAmount = 72;
            Assert.False(production.HasProblem());
            production.CurrentAmount = 0;
            // Zero capacity counts as a problem.
            Assert.True(production.HasProblem());

            // Negative spare power is a problem; a negative inventory count is not.
            Assert.True(new TodoItem(null, TaskType.Power, 0, 5, 101) { CurrentAmount = -1 }.HasProblem());
            Assert.False(new TodoItem(null, TaskType.InventoryTarget, 1, 5) { CurrentAmount = -1 }.HasProblem());

            // A higher target opens a done task again, a reached one closes it.
            var building = new TodoItem(null, TaskType.Building, 1, 5) { CurrentAmount = 5, IsCompleted = true };
            building.SetTarget(6);
            Assert.False(building.IsCompleted);
            building.SetTarget(4);
            Assert.True(building.IsCompleted);
            var inventory = new TodoItem(null, TaskType.InventoryTarget, 1, 5);
            inventory.SetTarget(9);
            // SetTarget leaves an inventory task's target at 5.
            Assert.Equal(5, inventory.TargetAmount);
            Assert.True(new TodoItem(null, TaskType.Sphere, 1, 5).HasEditableTarget);
            Assert.False(new TodoItem("x", TaskType.Manual, 0, 0).HasEditableTarget);
        }

        [Fact]
        public void AlertMessagesFollowTheChangeAndTheBehindSetting()
        {
            var production = new TodoItem(null, TaskType.ProductionTarget, 1201, 100);
            var back = new AlertChange { Item = production, From = AlertState.Behind, To = AlertState.Met };
            Assert.EndsWith(" is back on track", Alerts.Message(back, true));
            // Back on track after being behind gives a message only when the second argument is
            // true.
            Assert.Null(Alerts.Message(back, false));
            var reached = new AlertChange { Item = new TodoItem(null, TaskType.Research, 7, 0), From = AlertState.Below, To = AlertState.Met };
            // A research goal reached gives a message even with it false.
            Assert.StartsWith("TaskMaster:", Alerts.Message(reached, false));
        }

        [Fact]
        public void LangFileKeepsGoodLinesAndReportsTheRest()
        {
            var errors = new List<string>();
            var values = LangFile.Parse("# comment\n\nstatus.done = Fertig\nno equals sign\nstatus.slow =\nstatus.done = Erledigt\nwindow.global = A\\nB {1} {0}\n", errors);
            Assert.Equal(new Dictionary<string, string> { ["status.done"] = "Erledigt", ["window.global"] = "A\nB {1} {0}" }, values);
            // Line numbers count from 1 and include comment and blank lines.
            Assert.Equal(new[] { "line 4: expected \"key = text\"", "line 6: 'status.done' appears twice" }, errors);

            values["unknown.key"] = "x";
            values["status.producing"] = "{0}";
            // Check compares against the English table, so an unknown key and a key with
            // placeholders that English lacks are both reported.
            Assert.Equal(new[] { "'unknown.key' is not a known key", "'status.producing' must use the placeholders none, has {0}" },
                LangFile.Check(Strings.English, values));
            // Usable keeps only the entries that pass Check.
            Assert.Equal(new[] { "status.done", "window.global" }, LangFile.Usable(Strings.English, values).Keys);
            // Escaped {{x}} is ignored, a format after the colon still counts, and the indexes
            // come back in ascending order.
            Assert.Equal(new[] { 0, 1 }, LangFile.Placeholders("{{x}} {1:0.0} {0}"));
        }
    }
}
