using System;
using System.Collections.Generic;

namespace DSPTaskMaster
{
    public class MachineGroup
    {
        public int BuildingId;
        public int Count;
        public double TotalRate;
        public double ExtraRate;
        public RecipeExecuteData Recipe;
        public int Veins;
        public bool Planned;

        /// <summary>
        /// Zero for an empty group instead of dividing by zero: 4 machines with 120 in total give
        /// 30 each.
        /// </summary>
        public double RatePerMachine { get => Count > 0 ? TotalRate / Count : 0; }

        /// <summary>
        /// Zero when no veins are set, as with RatePerMachine.
        /// </summary>
        public double RatePerVein { get => Veins > 0 ? TotalRate / Veins : 0; }

        public double InputShare
        {
            // The part of TotalRate that is not ExtraRate: 100 with 25 extra gives 0.75. A group
            // with no rate counts as wholly input (1.0) rather than dividing by zero.
            get => TotalRate > 0 ? (TotalRate - ExtraRate) / TotalRate : 1.0;
        }
    }

    /// <summary>
    /// One distinct input item of the planned chain on a planet.
    /// </summary>
    public class InputReport
    {
        public int ItemId;

        /// <summary>
        /// Per minute the machines on the planet request at full pace.
        /// </summary>
        public double NeededPerMin;

        /// <summary>
        /// Per minute the planet makes and uses of the item.
        /// </summary>
        public long MadePerMin;
        public long UsedPerMin;

        /// <summary>
        /// How many stations on the planet import the item, the units stored
        /// there and the units on their way in.
        /// </summary>
        public int ImportStations;
        public long ImportStock;
        public long ImportIncoming;

        /// <summary>
        /// The machine group that makes the item on the planet and how many of
        /// those machines are placed, or null.
        /// </summary>
        public MachineGroup Makers;
        public int MakersPlaced;

        /// <summary>
        /// True when at least one station on the planet imports the item.
        /// </summary>
        public bool IsImported => ImportStations > 0;

        /// <summary>
        /// The larger of what is made and what is used per minute.
        /// </summary>
        public long AvailablePerMin => Math.Max(MadePerMin, UsedPerMin);
    }

    public class ProductionReport
    {
        public int Machines;
        public int Working;
        public int MissingInput;
        public int OutputFull;
        public int LowPower;
        public int NoPower;
        public int Idle;
        public int Depleted;
        public MachineGroup Main;
        public RecipeProto PlannedRecipe;
        public readonly Dictionary<int, int> MissingItems = new Dictionary<int, int>();
        public readonly List<InputReport> Inputs = new List<InputReport>();
        public readonly Dictionary<int, ChainItem> Chain = new Dictionary<int, ChainItem>();

        public ChainItem ChainLookup(int itemId)
        {
            // An item not in the chain gives null, where the indexer would throw.
            return Chain.TryGetValue(itemId, out ChainItem item) ? item : null;
        }
    }
}
