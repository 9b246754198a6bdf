/*
 * Reaches the static fields and methods of another mod assembly through reflection, with one
 * nested class per owning type. Through these, the rest of the code reads and writes that mod's
 * zone, timers, mode sets, config entries and helpers as if they were local. Every accessor
 * funnels through G, Get, Set or Call, which resolve members with T, F and M. A missing member
 * turns reads into the fallback value, writes into no-ops and calls into null. Most call wrappers
 * also catch exceptions from the target and return a default.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ExtremeKnuckle
{
    // EXTREME borrows hands from SuperHard by reflection. The assembly is
    // never referenced; every type, field and method below is looked up once
    // by name and cached, and a missing one logs a warning and reads as null.
    public static class SHB
    {
        /// <summary>
        /// The other assembly's zone is converted by its integer value, so these members must keep
        /// the same order and numbers as its enum.
        /// </summary>
        public enum Zone { None, Silos, Pipeworks, Habitation, Abyss, Nest }

        // Reads of a field that is absent or of another type resolve to the fallback.
        static TV G<TV>(string type, string field, TV fallback = default(TV)) { var o = Get(type, field); return o is TV ? (TV)o : fallback; }

        // Per-class access to SuperHard's statics, named for the class that owns the state.
        public static class Zones
        {
            /// <summary>
            /// A null value, a value that cannot convert to int, or any exception all read as
            /// Zone.None, so nothing is thrown from here.
            /// </summary>
            public static Zone Current { get { try { var v = Get("Zones", "Current"); return v == null ? Zone.None : (Zone)Convert.ToInt32(v); } catch { return Zone.None; } } }
            /// <summary>
            /// A missing string field reads as empty, and NestLastSection reads as false.
            /// </summary>
            public static string Where { get { return G<string>("Zones", "Where", ""); } }
            public static bool NestLastSection { get { return G<bool>("Zones", "NestLastSection", false); } }
        }
        public static class Timers
        {
            /// <summary>
            /// A missing field reads as -1. The setter writes straight into the other assembly's
            /// static and does nothing if the field was not found.
            /// </summary>
            public static float MotherLeft { get { return G<float>("Timers", "MotherLeft", -1f); } set { Set("Timers", "MotherLeft", value); } }
            public static float RemainsTimer { get { return G<float>("Timers", "RemainsTimer", 0f); } set { Set("Timers", "RemainsTimer", value); } }
            public static void SpawnRemains() { Call("Timers", "SpawnRemains"); }
        }
        public static class Mode
        {
            public const string SettingId = "skmod_super";
            public static bool Broken { get { return G<bool>("Mode", "Broken", false); } }
            /// <summary>
            /// When the field exists, the returned set is the other assembly's own instance, so
            /// changes through it are shared. When it is missing, each read returns a new empty set
            /// and changes to it are lost; the same holds for cavityBackup.
            /// </summary>
            public static HashSet<string> HardIds { get { return G<HashSet<string>>("Mode", "HardIds") ?? new HashSet<string>(); } }
            public static HashSet<string> SurvivalIds { get { return G<HashSet<string>>("Mode", "SurvivalIds") ?? new HashSet<string>(); } }
            public static Dictionary<M_Subregion, KeyValuePair<float, bool>> cavityBackup { get { return G<Dictionary<M_Subregion, KeyValuePair<float, bool>>>("Mode", "cavityBackup") ?? new Dictionary<M_Subregion, KeyValuePair<float, bool>>(); } }
        }
        public static class PlayerRules
        {
            /// <summary>
            /// Returns null when the field is missing or holds something other than an ENT_Player.
            /// </summary>
            public static ENT_Player gravityPlayer { get { return G<ENT_Player>("PlayerRules", "gravityPlayer", null); } }
            public static float appliedMult { get { return G<float>("PlayerRules", "appliedMult", 1f); } set { Set("PlayerRules", "appliedMult", value); } }
        }
        public static class Hud
        {
            /// <summary>
            /// Every failure is swallowed, so a flash that cannot be shown is silently dropped.
            /// </summary>
            public static void Flash(string text) { try { Call("Hud", "Flash", text); } catch { } }
            /// <summary>
            /// With no fallback given, a missing field reads as null rather than the empty string.
            /// </summary>
            public static string flash { get { return G<string>("Hud", "flash"); } }
            public static float flashUntil { get { return G<float>("Hud", "flashUntil", 0f); } }
        }
        public static class Buddy
        {
            /// <summary>
            /// Anything other than a boolean true, including the null from a missing method, reads
            /// as false.
            /// </summary>
            public static bool IsBuddy(Item item) { try { var r = Call("Buddy", "IsBuddy", item); return r is bool && (bool)r; } catch { return false; } }
        }
        public static class EntityRules
        {
            public static bool IsClone(GameObject g) { try { var r = Call("EntityRules", "IsClone", g); return r is bool && (bool)r; } catch { return false; } }
            public static void MarkSpawned(GameObject g) { try { Call("EntityRules", "MarkSpawned", g); } catch { } }
        }
        public static class SpawnRules
        {
            public static bool IsRedRoach(string desc) { try { var r = Call("SpawnRules", "IsRedRoach", desc); return r is bool && (bool)r; } catch { return false; } }
            public static string Owner(object spawnSettings)
            {
                if (spawnSettings == null) return null;
                // The field is read as a non-generic IDictionary, so any key and value types work.
                // An absent key or a non-string value gives null.
                try { var o = Get("SpawnRules", "owners") as IDictionary; return o != null && o.Contains(spawnSettings) ? o[spawnSettings] as string : null; }
                catch { return null; }
            }
        }
        public static class ItemRules
        {
            /// <summary>
            /// A null name from the helper falls back to the object's own name. If io is null, that
            /// access throws, and the catch returns the empty string.
            /// </summary>
            public static string ItemName(Item_Object io) { try { return Call("ItemRules", "ItemName", io) as string ?? io.name; } catch { return io != null ? io.name : ""; } }
        }
        public static class Util
        {
            public static ENT_Player Player() { try { return Call("Util", "Player") as ENT_Player; } catch { return null; } }
            public static WKAssetDatabase Db() { try { return Call("Util", "Db") as WKAssetDatabase; } catch { return null; } }
            /// <summary>
            /// When the helper is missing, returns a non-Vector3 or throws, the result is a random
            /// point within 2 units of t.
            /// </summary>
            public static Vector3 NearbySpot(Transform t) { try { var r = Call("Util", "NearbySpot", t); if (r is Vector3) return (Vector3)r; } catch { } return t.position + UnityEngine.Random.insideUnitSphere * 2f; }
            /// <summary>
            /// Reflection writes the out argument back into the args array, so the position is read
            /// from a[2] after the call. pos stays zero when that slot holds no Vector3.
            /// </summary>
            public static bool SpotAroundPlayer(float min, float max, out Vector3 pos) { pos = Vector3.zero; try { object[] a = { min, max, Vector3.zero }; var r = Call("Util", "SpotAroundPlayer", a); var p = a[2]; if (p is Vector3) pos = (Vector3)p; return r is bool && (bool)r; } catch { return false; } }
            /// <summary>
            /// Direct instantiation happens only when the call throws. A missing method makes Call
            /// return null, so the result is null, not a fresh instance.
            /// </summary>
            public static GameObject Spawn(GameObject prefab, Vector3 pos, Quaternion rot, Transform parent) { try { return Call("Util", "Spawn", prefab, pos, rot, parent) as GameObject; } catch { return prefab != null ? UnityEngine.Object.Instantiate(prefab, pos, rot, parent) : null; } }
            public static GameObject FindPrefabNamed(string part) { try { return Call("Util", "FindPrefabNamed", part) as GameObject; } catch { return null; } }
            /// <summary>
            /// The helper is closed over TC here and invoked with no arguments. A missing method
            /// gives null.
            /// </summary>
            public static GameObject FindPrefabWith<TC>() { try { var m = M("Util", "FindPrefabWith"); return m != null ? m.MakeGenericMethod(typeof(TC)).Invoke(null, null) as GameObject : null; } catch { return null; } }
        }
        public static class Cfg
        {
            /// <summary>
            /// Both lookups return null when the field is missing. The typed one also returns null
            /// unless the entry's value type is exactly TV, so callers must null-check.
            /// </summary>
            static ConfigEntryBase E(string name) { return Get("Cfg", name) as ConfigEntryBase; }
            static ConfigEntry<TV> E<TV>(string name) { return Get("Cfg", name) as ConfigEntry<TV>; }
            public static ConfigEntryBase DebugLog { get { return E("DebugLog"); } }
            public static ConfigEntry<bool> ShowHud { get { return E<bool>("ShowHud"); } }
            public static ConfigEntryBase ForceHardMode { get { return E("ForceHardMode"); } }
            public static ConfigEntryBase ForceSurvival { get { return E("ForceSurvival"); } }
            public static ConfigEntryBase DisableLeaderboards { get { return E("DisableLeaderboards"); } }
            public static ConfigEntryBase GravityMult { get { return E("GravityMult"); } }
            public static ConfigEntryBase HangSeconds { get { return E("HangSeconds"); } }
            public static ConfigEntryBase HammerDamageMult { get { return E("HammerDamageMult"); } }
            public static ConfigEntryBase EngravedDoorChance { get { return E("EngravedDoorChance"); } }
            public static ConfigEntry<float> RemainsInterval { get { return E<float>("RemainsInterval"); } }
            public static ConfigEntryBase MassSpeedMult { get { return E("MassSpeedMult"); } }
            public static ConfigEntryBase HopperInstakill { get { return E("HopperInstakill"); } }
            public static ConfigEntryBase TicksHoldOn { get { return E("TicksHoldOn"); } }
            public static ConfigEntryBase RedRoachExtra { get { return E("RedRoachExtra"); } }
            public static ConfigEntryBase RedRoachSpawnSeconds { get { return E("RedRoachSpawnSeconds"); } }
            public static ConfigEntryBase RedRoachMax { get { return E("RedRoachMax"); } }
            public static ConfigEntryBase TurretExtra { get { return E("TurretExtra"); } }
            public static ConfigEntryBase BuddyEnabled { get { return E("BuddyEnabled"); } }
            public static ConfigEntryBase BuddyPetSeconds { get { return E("BuddyPetSeconds"); } }
            public static ConfigEntryBase SilosSturgeInterval { get { return E("SilosSturgeInterval"); } }
            public static ConfigEntryBase SilosSturgeMax { get { return E("SilosSturgeMax"); } }
            public static ConfigEntryBase SilosSturgeExtra { get { return E("SilosSturgeExtra"); } }
            public static ConfigEntryBase SilosBloodbugExtra { get { return E("SilosBloodbugExtra"); } }
            public static ConfigEntryBase SilosMassMult { get { return E("SilosMassMult"); } }
            public static ConfigEntryBase SturgeDamageMult { get { return E("SturgeDamageMult"); } }
            public static ConfigEntryBase PipeworksBarnacleExtra { get { return E("PipeworksBarnacleExtra"); } }
            public static ConfigEntryBase PipeworksHopperExtra { get { return E("PipeworksHopperExtra"); } }
            public static ConfigEntryBase SteamDamageMult { get { return E("SteamDamageMult"); } }
            public static ConfigEntryBase CavityRoute { get { return E("CavityRoute"); } }
            public static ConfigEntryBase TeethSpeedMult { get { return E("TeethSpeedMult"); } }
            public static ConfigEntryBase TeethStaysUntilHidden { get { return E("TeethStaysUntilHidden"); } }
            public static ConfigEntryBase VentThingSpeedMult { get { return E("VentThingSpeedMult"); } }
            public static ConfigEntryBase TurretDamageMult { get { return E("TurretDamageMult"); } }
            public static ConfigEntryBase TurretDroneChance { get { return E("TurretDroneChance"); } }
            public static ConfigEntryBase AbyssFaceCount { get { return E("AbyssFaceCount"); } }
            public static ConfigEntryBase AbyssFallDeath { get { return E("AbyssFallDeath"); } }
            public static ConfigEntryBase NestBarnacleExtra { get { return E("NestBarnacleExtra"); } }
            public static ConfigEntry<float> MotherSeconds { get { return E<float>("MotherSeconds"); } }
            public static ConfigEntryBase NestWaterDps { get { return E("NestWaterDps"); } }
        }

        // Lookups go by SuperHard's own type names; every result, found or not, is cached.
        static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();
        /// <summary>
        /// Keys take the form "Type.member". Because misses are cached too, each missing member
        /// logs its warning only on its first lookup.
        /// </summary>
        static readonly Dictionary<string, FieldInfo> fields = new Dictionary<string, FieldInfo>();
        static readonly Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();
        /// <summary>
        /// Covers static and instance members of any visibility. Get, Set and Call pass no target
        /// object, so only static members can be used through them.
        /// </summary>
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        public static Type T(string name)
        {
            Type t;
            if (types.TryGetValue(name, out t)) return t;
            // Names resolve inside the SuperHardKnuckle namespace, so callers pass the bare type
            // name, such as "Zones".
            t = AccessTools.TypeByName("SuperHardKnuckle." + name);
            if (t == null) Plugin.Log.LogWarning("EXTREME: SuperHard type not found: " + name);
            types[name] = t;
            return t;
        }
        static FieldInfo F(string type, string field)
        {
            var key = type + "." + field; FieldInfo fi; if (fields.TryGetValue(key, out fi)) return fi;
            // When the type is missing, each field under it is cached as null too, with its own
            // one-time warning.
            var t = T(type); fi = t != null ? t.GetField(field, All) : null;
            if (fi == null) Plugin.Log.LogWarning("EXTREME: SuperHard field not found: " + key);
            fields[key] = fi;
            return fi;
        }
        static MethodInfo M(string type, string method)
        {
            var key = type + "." + method; MethodInfo mi; if (methods.TryGetValue(key, out mi)) return mi;
            // Lookup is by name alone, so the target must not be overloaded; GetMethod throws
            // AmbiguousMatchException for an overloaded name.
            var t = T(type); mi = t != null ? t.GetMethod(method, All) : null;
            if (mi == null) Plugin.Log.LogWarning("EXTREME: SuperHard method not found: " + key);
            methods[key] = mi;
            return mi;
        }
        /// <summary>
        /// A missing field reads as null, which G then turns into its fallback.
        /// </summary>
        static object Get(string type, string field) { var fi = F(type, field); return fi != null ? fi.GetValue(null) : null; }
        static void Set(string type, string field, object v) { var fi = F(type, field); if (fi != null) fi.SetValue(null, v); }
        /// <summary>
        /// Exceptions from the target arrive wrapped in TargetInvocationException. Every wrapper
        /// above except Timers.SpawnRemains catches them.
        /// </summary>
        static object Call(string type, string method, params object[] args) { var mi = M(type, method); return mi != null ? mi.Invoke(null, args) : null; }
    }
}
