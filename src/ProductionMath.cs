/*
 * Sums the per-minute output of a factory's assemblers, labs, miners and fractionators into one
 * total per item id, then rounds those totals to whole numbers. Each machine pool is walked from
 * index 1 up to its cursor. Every machine's rate goes through AddRate into one shared dictionary
 * of doubles, so several machines making the same item add up. Recipe machines go through
 * AddRecipeOutput and CyclesPerMinute, and miners go through MinerRatePerMinute. Fractionators are
 * computed inline from the speed of their input belts. Rounding happens once, at the end, so
 * fractional rates from many machines are not rounded away one by one.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DSPTaskMaster
{
    /// <summary>
    /// What the machines of a factory produce per minute, computed the way the game computes it.
    /// </summary>
    public static class ProductionMath
    {
        /// <summary>
        /// Returns an empty map when the factory has no factory system. A pool that is null is
        /// skipped, and the other pools are still counted.
        /// </summary>
        public static Dictionary<int, long> CalculateCapacity(PlanetFactory factory)
        {
            var totals = new Dictionary<int, double>();
            var factorySystem = factory.factorySystem;
            if (factorySystem == null) return new Dictionary<int, long>();

            if (factorySystem.assemblerPool != null)
            {
                for (int i = 1; i < factorySystem.assemblerCursor; i++)
                {
                    ref AssemblerComponent a = ref factorySystem.assemblerPool[i];
                    // Slot 0 is never read. An entry whose id differs from its index is skipped,
                    // as is one with no recipe or no execute data.
                    if (a.id != i || a.recipeId <= 0 || a.recipeExecuteData == null) continue;
                    // Speed is the larger of speed and speedOverride, so an override can raise the
                    // rate used here but never lower it.
                    AddRecipeOutput(totals, a.recipeExecuteData, Math.Max(a.speed, a.speedOverride), a.extraSpeed);
                }
            }

            if (factorySystem.labPool != null)
            {
                for (int i = 1; i < factorySystem.labCursor; i++)
                {
                    ref LabComponent lab = ref factorySystem.labPool[i];
                    // Labs in research mode are skipped, so they add no items to the totals.
                    if (lab.id != i || lab.researchMode || lab.recipeId <= 0 || lab.recipeExecuteData == null) continue;
                    AddRecipeOutput(totals, lab.recipeExecuteData, Math.Max(lab.speed, lab.speedOverride), lab.extraSpeed);
                }
            }

            if (factorySystem.minerPool != null)
            {
                // Falls back to a scale of 1 when there is no game history.
                float miningSpeed = GameMain.history != null ? GameMain.history.miningSpeedScale : 1f;
                for (int i = 1; i < factorySystem.minerCursor; i++)
                {
                    ref MinerComponent m = ref factorySystem.minerPool[i];
                    if (m.id != i) continue;
                    double rate = MinerRatePerMinute(ref m, factory.veinPool, miningSpeed, out int product);
                    AddRate(totals, product, rate);
                }
            }

            BeltComponent[] belts = factory.cargoTraffic?.beltPool;
            // Fractionators need the belt pool to look up belt speeds. Without it, no fractionator
            // is counted.
            if (factorySystem.fractionatorPool != null && belts != null)
            {
                for (int i = 1; i < factorySystem.fractionatorCursor; i++)
                {
                    ref FractionatorComponent fr = ref factorySystem.fractionatorPool[i];
                    if (fr.id != i || fr.productId <= 0) continue;
                    int beltSpeed = 0;
                    // Only input belts whose index lies inside the pool count, and the fastest of
                    // up to three sets the speed.
                    if (fr.belt0 > 0 && !fr.isOutput0 && fr.belt0 < belts.Length)
                        beltSpeed = Math.Max(beltSpeed, belts[fr.belt0].speed);
                    if (fr.belt1 > 0 && !fr.isOutput1 && fr.belt1 < belts.Length)
                        beltSpeed = Math.Max(beltSpeed, belts[fr.belt1].speed);
                    if (fr.belt2 > 0 && !fr.isOutput2 && fr.belt2 < belts.Length)
                        beltSpeed = Math.Max(beltSpeed, belts[fr.belt2].speed);
                    if (beltSpeed > 0)
                    {
                        // Items per second are six times the belt speed, capped at 30. For
                        // example, a belt speed of 2 gives 12, and 5 or more gives 30.
                        double perSecond = Math.Min(beltSpeed * 6.0, 30.0);
                        // Stack is the average number of items per cargo in the fluid input, never
                        // below 1. With no input, or a near-zero cargo count, it is 1.
                        double stack = fr.fluidInputCount > 0 && fr.fluidInputCargoCount > 0.0001f
                            ? Math.Max(1, fr.fluidInputCount / (double)fr.fluidInputCargoCount) : 1;
                        // Gives the average inc per input item by integer division, clamped to
                        // 0..10 so it can index the boost table.
                        int inc = fr.fluidInputCount > 0 ? fr.fluidInputInc / fr.fluidInputCount : 0;
                        double boost = Cargo.accTableMilli[Mathf.Clamp(inc, 0, 10)];
                        // Example: 12 per second, stack 1, produceProb 0.01 and no boost give 12 *
                        // 1 * 60 * 0.01 = 7.2 per minute.
                        AddRate(totals, fr.productId, perSecond * stack * 60 * fr.produceProb * (1 + boost));
                    }
                }
            }

            var result = new Dictionary<int, long>(totals.Count);
            foreach (KeyValuePair<int, double> pair in totals)
            {
                // Adding 0.5 and truncating rounds halves up. So 2.5 becomes 3, while 0.4 becomes
                // 0 and is dropped from the result.
                long rounded = (long)(pair.Value + 0.5);
                if (rounded > 0) result[pair.Key] = rounded;
            }
            return result;
        }

        static void AddRate(Dictionary<int, double> totals, int itemId, double perMinute)
        {
            // Ignores item ids of zero or below and rates that are not positive, so machines with
            // no product or no rate add nothing.
            if (itemId <= 0 || perMinute <= 0) return;
            if (totals.ContainsKey(itemId)) totals[itemId] += perMinute;
            else totals[itemId] = perMinute;
        }

        static void AddRecipeOutput(Dictionary<int, double> totals, RecipeExecuteData recipe, int speed, int extraSpeed)
        {
            if (recipe.products == null || recipe.productCounts == null) return;
            double rate = CyclesPerMinute(recipe, speed, extraSpeed);
            if (rate <= 0) return;
            // Pairs products with counts only up to the shorter of the two arrays.
            for (int i = 0; i < recipe.products.Length && i < recipe.productCounts.Length; i++)
            {
                AddRate(totals, recipe.products[i], rate * recipe.productCounts[i]);
            }
        }

        /// <summary>Items per minute of a mining machine.</summary>
        public static double MinerRatePerMinute(ref MinerComponent m, VeinData[] veinPool, float miningSpeed, out int productId)
        {
            productId = m.productId;
            if (m.period <= 0) return 0;
            // Only the first vein is consulted. With no veins, vein is 0 and hasVein is false.
            int vein = m.veinCount > 0 && m.veins != null && m.veins.Length > 0 ? m.veins[0] : 0;
            bool hasVein = veinPool != null && vein > 0 && vein < veinPool.Length;
            // A miner with no product of its own takes the product of its first vein.
            if (productId == 0 && hasVein) productId = veinPool[vein].productId;
            if (productId <= 0) return 0;

            double factor;
            // Vein miners scale with the number of veins they cover. Oil miners scale with the
            // first vein's amount times the oil multiplier, or 0 without a vein. Water miners use
            // 1, and any other type yields 0.
            if (m.type == EMinerType.Vein) factor = m.veinCount;
            else if (m.type == EMinerType.Oil) factor = hasVein ? veinPool[vein].amount * VeinData.oilSpeedMultiplier : 0;
            else if (m.type == EMinerType.Water) factor = 1;
            else return 0;

            return MinerRatePerMinute(m.speed, miningSpeed, factor, m.period);
        }

        public static double MinerRatePerMinute(int speed, float miningSpeed, double factor, int period)
        {
            if (period <= 0) return 0;
            // Example: speed 10000, miningSpeed 1, factor 6 and period 600000 give 10000 * 1 * 6 /
            // 600000 * 3600 = 360 per minute.
            return speed * (double)miningSpeed * factor / period * 3600.0;
        }

        public static double CyclesPerMinute(RecipeExecuteData recipe, int speed, int extraSpeed)
        {
            return recipe == null ? 0 : CyclesPerMinute(recipe.timeSpend, recipe.extraTimeSpend, speed, extraSpeed);
        }

        public static double CyclesPerMinute(int timeSpend, int extraTimeSpend, int speed, int extraSpeed)
        {
            if (timeSpend <= 0 || speed <= 0) return 0;
            // Example: speed 10000 and timeSpend 60000 give 600. The extra term is added only when
            // both extraSpeed and extraTimeSpend are positive.
            double rate = 3600.0 * speed / timeSpend;
            if (extraSpeed > 0 && extraTimeSpend > 0) rate += 3600.0 * extraSpeed / extraTimeSpend;
            return rate;
        }
    }
}
