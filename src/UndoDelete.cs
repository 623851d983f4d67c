using System;
using System.Collections.Generic;

namespace DSPTaskMaster
{
    /// <summary>
    /// Holds one deleted task until its undo window runs out.
    ///
    /// Clock and list are passed in. The list the task was deleted from is
    /// held on to too, and the pending task is ignored when a different list
    /// is shown.
    /// </summary>
    public class UndoDelete
    {
        public const float Seconds = 6f;

        public TodoItem Item { get; private set; }

        List<TodoItem> _list;
        int _index;
        float _expires;

        public void Delete(List<TodoItem> list, TodoItem item, float now)
        {
            int index = list.IndexOf(item);
            if (index < 0)
            {
                return;
            }

            list.RemoveAt(index);
            _list = list;
            _index = index;
            _expires = now + Seconds;
            // Only one task is held, so a second Delete drops the first one for good.
            Item = item;
        }

        public bool IsPendingFor(List<TodoItem> list)
        {
            return Item != null && ReferenceEquals(list, _list);
        }

        public int Index { get { return _index; } }

        // Returns true once the undo time is over, then nothing is pending any more.
        public bool Expire(float now)
        {
            // A time equal to the expiry already counts as expired.
            if (Item == null || now < _expires)
            {
                return false;
            }

            Clear();
            return true;
        }

        public bool Undo(List<TodoItem> list)
        {
            if (!IsPendingFor(list))
            {
                return false;
            }

            // Keeps a task that is already back in the list from being inserted twice.
            if (!list.Contains(Item))
            {
                // Clamps the old position if the list shrank. A task deleted at 5 from a list now
                // 3 long goes back at 3.
                list.Insert(Math.Min(_index, list.Count), Item);
            }

            Clear();
            return true;
        }

        public void Clear()
        {
            Item = null;
            // _index is left as it was and only has meaning while Item is set.
            _list = null;
        }
    }
}
