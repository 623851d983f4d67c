using System;
using System.Collections.Generic;
using System.Linq;

namespace DSPTaskMaster
{
    // Evaluates every listed task on each update. Planets with production or
    // building goals are scanned (capacity and building counts) and the
    // results are cached per planet and shared by all goals on that planet;
    // planets not scanned in a step keep their last known values.
    public class TaskTracker
    {
        /// <summary>
        /// Cached result for one planet. After Scan returns, neither map is null, and a part that
        /// failed holds an empty map.
        /// </summary>
        private class PlanetScan
        {
            public Dictionary<int, long> Capacity;
            public Dictionary<int, long> Buildings;
        }

        private readonly Dictionary<int, PlanetScan> _scans = new Dictionary<int, PlanetScan>();
        private readonly ScanScheduler _scheduler = new ScanScheduler();
        private readonly List<int> _must = new List<int>();
        private readonly List<int> _optional = new List<int>();
        /// <summary>
        /// Comma-joined sorted building ids from the last scan. The cached counts are valid only
        /// for this set.
        /// </summary>
        private string _buildingKey = "";

        /// <summary>Time budget for optional planet scans per step; 0 means just one optional planet per step.</summary>
        public double ScanBudgetMs = 2.0;

        // Last update's load (diagnostics).
        public int LastScanned { get; private set; }
        public int LastNeeded { get; private set; }

        /// <summary>Discard scan caches.</summary>
        public void Reset()
        {
            _scans.Clear();
            _buildingKey = "";
        }

        /// <summary>
        /// Planets in priorityPlanets are handed to the scheduler as priority
        /// planets; the scheduler decides which planets are scanned every step.
        /// </summary>
        public void Update(List<TodoItem> items, ICollection<int> priorityPlanets)
        {
            // The counters are reset before the early return, so an empty list reports zero load.
            // The scan cache is left as it is in that case.
            LastScanned = 0;
            LastNeeded = 0;
            if (items.Count == 0) return;

            // Non-planet tasks are updated directly; production and building
            // goals collect the planets and building types they need.
            var needsAll = false;
            var planets = new HashSet<int>();
            // Sorted so the cache key does not depend on task order: ids 2103 and 2101 both give
            // "2101,2103".
            var sortedBuildingIds = new SortedSet<int>();
            foreach (var item in items)
            {
                // A failing task logs a warning, and the loop goes on with the remaining tasks.
                try
                {
                    switch (item.Type)
                    {
                        case TaskType.InventoryTarget: UpdateInventoryTask(item); break;
                        case TaskType.Research: UpdateResearchTask(item); break;
                        case TaskType.Sphere: UpdateSphereTask(item); break;
                        case TaskType.Surplus: UpdateSurplusTask(item); break;
                        case TaskType.Power: UpdatePowerTask(item); break;
                        case TaskType.ProductionTarget:
                        case TaskType.Building:
                            // PlanetId 0 stands for all planets, so every factory becomes needed.
                            if (item.PlanetId == 0) needsAll = true;
                            else planets.Add(item.PlanetId);
                            if (item.Type == TaskType.Building) sortedBuildingIds.Add(item.ItemId);
                            break;
                    }
                }
                catch (Exception e)
                {
                    Plugin.Instance.Log.LogWarning("Could not update task '" + TaskText.Title(item) + "': " + e.Message);
                }
            }

            if (!needsAll && planets.Count == 0)
            {
                // With no planet goals left, the caches are dropped so that a goal added later
                // never reads stale counts.
                _scans.Clear();
                return;
            }

            // Needed planets, first occurrence order.
            var factories = new Dictionary<int, PlanetFactory>();
            var order = new List<int>();
            foreach (var factory in GameData.GetFactories(0))
            {
                if (needsAll || planets.Contains(factory.planetId))
                {
                    // Only the first factory seen for a planet id is kept.
                    if (factories.ContainsKey(factory.planetId)) continue;
                    factories[factory.planetId] = factory;
                    order.Add(factory.planetId);
                }
            }
            LastNeeded = order.Count;

            ScanPlanets(factories, order, priorityPlanets, sortedBuildingIds);

            // Planet tasks read the (possibly cached) values.
            foreach (var item in items)
            {
                try
                {
                    if (item.Type == TaskType.ProductionTarget) UpdateProductionTask(item, factories);
                    else if (item.Type == TaskType.Building) UpdateBuildingTask(item);
                }
                catch (Exception e)
                {
                    Plugin.Instance.Log.LogWarning("Could not update task '" + TaskText.Title(item) + "': " + e.Message);
                }
            }
        }

