// Stand-in for the game Dyson Sphere Program (its Assembly-CSharp, global
// namespace): the data the plug-in reads, as plain fields the host fills,
// and the few game calls it makes.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// Game state

public static class GameMain
{
    public static GameData data;
    public static GameHistoryData history;
    public static bool isRunning;
    public static PlanetData localPlanet;
    public static Player mainPlayer;
}

public static class DSPGame
{
    public static bool IsMenuDemo;
}

public class GameData
{
    public DysonSphere[] dysonSpheres;
    public PlanetFactory[] factories;
    public int factoryCount;
    public GalaxyData galaxy;
    public GameStatData statistics;
}

public class GameHistoryData
{
    public Dictionary<int, TechState> techStates = new Dictionary<int, TechState>();
    public int currentTech;
    public int[] techQueue;
    public int techQueueLength;
    public float miningSpeedScale = 1f;
    public HashSet<int> itemUnlocked = new HashSet<int>();
    public HashSet<int> recipeUnlocked = new HashSet<int>();

    public bool ItemUnlocked(int itemId)
    {
        return itemUnlocked.Contains(itemId);
    }

    public bool RecipeUnlocked(int recipeId)
    {
        return recipeUnlocked.Contains(recipeId);
    }

    public bool TechUnlocked(int techId)
    {
        return techStates.TryGetValue(techId, out var state) && state.unlocked;
    }

    // Every prerequisite of the tech is researched.
    public bool CanEnqueueTech(int techId)
    {
        var tech = LDB.techs?.Select(techId);
        return tech != null && (tech.PreTechs == null || tech.PreTechs.All(TechUnlocked));
    }
}

public struct TechState
{
    public long hashNeeded;
    public long hashUploaded;
    public bool unlocked;
}

public class Player
{
    public StorageComponent package;
    public PlayerNavigation navigation = new PlayerNavigation();
}

public class PlayerNavigation
{
    // A planet's astro id is its planet id; 0 clears the arrow.
    public int indicatorAstroId;
}

public class StorageComponent
{
    public struct Grid
    {
        public int itemId;
        public int count;
    }

    public Grid[] grids;

    public StorageComponent(int size)
    {
        grids = new Grid[size];
    }

    public int GetItemCount(int itemId)
    {
        return grids.Where(g => g.itemId == itemId).Sum(g => g.count);
    }
}

// Galaxy

public class GalaxyData
{
    public StarData[] stars;
    public int starCount;

    public StarData StarById(int starId)
    {
        return stars?.Take(starCount).FirstOrDefault(s => s != null && s.id == starId);
    }

    public PlanetData PlanetById(int planetId)
    {
        return stars?.Take(starCount)
            .Where(s => s?.planets != null)
            .SelectMany(s => s.planets.Take(s.planetCount))
            .FirstOrDefault(p => p != null && p.id == planetId);
    }
}

public class StarData
{
    public int id;
    public int index;
    public string displayName;
    public PlanetData[] planets;
    public int planetCount;
}

public class PlanetData
{
    public int id;
    public string displayName;
    public StarData star;
    public float luminosity;
    public float windStrength;
}

public class DysonSphere
{
    public long energyGenCurrentTick;
}

// Factories

public class PlanetFactory
{
    public int index;
    public int planetId;
    public EntityData[] entityPool;
    public int entityCursor;
    public FactorySystem factorySystem;
    public PowerSystem powerSystem;
    public CargoTraffic cargoTraffic;
    public PlanetTransport transport;
    public VeinData[] veinPool;
}

public struct EntityData
{
    public int id;
    public int protoId;
}

public struct VeinData
{
    // Scales an oil seep's amount to its rate.
    public static float oilSpeedMultiplier = 4E-05f;

    public int amount;
    public int productId;
}

public class FactorySystem
{
    public AssemblerComponent[] assemblerPool;
    public int assemblerCursor;
    public LabComponent[] labPool;
    public int labCursor;
    public MinerComponent[] minerPool;
    public int minerCursor;
    public FractionatorComponent[] fractionatorPool;
    public int fractionatorCursor;
}

