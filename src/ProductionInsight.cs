/*
 * Builds a ProductionReport for one task. It scans every factory returned for the task's planet,
 * groups assemblers, labs and miners by product, building and recipe, and sorts the machines
 * making the task item by what holds them back. The largest group for the item becomes the main
 * line. When nothing is built or counted, a planned one-machine group from the game's recommended
 * recipe takes its place. From the main recipe it derives per-minute input demand for the target,
 * adds made and used rates from production stats and counts from importing stations, and then
 * walks the input chain level by level. The makers dictionary from the first pass feeds every
 * later step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DSPTaskMaster
{
    /// <summary>Finds the machines making each task item, and what they are missing.</summary>
    public static class ProductionInsight
    {
        /// <summary>Readings of stations importing from other stars.</summary>
        class ImportInfo
        {
            /// <summary>
            /// Counts storage slots set to remote demand. A station adds one for each such slot.
            /// </summary>
            public int Stations;
            /// <summary>
            /// Sum of the stored counts in those slots.
            /// </summary>
            public long Stock;
            /// <summary>
            /// Sum of the positive remoteOrder values only.
            /// </summary>
            public long Incoming;
        }

        public static ProductionReport Analyze(TodoItem task)
        {
            var report = new ProductionReport();
            // Materialized once because the factories are walked again for input statistics and in
            // CollectImports.
            var factories = GameData.GetFactories(task.PlanetId).ToList();

            // itemId -> (building, recipe) -> group, over every factory of the placement
            var makers = new Dictionary<int, Dictionary<long, MachineGroup>>();
            // buildings placed per building type: which machine to plan with when there are none
            var placed = new Dictionary<int, int>();
            foreach (var factory in factories)
            {
                var factorySystem = factory.factorySystem;
                if (factorySystem == null) continue;

                if (factorySystem.assemblerPool != null)
                {
                    // Slots run from 1 up to the cursor. A slot whose id does not equal its index
                    // is free and skipped.
                    for (int i = 1; i < factorySystem.assemblerCursor; i++)
                    {
                        ref AssemblerComponent a = ref factorySystem.assemblerPool[i];
                        if (a.id != i || a.recipeId <= 0 || a.recipeExecuteData == null) continue;
                        int buildingId = GetBuildingId(factory, a.entityId); int count;
                        // placed counts every configured machine by building type, whatever it
                        // makes. PlannedGroup uses it to plan with the building the colony already
                        // uses most.
                        placed[buildingId] = placed.TryGetValue(buildingId, out count) ? count + 1 : 1;
                        // The larger of speed and speedOverride is taken as the machine's speed.
                        // AddMachine records every product of the recipe, so side products get
                        // their own groups too.
                        AddMachine(makers, buildingId, a.recipeId, a.recipeExecuteData,
                                   Math.Max(a.speed, a.speedOverride), a.extraSpeed);
                        // Only machines whose recipe yields the task item are sorted into the
                        // report's status counts.
                        if (Makes(a.recipeExecuteData, task.ItemId))
                        {
                            Classify(report, factory, a.recipeExecuteData, a.replicating,
                                     a.time, a.served, a.pcId);
                        }
                    }
                }

                if (factorySystem.labPool != null)
                {
                    for (int i = 1; i < factorySystem.labCursor; i++)
                    {
                        ref LabComponent lab = ref factorySystem.labPool[i];
                        // Labs in research mode and labs without a recipe are skipped, so only
                        // producing labs are counted.
                        if (lab.id != i || lab.researchMode || lab.recipeId <= 0
                            || lab.recipeExecuteData == null) continue;
                        int buildingId = GetBuildingId(factory, lab.entityId); int count;
                        placed[buildingId] = placed.TryGetValue(buildingId, out count) ? count + 1 : 1;
                        AddMachine(makers, buildingId, lab.recipeId, lab.recipeExecuteData,
                                   Math.Max(lab.speed, lab.speedOverride), lab.extraSpeed);
                        if (Makes(lab.recipeExecuteData, task.ItemId))
                        {
                            Classify(report, factory, lab.recipeExecuteData, lab.replicating,
                                     lab.time, lab.served, lab.pcId);
                        }
                    }
                }

                if (factorySystem.minerPool != null)
                {
                    // The colony's mining speed scale, or 1 while no history exists.
                    float miningSpeed = GameMain.history != null ? GameMain.history.miningSpeedScale : 1f;
                    for (int i = 1; i < factorySystem.minerCursor; i++)
                    {
                        ref MinerComponent m = ref factorySystem.minerPool[i];
                        if (m.id != i) continue;
                        double rate = ProductionMath.MinerRatePerMinute(ref m, factory.veinPool,
                                                                        miningSpeed, out int product);
                        // Miners that report no product are left out of both the groups and the
                        // status counts.
                        if (product <= 0) continue;
                        int buildingId = GetBuildingId(factory, m.entityId);
                        // Miner groups use recipe id 0 and a null Recipe. Analyze and BuildChain
                        // stop at them, so a mined item has no inputs.
                        var g = GetGroup(makers, product, buildingId, 0, null);
                        g.Count++;
                        g.TotalRate += rate;
                        // Only vein miners add veins. Other miner types leave Veins at 0, so their
                        // RatePerVein reads 0.
                        if (m.type == EMinerType.Vein) g.Veins += m.veinCount;
                        if (product == task.ItemId) ClassifyMiner(report, factory, ref m);
                    }
                }
            }

            // The largest group by machine count. Groups with other buildings or recipes for the
            // same item do not drive the input numbers.
            report.Main = MainGroup(makers, task.ItemId);

            // nothing built: plan with what the game recommends, if it is buildable here
            if (report.Main == null && report.Machines == 0 && task.CurrentAmount <= 0)
            {
                report.PlannedRecipe = PickRecipe(task.ItemId);
                report.Main = PlannedGroup(report.PlannedRecipe, task.ItemId, placed);
                // A recipe without a usable planned group is dropped, so the report never names a
                // plan it cannot back with a machine.
                if (report.Main == null) report.PlannedRecipe = null;
            }

            // Without a target, only the status counts and the main group are reported.
            if (report.Main == null || task.TargetAmount <= 0) return report;

            RecipeExecuteData recipe = report.Main.Recipe;
            if (recipe == null) return report;
            // Units of the task item each cycle of the main recipe yields.
            int made = ProductCount(recipe, task.ItemId);
            if (made <= 0 || recipe.requires == null || recipe.requireCounts == null) return report;

            // the part of the main output that takes inputs (not the extra from proliferation)
            double mainShare = report.Main.InputShare;

            var imports = CollectImports(factories);
            for (int i = 0; i < recipe.requires.Length && i < recipe.requireCounts.Length; i++)
            {
                int itemId = recipe.requires[i];
                // NeededPerMin = target × input per cycle ÷ made per cycle × InputShare. Example:
                // target 60, 2 inputs per cycle, 1 made, TotalRate 12 and ExtraRate 2 give 60 × 2
                // / 1 × 10/12 = 100 per minute.
                var input = new InputReport
                {
                    ItemId = itemId,
                    NeededPerMin = (double)task.TargetAmount * recipe.requireCounts[i] / made * mainShare,
                    Makers = MainGroup(makers, itemId)
                };
                if (makers.TryGetValue(itemId, out Dictionary<long, MachineGroup> byRecipe))
                    input.MakersPlaced = byRecipe.Values.Sum(g => g.Count);
                foreach (var factory in factories)
                {
                    FactoryProductionStat stat = GameData.GetStat(factory);
                    if (stat == null) continue;
                    // Produced and consumed counts are summed over every factory of the placement.
                    input.MadePerMin += GameData.GetProducedLastMinute(stat, itemId);
                    input.UsedPerMin += GameData.GetConsumedLastMinute(stat, itemId);
                }
                if (imports.TryGetValue(itemId, out ImportInfo info))
                {
                    input.ImportStations = info.Stations;
                    input.ImportStock = info.Stock;
                    input.ImportIncoming = info.Incoming;
                }
                // A planned maker is added only when nothing makes the input and no station
                // imports it.
                if (input.Makers == null && !input.IsImported)
                    input.Makers = PlannedGroup(PickRecipe(itemId), itemId, placed);
                report.Inputs.Add(input);
            }

            BuildChain(report, task.ItemId, makers, imports);
            return report;
        }

        /// <summary>Stations importing from other stars, by item.</summary>
        static Dictionary<int, ImportInfo> CollectImports(List<PlanetFactory> factories)
        {
            var imports = new Dictionary<int, ImportInfo>();
            foreach (var factory in factories)
            {
                StationComponent[] stations = factory.transport?.stationPool;
                if (stations == null) continue;
                // Bounded by both the cursor and the array length.
                for (int s = 1; s < factory.transport.stationCursor && s < stations.Length; s++)
                {
                    StationComponent station = stations[s];
                    // Only interstellar stations with storage count.
                    if (station == null || station.id != s || !station.isStellar || station.storage == null) continue;
                    foreach (StationStore store in station.storage)
                    {
                        // Only slots set to remote demand are counted, so local-only or supplying
                        // slots never appear as imports.
                        if (store.itemId <= 0 || store.remoteLogic != ELogisticStorage.Demand) continue;
                        if (!imports.TryGetValue(store.itemId, out ImportInfo info))
                        {
                            info = new ImportInfo();
                            imports[store.itemId] = info;
                        }
                        info.Stations++;
                        info.Stock += store.count;
                        if (store.remoteOrder > 0) info.Incoming += store.remoteOrder;
                    }
                }
            }
            return imports;
        }

        /// <summary>
        /// The inputs needed per item made, for each item of the chain, down to ten levels.
        /// </summary>
        static void BuildChain(ProductionReport report, int itemId,
                               Dictionary<int, Dictionary<long, MachineGroup>> makers,
                               Dictionary<int, ImportInfo> imports)
        {
            var pending = new List<int> { itemId };
            // Each round handles one level. Levels 0 through MaxChainDepth are expanded, and items
            // still pending after that are never added to Chain.
            for (int depth = 0; depth <= InputTracking.MaxChainDepth && pending.Count > 0; depth++)
            {
                var next = new List<int>();
                foreach (int item in pending)
                {
                    // The first visit wins. An item reached at a shallower level keeps that entry,
                    // and a cycle ends here instead of looping.
                    if (report.Chain.ContainsKey(item)) continue; // cycle or shared sub-production
                    var node = new ChainItem { ImportedOnly = imports.ContainsKey(item) && !makers.ContainsKey(item) };
                    report.Chain[item] = node;
                    // Imported-only items are leaves. The task item is the one exception and still
                    // gets its inputs.
                    if (node.ImportedOnly && item != itemId) continue;

                    int[] inputs; int[] counts; int made;
                    double rateScale = 1;
                    // The task item uses report.Main, which may be a planned group. Other items
                    // use their largest placed group.
                    MachineGroup group = item == itemId ? report.Main : MainGroup(makers, item);
                    if (group != null)
                    {
                        // A group without a recipe, such as a miner group, makes its item a leaf.
                        if (group.Recipe == null) continue;
                        inputs = group.Recipe.requires; counts = group.Recipe.requireCounts;
                        made = ProductCount(group.Recipe, item);
                        // Only built groups scale by InputShare. The recipe fallback below keeps
                        // 1.
                        rateScale = group.InputShare;
                    }
                    else
                    {
                        RecipeProto proto = PickRecipe(item);
                        if (proto == null) continue;
                        inputs = proto.Items; counts = proto.ItemCounts;
                        made = ProductCount(proto.Results, proto.ResultCounts, item);
                    }
                    if (made <= 0 || inputs == null || counts == null) continue;
                    for (int i = 0; i < inputs.Length && i < counts.Length; i++)
                    {
                        // Example: 2 inputs per cycle, 1 made and InputShare 10/12 give about
                        // 1.667 of the input per item made.
                        node.Inputs.Add(new ChainInput(inputs[i], (double)counts[i] / made * rateScale));
                        next.Add(inputs[i]);
                    }
                }
                pending = next;
            }
        }

        /// <summary>
        /// The recipe to plan with: what the game itself recommends (its maincraft),
        /// else the first one involving the item, in a machine.
        /// </summary>
        static RecipeProto PickRecipe(int itemId)
        {
            ItemProto item = LDB.items?.Select(itemId);
            if (item == null) return null;
            var all = new List<RecipeProto>();
            // The recommended recipe comes first, then the item's other recipes without repeating
            // it. That order decides the choice below.
            if (item.maincraft != null) all.Add(item.maincraft);
            if (item.recipes != null) all.AddRange(item.recipes.Where(r => r != null && r != item.maincraft));
            // Only recipes of a machine type that actually yield the item remain.
            all = all.Where(r => RunsInMachine(r.Type) && ProductCount(r.Results, r.ResultCounts, itemId) > 0).ToList();
            if (all.Count == 0) return null;
            // the one the colony unlocked, else the first known
            GameHistoryData history = GameMain.history;
            // Picks the first recipe in that order that the colony has unlocked, or the first of
            // all when none is unlocked. With no history, the first one is taken.
            return all.FirstOrDefault(r => history == null || history.RecipeUnlocked(r.ID)) ?? all[0];
        }

        /// <summary>One machine for the recipe, planned without modules.</summary>
        static MachineGroup PlannedGroup(RecipeProto recipe, int itemId, Dictionary<int, int> buildings)
        {
            // Buildings already placed are tried first, most-placed first, and the first that can
            // run the recipe type wins.
            if (recipe == null || LDB.items == null) return null;
            // the station's own machines first: their speed is the colony's
            ItemProto building = buildings
                .Select(kv => (LDB.items.Select(kv.Key), kv.Value))
                .Where(b => BuildingSpeed(b.Item1, recipe.Type) > 0)
                .OrderByDescending(b => b.Item2)
                .Select(b => b.Item1)
                .FirstOrDefault();
            if (building == null && LDB.items.dataArray != null)
            {
                GameHistoryData history = GameMain.history;
                // Fallback when no placed building fits: every buildable item that can run the
                // type.
                var buildable = LDB.items.dataArray.Where(p => p != null
                                          && p.CanBuild && BuildingSpeed(p, recipe.Type) > 0).ToList();
                // the fastest one the colony unlocked, else the slowest
                building = buildable
                    .Where(p => history == null || history.ItemUnlocked(p.ID))
                    .OrderByDescending(p => BuildingSpeed(p, recipe.Type))
                    .FirstOrDefault()
                    ?? buildable.OrderBy(p => BuildingSpeed(p, recipe.Type)).FirstOrDefault();
            }
            if (building == null) return null;
            // A zero or negative TimeSpend would divide by zero in the rate below.
            if (recipe.TimeSpend <= 0) return null;

            // per machine, at the chosen building's speed, no modules
            double rate = 3600.0 * BuildingSpeed(building, recipe.Type)
                        / (recipe.TimeSpend * 10000.0);
            // Rate per machine in cycles per minute is 3600 × speed ÷ (TimeSpend × 10000). With
            // speed 10000 and TimeSpend 60 that is 60 cycles per minute, multiplied by the units
            // made per cycle. The game's cached execute data is reused when present; otherwise one
            // is built from the recipe's own lists.
            return new MachineGroup
            {
                BuildingId = building.ID, Count = 1, Planned = true,
                Recipe = RecipeProto.recipeExecuteData != null
                         && RecipeProto.recipeExecuteData.TryGetValue(recipe.ID, out RecipeExecuteData executeData)
                    ? executeData
                    : new RecipeExecuteData(recipe.Items, recipe.ItemCounts, recipe.Results, recipe.ResultCounts,
                                            recipe.TimeSpend * 10000, 0, recipe.productive),
                TotalRate = rate * ProductCount(recipe.Results, recipe.ResultCounts, itemId)
            };
        }

        static bool RunsInMachine(ERecipeType type)
        {
            // Recipes of any other type are never planned.
            return type == ERecipeType.Smelt || type == ERecipeType.Assemble
                || type == ERecipeType.Chemical || type == ERecipeType.Refine
                || type == ERecipeType.Particle || type == ERecipeType.Research;
        }

        static int BuildingSpeed(ItemProto building, ERecipeType type)
        {
            PrefabDesc prefab = building?.prefabDesc;
            if (prefab == null) return 0;
            // Research-type recipes run only in labs, at the lab's assemble speed.
            if (type == ERecipeType.Research)
                return prefab.isLab ? prefab.labAssembleSpeed : 0;
            if (!prefab.isAssembler || prefab.assemblerRecipeType != type) return 0;
            return prefab.assemblerSpeed;
        }

        /// <summary>Machines needed to reach the rate with one group's recipe, best calibre.</summary>
        public static int BuildingsNeeded(double perMinute, MachineGroup group)
        {
            if (group == null || group.RatePerMachine <= 0) return 0;
            // The 0.001 absorbs float noise. Example: 120.00001 ÷ 60 gives 2, not 3.
            return (int)Math.Ceiling(perMinute / group.RatePerMachine - 0.001);
        }

        static int GetBuildingId(PlanetFactory factory, int entityId)
        {
            EntityData[] pool = factory.entityPool;
            // An id outside the entity pool yields 0, and such machines share the groups keyed by
            // building 0.
            if (pool == null || entityId <= 0 || entityId >= pool.Length) return 0;
            return pool[entityId].protoId;
        }

        static bool Makes(RecipeExecuteData recipe, int itemId) { return ProductCount(recipe, itemId) > 0; }

        static int ProductCount(RecipeExecuteData recipe, int itemId)
        {
            return ProductCount(recipe.products, recipe.productCounts, itemId);
        }

        static int ProductCount(int[] products, int[] productCounts, int itemId)
        {
            if (products == null || productCounts == null) return 0;
            for (int i = 0; i < products.Length && i < productCounts.Length; i++)
                if (products[i] == itemId) return productCounts[i];
            return 0;
        }

        static void AddMachine(Dictionary<int, Dictionary<long, MachineGroup>> makers, int buildingId,
                               int recipeId, RecipeExecuteData recipe, int speed, int extraSpeed)
        {
            if (recipe.products == null || recipe.productCounts == null) return;
            double rate = ProductionMath.CyclesPerMinute(recipe, speed, extraSpeed);
            // The share of cycles gained only from extraSpeed, stored so InputShare can exclude it
            // from input demand.
            double extra = rate - ProductionMath.CyclesPerMinute(recipe, speed, 0);
            for (int i = 0; i < recipe.products.Length && i < recipe.productCounts.Length; i++)
            {
                var group = GetGroup(makers, recipe.products[i], buildingId, recipeId, recipe);
                group.Count++;
                // A recipe with several products counts the same machine once in the group of each
                // product.
                group.TotalRate += rate * recipe.productCounts[i];
                group.ExtraRate += extra * recipe.productCounts[i];
            }
        }

        static MachineGroup GetGroup(Dictionary<int, Dictionary<long, MachineGroup>> makers,
                                     int itemId, int buildingId, int recipeId, RecipeExecuteData recipe)
        {
            // Building in the high 32 bits, recipe in the low 32. The uint cast keeps a negative
            // recipe id from sign-extending into the building bits. Example: building 5 and recipe
            // 3 give (5 << 32) | 3.
            long key = ((long)buildingId << 32) | (uint)recipeId;
            if (!makers.TryGetValue(itemId, out var byRecipe))
            {
                byRecipe = new Dictionary<long, MachineGroup>();
                makers[itemId] = byRecipe;
            }
            if (!byRecipe.TryGetValue(key, out var group))
            {
                group = new MachineGroup { BuildingId = buildingId, Recipe = recipe };
                byRecipe[key] = group;
            }
            return group;
        }

        static void ClassifyMiner(ProductionReport report, PlanetFactory factory, ref MinerComponent m)
        {
            report.Machines++;
            double power = PowerRatio(factory, m.pcId);
            // Order decides the single category. Depletion comes first, and water pumps are never
            // depleted. Next, a full output or a speedDamper below 0.99 counts as OutputFull. Only
            // then does power decide.
            if (m.type != EMinerType.Water && m.veinCount == 0) { report.Depleted++; return; }
            // output full, or slowed down by a full output
            if (m.workstate == EWorkState.Full || m.speedDamper < 0.99f) { report.OutputFull++; return; }
            // A power ratio of 0.1 or less counts as no power. Below 1 counts as low power.
            if (power <= 0.1) { report.NoPower++; return; }
            if (power < 1) { report.LowPower++; return; }
            report.Working++;
        }

        /// <summary>The group making the most machines: the production line itself.</summary>
        static MachineGroup MainGroup(Dictionary<int, Dictionary<long, MachineGroup>> makers, int itemId)
        {
            if (!makers.TryGetValue(itemId, out var byRecipe) || byRecipe.Count == 0) return null;
            // OrderByDescending is stable, so among groups of equal count the first one added
            // wins.
            return byRecipe.Values.OrderByDescending(g => g.Count).First();
        }

        static void Classify(ProductionReport report, PlanetFactory factory, RecipeExecuteData recipe,
                             bool replicating, int time, int[] served, int pcId)
        {
            report.Machines++;
            double power = PowerRatio(factory, pcId);
            if (replicating)
            {
                // A machine in mid-cycle has its inputs, so only power decides its category.
                if (power >= 1) report.Working++;
                else if (power > 0.1) report.LowPower++;
                else report.NoPower++;
                return;
            }
            // A cycle time that reached timeSpend means the cycle finished but its output has not
            // left, which counts as full.
            if (time >= recipe.timeSpend) { report.OutputFull++; return; }

            bool missing = false;
            if (served != null && recipe.requires != null && recipe.requireCounts != null)
            {
                for (int i = 0; i < recipe.requireCounts.Length && i < served.Length
                                                                && i < recipe.requires.Length; i++)
                {
                    // A machine short of several inputs adds one to each missing item in
                    // MissingItems, but counts only once in MissingInput.
                    if (served[i] < recipe.requireCounts[i])
                    {
                        missing = true;
                        int item = recipe.requires[i];
                        report.MissingItems[item] = report.MissingItems.TryGetValue(item, out int c) ? c + 1 : 1;
                    }
                }
            }
            if (missing) { report.MissingInput++; return; }
            // Inputs are there, no cycle runs and power is full, so the machine counts as idle.
            if (power >= 1) report.Idle++;
            else if (power > 0.1) report.LowPower++;
            else report.NoPower++;
        }

        static double PowerRatio(PlanetFactory factory, int pcId)
        {
            var ps = factory.powerSystem;
            // A missing consumer or network gives 0, which the callers count as no power.
            if (ps == null || ps.consumerPool == null || pcId <= 0 || pcId >= ps.consumerPool.Length) return 0;
            int net = ps.consumerPool[pcId].networkId;
            if (net <= 0 || ps.netPool == null || net >= ps.netPool.Length || ps.netPool[net] == null) return 0;
            return ps.netPool[net].consumerRatio;
        }

    }
}
