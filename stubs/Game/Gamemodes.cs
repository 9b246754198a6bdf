// Stand-in for the game's gamemode data, save data, run setup screen, trinkets, asset database,
// regions and spawn settings. Each class does its plain job on the objects it is given.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// A gamemode setting counts as active when the save data's entry for the gamemode's name lists its
/// id. Looking an entry up creates an empty one the first time, so a mere query adds a record. Hard
/// mode needs both allowHardmode and an active "hardmode" setting. The setup screen points its
/// panel at the gamemode. The panel clears the old buttons and instantiates one per setting from
/// the setting's own button asset or the panel's default. The screen then offers every non-null
/// trinket whose blacklist names no active setting. Spawn rolls pass when Random.value falls below
/// chance, so a chance of 0 never passes. A spawn table returns a random prefab of the first entry
/// that passes. Assets are found by object name across the denizen, entity and item prefabs, in
/// that order.
/// </summary>
public class ProgressionUnlock : ScriptableObject
{
    public class UnlockRequirement { public string id; }
    public string id;
    public List<UnlockRequirement> unlockRequirements = new List<UnlockRequirement>();
    public bool state = true;
    public string unlockHint = "", unlockTitle = "", unlockDescription = "";
    public bool showProgression;
}

public class GamemodeSetting : ScriptableObject
{
    public string id, title, description = "";
    public Color color;
    public List<string> exclusiveSettings = new List<string>();
    public string nameAppend = "", leaderboardAppendID = "", downstreamId = "";
    public bool allowDownstream;
    public ProgressionUnlock unlock;
    public UI_GamemodeSetting gamemodeButtonAsset;
}

public class TrinketPool { public List<Trinket> trinkets = new List<Trinket>(); }

public class M_Gamemode : ScriptableObject
{
    public string gamemodeName;
    public bool allowHardmode = true;
    public List<GamemodeSetting> gamemodeSettings = new List<GamemodeSetting>();
    public TrinketPool availableTrinkets = new TrinketPool();

    public bool HasActiveSetting(string id) => StatManager.saveData.IsSettingActive(gamemodeName, id);
    public List<GamemodeSetting> GetActiveSettings() => gamemodeSettings.Where(s => s != null && HasActiveSetting(s.id)).ToList();
    public bool IsHardMode() => allowHardmode && HasActiveSetting("hardmode");
}

public static class StatManager
{
    public static SaveData saveData = new SaveData();

    public class GamemodeData
    {
        public string gamemodeName;
        public List<string> activeSettings = new List<string>();
    }

    public class SaveData
    {
        public List<GamemodeData> gamemodes = new List<GamemodeData>();
        public List<string> flags = new List<string>();

        public GamemodeData GetGameMode(string gamemodeName)
        {
            GamemodeData d = gamemodes.FirstOrDefault(g => g.gamemodeName == gamemodeName);
            if (d == null) { d = new GamemodeData { gamemodeName = gamemodeName }; gamemodes.Add(d); }
            return d;
        }

        public bool IsSettingActive(string gameModeName, string settingID) => GetGameMode(gameModeName).activeSettings.Contains(settingID);
    }
}

public class Trinket : ScriptableObject
{
    public string title;
    public bool isBinding;
    public List<string> settingBlacklist = new List<string>();
    public List<Item_Object> itemsToGrant = new List<Item_Object>();

    /// <summary>Grants the trinket's items into the inventory.</summary>
    public void Activate(float delay)
    {
        foreach (Item_Object io in itemsToGrant)
            if (io != null && Inventory.instance != null) Inventory.instance.AddItem(io.itemData.Copy());
    }
}

public class UI_GamemodeSetting : MonoBehaviour
{
    public GamemodeSetting setting;
    public bool locked;

    /// <summary>The button shows the setting and whether its unlock is reached.</summary>
    public void Initialize(GamemodeSetting setting, UI_GamemodeScreen_Panel panel)
    {
        locked = !setting.unlock.state;
        this.setting = setting;
    }
}

public class UI_GamemodeScreen_Panel : MonoBehaviour
{
    public M_Gamemode gamemode;
    public Transform settingRoot;
    public UI_GamemodeSetting gamemodeSettingAsset;

    public M_Gamemode GetGamemode() => gamemode;

    /// <summary>One button per setting of the gamemode, under settingRoot.</summary>
    public void FillSettings()
    {
        foreach (Transform old in settingRoot) Object.Destroy(old.gameObject);
        foreach (GamemodeSetting s in gamemode.gamemodeSettings)
        {
            UI_GamemodeSetting asset = s.gamemodeButtonAsset != null ? s.gamemodeButtonAsset : gamemodeSettingAsset;
            UI_GamemodeSetting button = Object.Instantiate(asset, settingRoot);
            button.Initialize(s, this);
        }
    }
}

public class UI_GamemodeScreen : MonoBehaviour
{
    public UI_GamemodeScreen_Panel panel;
    public List<Trinket> offeredTrinkets = new List<Trinket>();

