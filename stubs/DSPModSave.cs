// Stand-in for DSPModSave, which keeps each mod's data in a file beside the
// game's save. Here the save is a dictionary the host (example, tests) keeps.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;

namespace crecheng.DSPModSave
{
    public interface IModCanSave
    {
        void Export(BinaryWriter w);
        void Import(BinaryReader r);
        void IntoOtherSave();
    }

    public static class DSPModSavePlugin
    {
        private static readonly List<IModCanSave> Mods = new List<IModCanSave>();

        public static void AddModSaveManually(IModCanSave mod)
        {
            if (!Mods.Contains(mod))
            {
                Mods.Add(mod);
            }
        }

        // The game saving: each mod's Export data under its plug-in GUID.
        public static Dictionary<string, byte[]> SaveGame()
        {
            var save = new Dictionary<string, byte[]>();
            foreach (var mod in Mods)
            {
                var stream = new MemoryStream();
                using (var w = new BinaryWriter(stream))
                {
                    mod.Export(w);
                }
                save[KeyOf(mod)] = stream.ToArray();
            }
            return save;
        }

        // The game loading: a mod with data in the save imports it, any other hears IntoOtherSave.
        public static void LoadGame(Dictionary<string, byte[]> save)
        {
            foreach (var mod in Mods)
            {
                if (save.TryGetValue(KeyOf(mod), out var data))
                {
                    using (var r = new BinaryReader(new MemoryStream(data)))
                    {
                        mod.Import(r);
                    }
                }
                else
                {
                    mod.IntoOtherSave();
                }
            }
        }

        // Forgets every registered mod (tests start clean).
        public static void Clear()
        {
            Mods.Clear();
        }

        private static string KeyOf(IModCanSave mod)
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(mod.GetType(), typeof(BepInPlugin));
            return meta != null ? meta.GUID : mod.GetType().FullName;
        }
    }
}
