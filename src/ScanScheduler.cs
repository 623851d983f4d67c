using System.Collections.Generic;

namespace DSPTaskMaster
{
    /// <summary>
    /// Which task items get scanned on the next tick. Unscanned and priority items go
    /// first; whatever is left over rotates throughout the list.
    /// </summary>
    public class ScanScheduler
    {
        /// <summary>
        /// Rotation position. It only grows through Advance until reset.
        /// </summary>
        int _cursor;

        /// <summary>
        /// Splits the items to scan into those that must be done now (needed this tick)
        /// and optional ones to fill the rest of the budget with, rotated so that every
        /// item is done eventually.
        /// </summary>
        public void Plan(IList<int> needed, ICollection<int> priority, ICollection<int> scanned,
                         List<int> must, List<int> optional)
        {
            must.Clear();
            optional.Clear();
            var waiting = new List<int>();
            foreach (int item in needed)
            {
                // Unscanned or priority items always go in must. The rest wait their turn.
                if (!scanned.Contains(item) || priority.Contains(item)) must.Add(item);
                else waiting.Add(item);
            }
            if (waiting.Count == 0) return;
            // For example, cursor 7 with 5 waiting starts at index 2, then 3, 4, 0, 1.
            int offset = _cursor % waiting.Count;
            for (int i = 0; i < waiting.Count; i++)
                optional.Add(waiting[(offset + i) % waiting.Count]);
        }

        /// <summary>Advances the rotation by the optional items the scan got through.</summary>
        public void Advance(int optionalScanned)
        {
            _cursor += optionalScanned;
            // The reset keeps the counter from overflowing, at the cost of one jump back to the
            // start of the rotation.
            if (_cursor > 1000000) _cursor = 0;
        }
    }
}
