using System;
using System.Collections.Generic;
using System.Linq;

namespace DSPTaskMaster
{
    /// <summary>
    /// Pure list and target rules, no game and no UI.
    /// </summary>
    public static class TaskList
    {
        /// <summary>
        /// What a target box contains. Empty text, 0 and negatives are
        /// rejected.
        /// </summary>
        public static bool TryParseTarget(string text, out int target)
        {
            // The ?. turns a null box into null, which TryParse rejects. Surrounding spaces are
            // allowed, so " 12 " gives 12.
            return int.TryParse(text?.Trim(), out target) && target > 0;
        }

        // Tasks stay grouped per planet, so moving one must stay inside its own
        // planet group and its own done/open half. Returns false when there is
        // nothing to move across.
        public static bool CanMove(List<TodoItem> list, TodoItem item, int direction)
        {
            return Neighbor(list, item, direction) >= 0;
        }

        public static bool Move(List<TodoItem> list, TodoItem item, int direction)
        {
            int other = Neighbor(list, item, direction);
            if (other < 0)
            {
                return false;
            }

            int index = list.IndexOf(item);
            // The two tasks are swapped, not removed and reinserted, so tasks of other planets or
            // the other half that sit between them keep their places.
            list[index] = list[other];
            list[other] = item;
            return true;
        }

        static int Neighbor(List<TodoItem> list, TodoItem item, int direction)
        {
            // Without this, 0 would fall through to a step of -1 and move the task up.
            if (direction == 0)
            {
                return -1;
            }

            int index = list.IndexOf(item);
            if (index < 0)
            {
                return -1;
            }

            int step = direction > 0 ? 1 : -1;
            // Skips tasks of other planets or the other half. From index 3 moving up, 2 belongs to
            // another planet, so the task swaps with 1.
            for (int i = index + step; i >= 0 && i < list.Count; i += step)
            {
                TodoItem other = list[i];
                if (other.PlanetId == item.PlanetId && other.IsCompleted == item.IsCompleted)
                {
                    return i;
                }
            }

            return -1;
        }

        // The overlay order: what needs attention first (stable, so it keeps
        // the saved order inside that), then whatever belongs to the current
        // planet, then the rest.
        public static List<TodoItem> OverlayOrder(IEnumerable<TodoItem> tasks, int planetId)
        {
            return tasks
                .OrderByDescending(t => t.HasProblem())
                .ThenBy(t => planetId != 0 && t.PlanetId == planetId ? 0 : 1)
                .ToList();
        }
    }
}
