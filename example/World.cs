/*
 * Builds a one-star, one-planet game in the game's static data and then starts the plug-in in it.
 * Build fills the item, tech and recipe tables, a factory with assemblers, smelters, a miner and
 * generators, last-minute production statistics, research history, the player's inventory and the
 * UI root. Start resets the engine and the mod-save registry, calls Build, points the config path
 * at the given folder, adds the Plugin component, and hands any saved tasks to
 * DSPModSavePlugin.LoadGame as the save's mod data. The static Factory, Stat, Network and Sphere
 * fields keep the built objects, so AddAssembler, AddMiner, AddGenerator and SetStat can change
 * the world after Build. ScreenTexts reads back what the overlay canvas shows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using crecheng.DSPModSave;
using DSPTaskMaster;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// A small game world in the stand-ins, and the host's part: one star with
    /// one planet and its factory, the player on it, and the plug-in added the
    /// way BepInEx adds it.
    /// </summary>
    public static class World
    {
        /// <summary>
        /// Star and planet IDs that tasks and the factory refer to; PlanetId is also the planet
        /// written into the save.
        /// </summary>
        public const int StarId = 1;
        public const int PlanetId = 101;

        /// <summary>
        /// Item IDs index LDB.items and, in SetStat, the productIndices array.
        /// </summary>
        public const int IronOre = 1001;
        public const int CopperOre = 1002;
        public const int IronIngot = 1101;
        public const int Gear = 1201;
        public const int Miner = 2301;
        public const int Smelter = 2302;
        public const int Assembler = 2303;
        public const int WindTurbine = 2203;
        public const int ThermalPlant = 2204;

        /// <summary>
        /// Recipe IDs; both recipes are marked unlocked in the research history.
        /// </summary>
        public const int GearRecipe = 5;
        public const int IngotRecipe = 1;

        /// <summary>
        /// Tech IDs live in LDB.techs, apart from the item table, so Electromagnetism sharing 1001
        /// with IronOre causes no clash.
        /// </summary>
        public const int Electromagnetism = 1001;
        public const int Logistics = 1002;
        public const int Metallurgy = 1101;

        /// <summary>
        /// Set by Build and read by the Add* helpers and SetStat, so those helpers need Build to
        /// have run first.
        /// </summary>
        public static PlanetFactory Factory;
        public static FactoryProductionStat Stat;
        public static PowerNetwork Network;
        public static DysonSphere Sphere;

        /// <summary>Builds the world and starts the plug-in in it.</summary>
        public static Plugin Start(string configFolder, List<TodoItem> savedTasks = null)
        {
            // Both resets run first, so a second Start in the same process does not see the state
            // of the first.
            Engine.Reset();
            DSPModSavePlugin.Clear();
            Build();
            Paths.ConfigPath = configFolder;
            var plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();

            // The game loads the save: its mod data goes to the plug-in.
            var save = new Dictionary<string, byte[]>();
            // Without saved tasks, LoadGame gets an empty dictionary, and the plug-in finds no
            // data under its key.
            if (savedTasks != null)
            {
                var stream = new MemoryStream();
                // The tasks are serialised with the plug-in's own SaveManager, so the bytes match
                // what the plug-in reads back.
                SaveManager.Write(new BinaryWriter(stream), savedTasks, PlanetId);
                save["com.belsario.dsp.taskmaster"] = stream.ToArray();
            }
            DSPModSavePlugin.LoadGame(save);
            return plugin;
        }

        /// <summary>
        /// The order matters: the tables and the star come first, then the factory and its
        /// machines, then the statistics and GameMain.data that point at them, then history,
        /// player, flags and UI.
        /// </summary>
        public static void Build()
        {
            var gearRecipe = Recipe(GearRecipe, ERecipeType.Assemble, 60, new[] { IronIngot }, new[] { 1 }, Gear);
            var ingotRecipe = Recipe(IngotRecipe, ERecipeType.Smelt, 60, new[] { IronOre }, new[] { 1 }, IronIngot);
            // Raw ores and the gear have no PrefabDesc, so Item marks them as not buildable; the
            // Mining Machine gets an empty one, which makes it buildable but neither an assembler
            // nor a generator.
            LDB.items = new ItemProtoSet
            {
                dataArray = new[]
                {
                    Item(IronOre, "Iron Ore", null, null),
                    Item(CopperOre, "Copper Ore", null, null),
                    Item(IronIngot, "Iron Ingot", ingotRecipe, null),
                    Item(Gear, "Gear", gearRecipe, null),
                    Item(Miner, "Mining Machine", null, new PrefabDesc()),
                    Item(Smelter, "Arc Smelter", null, new PrefabDesc { isAssembler = true, assemblerRecipeType = ERecipeType.Smelt, assemblerSpeed = 10000 }),
                    Item(Assembler, "Assembling Machine Mk.I", null, new PrefabDesc { isAssembler = true, assemblerRecipeType = ERecipeType.Assemble, assemblerSpeed = 7500 }),
                    Item(WindTurbine, "Wind Turbine", null, new PrefabDesc { isPowerGen = true, windForcedPower = true, genEnergyPerTick = 5000 }),
                    Item(ThermalPlant, "Thermal Power Plant", null, new PrefabDesc { isPowerGen = true, genEnergyPerTick = 36000 }),
                }
            };
            // The techs form a chain through PreTechs: Electromagnetism, then Basic Logistics
            // System, then Automatic Metallurgy.
            LDB.techs = new TechProtoSet
            {
                dataArray = new[]
                {
                    new TechProto { ID = Electromagnetism, name = "Electromagnetism" },
                    new TechProto { ID = Logistics, name = "Basic Logistics System", PreTechs = new[] { Electromagnetism } },
                    new TechProto { ID = Metallurgy, name = "Automatic Metallurgy", PreTechs = new[] { Logistics } },
                }
            };

            var star = new StarData { id = StarId, index = 0, displayName = "Sol", planetCount = 1 };
            var planet = new PlanetData { id = PlanetId, displayName = "Earth", star = star, luminosity = 1f, windStrength = 1f };
            // The star and planet refer to each other, so the planet can be reached from the
            // galaxy and the star from the planet.
            star.planets = new[] { planet };

            // entityCursor starts at 1, so slot 0 of the 16-slot pool stays empty; Build adds 13
            // entities (5 assemblers, 1 miner, 7 generators), which take IDs 1 to 13.
            Factory = new PlanetFactory { index = 0, planetId = PlanetId, entityPool = new EntityData[16], entityCursor = 1 };
            Factory.factorySystem = new FactorySystem
            {
                assemblerPool = new AssemblerComponent[8], assemblerCursor = 1,
                minerPool = new MinerComponent[4], minerCursor = 1
            };
            // The capacity equals the generators Build adds: 3 × 36000 + 4 × 5000 = 128000 per
            // tick, against 60000 required.
            Network = new PowerNetwork { id = 1, energyCapacity = 128000, energyRequired = 60000, consumerRatio = 1.0 };
            Factory.powerSystem = new PowerSystem
            {
                genPool = new PowerGeneratorComponent[8], genCursor = 1,
                consumerPool = new PowerConsumerComponent[16],
                netPool = new[] { null, Network }, netCursor = 2
            };
            Factory.veinPool = new VeinData[2];
            // Vein 1 is the one the miner's veins array points at.
            Factory.veinPool[1] = new VeinData { productId = IronOre, amount = 100000 };

            // Three gear assemblers: one at work, one short of ingots, one with a full output.
            AddAssembler(gearRecipe, Assembler, 7500, 1, 0);
            // With nothing served, replicating is false and time is 0, so this machine is the one
            // short of ingots.
            AddAssembler(gearRecipe, Assembler, 7500, 0, 0);
            // 600000 is the recipe's 60 × 10000 cycle time, so this machine's cycle is complete
            // while replicating is false: the full-output case.
            AddAssembler(gearRecipe, Assembler, 7500, 1, 600000);
            AddAssembler(ingotRecipe, Smelter, 10000, 1, 0);
            AddAssembler(ingotRecipe, Smelter, 10000, 1, 0);
            // veinCount is 4 while the veins array lists only vein 1.
            AddMiner(IronOre, 4);
            AddGenerator(ThermalPlant, 36000);
            AddGenerator(ThermalPlant, 36000);
            AddGenerator(ThermalPlant, 36000);
            // With the three thermal plants, this gives the seven generators the network's
            // capacity counts.
            for (var i = 0; i < 4; i++) AddGenerator(WindTurbine, 5000);

            // productIndices is indexed by item ID, and 3000 covers the largest ID used here,
            // 2303; pool slot 0 is left empty because an index of 0 means "no slot yet".
            Stat = new FactoryProductionStat { productIndices = new int[3000], productPool = new ProductStat[8] };
            // The net per minute is 100 gears, 20 ingots (120 − 100) and no ore (120 − 120).
            SetStat(Gear, 100, 0);
            SetStat(IronIngot, 120, 100);
            SetStat(IronOre, 120, 120);

            Sphere = new DysonSphere { energyGenCurrentTick = 500000 };
            GameMain.data = new GameData
            {
                galaxy = new GalaxyData { stars = new[] { star }, starCount = 1 },
                factories = new[] { Factory }, factoryCount = 1,
                statistics = new GameStatData { production = new ProductionStatistics { factoryStatPool = new[] { Stat } } },
                dysonSpheres = new[] { Sphere }
            };
            // Logistics is being researched first in the queue, with Metallurgy after it.
            var history = new GameHistoryData { currentTech = Logistics, techQueue = new[] { Logistics, Metallurgy }, techQueueLength = 2 };
            history.techStates[Electromagnetism] = new TechState { unlocked = true, hashNeeded = 1200, hashUploaded = 1200 };
            // A third done: 1200 of 3600 hashes; Metallurgy has none of its 7200 yet.
            history.techStates[Logistics] = new TechState { hashNeeded = 3600, hashUploaded = 1200 };
            history.techStates[Metallurgy] = new TechState { hashNeeded = 7200 };
            // Every item but Copper Ore is unlocked.
            history.itemUnlocked.UnionWith(new[] { IronOre, IronIngot, Gear, Miner, Smelter, Assembler, WindTurbine, ThermalPlant });
            history.recipeUnlocked.UnionWith(new[] { GearRecipe, IngotRecipe });
            GameMain.history = history;

            // The player carries 80 + 40 = 120 Iron Ore in two of the ten slots.
            var package = new StorageComponent(10);
            package.grids[0] = new StorageComponent.Grid { itemId = IronOre, count = 80 };
            package.grids[1] = new StorageComponent.Grid { itemId = IronOre, count = 40 };
            GameMain.mainPlayer = new Player { package = package };
            GameMain.localPlanet = planet;
            GameMain.isRunning = true;
            DSPGame.IsMenuDemo = false;
            Localization.Loaded = false;
            // An empty string table with Loaded false.
            Localization.strings = new Dictionary<string, string>();

            var root = new GameObject("UI Root").AddComponent<UIRoot>();
            UIRoot.instance = root;
            root.uiGame = new GameObject("Game UI").AddComponent<UIGame>();
            root.uiGame.transform.SetParent(root.transform, false);
            var canvas = new GameObject("Overlay Canvas");
            // The canvas is 1920×1080; the task window sizes itself from this rectangle when no
            // placement is stored.
            canvas.AddComponent<RectTransform>().sizeDelta = new Vector2(1920f, 1080f);
            root.overlayCanvas = canvas.AddComponent<Canvas>();
        }

        /// <summary>Last minute's production statistics of an item on the planet.</summary>
        public static void SetStat(int itemId, long made, long used)
        {
            // A first call for an item takes the first empty pool slot from index 1 and records
            // it; a later call for the same item replaces the stat in that slot.
            var index = Stat.productIndices[itemId];
            if (index == 0)
            {
                index = Array.FindIndex(Stat.productPool, 1, p => p == null);
                Stat.productIndices[itemId] = index;
            }
            // Only two of the nine totals are set, made at index 1 and used at index 8; the rest
            // stay zero.
            var total = new long[9];
            total[1] = made;
            total[8] = used;
            Stat.productPool[index] = new ProductStat { total = total };
        }

        static RecipeProto Recipe(int id, ERecipeType type, int time, int[] items, int[] counts, int result)
        {
            // Each recipe here makes exactly one result item.
            return new RecipeProto { ID = id, Type = type, TimeSpend = time, Items = items, ItemCounts = counts, Results = new[] { result }, ResultCounts = new[] { 1 } };
        }

        static ItemProto Item(int id, string name, RecipeProto recipe, PrefabDesc prefab)
        {
            return new ItemProto
            {
                ID = id, name = name, maincraft = recipe, prefabDesc = prefab, CanBuild = prefab != null,
                recipes = recipe == null ? new List<RecipeProto>() : new List<RecipeProto> { recipe }
            };
        }

        static int AddEntity(int protoId)
        {
            // Post-increment: the current cursor becomes the entity ID, and the next call gets the
            // next one; the pool does not grow.
            var id = Factory.entityCursor++;
            Factory.entityPool[id] = new EntityData { id = id, protoId = protoId };
            return id;
        }

        // A machine on the recipe with ingredients served (per requirement) and its
        // progress; a full cycle done and not handed on means a full output.
        public static void AddAssembler(RecipeProto recipe, int building, int speed, int served, int time)
        {
            var fs = Factory.factorySystem;
            var id = fs.assemblerCursor++;
            // The cycle time is the recipe's time spend scaled by 10000: 60 becomes 600000.
            var data = new RecipeExecuteData(recipe.Items, recipe.ItemCounts, recipe.Results, recipe.ResultCounts, recipe.TimeSpend * 10000, 0, false);
            fs.assemblerPool[id] = new AssemblerComponent
            {
                id = id, entityId = AddEntity(building), pcId = 1, recipeId = recipe.ID, recipeExecuteData = data,
                speed = speed, served = new[] { served }, time = time, replicating = served > 0 && time == 0
            };
            // All assemblers use consumer slot 1, so each call sets the same slot to network 1.
            Factory.powerSystem.consumerPool[1].networkId = 1;
        }

        public static void AddMiner(int ore, int veins)
        {
            var fs = Factory.factorySystem;
            var id = fs.minerCursor++;
            fs.minerPool[id] = new MinerComponent
            {
                id = id, entityId = AddEntity(Miner), pcId = 1, type = EMinerType.Vein, productId = ore,
                veins = new[] { 1 }, veinCount = veins, period = 1200000, speed = 10000, speedDamper = 1f
            };
        }

        public static void AddGenerator(int building, long perTick)
        {
            var ps = Factory.powerSystem;
            var id = ps.genCursor++;
            // capacityCurrentTick is the output per tick that the network's capacity is checked
            // against.
            ps.genPool[id] = new PowerGeneratorComponent { id = id, entityId = AddEntity(building), capacityCurrentTick = perTick };
        }

        /// <summary>The texts shown on the screen, top to bottom.</summary>
        public static List<string> ScreenTexts()
        {
            var texts = new List<string>();
            // Passing false leaves out texts on inactive objects; the loop also drops disabled and
            // empty ones, so switched-off labels and blank row fields are not printed.
            foreach (var text in UIRoot.instance.overlayCanvas.GetComponentsInChildren<UnityEngine.UI.Text>(false))
            {
                if (text.enabled && !string.IsNullOrEmpty(text.text)) texts.Add(text.text);
            }
            return texts;
        }
    }
}
