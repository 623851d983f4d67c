using System;
using System.Collections.Generic;
using System.Linq;

namespace DSPTaskMaster
{
    /// <summary>
    /// What a planet tells about a power target: the generators placed there and
    /// the unlocked building types that would cover the missing power, with how
    /// many of each. Numbers are watts: solar scaled by the planet's luminosity,
    /// wind by its windStrength.
    /// </summary>
    public class PowerReport
    {
        public readonly List<GeneratorGroup> Placed = new List<GeneratorGroup>();
        public readonly List<GeneratorOption> Options = new List<GeneratorOption>();
    }

    /// <summary>
    /// Placed generators of one item type, summed over all factories of the planet.
    /// </summary>
    public class GeneratorGroup
    {
        public int ItemId;
        public int Count;
        public double CapacityW;
    }

    public class GeneratorOption
    {
        public int ItemId;
        public double PerBuildingW;
        public bool Daytime;
        // Taken from the average of the placed buildings, not from the item data.
        public bool FromPlaced;
        public int Needed;
    }

    public static class PowerInsight
    {
        public static PowerReport Analyze(int planetId, double missingW)
        {
            PowerReport report = new PowerReport();
            // The planet may be null; wind and solar then use a factor of 1.
            PlanetData planet = GameMain.data?.galaxy?.PlanetById(planetId);
            Dictionary<int, GeneratorGroup> placed = new Dictionary<int, GeneratorGroup>();
            foreach(PlanetFactory factory in GameData.GetFactories(planetId))
            {
                PowerSystem power = factory.powerSystem;
                EntityData[] entities = factory.entityPool;
                if(power?.genPool == null || entities == null)
                {
                    continue;
                }
                // Slot 0 is unused. The loop is bounded by both the cursor and the array length.
                for(int i = 1; i < power.genCursor && i < power.genPool.Length; i++)
                {
                    ref PowerGeneratorComponent generator = ref power.genPool[i];
                    // An id that differs from its slot marks a free slot. Bad entity ids are
                    // skipped rather than allowed to throw.
                    if(generator.id != i || generator.entityId <= 0 || generator.entityId >= entities.Length)
                    {
                        continue;
                    }
                    int itemId = entities[generator.entityId].protoId;
                    if(!placed.TryGetValue(itemId, out GeneratorGroup group))
                    {
                        group = new GeneratorGroup { ItemId = itemId };
                        placed[itemId] = group;
                    }
                    group.Count++;
                    // Per-tick energy times 60 ticks per second gives watts: 5,000 per tick is
                    // 300,000 W.
                    group.CapacityW += generator.capacityCurrentTick * 60.0;
                }
            }
            report.Placed.AddRange(placed.Values.OrderByDescending(p => p.CapacityW));
            // With nothing missing, or no item data, only the placed list is reported.
            if(missingW <= 0 || LDB.items?.dataArray == null)
            {
                return report;
            }
            GameHistoryData history = GameMain.history;
            foreach(ItemProto item in LDB.items.dataArray)
            {
                PrefabDesc desc = item?.prefabDesc;
                if(desc == null || !desc.isPowerGen || !item.CanBuild || desc.genEnergyPerTick <= 0)
                {
                    continue;
                }
                // Without history data, every buildable generator counts as unlocked.
                if(history != null && !history.ItemUnlocked(item.ID))
                {
                    continue;
                }
                GeneratorOption option = new GeneratorOption { ItemId = item.ID };
                // Ray receivers and geothermal plants depend on where they stand:
                // the per building value is the average of the placed ones, and
                // without any placed there is no option.
                double peakW = desc.genEnergyPerTick * 60.0;
                if(desc.gammaRayReceiver || desc.geothermal)
                {
                    if(!placed.TryGetValue(item.ID, out GeneratorGroup group) || group.Count == 0)
                    {
                        continue;
                    }
                    // Example: 3 receivers with 30 MW together count as 10 MW per building.
                    option.PerBuildingW = group.CapacityW / group.Count;
                    option.FromPlaced = true;
                }
                else if(desc.windForcedPower)
                {
                    // Example: a peak of 300 kW at windStrength 0.8 gives 240 kW per building.
                    option.PerBuildingW = peakW * (planet?.windStrength ?? 1f);
                }
                else if(desc.photovoltaic)
                {
                    option.PerBuildingW = peakW * (planet?.luminosity ?? 1f);
                    // Marks solar, whose value holds only while the sun shines.
                    option.Daytime = true;
                }
                else
                {
                    option.PerBuildingW = peakW;
                }
                option.Needed = BuildingsNeeded(missingW, option.PerBuildingW);
                // Needed is 0 only when a building gives no power; such options are dropped.
                if(option.Needed > 0)
                {
                    report.Options.Add(option);
                }
            }
            // Fewest buildings first.
            report.Options.Sort((a, b) => a.Needed.CompareTo(b.Needed));
            return report;
        }

        public static int BuildingsNeeded(double missingW, double perBuildingW)
        {
            if(missingW <= 0 || perBuildingW <= 0)
            {
                return 0;
            }
            // The epsilon forgives float noise on exact multiples (two sources
            // covering 240 of 240 W say "2", not "3").
            double count = Math.Ceiling(missingW / perBuildingW - 1e-6);
            // Clamped before the cast, because a double beyond int range does not convert to a
            // usable int.
            return count >= int.MaxValue ? int.MaxValue : (int)count;
        }
    }
}