    /// <summary>Fills the panel, then offers the trinkets that no picked setting blacklists.</summary>
    public void Initialize(M_Gamemode mode)
    {
        panel.gamemode = mode;
        panel.FillSettings();
        offeredTrinkets = mode.availableTrinkets.trinkets
            .Where(t => t != null && !t.settingBlacklist.Any(mode.HasActiveSetting)).ToList();
    }
}

public class SpawnTable : MonoBehaviour
{
    public class SpawnSettings
    {
        public float chance = 1f;
        public bool RandomCheck() => Random.value < chance;
    }

    public class SpawnTableAsset
    {
        public string name;
        public SpawnSettings spawnSettings = new SpawnSettings();
        public List<GameObject> prefabs = new List<GameObject>();
    }

    public List<SpawnTableAsset> spawnList = new List<SpawnTableAsset>();

    /// <summary>A prefab of the first entry whose roll passes, or null.</summary>
    public GameObject GetRandomSpawnObject()
    {
        foreach (SpawnTableAsset a in spawnList)
            if (a.prefabs.Count > 0 && a.spawnSettings.RandomCheck()) return a.prefabs[Random.Range(0, a.prefabs.Count)];
        return null;
    }
}

public class M_Subregion : ScriptableObject
{
    public string subregionName;
    public float chance = 1f;
    public bool guaranteeIfNotVisited;
    public float massSpeedMult = 1f;
    public SpawnTable.SpawnSettings spawnSettings = new SpawnTable.SpawnSettings();
}

public class M_Region : ScriptableObject
{
    public class SubregionGroup { public List<M_Subregion> subregions = new List<M_Subregion>(); }
    public string regionName;
    public List<SubregionGroup> subregionGroups = new List<SubregionGroup>();
}

public class M_Level : MonoBehaviour
{
    public string levelName;
    public bool safeArea;
    public float massSpeedMult = 1f;
}

public class SessionEvent : ScriptableObject
{
    public string id;
    public SpawnTable.SpawnSettings spawnSettings = new SpawnTable.SpawnSettings();
}

public class Perk : ScriptableObject
{
    public string id, title;
    public int stack;
    public SpawnTable.SpawnSettings spawnSettings = new SpawnTable.SpawnSettings();
}

public static class CL_EventManager
{
    public static M_Region currentRegion;
    public static M_Subregion currentSubregion;
    public static M_Level currentLevel;
}

public class WKAssetDatabase : ScriptableObject
{
    public List<M_Gamemode> gamemodeAssets = new List<M_Gamemode>();
    public List<Trinket> trinketAssets = new List<Trinket>();
    public List<M_Subregion> subRegionAssets = new List<M_Subregion>();
    public List<SessionEvent> sessionEvents = new List<SessionEvent>();
    public List<Perk> perkAssets = new List<Perk>();
    public List<GameObject> denizenPrefabs = new List<GameObject>();
    public List<GameObject> entityPrefabs = new List<GameObject>();
    public List<GameObject> itemPrefabs = new List<GameObject>();
}

public static class CL_AssetManager
{
    public static WKAssetDatabase database;
    public static WKAssetDatabase GetFullCombinedAssetDatabase() => database;

    /// <summary>A prefab of the database by its name.</summary>
    public static GameObject GetAssetGameObject(string id, string databaseName)
    {
        if (database == null) return null;
        return database.denizenPrefabs.Concat(database.entityPrefabs).Concat(database.itemPrefabs)
            .FirstOrDefault(g => g != null && g.name == id);
    }
}

public class UT_SpawnChance : MonoBehaviour
{
    public SpawnTable.SpawnSettings spawnSettings = new SpawnTable.SpawnSettings();
    public UnityEvent onSuccess = new UnityEvent();
    public bool Check() { bool ok = spawnSettings.RandomCheck(); if (ok) onSuccess.Invoke(); return ok; }
}

public class UT_EventChance : MonoBehaviour
{
    public SpawnTable.SpawnSettings spawnSettings = new SpawnTable.SpawnSettings();
    public UnityEvent successEvent = new UnityEvent();
    public bool Check() { bool ok = spawnSettings.RandomCheck(); if (ok) successEvent.Invoke(); return ok; }
}

public class UT_SpawnEntityByID : MonoBehaviour
{
    public string idToSpawn;
    public string customDatabase = "";
    public SpawnTable.SpawnSettings spawnSettings = new SpawnTable.SpawnSettings();

    void Start() { Spawn(); }

    /// <summary>Spawns the entity with that id here when the roll passes.</summary>
    public GameObject Spawn()
    {
        GameObject prefab = CL_AssetManager.GetAssetGameObject(idToSpawn, customDatabase);
        if (prefab == null || !spawnSettings.RandomCheck()) return null;
        return Object.Instantiate(prefab, transform.position, transform.rotation);
    }
}