        // Required planets every step, optional planets while the time budget
        // allows. Any change in the tracked building set discards all caches.
        private void ScanPlanets(Dictionary<int, PlanetFactory> factories, List<int> order,
            ICollection<int> priorityPlanets, SortedSet<int> sortedBuildingIds)
        {
            // Any change to the tracked building set clears every cache, because older scans
            // counted only the previous set.
            var buildingKey = string.Join(",", sortedBuildingIds.Select(id => id.ToString()).ToArray());
            var buildingIds = new HashSet<int>(sortedBuildingIds);
            if (buildingKey != _buildingKey)
            {
                _scans.Clear();
                _buildingKey = buildingKey;
            }

            // Forget planets that are no longer needed.
            foreach (var id in _scans.Keys.Where(id => !factories.ContainsKey(id)).ToList())
                _scans.Remove(id);

            // Plan refills _must and _optional. The cached keys show it which planets already hold
            // values.
            _scheduler.Plan(order, priorityPlanets, _scans.Keys, _must, _optional);

            // Required planets every step, regardless of the budget.
            foreach (var id in _must)
            {
                _scans[id] = Scan(factories[id], buildingIds);
                LastScanned++;
            }

            // The budget clock starts after the required scans, so those never use up the optional
            // budget.
            var deadline = PerfLog.Start();
            var scanned = 0;
            foreach (var id in _optional)
            {
                // At least one optional planet per step, then stop once
                // the budget is used up.
                if (scanned > 0 && PerfLog.ElapsedMs(deadline) >= ScanBudgetMs) break;
                _scans[id] = Scan(factories[id], buildingIds);
                scanned++;
            }
            // Reports how many optional planets were actually scanned this step.
            _scheduler.Advance(scanned);
            LastScanned += scanned;
        }

        /// <summary>Production and building counts for one planet, fault-tolerant.</summary>
        private static PlanetScan Scan(PlanetFactory factory, ICollection<int> buildingIds)
        {
            var scan = new PlanetScan();

            // Capacity and building counts fail independently. A failure leaves an empty map, so
            // later lookups read zero.
            try { scan.Capacity = ProductionMath.CalculateCapacity(factory); }
            catch (Exception e)
            {
                Plugin.Instance.Log.LogWarning("Capacity calculation failed for planet " + factory.planetId + ": " + e.Message);
                scan.Capacity = new Dictionary<int, long>();
            }

            try { scan.Buildings = CountBuildings(factory, buildingIds); }
            catch (Exception e)
            {
                Plugin.Instance.Log.LogWarning("Building count failed for planet " + factory.planetId + ": " + e.Message);
                scan.Buildings = new Dictionary<int, long>();
            }

            return scan;
        }

        /// <summary>
        /// One pass over the planet's entity pool up to entityCursor, counting
        /// the requested building types among the live entities.
        /// </summary>
        private static Dictionary<int, long> CountBuildings(PlanetFactory factory, ICollection<int> buildingIds)
        {
            var counts = new Dictionary<int, long>();
            var entities = factory.entityPool;
            if (buildingIds.Count == 0 || entities == null) return counts;

            // Slot 0 is skipped, and the loop stops at whichever comes first, entityCursor or the
            // array length.
            for (var id = 1; id < factory.entityCursor && id < entities.Length; id++)
            {
                // A slot whose stored id differs from its index is not counted as a live entity.
                if (entities[id].id != id) continue;
                var protoId = entities[id].protoId;
                if (!buildingIds.Contains(protoId)) continue;
                long count;
                counts[protoId] = counts.TryGetValue(protoId, out count) ? count + 1 : 1;
            }
            return counts;
        }

        private void UpdateProductionTask(TodoItem item, Dictionary<int, PlanetFactory> factories)
        {
            long rate = 0;
            long actual = 0;
            foreach (var kv in factories)
            {
                // With PlanetId 0, every needed planet is summed.
                if (item.PlanetId != 0 && kv.Key != item.PlanetId) continue;

                PlanetScan scan;
                long produced;
                // A planet without a scan yet adds no capacity this step.
                if (_scans.TryGetValue(kv.Key, out scan) && scan.Capacity.TryGetValue(item.ItemId, out produced))
                    rate += produced;

                // Actual production of the last minute from the planet's statistics.
                var stat = GameData.GetStat(kv.Value);
                if (stat == null) continue;
                // The measured output is read fresh every step and is never cached.
                actual += GameData.GetProducedLastMinute(stat, item.ItemId);
            }
            // CurrentAmount holds the capacity rate and ActualAmount the measured output.
            // Completion follows capacity only.
            item.CurrentAmount = rate;
            item.ActualAmount = actual;
            // A goal without a target never counts as complete.
            item.IsCompleted = item.TargetAmount > 0 && item.CurrentAmount >= item.TargetAmount;
        }

