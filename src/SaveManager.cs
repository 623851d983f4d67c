/*
 * Serializes the task list and the last planet id to a binary stream and reads them back. Write
 * emits a version number, the planet id, the task count, then each task's fields in a fixed order.
 * Read consumes them in that same order, so the two methods must change together.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DSPTaskMaster
{
    public static class SaveManager
    {
        const int FormatVersion = 1;

        public static void Write(BinaryWriter w, List<TodoItem> tasks, int lastPlanetId)
        {
            w.Write(FormatVersion);
            w.Write(lastPlanetId);
            w.Write(tasks.Count);
            foreach (var t in tasks)
            {
                // A null description is written as an empty string, so it reads back as empty
                // rather than null.
                w.Write(t.Description ?? "");
                w.Write(t.IsCompleted);
                w.Write((int)t.Type);
                w.Write(t.ItemId);
                w.Write(t.TargetAmount);
                w.Write(t.CurrentAmount);
                w.Write(t.ActualAmount);
                w.Write(t.PlanetId);
            }
        }

        public static List<TodoItem> Read(BinaryReader r, out int lastPlanetId)
        {
            int version = r.ReadInt32();
            // Versions below 1 or above FormatVersion throw before anything else is read.
            if (version < 1 || version > FormatVersion)
                throw new InvalidDataException($"Unsupported task data version {version}");

            lastPlanetId = r.ReadInt32();
            int count = r.ReadInt32();
            var tasks = new List<TodoItem>(count);

            for (int i = 0; i < count; i++)
            {
                string desc = r.ReadString();
                bool done = r.ReadBoolean();
                TaskType type = (TaskType)r.ReadInt32();
                int itemId = r.ReadInt32();
                int target = r.ReadInt32();

                // The amount fields are set from the stream after construction, so the 0 passed
                // here does not survive.
                var item = new TodoItem(desc, type, itemId, target, 0);
                item.IsCompleted = done;
                item.CurrentAmount = r.ReadInt64();
                item.ActualAmount = r.ReadInt64();
                item.PlanetId = r.ReadInt32();

                tasks.Add(item);
            }

            return tasks;
        }
    }
}
