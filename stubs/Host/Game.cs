// The scenario's game actions: assets (gamemodes, trinkets, prefabs, subregions, perks, events),
// the run setup screen, runs, areas, spawns, damage and items.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Host
{
    public partial class Scenario
    {
        /// <summary>
        /// Built by the first setup and reused afterwards; NewRun keeps its object, so later setups
        /// refill the same panel.
        /// </summary>
        UI_GamemodeScreen screen;

        /// <summary>
        /// Looks the name up in assets and demands that the stored object be a T; a missing name
        /// and a name holding another kind both raise ScenarioError, e.g.
        /// Asset&lt;M_Gamemode&gt;("x") on a prefab named x fails with "unknown M_Gamemode 'x'".
        /// </summary>
        T Asset<T>(string name) where T : UnityEngine.Object =>
            assets.TryGetValue(name, out UnityEngine.Object o) && o is T t ? t : throw new ScenarioError("unknown " + typeof(T).Name + " '" + name + "'");

        /// <summary>
        /// Creates the object, names it after its key and stores it under that name, replacing
        /// whatever the name held before, of any type.
        /// </summary>
        T NewAsset<T>(string name) where T : ScriptableObject
        {
            T a = ScriptableObject.CreateInstance<T>();
            a.name = name;
            assets[name] = a;
            return a;
        }

        /// <summary>
        /// Reads the three arguments starting at index i as x, y, z; fewer than three left throws
        /// IndexOutOfRangeException, and a word that is not a number throws FormatException.
        /// </summary>
        static Vector3 Position(string[] a, int i) => new Vector3(float.Parse(a[i], Inv), float.Parse(a[i + 1], Inv), float.Parse(a[i + 2], Inv));

        /// <summary>
        /// Dispatches one command by its verb, and an unlisted verb raises ScenarioError; arguments
        /// are read by position, so a short argument list throws IndexOutOfRangeException.
        /// </summary>
        void DoGame(string verb, string[] a)
        {
            switch (verb)
            {
                case "gamemode":
                {
                    M_Gamemode m = NewAsset<M_Gamemode>(a[0]);
                    m.gamemodeName = a[0];
                    m.allowHardmode = true;
                    // Arguments after the name come in id/title pairs, and a trailing odd word is
                    // dropped by the i + 1 bound, e.g. "Std hardmode Hard x" yields one setting.
                    for (int i = 1; i + 1 < a.Length; i += 2)
                    {
                        // A leading ! is stripped from the id, so !hardmode gives the id hardmode.
                        string id = a[i].TrimStart('!');
                        GamemodeSetting s = ScriptableObject.CreateInstance<GamemodeSetting>();
                        s.name = "GamemodeSetting_" + id; s.id = id; s.title = a[i + 1];
                        // Only settings without the ! get a ProgressionUnlock, whose state starts
                        // true, so the setup screen marks them unlocked.
                        if (!a[i].StartsWith("!")) s.unlock = ScriptableObject.CreateInstance<ProgressionUnlock>();
                        m.gamemodeSettings.Add(s);
                    }
                    // Trinkets declared earlier are copied in here, and later ones are appended by
                    // the trinket command, so a gamemode gets every trinket whichever is declared
                    // first.
                    m.availableTrinkets.trinkets.AddRange(Db.trinketAssets);
                    Db.gamemodeAssets.Add(m);
                    break;
                }
                case "trinket":
                {
                    Trinket t = NewAsset<Trinket>(a[0]);
                    t.title = a[0];
                    // Each word after the name is either binding or the name of a prefab whose
                    // Item_Object the trinket grants; a prefab without one adds a null entry,
                    // which Activate skips.
                    foreach (string w in a.Skip(1))
                        if (w == "binding") t.isBinding = true;
                        else t.itemsToGrant.Add(Asset<GameObject>(w).GetComponent<Item_Object>());
                    Db.trinketAssets.Add(t);
                    foreach (M_Gamemode m in Db.gamemodeAssets) m.availableTrinkets.trinkets.Add(t);
                    break;
                }
                case "prefab":
                {
                    var g = new GameObject(a[1]) { isAsset = true };
                    // a[0] is the kind, a[1] the object name and any further words component
                    // types; BoxCollider is handled here and every other name goes through
                    // FindType.
                    foreach (string type in a.Skip(2)) g.AddComponent(type == "BoxCollider" ? typeof(BoxCollider) : FindType(type));
                    // Item prefabs get item and prefab names both set to a[1], which is what Use
                    // later matches in the inventory and resolves back to this prefab.
                    if (a[0] == "item") g.AddComponent<Item_Object>().itemData = new Item { itemName = a[1], prefabName = a[1] };
                    (a[0] == "denizen" ? Db.denizenPrefabs : a[0] == "entity" ? Db.entityPrefabs : a[0] == "item" ? Db.itemPrefabs
                        : throw new ScenarioError("prefab kind is denizen, entity or item")).Add(g);
                    // Stored only after the kind has been accepted.
                    assets[a[1]] = g;
                    break;
                }
                case "subregion":
                {
                    M_Subregion s = NewAsset<M_Subregion>(a[0]);
                    s.subregionName = a[0];
                    // One number sets both the subregion's own chance and its spawn roll chance.
                    s.chance = s.spawnSettings.chance = float.Parse(a[1], Inv);
                    Db.subRegionAssets.Add(s);
                    break;
                }
                // The title defaults to the id when only one argument is given.
                case "perk": { Perk p = NewAsset<Perk>(a[0]); p.id = a[0]; p.title = a.Length > 1 ? a[1] : a[0]; Db.perkAssets.Add(p); break; }
                case "event": { SessionEvent e = NewAsset<SessionEvent>(a[0]); e.id = a[0]; Db.sessionEvents.Add(e); break; }
                case "setup": Setup(Asset<M_Gamemode>(a[0])); break;
                case "select":
                {
                    // Toggles a setting id in the save data under the gamemode's name; removing
                    // before adding keeps repeated selects from listing it twice, and a third
                    // argument "off" only removes it, e.g. "select Std hardmode" then "select Std
                    // hardmode off" leaves it inactive.
                    List<string> active = StatManager.saveData.GetGameMode(Asset<M_Gamemode>(a[0]).gamemodeName).activeSettings;
                    active.Remove(a[1]);
                    if (a.Length < 3 || a[2] != "off") active.Add(a[1]);
                    break;
                }
                case "run": NewRun(Asset<M_Gamemode>(a[0])); break;
                case "area": Area(a); break;
                case "spawn":
                {
                    GameObject prefab = Asset<GameObject>(a[0]);
                    Transform level = CL_EventManager.currentLevel != null ? CL_EventManager.currentLevel.transform : null;
                    // Places the prefab at arguments 1 to 3 under the current level when one is
                    // set, else at the scene root; the optional fifth argument is the label,
                    // defaulting to the prefab name, so a second unlabelled spawn of a prefab
                    // replaces the first in labels.
                    labels[a.Length > 4 ? a[4] : a[0]] = UnityEngine.Object.Instantiate(prefab, Position(a, 1), Quaternion.identity, level);
                    break;
                }
                // The explicit cast throws InvalidCastException when the label resolves to
                // anything but a GameObject.
                case "move": ((GameObject)Target(a[0])).transform.position = Position(a, 1); break;
                case "damage":
                {
                    GameEntity e = (GameEntity)As(Target(a[0]), typeof(GameEntity));
                    // Arguments are the target, the amount, an optional source label or - for
                    // none, and an optional damage type that is empty by default.
                    var info = Damageable.DamageInfo.CreateDamageInfo(float.Parse(a[1], Inv), a.Length > 3 ? a[3] : "");
                    // With a source, force is the unit vector from source to target, which
                    // ENT_Player.Damage keeps as knockback; the source's GameEntity may be null.
                    if (a.Length > 2 && a[2] != "-")
                    {
                        info.sourceObject = (GameObject)Target(a[2]);
                        info.sourceEntity = info.sourceObject.GetComponent<GameEntity>();
                        info.force = (e.transform.position - info.sourceObject.transform.position).normalized;
                    }
                    // Prints Damage's result, which is false for an entity that is already dead.
                    Console.WriteLine("= " + Format(e.Damage(info), 0));
                    break;
                }
                case "use": Use(a[0]); break;
                default: throw new ScenarioError("unknown command '" + verb + "'");
            }
        }

        void Setup(M_Gamemode mode)
        {
            // Built on first use: a button asset to clone, a screen object whose SettingRoot child
            // receives the buttons, and the panel and screen wired to each other.
            if (screen == null)
            {
                var button = new GameObject("UI_GamemodeSetting") { isAsset = true };
                button.AddComponent<UI_GamemodeSetting>();
                var go = new GameObject("UI_GamemodeScreen");
                var root = new GameObject("SettingRoot");
                root.transform.SetParent(go.transform);
                UI_GamemodeScreen_Panel panel = go.AddComponent<UI_GamemodeScreen_Panel>();
                panel.settingRoot = root.transform;
                panel.gamemodeSettingAsset = button.GetComponent<UI_GamemodeSetting>();
                screen = go.AddComponent<UI_GamemodeScreen>();
                screen.panel = panel;
            }
            // Cleared here and refilled by Initialize, so the printed trinkets belong to this
            // gamemode only.
            screen.offeredTrinkets.Clear();
            AfterFrame = () =>
            {
                // Buttons are read back from settingRoot's children rather than from the gamemode,
                // so the output shows what FillSettings actually created.
                foreach (Transform b in screen.panel.settingRoot)
                {
                    UI_GamemodeSetting s = b.GetComponent<UI_GamemodeSetting>();
                    if (s != null && s.setting != null) Console.WriteLine("setting: " + s.setting.id + " " + s.setting.title);
                }
                foreach (Trinket t in screen.offeredTrinkets) Console.WriteLine("trinket: " + t.name);
            };
            // Runs after the callback is assigned; it fills the buttons and offeredTrinkets that
            // the callback prints.
            screen.Initialize(mode);
        }

        void NewRun(M_Gamemode mode)
        {
            // Plugin objects and the setup screen survive the teardown, and every other scene root
            // is destroyed at once.
            var keep = new HashSet<GameObject>(Loader.PluginObjects);
            if (screen != null) keep.Add(screen.gameObject);
            foreach (GameObject root in Engine.SceneRoots()) if (!keep.Contains(root)) Engine.DestroyNow(root);
            labels.Clear();
            // With the area cleared, the Mass multiplier falls back to 1 and spawns go to the
            // scene root until the next area command.
            CL_EventManager.currentRegion = null; CL_EventManager.currentSubregion = null; CL_EventManager.currentLevel = null;

            var game = new GameObject("GameManager");
            game.AddComponent<CL_GameManager>().gamemode = mode;
            var floor = new GameObject("Floor");
            BoxCollider box = floor.AddComponent<BoxCollider>();
            // The collider is 1000 by 1000 with its top face at y = 0, so a player at the origin
            // counts as grounded: IsGrounded's ray starts at 0.1 and reaches down to -0.2.
            box.center = new Vector3(0f, -0.5f, 0f); box.size = new Vector3(1000f, 1f, 1000f);
            var player = new GameObject("Player");
            player.AddComponent<ENT_Player>().cam = new GameObject("Camera").transform;
            player.GetComponent<ENT_Player>().cam.SetParent(player.transform);
            player.AddComponent<Inventory>();
            var mass = new GameObject("Mass");
            // The Mass starts 500 below the floor and rises at 1 per second with the default speed
            // and multipliers, so it reaches y = 0 after about 500 seconds.
            mass.transform.position = new Vector3(0f, -500f, 0f);
            mass.AddComponent<DEN_DeathFloor>();
            labels["mass"] = mass;
        }

        void Area(string[] a)
        {
            // Region and subregion are reused when the name already holds that type; otherwise
            // NewAsset makes one, replacing an asset of another type under that name.
            M_Region region = assets.TryGetValue(a[0], out UnityEngine.Object r) && r is M_Region found ? found : NewAsset<M_Region>(a[0]);
            // Names are set only when empty, so a subregion made by the subregion command keeps
            // its name and chance.
            if (region.regionName == null) region.regionName = a[0];
            M_Subregion sub = assets.TryGetValue(a[1], out UnityEngine.Object o) && o is M_Subregion s ? s : NewAsset<M_Subregion>(a[1]);
            if (sub.subregionName == null) sub.subregionName = a[1];
            // Levels are kept in labels, so after NewRun clears them the next area makes a fresh
            // level; "safe" is only read when the level is created.
            if (!labels.TryGetValue(a[2], out GameObject levelObject) || levelObject == null)
            {
                levelObject = labels[a[2]] = new GameObject(a[2]);
                M_Level made = levelObject.AddComponent<M_Level>();
                made.levelName = a[2];
                made.safeArea = a.Length > 3 && a[3] == "safe";
            }
            CL_EventManager.currentRegion = region;
            CL_EventManager.currentSubregion = sub;
            // A label that points at an object without M_Level, such as a spawned prefab, leaves
            // currentLevel null.
            CL_EventManager.currentLevel = levelObject.GetComponent<M_Level>();
        }

        void Use(string itemName)
        {
            ENT_Player player = ENT_Player.GetPlayer();
            // Takes the first inventory item matching by item or prefab name, and throws
            // InvalidOperationException when none does.
            Item item = Inventory.instance.items.FirstOrDefault(i => i.itemName == itemName || i.prefabName == itemName)
                ?? throw new InvalidOperationException(itemName + " is not in the inventory");
            GameObject prefab = assets.TryGetValue(item.prefabName ?? "", out UnityEngine.Object o) ? o as GameObject : null;
            // The hand's component type is copied from the prefab's HandItem, so a HandItem_Melee
            // prefab gives a melee hand; with no prefab or no HandItem, a plain HandItem is used.
            Type handType = prefab?.GetComponent<HandItem>()?.GetType() ?? typeof(HandItem);
            var hand = new GameObject("Hand_" + itemName);
            hand.transform.SetParent(player.transform);
            // The new component keeps its class defaults rather than the prefab's field values,
            // e.g. damage 10 for a melee hand.
            var held = (HandItem)hand.AddComponent(handType);
            held.item = item;
            held.TryUse();
        }

        void ShowGame()
        {
            M_Gamemode m = CL_GameManager.GetCurrentGamemode();
            // Reads gMan directly, so a run must have been started first.
            Console.WriteLine("game.hardmode = " + Format(CL_GameManager.gMan.IsHardmode(), 0));
            // Lists the current gamemode's settings whose ids are selected in the save data.
            Console.WriteLine("game.activeSettings = " + (m == null ? "" : string.Join(", ", m.GetActiveSettings().Select(s => s.id))));
            // Run flags first, then the saved flags after the bar.
            Console.WriteLine("game.flags = " + string.Join(", ", CL_GameManager.gMan.runFlags) + " | saved: " + string.Join(", ", StatManager.saveData.flags));
            Console.WriteLine("game.leaderboardsDisabled = " + Format(CL_Leaderboard.WK_Leaderboard_Core.disableLeaderboards, 0));
            Console.WriteLine("game.achievementsAllowed = " + Format(CL_GameManager.gMan.AreAchievementsAllowed(), 0));
            Console.WriteLine("game.achievements = " + string.Join(", ", CL_AchievementManager.achieved));
        }
    }
}