public struct AssemblerComponent
{
    public int id;
    public int entityId;
    public int pcId;
    public int recipeId;
    public RecipeExecuteData recipeExecuteData;
    public bool replicating;
    public int[] served;
    public int speed;
    public int speedOverride;
    public int extraSpeed;
    public int time;
}

public struct LabComponent
{
    public int id;
    public int entityId;
    public int pcId;
    public int recipeId;
    public RecipeExecuteData recipeExecuteData;
    public bool replicating;
    public bool researchMode;
    public int[] served;
    public int speed;
    public int speedOverride;
    public int extraSpeed;
    public int time;
}

public struct MinerComponent
{
    public int id;
    public int entityId;
    public int pcId;
    public EMinerType type;
    public EWorkState workstate;
    public int[] veins;
    public int veinCount;
    public int productId;
    public int period;
    public int speed;
    public float speedDamper;
}

public struct FractionatorComponent
{
    public int id;
    public int belt0;
    public int belt1;
    public int belt2;
    public bool isOutput0;
    public bool isOutput1;
    public bool isOutput2;
    public int fluidInputCount;
    public float fluidInputCargoCount;
    public int fluidInputInc;
    public float produceProb;
    public int productId;
}

public enum EMinerType
{
    None,
    Water,
    Vein,
    Oil
}

public enum EWorkState
{
    Idle,
    Running,
    Outputing,
    Full
}

public static class Cargo
{
    // Proliferator speed-up by spray level 0..10.
    public static double[] accTableMilli = { 0, 0.25, 0.5, 0.75, 1.0, 1.25, 1.5, 1.75, 2.0, 2.25, 2.5 };
}

public class CargoTraffic
{
    public BeltComponent[] beltPool;
}

public struct BeltComponent
{
    public int speed;
}

public class PlanetTransport
{
    public StationComponent[] stationPool;
    public int stationCursor;
}

public class StationComponent
{
    public int id;
    public bool isStellar;
    public StationStore[] storage;
}

public struct StationStore
{
    public int itemId;
    public int count;
    public ELogisticStorage remoteLogic;
    public int remoteOrder;
}

public enum ELogisticStorage
{
    None,
    Supply,
    Demand
}

// Power

public class PowerSystem
{
    public PowerGeneratorComponent[] genPool;
    public int genCursor;
    public PowerConsumerComponent[] consumerPool;
    public PowerNetwork[] netPool;
    public int netCursor;
}

public struct PowerGeneratorComponent
{
    public int id;
    public int entityId;
    public long capacityCurrentTick;
}

public struct PowerConsumerComponent
{
    public int networkId;
}

public class PowerNetwork
{
    public int id;
    public long energyCapacity;
    public long energyRequired;
    public double consumerRatio;
}

// Statistics

public class GameStatData
{
    public ProductionStatistics production;
}

public class ProductionStatistics
{
    public FactoryProductionStat[] factoryStatPool;
}

public class FactoryProductionStat
{
    public int[] productIndices;
    public ProductStat[] productPool;
}

public class ProductStat
{
    public long[] total;
}

// Protos

public static class LDB
{
    public static ItemProtoSet items;
    public static TechProtoSet techs;
}

public class ItemProtoSet
{
    public ItemProto[] dataArray;

    public ItemProto Select(int id)
    {
        return dataArray?.FirstOrDefault(p => p != null && p.ID == id);
    }
}

public class TechProtoSet
{
    public TechProto[] dataArray;

    public TechProto Select(int id)
    {
        return dataArray?.FirstOrDefault(p => p != null && p.ID == id);
    }
}

public class ItemProto
{
    public int ID;
    public string name;
    public string IconPath;
    public Sprite iconSprite;
    public bool CanBuild;
    public PrefabDesc prefabDesc;
    public RecipeProto maincraft;
    public List<RecipeProto> recipes;
}

public class TechProto
{
    public int ID;
    public string name;
    public int Level;
    public Sprite iconSprite;
    public int[] PreTechs;
    public bool IsHiddenTech;
}

