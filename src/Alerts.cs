/*
 * Turns each task's status into delayed alert popups. Each Check call advances an internal clock
 * by one, so all delays are counted in calls. For each non-manual task, Check keeps the last
 * reported state and the newest observed state, and it reports a change only after the new state
 * has lasted long enough. Tracks for tasks missing from the passed list are dropped on every call.
 * Message turns a change into localized text, and Announce shows the non-null messages as in-game
 * popups when the plugin's alert setting is on.
 */
using System.Collections.Generic;

namespace DSPTaskMaster
{
    public class Alerts
    {
        /// <summary>
        /// Number of Check calls a new Met state must persist before it is reported.
        /// </summary>
        public const float ReachedDelay = 2f;

        /// <summary>
        /// Number of Check calls a new Below or Behind state must persist before it is reported.
        /// </summary>
        public const float ProblemDelay = 10f;

        /// <summary>
        /// Counts Check calls; each PendingSince value is measured against it.
        /// </summary>
        private float _clock;

        /// <summary>
        /// Confirmed is the last reported state, Pending the latest observed state, and
        /// PendingSince the clock value when Pending last changed.
        /// </summary>
        private class Track
        {
            public AlertState Confirmed;

            public AlertState Pending;

            public float PendingSince;
        }

        private readonly Dictionary<TodoItem, Track> _tracks = new Dictionary<TodoItem, Track>();

        /// <summary>
        /// After this, the next Check treats every task as new and reports nothing for it on that
        /// call.
        /// </summary>
        public void Reset()
        {
            _tracks.Clear();
        }

        public void Forget(TodoItem item)
        {
            _tracks.Remove(item);
        }

        public static AlertState StateOf(TodoItem item)
        {
            // An uncompleted task is Below; a completed one is Behind when IsBehind says so,
            // otherwise Met.
            return item.IsCompleted ? item.IsBehind() ? AlertState.Behind : AlertState.Met : AlertState.Below;
        }

        public List<AlertChange> Check(List<TodoItem> items)
        {
            _clock += 1f;
            var changes = new List<AlertChange>();
            if (_tracks.Count > 0)
            {
                // Any track whose task is absent from the current list is collected first and
                // removed after the loop, because the dictionary can't be changed while its keys
                // are enumerated.
                var present = new HashSet<TodoItem>(items);
                var gone = new List<TodoItem>();
                foreach (var key in _tracks.Keys)
                {
                    if (!present.Contains(key))
                    {
                        gone.Add(key);
                    }
                }
                foreach (var key in gone)
                {
                    _tracks.Remove(key);
                }
            }
            foreach (var item in items)
            {
                // Manual tasks never get a track and never produce changes.
                if (item.Type == TaskType.Manual)
                {
                    continue;
                }
                var state = StateOf(item);
                // On first sight the current state counts as already confirmed, so a task that is
                // first seen completed raises no alert.
                if (!_tracks.TryGetValue(item, out var tr))
                {
                    _tracks[item] = new Track
                    {
                        Confirmed = state,
                        Pending = state,
                        PendingSince = _clock
                    };
                    continue;
                }
                // Returning to the confirmed state cancels any pending change.
                if (state == tr.Confirmed)
                {
                    tr.Pending = state;
                    continue;
                }
                // A different new state restarts the wait; seeing the same pending state again
                // keeps its start time.
                if (state != tr.Pending)
                {
                    tr.Pending = state;
                    tr.PendingSince = _clock;
                }
                var delay = state == AlertState.Met ? ReachedDelay : ProblemDelay;
                // Example: a task turns Met when the clock is 5, so PendingSince is 5. At clock 5
                // and 6 the gap is 0 and 1, both under 2. At clock 7 the gap is 2 and the change
                // is reported.
                if (_clock - tr.PendingSince < delay)
                {
                    continue;
                }
                changes.Add(new AlertChange
                {
                    Item = item,
                    From = tr.Confirmed,
                    To = state
                });
                // The reported state becomes the baseline for later changes.
                tr.Confirmed = state;
            }
            return changes;
        }

        public static string Message(AlertChange change, bool alertBehind)
        {
            var item = change.Item;
            AlertState from = change.From;
            AlertState to = change.To;
            // A Below to Met change always gets text, even when alertBehind is off. Research tasks
            // use the "done" wording and others the "reached" wording with a value.
            if (to == AlertState.Met && from == AlertState.Below)
            {
                return item.Type == TaskType.Research ? Loc.T("alert.done", TaskText.Title(item)) : Loc.T("alert.reached", TaskText.Title(item), TaskText.ShortValue(item));
            }
            if (!alertBehind)
            {
                return null;
            }
            // Any change without a matching case here, such as Behind to Met on a Surplus task,
            // returns null.
            switch (item.Type)
            {
                case TaskType.Surplus:
                    if (to == AlertState.Below)
                    {
                        return Loc.T("alert.droppedBelow", TaskText.Title(item), TaskText.FmtSigned(item.CurrentAmount));
                    }
                    break;
                case TaskType.Power:
                    if (to == AlertState.Below)
                    {
                        return Loc.T("alert.powerBelow", TaskText.Title(item), TaskText.FmtPowerSigned(item.CurrentAmount));
                    }
                    break;
                case TaskType.ProductionTarget:
                    if (to == AlertState.Met && from == AlertState.Behind)
                    {
                        return Loc.T("alert.backOnTrack", TaskText.Title(item));
                    }
                    if (to == AlertState.Behind)
                    {
                        return Loc.T("alert.behind", TaskText.Title(item), TaskText.Fmt(item.ActualAmount), TaskText.Fmt(item.TargetAmount));
                    }
                    if (to == AlertState.Below)
                    {
                        return Loc.T("alert.droppedBelow", TaskText.Title(item), TaskText.ShortValue(item));
                    }
                    break;
            }
            return null;
        }

        public static void Announce(List<AlertChange> changes)
        {
            var plugin = Plugin.Instance;
            // An empty list or a disabled alert setting shows nothing.
            if (changes.Count == 0 || !plugin.AlertsEnabled.Value)
            {
                return;
            }
            foreach (var change in changes)
            {
                var text = Message(change, plugin.AlertBehind.Value);
                if (text == null)
                {
                    continue;
                }
                // If a popup throws, the error is logged and the loop goes on with the next
                // change.
                try
                {
                    UIRealtimeTip.Popup(text, true, 0);
                }
                catch (System.Exception ex)
                {
                    plugin.Log.LogWarning("Could not show alert: " + ex.Message);
                }
            }
        }
    }
}
