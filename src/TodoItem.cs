using System;

namespace DSPTaskMaster
{
    public class TodoItem
    {
        public string Description;
        public bool IsCompleted;
        public TaskType Type;
        public int ItemId;
        public int TargetAmount;
        public long CurrentAmount;
        public long ActualAmount;
        public int PlanetId;
        public long TotalAmount;
        public ResearchStatus Research;

        /// <summary>
        /// 90% of the target counts as on track: the real rate is never
        /// exactly steady.
        /// </summary>
        public const float ActualOkRatio = 0.9f;

        // A done production task whose real rate fell below its target.
        public bool IsBehind()
        {
            // This comparison is done in float. A target of 60 is behind below 54.
            return Type == TaskType.ProductionTarget && IsCompleted
                && ActualAmount < TargetAmount * ActualOkRatio;
        }

        // A production task whose real rate is well below its machine
        // capacity (or its target, whichever is lower).
        public bool IsBelowCapacity()
        {
            // With capacity 100 and target 60 the line is 54; with capacity 40 it is 36. Zero
            // capacity is excluded here and handled by HasProblem.
            return Type == TaskType.ProductionTarget && CurrentAmount > 0
                && ActualAmount < Math.Min(CurrentAmount, TargetAmount) * ActualOkRatio;
        }

        // An open production task with no capacity or running below capacity,
        // or a surplus or power task in deficit.
        public bool HasProblem()
        {
            // Done tasks never count as problems, even when IsBehind is true.
            if (IsCompleted)
            {
                return false;
            }
            if (Type == TaskType.ProductionTarget)
            {
                // No capacity at all is checked first because IsBelowCapacity returns false for
                // it.
                return CurrentAmount <= 0 || IsBelowCapacity();
            }
            return IsDeficit;
        }

        // A surplus or power task that is below zero.
        public bool IsDeficit
        {
            get { return (Type == TaskType.Surplus || Type == TaskType.Power)
                    && CurrentAmount < 0; }
        }

        /// <summary>
        /// Whether the target can be changed after the task was added.
        /// </summary>
        public bool HasEditableTarget
        {
            get
            {
                switch (Type)
                {
                    case TaskType.ProductionTarget:
                    case TaskType.Building:
                    case TaskType.Research:
                    case TaskType.Surplus:
                    case TaskType.Sphere:
                    case TaskType.Power:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Change the target of a task. A task that already reached a target
        /// is back open when the new one is higher, and done when it is
        /// reached.
        /// </summary>
        public void SetTarget(int target)
        {
            // Other types keep their target without any signal to the caller.
            if (!HasEditableTarget)
            {
                return;
            }
            TargetAmount = target;
            // A target of 0 or less is never done. With current 50, raising the target from 40 to
            // 80 reopens the task, and lowering it to 50 marks it done.
            IsCompleted = TargetAmount > 0 && CurrentAmount >= TargetAmount;
        }

        public TodoItem(string desc, TaskType type, int itemId, int target, int planetId = 0)
        {
            Description = desc;
            Type = type;
            ItemId = itemId;
            TargetAmount = target;
            // A new task starts open with no capacity, so an open production task is a problem
            // until its amounts are updated.
            CurrentAmount = 0;
            PlanetId = planetId;
        }
    }
}
