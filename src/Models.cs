/*
 * Declares the enums for task kinds, research progress and alert levels, and a struct that pairs
 * an item with the alert state it left and the one it entered.
 */
namespace DSPTaskMaster
{
    public enum TaskType
    {
        Manual,
        InventoryTarget,
        ProductionTarget,
        Research,
        Building,
        Sphere,
        Surplus,
        Power
    }

    public enum ResearchStatus
    {
        NotQueued,
        InQueue,
        Researching,
        Done
    }

    public enum AlertState
    {
        Below,
        Met,
        Behind
    }

    /// <summary>
    /// Reports an alert state change.
    /// </summary>
    public struct AlertChange
    {
        public TodoItem Item;
        /// <summary>
        /// From and To are plain fields, so nothing here requires them to differ.
        /// </summary>
        public AlertState From;
        public AlertState To;
    }
}
