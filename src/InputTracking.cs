/*
 * Plans new ProductionTarget tasks for the inputs of an existing task, on the parent's planet.
 * Plan takes a flat list of per-minute needs. PlanChain walks the recipe chain through a
 * caller-supplied lookup, adds up each intermediate item's demand and plans one task per item.
 * Both stop at items that already have a production target on that planet, or that are marked
 * import-only, and count them instead of adding them. SameTasks compares two plans, and Insert
 * places the planned tasks just after their parent in a list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DSPTaskMaster
{
    public struct InputNeed
    {
        public int ItemId;

        public double PerMinute;

        public bool ImportedOnly;

        public InputNeed(int itemId, double perMinute, bool importedOnly)
        {
            ItemId = itemId;
            PerMinute = perMinute;
            ImportedOnly = importedOnly;
        }
    }
    public struct ChainInput
    {
        public int ItemId;

        /// <summary>
        /// How much of this input one unit of the product takes. PlanChain multiplies the product's
        /// needed amount by it.
        /// </summary>
        public double PerProduct;

        public ChainInput(int itemId, double perProduct)
        {
            ItemId = itemId;
            PerProduct = perProduct;
        }
    }

    public class ChainItem
    {
        /// <summary>
        /// PlanChain stops at such an item and counts it in Imported.
        /// </summary>
        public bool ImportedOnly;

        public readonly List<ChainInput> Inputs = new List<ChainInput>();
    }

    public class InputTrackingPlan
    {
        public readonly List<TodoItem> Added = new List<TodoItem>();

        public int AlreadyTracked;

        public int Imported;
    }

    public static class InputTracking
    {
        public const int MaxChainDepth = 10;

        public static InputTrackingPlan Plan(IEnumerable<TodoItem> tasks, TodoItem parent, IEnumerable<InputNeed> inputs)
        {
            var plan = new InputTrackingPlan();
            // Each newly added item id also goes into this set, so an input listed twice yields
            // only one task.
            var tracked = new HashSet<int>(tasks.Where(t => t.Type == TaskType.ProductionTarget && t.PlanetId == parent.PlanetId).Select(t => t.ItemId));
            foreach (var input in inputs)
            {
                // Inputs with a zero or negative id or rate are ignored and not counted.
                if (input.ItemId <= 0 || input.PerMinute <= 0)
                {
                    continue;
                }
                if (tracked.Contains(input.ItemId))
                {
                    plan.AlreadyTracked++;
                }
                else if (input.ImportedOnly)
                {
                    plan.Imported++;
                }
                else
                {
                    plan.Added.Add(new TodoItem(null, TaskType.ProductionTarget, input.ItemId, Target(input.PerMinute), parent.PlanetId));
                    tracked.Add(input.ItemId);
                }
            }
            return plan;
        }

        public static InputTrackingPlan PlanChain(IEnumerable<TodoItem> tasks, TodoItem parent, Func<int, ChainItem> lookup)
        {
            var plan = new InputTrackingPlan();
            // With no recipe for the parent, or a target of zero or less, the plan stays empty.
            var top = lookup(parent.ItemId);
            if (top == null || parent.TargetAmount <= 0)
            {
                return plan;
            }
            var tracked = new HashSet<int>(tasks.Where(t => t.Type == TaskType.ProductionTarget && t.PlanetId == parent.PlanetId).Select(t => t.ItemId));
            var stoppedTracked = new HashSet<int>();
            var stoppedImported = new HashSet<int>();
            // For each visited item, the input slots that take part in the demand totals. The keys
            // also mark items already expanded.
            var edges = new Dictionary<int, List<ChainInput>>();
            // Items on the current recursion path. An input that is already on the path is
            // skipped, which cuts cycles.
            var onPath = new HashSet<int>();
            // Each item is appended after all of its expanded inputs.
            var postOrder = new List<int>();
            // Each item's shortest depth yet; a shorter one found later plans the chain again.
            var least = new Dictionary<int, int>();
            bool again;

            void Expand(int itemId, ChainItem item, int depth)
            {
                int was;
                // An item keeps the smallest depth it has been reached at, so the depth limit is
                // measured from its shallowest use.
                depth = least.TryGetValue(itemId, out was) ? Math.Min(was, depth) : depth;
                least[itemId] = depth;
                onPath.Add(itemId);
                var edge = new List<ChainInput>();
                edges[itemId] = edge;
                // An item without a recipe, or at MaxChainDepth, is still planned as a task, but
                // its inputs are not explored.
                if (item != null && depth < MaxChainDepth)
                {
                    // Inputs are walked last to first. After postOrder is reversed, sibling inputs
                    // come out in their recipe order: for inputs A then B, postOrder is B, A,
                    // parent, which reverses to parent, A, B.
                    for (int k = item.Inputs.Count - 1; k >= 0; k--)
                    {
                        var slot = item.Inputs[k];
                        if (slot.ItemId <= 0 || slot.PerProduct <= 0 || onPath.Contains(slot.ItemId))
                        {
                            continue;
                        }
                        if (tracked.Contains(slot.ItemId))
                        {
                            stoppedTracked.Add(slot.ItemId);
                            continue;
                        }
                        var sub = lookup(slot.ItemId);
                        if (sub != null && sub.ImportedOnly)
                        {
                            stoppedImported.Add(slot.ItemId);
                            continue;
                        }
                        edge.Add(slot);
                        // An item reached again keeps its new edge, so its demand adds up, but it
                        // is not expanded a second time. If it is now reached at a shallower
                        // depth, the whole walk runs again.
                        if (!edges.ContainsKey(slot.ItemId))
                        {
                            Expand(slot.ItemId, sub, depth + 1);
                        }
                        else if (least[slot.ItemId] > depth + 1)
                        {
                            least[slot.ItemId] = depth + 1;
                            again = true;
                        }
                    }
                }
                onPath.Remove(itemId);
                postOrder.Add(itemId);
            }

            // Each pass clears its results but keeps least. Depths only ever shrink, so the loop
            // ends.
            do
            {
                again = false;
                edges.Clear();
                postOrder.Clear();
                stoppedTracked.Clear();
                stoppedImported.Clear();
                Expand(parent.ItemId, top, 0);
            }
            while (again);
            // Every item now comes before all of its inputs, so its total demand is complete
            // before it is passed on to them.
            postOrder.Reverse();
            var needed = new Dictionary<int, double>();
            needed[parent.ItemId] = parent.TargetAmount;
            foreach (var itemId in postOrder)
            {
                // Always present: the parent is seeded, and every other item is reached through an
                // edge of an earlier item.
                var amount = needed[itemId];
                foreach (var slot in edges[itemId])
                {
                    double at;
                    // Example: the parent targets 60 and uses 2 A and 0.5 B per unit, while A uses
                    // 1 B. Then A needs 120 and B needs 60×0.5 + 120×1 = 150.
                    needed[slot.ItemId] = (needed.TryGetValue(slot.ItemId, out at) ? at : 0) + amount * slot.PerProduct;
                }
                if (itemId != parent.ItemId)
                {
                    plan.Added.Add(new TodoItem(null, TaskType.ProductionTarget, itemId, Target(amount), parent.PlanetId));
                }
            }
            // Both counts are of distinct item ids, not of slots.
            plan.AlreadyTracked = stoppedTracked.Count;
            plan.Imported = stoppedImported.Count;
            return plan;
        }

        /// <summary>
        /// Compares only item ids and targets, in any order. Item ids in a.Added must be distinct
        /// for ToDictionary; both planners produce distinct ids.
        /// </summary>
        public static bool SameTasks(InputTrackingPlan a, InputTrackingPlan b)
        {
            if (a.Added.Count != b.Added.Count)
            {
                return false;
            }
            var targets = a.Added.ToDictionary(t => t.ItemId, t => t.TargetAmount);
            return b.Added.All(t => targets.TryGetValue(t.ItemId, out var target) && target == t.TargetAmount);
        }

        /// <summary>
        /// Rounds up with a 0.001 tolerance: 10.0005 gives 10 and 10.002 gives 11. The result is at
        /// least 1 and capped at int.MaxValue.
        /// </summary>
        public static int Target(double perMinute)
        {
            double c = Math.Ceiling(perMinute - 0.001);
            return c >= int.MaxValue ? int.MaxValue : Math.Max(1, (int)c);
        }

        /// <summary>
        /// If the parent is not in the list, the added tasks go at the end; otherwise they go right
        /// after it, in their planned order.
        /// </summary>
        public static void Insert(List<TodoItem> list, TodoItem parent, List<TodoItem> added)
        {
            int idx = list.IndexOf(parent);
            if (idx < 0)
            {
                list.AddRange(added);
                return;
            }
            list.InsertRange(idx + 1, added);
        }
    }
}
