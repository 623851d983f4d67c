/*
 * Runs a scripted session against the example world. It clears a temporary config folder, starts
 * the plug-in with eight tasks as if loaded from a save, runs five game seconds and prints the
 * overlay's texts. It then sends one frame with Alt and T held, runs another second and prints the
 * texts again, which now come from the task window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DSPTaskMaster;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Plays the host: builds the example world, starts the plug-in as BepInEx
    /// does, runs the game's frames and presses Alt+T.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // The folder is removed first so that each run starts without files left in it by an
            // earlier run.
            var config = Path.Combine(Path.GetTempPath(), "dsp-taskmaster-example");
            if (Directory.Exists(config)) Directory.Delete(config, true);

            // The tasks of an earlier game, kept in its save.
            var saved = new List<TodoItem>
            {
                new TodoItem(null, TaskType.ProductionTarget, World.Gear, 150, World.PlanetId),
                new TodoItem(null, TaskType.Surplus, World.IronIngot, 10, World.PlanetId),
                new TodoItem(null, TaskType.Building, World.Assembler, 5, World.PlanetId),
                new TodoItem(null, TaskType.Power, 0, 2, World.PlanetId),
                new TodoItem("Build a logistics hub", TaskType.Manual, 0, 0, World.PlanetId),
                new TodoItem(null, TaskType.InventoryTarget, World.IronOre, 100),
                new TodoItem(null, TaskType.Research, World.Logistics, 0),
                new TodoItem(null, TaskType.Sphere, World.StarId, 50),
            };
            // Start resets the engine and builds the world before the plug-in is added, so this
            // call must come before any Engine.Run.
            World.Start(config, saved);

            Console.WriteLine("== 5 game seconds on Earth");
            Engine.Run(5f);
            Console.WriteLine("== The overlay");
            foreach (var text in World.ScreenTexts()) Console.WriteLine("  " + text);

            Console.WriteLine("== Alt+T");
            // Both keys are held during this single 0.1 s frame, which is how the shortcut reaches
            // the plug-in; the second of frames that follows lets the window's regular refresh run
            // before its texts are read.
            Engine.Frame(0.1f, KeyCode.LeftAlt, KeyCode.T);
            Engine.Run(1f);
            Console.WriteLine("== The task window");
            foreach (var text in World.ScreenTexts()) Console.WriteLine("  " + text);
        }
    }
}