public class PrefabDesc
{
    public bool isAssembler;
    public ERecipeType assemblerRecipeType;
    public int assemblerSpeed;
    public bool isLab;
    public int labAssembleSpeed;
    public bool isPowerGen;
    public long genEnergyPerTick;
    public bool photovoltaic;
    public bool windForcedPower;
    public bool gammaRayReceiver;
    public bool geothermal;
}

public class RecipeProto
{
    public static Dictionary<int, RecipeExecuteData> recipeExecuteData;

    public int ID;
    public ERecipeType Type;
    public int TimeSpend;
    public int[] Items;
    public int[] ItemCounts;
    public int[] Results;
    public int[] ResultCounts;
    public bool productive;
}

public class RecipeExecuteData
{
    public int[] requires;
    public int[] requireCounts;
    public int[] products;
    public int[] productCounts;
    public int timeSpend;
    public int extraTimeSpend;
    public bool productive;

    public RecipeExecuteData(int[] requires, int[] requireCounts, int[] products, int[] productCounts, int timeSpend, int extraTimeSpend, bool productive)
    {
        this.requires = requires;
        this.requireCounts = requireCounts;
        this.products = products;
        this.productCounts = productCounts;
        this.timeSpend = timeSpend;
        this.extraTimeSpend = extraTimeSpend;
        this.productive = productive;
    }
}

public enum ERecipeType
{
    None = 0,
    Smelt = 1,
    Chemical = 2,
    Refine = 3,
    Assemble = 4,
    Particle = 5,
    Exchange = 6,
    PhotonStore = 7,
    Fractionate = 8,
    Research = 15
}

public static class Localization
{
    public class Language
    {
        public string abbr;
    }

    public static bool Loaded;
    public static Language CurrentLanguage;

    // Translations by key, set by the host.
    public static Dictionary<string, string> strings = new Dictionary<string, string>();

    // The key itself where there is no translation.
    public static string Translate(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return key;
        }
        return strings.TryGetValue(key, out var text) ? text : key;
    }
}

// UI

public static class UIRealtimeTip
{
    // The game shows the tip on screen.
    public static int Popup(string text, bool sound, int delay)
    {
        Console.Out.WriteLine("Tip: " + text);
        return 0;
    }
}

public class UIRoot : MonoBehaviour
{
    public static UIRoot instance;

    public UIGame uiGame;
    public Canvas overlayCanvas;
}

public class UIGame : MonoBehaviour
{
    public UIControlPanelWindow controlPanelWindow;
    public UIDysonEditor dysonEditor;
    public bool hideAllUI0;
    public bool hideAllUI1;
    public UIItemPicker itemPicker;
    public UIStarmap starmap;
    public UIStatisticsWindow statWindow;
}

public class UIControlPanelWindow : MonoBehaviour
{
}

public class UIStatisticsWindow : MonoBehaviour
{
}

public class UIButton : MonoBehaviour
{
}

public class UIControlPanelPlanetEntry : MonoBehaviour
{
    public UIButton navigationButton;
}

public class UIDysonEditor : MonoBehaviour
{
    public bool active;
}

public class UIStarmap : MonoBehaviour
{
    public bool active;
}

public class UIItemPicker : MonoBehaviour
{
    public static bool isOpened;
    public static Action<ItemProto> onReturn;

    public UIButton typeButton1;

    /// <summary>
    /// In this stub no window opens and pos is ignored. It only marks the picker open and stores
    /// the callback, which a later Close or Pick runs once.
    /// </summary>
    public static void Popup(Vector2 pos, Action<ItemProto> onReturn)
    {
        isOpened = true;
        UIItemPicker.onReturn = onReturn;
    }

    // Closing without a pick answers null.
    public static void Close()
    {
        Finish(null);
    }

    // The player's click on an item (for the host and tests).
    public static void Pick(ItemProto item)
    {
        Finish(item);
    }

    private static void Finish(ItemProto item)
    {
        if (!isOpened)
        {
            return;
        }
        isOpened = false;
        var call = onReturn;
        onReturn = null;
        call?.Invoke(item);
    }
}