        private void UpdateBuildingTask(TodoItem item)
        {
            long count = 0;
            // Reads the cache, which was just pruned to this step's needed planets, so planets no
            // longer needed are not counted.
            foreach (var kv in _scans)
            {
                if (item.PlanetId != 0 && kv.Key != item.PlanetId) continue;
                long placed;
                if (kv.Value.Buildings.TryGetValue(item.ItemId, out placed)) count += placed;
            }
            item.CurrentAmount = count;
            item.IsCompleted = item.TargetAmount > 0 && count >= item.TargetAmount;
        }

        // Item count in the main player's inventory.
        private static void UpdateInventoryTask(TodoItem item)
        {
            // Without a player or an inventory, the previous values stay.
            if (GameMain.mainPlayer == null || GameMain.mainPlayer.package == null) return;
            item.CurrentAmount = GameMain.mainPlayer.package.GetItemCount(item.ItemId);
            item.IsCompleted = item.TargetAmount > 0 && item.CurrentAmount >= item.TargetAmount;
        }

        // Research: uploaded hashes against the tech's needed hashes, and
        // whether the tech is done, being researched, queued or not queued.
        private static void UpdateResearchTask(TodoItem item)
        {
            var history = GameMain.history;
            if (history == null || history.techStates == null) return;

            TechState state;
            // An unknown tech id keeps the previous amounts and completion state.
            if (history.techStates.TryGetValue(item.ItemId, out state))
            {
                item.IsCompleted = state.unlocked;
                item.TotalAmount = state.hashNeeded;
                // An unlocked tech reports its full hash count, so its progress reads 100%.
                item.CurrentAmount = state.unlocked ? state.hashNeeded : state.hashUploaded;
            }

            // The checks run in order: done takes precedence over researching, and researching
            // over queued.
            if (item.IsCompleted)
            {
                item.Research = ResearchStatus.Done;
            }
            else if (history.currentTech == item.ItemId)
            {
                item.Research = ResearchStatus.Researching;
            }
            else if (IsInTechQueue(history, item.ItemId))
            {
                item.Research = ResearchStatus.InQueue;
            }
            else
            {
                item.Research = ResearchStatus.NotQueued;
            }
        }

        private static bool IsInTechQueue(GameHistoryData history, int techId)
        {
            var queue = history.techQueue;
            if (queue == null) return false;
            // Only the first techQueueLength entries are checked, further capped by the array
            // length.
            for (var i = 0; i < history.techQueueLength && i < queue.Length; i++)
            {
                if (queue[i] == techId) return true;
            }
            return false;
        }

        // Sphere power of the star in megawatts.
        private static void UpdateSphereTask(TodoItem item)
        {
            item.CurrentAmount = GameData.SpherePowerMW(item.ItemId);
            item.IsCompleted = item.TargetAmount > 0 && item.CurrentAmount >= item.TargetAmount;
        }

        // Made against used for one item on one planet (GameData.GetMadeAndUsed).
        private static void UpdateSurplusTask(TodoItem item)
        {
            long made, used;
            GameData.GetMadeAndUsed(item.PlanetId, item.ItemId, out made, out used);
            item.ActualAmount = made;
            item.TotalAmount = used;
            // For example, 120 made and 165 used gives a current of -45.
            item.CurrentAmount = made - used;
            // A missing target must never read as done.
            item.IsCompleted = item.TargetAmount > 0 && item.CurrentAmount >= item.TargetAmount;
        }

        // Per-planet power balance: generated against consumed (GameData.GetPowerMW).
        private static void UpdatePowerTask(TodoItem item)
        {
            long generated, consumed;
            GameData.GetPowerMW(item.PlanetId, out generated, out consumed);
            item.ActualAmount = generated;
            item.TotalAmount = consumed;
            // For example, 300 MW generated and 420 MW consumed gives -120.
            item.CurrentAmount = generated - consumed;
            // A missing target must never read as done.
            item.IsCompleted = item.TargetAmount > 0 && item.CurrentAmount >= item.TargetAmount;
        }
    }
}
