/*
 * Installs every EXTREME Harmony patch and holds the callbacks, most of which just forward to
 * Items, ExtTimers, ExtHud, MassRules, PlayerRules, Pressure or Ext. ApplyAll calls P once per
 * target. P finds the method, looks up the named callbacks on this class and counts successes and
 * failures, so a missing method only logs a warning. Prefixes that return false stop the original
 * from running, and the setup-screen finalizers return null to swallow exceptions.
 * GlobalToggles_Post shares shortcut state with SUPER HARD through SHB.Mode.cavityBackup.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ExtremeKnuckle
{
    public static class Patches
    {
        /// <summary>
        /// Totals for the summary that ApplyAll logs at the end.
        /// </summary>
        private static int ok, failed;
        /// <summary>
        /// True once EXTREME has zeroed the shortcuts, so they are put back only once after it
        /// turns off.
        /// </summary>
        private static bool cavityZeroed;

        private static void P(Harmony h, Type t, string method, Type[] args, string prefix = null, string postfix = null, string finalizer = null, int priority = 400)
        {
            // Callback names are looked up as static methods of this class, public or not; a null
            // name means no hook of that kind, and every hook gets the same priority.
            var hook = new Func<string, HarmonyMethod>(d => d == null
                ? null
                : new HarmonyMethod(typeof(Patches).GetMethod(d, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)) { priority = priority });
            try
            {
                // args picks one overload where a name has several; when it is null, only the name
                // is used.
                var orig = args == null ? AccessTools.Method(t, method) : AccessTools.Method(t, method, args);
                // A method that can't be found is counted as failed and patching continues with
                // the next target.
                if (orig == null) { failed++; Plugin.Log.LogWarning("EXTREME: method not found: " + (t != null ? t.Name : null) + "." + method); return; }
                h.Patch(orig, prefix: hook(prefix), postfix: hook(postfix), finalizer: hook(finalizer));
                ok++;
            }
            catch (Exception e) { failed++; Plugin.Log.LogWarning("EXTREME: patch " + (t != null ? t.Name : null) + "." + method + " failed: " + e.Message); }
        }

        public static void ApplyAll(Harmony h)
        {
            // SUPER HARD's own types are looked up by name through SHB.T.
            P(h, SHB.T("Plugin"), "Update", null, prefix: "SHUpdate_Pre");
            P(h, SHB.T("Mode"), "ApplyGlobalToggles", null, postfix: "GlobalToggles_Post");
            P(h, SHB.T("SpawnRules"), "Decide", null, prefix: "Decide_Pre", postfix: "Decide_Post");
            P(h, SHB.T("Timers"), "Tick", null, prefix: "Timers_Pre");
            P(h, SHB.T("Hud"), "Draw", null, prefix: "Hud_Pre");
            P(h, SHB.T("Patches"), "ApplyMass", null, prefix: "Mass_Pre");
            P(h, SHB.T("Buddy"), "OnUse", null, postfix: "BuddyUse_Post");
            P(h, typeof(StatManager.SaveData), "IsSettingActive", new[] { typeof(string), typeof(string) }, postfix: "IsSettingActive_Post");

            // Run setup screen: all of this is wrapped so a broken button can never
            // crash the screen.
            P(h, typeof(UI_GamemodeScreen_Panel), "FillSettings", null, prefix: "FillSettings_Pre", finalizer: "FillSettings_Fin", priority: Priority.Last);
            P(h, typeof(UI_GamemodeScreen), "Initialize", new[] { typeof(M_Gamemode) }, prefix: "ScreenInit_Pre", priority: Priority.Low);
            // Priority.First makes Sanitize run before any other prefix touches the setting.
            P(h, typeof(UI_GamemodeSetting), "Initialize", new[] { typeof(GamemodeSetting), typeof(UI_GamemodeScreen_Panel) }, prefix: "SettingInit_Pre", finalizer: "SettingInit_Fin", priority: Priority.First);

            P(h, typeof(CL_GameManager), "AreAchievementsAllowed", null, postfix: "Achievements_Post");
            P(h, typeof(CL_AchievementManager), "SetAchievementValue", new[] { typeof(string), typeof(bool) }, prefix: "SetAchievement_Pre");

            // ---- player
            P(h, typeof(ENT_Player), "FallingDamage", null, prefix: "Falling_Pre", postfix: "Falling_Post");
            P(h, typeof(ENT_Player), "Damage", new[] { typeof(Damageable.DamageInfo) }, prefix: "Damage_Pre", priority: Priority.Low);
            P(h, typeof(ENT_Player), "AddPerk", new[] { typeof(Perk), typeof(int), typeof(bool) }, prefix: "AddPerk_Pre");

            // ---- perk scope
            P(h, typeof(PerkModule_InjuryController.InjuryType), "GetInjury", null, prefix: "Scope_Pre", finalizer: "Scope_Fin");
            P(h, typeof(DEN_Phage), "OnAttackHit", null, prefix: "Scope_Pre", finalizer: "Scope_Fin");
            P(h, typeof(DEN_Mask), "Update", null, prefix: "Scope_Pre", finalizer: "Scope_Fin");
            P(h, typeof(ENT_Player.SaveData), "LoadDataIntoPlayer", null, prefix: "Scope_Pre", finalizer: "Scope_Fin");

            // ---- pickups / vending
            P(h, typeof(ENV_VendingMachine), "GenerateOptions", null, postfix: "Vending_Post");

            // ---- kill streak
            P(h, typeof(Denizen), "Kill", new[] { typeof(string), typeof(Damageable.DamageInfo) }, postfix: "Kill_Post");
            P(h, typeof(DEN_BasicDenizen), "Kill", new[] { typeof(string), typeof(Damageable.DamageInfo) }, postfix: "Kill_Post");
            P(h, typeof(DEN_Barnacle), "Kill", new[] { typeof(string), typeof(Damageable.DamageInfo) }, postfix: "Kill_Post");
            Plugin.Log.LogInfo("EXTREME patches: " + ok + " applied, " + failed + " failed.");
        }

        // ---------------- callbacks

        private static void SHUpdate_Pre() { Plugin.BeforeSuperHard(); }

        // Runs after SUPER HARD applied its global toggles.
        private static void GlobalToggles_Post(bool active)
        {
            try
            {
                if (Ext.IsOn())
                {
                    // Shortcuts: shut them on every run.
                    foreach (KeyValuePair<M_Subregion, KeyValuePair<float, bool>> kv in SHB.Mode.cavityBackup)
                    {
                        if (kv.Key == null) continue;
                        // Only open shortcuts are changed and logged; cavityBackup's saved values
                        // are not touched, so they can be restored.
                        if (kv.Key.chance != 0f || kv.Key.guaranteeIfNotVisited)
                        {
                            kv.Key.chance = 0f;
                            kv.Key.guaranteeIfNotVisited = false;
                            Ext.Debug("Shortcut closed: " + kv.Key.name);
                        }
                    }
                    // Set even when nothing changed, so the restore branch runs after EXTREME
                    // turns off.
                    cavityZeroed = true;
                }
                else if (cavityZeroed)
                {
                    // EXTREME came off: put the shortcut values back.
                    cavityZeroed = false;
                    foreach (KeyValuePair<M_Subregion, KeyValuePair<float, bool>> kv in SHB.Mode.cavityBackup)
                    {
                        if (kv.Key == null) continue;
                        // While SUPER HARD is active, the shortcut is forced open (a saved 0.3
                        // becomes chance 1, guaranteed); otherwise the saved chance and guarantee
                        // come back.
                        if (active) { kv.Key.chance = Mathf.Max(kv.Value.Key, 1f); kv.Key.guaranteeIfNotVisited = true; }
                        else { kv.Key.chance = kv.Value.Key; kv.Key.guaranteeIfNotVisited = kv.Value.Value; }
                    }
                }
            }
            catch (Exception e) { Ext.LogOnce("cavity", "Shortcut rule failed: " + e.Message); }
        }

        // ---- spawn rules
        private static bool Decide_Pre(SpawnTable.SpawnSettings __0, ref bool __1)
        {
            return Items.Decide_Pre(__0, ref __1);
        }
        private static void Decide_Post(SpawnTable.SpawnSettings __0, ref bool __1)
        {
            Items.Decide_Post(__0, ref __1);
        }
        // ---- timers, buddy, HUD, Mass
        private static bool Timers_Pre() { return ExtTimers.Tick_Pre(); }
        private static void BuddyUse_Post(Item __0) { PlayerRules.BuddyUse_Post(__0); }
        private static bool Hud_Pre() { return ExtHud.Draw_Pre(); }
        private static bool Mass_Pre(DEN_DeathFloor __0) { return MassRules.ApplyMass_Pre(__0); }

        private static void IsSettingActive_Post(StatManager.SaveData __instance, string gameModeName, string settingID, ref bool __result)
        {
            Ext.IsSettingActive_Post(__instance, gameModeName, settingID, ref __result);
        }

        // ---------- run setup screen (crash safety)
        private static bool FillSettings_Pre(UI_GamemodeScreen_Panel __instance)
        {
            try
            {
                // The result decides whether the game's own FillSettings still runs; if the safe
                // version throws, true lets the game's code run.
                return Ext.SafeFillSettings(__instance);
            }
            catch (Exception e)
            {
                Ext.LogOnce("fillsafe", "Safe run setup failed, using the game's own code: " + e.Message);
                return true;
            }
        }

        private static Exception FillSettings_Fin(Exception __exception)
        {
            if (__exception == null) return null;
            Plugin.Log.LogError("Run setup settings crashed; the screen opens anyway: " + __exception);
            // The Broken flag makes the removal happen only once, however often the screen
            // crashes.
            if (!Ext.Broken)
            {
                Ext.Broken = true;
                Ext.RemoveEverywhere();
            }
            // Returning null from a finalizer keeps the exception from reaching FillSettings'
            // caller.
            return null; // swallow it so the run setup screen still opens
        }

        private static void ScreenInit_Pre(M_Gamemode __0)
        {
            try { Ext.EnsureInjected(__0); }
            catch (Exception e) { Ext.LogOnce("init", "EXTREME inject failed: " + e.Message); }
        }

        private static void SettingInit_Pre(GamemodeSetting __0)
        {
            try { Ext.Sanitize(__0); } catch { }
        }

        // Last chance: if a button still fails, block the crash.
        private static Exception SettingInit_Fin(Exception __exception, GamemodeSetting __0)
        {
            if (__exception == null) return null;
            Plugin.Log.LogError("Setting button '" + (__0 != null ? __0.id : "?") + "' failed to build: " + __exception);
            // Only a failure in EXTREME's own setting marks the mode broken; other settings are
            // just logged.
            if (__0 != null && __0.id == Ext.SettingId) Ext.Broken = true;
            return null;
        }

        // ---------------- gameplay callbacks

        private static void Achievements_Post(ref bool __result)
        {
            // Only turns a true result false; a false result is never turned true.
            if (__result && Ext.IsOn()) __result = false;
        }

        private static bool SetAchievement_Pre()
        {
            // Returning false skips SetAchievementValue, so nothing is recorded while EXTREME is
            // on.
            return !Ext.IsOn();
        }

        private static void Falling_Pre(ENT_Player __instance, out PlayerRules.FallState __state)
        {
            // __state carries PlayerRules' fall data from this prefix to Falling_Post in the same
            // call.
            PlayerRules.Falling_Pre(__instance, out __state);
        }

        private static void Falling_Post(ENT_Player __instance, PlayerRules.FallState __state)
        {
            PlayerRules.Falling_Post(__instance, __state);
        }

        private static void Damage_Pre(ENT_Player __instance, Damageable.DamageInfo __0)
        {
            PlayerRules.Damage_Pre(__instance, __0);
        }

        private static bool AddPerk_Pre(Perk __0, ref Perk __result)
        {
            // The returned value decides whether the original AddPerk runs; __result is what the
            // caller gets when it doesn't.
            return PlayerRules.AddPerk_Pre(__0, ref __result);
        }

        private static void Scope_Pre()
        {
            PlayerRules.PerkScope_Pre();
        }

        private static Exception Scope_Fin(Exception __exception)
        {
            // A finalizer runs even when the patched method throws, so PerkScope_Post always
            // follows PerkScope_Pre; returning the exception passes it on unchanged.
            PlayerRules.PerkScope_Post();
            return __exception;
        }

        private static void Vending_Post(ENV_VendingMachine __instance)
        {
            Items.Vending_Post(__instance);
        }

        private static void Kill_Post(Denizen __instance)
        {
            // The same callback serves the Kill methods of Denizen, DEN_BasicDenizen and
            // DEN_Barnacle.
            Pressure.OnKill(__instance);
        }
    }
}
