/*
 * Static read-only access to the game's global data: names and icons for items and techs, names
 * for planets and stars, production totals and power figures. Production is summed over the
 * factories of one planet, or over all factories when planetId is 0, by reading each factory's
 * entry in the statistics pool. Most lookups return null or zero instead of throwing when the game
 * data, a prototype or an array entry is absent. Item icons are cached by id after their first
 * successful load.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DSPTaskMaster
{
    public static class GameData
    {
        /// <summary>
        /// Returns null when there is no prototype. If translation throws or gives an empty string,
        /// the raw prototype name is used, or null if that is empty too.
        /// </summary>
        public static string ItemName(int itemId)
        {
            var proto = LDB.items?.Select(itemId);
            if (proto == null)
            {
                return null;
            }
            try
            {
                var loc = Localization.Translate(proto.name);
                if (!string.IsNullOrEmpty(loc))
                {
                    return loc;
                }
            }
            catch { }
            return string.IsNullOrEmpty(proto.name) ? null : proto.name;
        }

        public static string TechName(int techId)
        {
            var proto = LDB.techs?.Select(techId);
            // Returns null for an unknown id; otherwise the name comes from the prototype
            // overload.
            return proto == null ? null : TechName(proto);
        }

        /// <summary>
        /// Expects a non-null prototype. A level of zero or below is left out; a level of 3 appends
        /// " 3" to the translated name.
        /// </summary>
        public static string TechName(TechProto proto)
        {
            var loc = Localization.Translate(proto.name);
            return proto.Level <= 0 ? loc : $"{loc} {proto.Level}";
        }

        public static string PlanetName(int planetId)
        {
            // An id of 0 returns null without a lookup. GetFactories reads the same value as
            // "every planet".
            if (planetId == 0)
            {
                return null;
            }
            // Any exception during the galaxy lookup is turned into a null name.
            try
            {
                return GameMain.data?.galaxy?.PlanetById(planetId)?.displayName;
            }
            catch
            {
                return null;
            }
        }

        public static string StarName(int starId)
        {
            return GameMain.data?.galaxy?.StarById(starId)?.displayName;
        }

        /// <summary>
        /// Only non-null sprites are stored, so a missing icon is looked up again on every call.
        /// </summary>
        private static readonly Dictionary<int, Sprite> ItemIcons = new Dictionary<int, Sprite>();

        public static Sprite ItemIcon(int itemId)
        {
            if (ItemIcons.TryGetValue(itemId, out var cached))
            {
                return cached;
            }
            var proto = LDB.items?.Select(itemId);
            if (proto == null)
            {
                return null;
            }
            var sprite = proto.iconSprite;
            // If the prototype has no sprite assigned but does have an icon path, the sprite is
            // loaded from Resources instead.
            if (sprite == null && !string.IsNullOrEmpty(proto.IconPath))
            {
                sprite = Resources.Load<Sprite>(proto.IconPath);
            }
            if (sprite != null)
            {
                ItemIcons[itemId] = sprite;
            }
            return sprite;
        }

        public static Sprite TechIcon(int techId)
        {
            return LDB.techs?.Select(techId)?.iconSprite;
        }

        /// <summary>
        /// Lazy iterator. It stops at factoryCount, so array slots past that count are never read,
        /// and it skips null entries. A planetId of 0 yields every factory that remains.
        /// </summary>
        public static IEnumerable<PlanetFactory> GetFactories(int planetId)
        {
            var factories = GameMain.data?.factories;
            if (factories == null)
            {
                yield break;
            }
            var count = GameMain.data.factoryCount;
            for (int i = 0; i < factories.Length && i < count; i++)
            {
                var factory = factories[i];
                if (factory == null)
                {
                    continue;
                }
                if (planetId == 0 || factory.planetId == planetId)
                {
                    yield return factory;
                }
            }
        }

        public static FactoryProductionStat GetStat(PlanetFactory factory)
        {
            var pool = GameMain.data?.statistics?.production?.factoryStatPool;
            // The factory's index selects its entry in the pool; a missing pool or an out-of-range
            // index gives null.
            return pool == null || factory.index < 0 || factory.index >= pool.Length ? null : pool[factory.index];
        }

        /// <summary>
        /// Both totals start at 0 and grow only for matched factories that have a stat entry, so an
        /// unknown planet gives 0 and 0.
        /// </summary>
        public static void GetMadeAndUsed(int planetId, int itemId, out long made, out long used)
        {
            made = 0L;
            used = 0L;
            foreach (var factory in GetFactories(planetId))
            {
                var stat = GetStat(factory);
                if (stat != null)
                {
                    made += GetProducedLastMinute(stat, itemId);
                    used += GetConsumedLastMinute(stat, itemId);
                }
            }
        }

        /// <summary>
        /// Reads total slot 1 of the item's product entry.
        /// </summary>
        public static long GetProducedLastMinute(FactoryProductionStat stat, int itemId)
        {
            return GetStatTotal(stat, itemId, 1);
        }

        /// <summary>
        /// Reads total slot 8 of the item's product entry.
        /// </summary>
        public static long GetConsumedLastMinute(FactoryProductionStat stat, int itemId)
        {
            return GetStatTotal(stat, itemId, 8);
        }

        /// <summary>
        /// Returns 0 for a missing index or pool array, an item id of 0 or less or past
        /// productIndices, a pool index of 0 or less or past the pool, or a total array too short
        /// for totalIndex.
        /// </summary>
        private static long GetStatTotal(FactoryProductionStat stat, int itemId, int totalIndex)
        {
            var indices = stat.productIndices;
            if (indices == null || itemId <= 0 || itemId >= indices.Length)
            {
                return 0L;
            }
            var poolIndex = indices[itemId];
            if (poolIndex <= 0 || stat.productPool == null || poolIndex >= stat.productPool.Length)
            {
                return 0L;
            }
            var productStat = stat.productPool[poolIndex];
            return productStat == null || productStat.total == null || productStat.total.Length <= totalIndex ? 0L : productStat.total[totalIndex];
        }

        public static void GetPowerMW(int planetId, out long generationMW, out long demandMW)
        {
            long genW = 0L;
            long demW = 0L;
            // Power is read only for a specific planet; planetId 0 gives zero for both outputs.
            if (planetId != 0)
            {
                foreach (var factory in GetFactories(planetId))
                {
                    var ps = factory.powerSystem;
                    if (ps?.netPool == null)
                    {
                        continue;
                    }
                    // Slot 0 is skipped. A net counts only if it lies below netCursor and its id
                    // matches its slot.
                    for (int i = 1; i < ps.netCursor && i < ps.netPool.Length; i++)
                    {
                        var net = ps.netPool[i];
                        if (net != null && net.id == i)
                        {
                            genW += net.energyCapacity;
                            demW += net.energyRequired;
                        }
                    }
                }
            }
            // The sums are multiplied by 60 and then divided by 1,000,000 with integer truncation.
            // For example, 500,000 becomes 30,000,000 and then 30.
            generationMW = genW * 60 / 1000000;
            demandMW = demW * 60 / 1000000;
        }

        public static DysonSphere GetDysonSphere(int starId)
        {
            var spheres = GameMain.data?.dysonSpheres;
            var star = GameMain.data?.galaxy?.StarById(starId);
            // The sphere array is indexed by the star's index. A missing star, a missing array or
            // an out-of-range index gives null.
            return spheres == null || star == null || star.index < 0 || star.index >= spheres.Length
                ? null
                : spheres[star.index];
        }

        public static long SpherePowerMW(int starId)
        {
            var sphere = GetDysonSphere(starId);
            // Uses the same ×60 and ÷1,000,000 scaling as GetPowerMW; a missing sphere gives 0.
            return sphere == null ? 0L : sphere.energyGenCurrentTick * 60 / 1000000;
        }
    }
}
