using System.Collections.Generic;

namespace DSPTaskMaster
{
    /// <summary>
    /// When each task's diagnosis is due again: planet tasks more often than global ones.
    /// </summary>
    public class ReasonScheduler
    {
        public const float PlanetSeconds = 3;
        public const float GlobalSeconds = 10;

        /// <summary>
        /// Last diagnosis time per task, keyed by the task object.
        /// </summary>
        readonly Dictionary<TodoItem, float> _last = new Dictionary<TodoItem, float>();

        public static float Interval(TodoItem task)
        {
            // PlanetId 0 marks a global task.
            return task.PlanetId == 0 ? GlobalSeconds : PlanetSeconds;
        }

        /// <summary>Makes the task due at once.</summary>
        public void Forget(TodoItem task)
        {
            _last.Remove(task);
        }

        /// <summary>The most overdue task, or null: no recheck is due.</summary>
        public TodoItem PickDue(IEnumerable<TodoItem> tasks, float now)
        {
            TodoItem best = null;
            float bestOverdue = 0;
            foreach (TodoItem task in tasks)
            {
                // An undiagnosed task is returned at once, ahead of any overdue one.
                if (!_last.TryGetValue(task, out float at)) return task; // never diagnosed
                float overdue = now - at - Interval(task);
                // On equal overdue times the earlier task stays.
                if (overdue >= 0 && (best == null || overdue > bestOverdue)) { best = task; bestOverdue = overdue; }
            }
            return best;
        }

        public void Analyzed(TodoItem task, float now)
        {
            _last[task] = now;
        }
    }
}
