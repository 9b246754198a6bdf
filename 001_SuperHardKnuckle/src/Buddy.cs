using System;
using System.Collections.Generic;
using UnityEngine;

namespace SuperHardKnuckle
{
    // CALMING BUDDY - a run starts with the Calming Buddy, which kills the
    // player after BuddyPetSeconds unless it is petted (used).
    //
    // We find the Calming Buddy trinket (SO) and trigger its own grant
    // (trinket.Activate()) once the run has been playing for a moment, then
    // verify the item landed, retrying if the inventory-add didn't take.
    internal static class Buddy
    {
        /// <summary>
        /// Run-scoped flag set once the trinket has run. Grant checks it, so a Reset later in the
        /// same run does not run the trinket a second time.
        /// </summary>
        public const string GivenFlag = "skmod_run_buddy_given";
        public const string OldSavedFlag = "skmod_buddy_given";

        // Set while we are granting the buddy ourselves.
        [ThreadStatic] public static bool Granting;

        /// <summary>
        /// Grant sets this to the full BuddyPetSeconds. Tick also refills it whenever it is below
        /// zero, for example after the rule is turned off and back on.
        /// </summary>
        public static float Left = -1f;                 // seconds until it kills you; <0 = no buddy this run
        /// <summary>
        /// Names are compared ignoring case. While the set is empty, IsBuddy never matches, so no
        /// item can pet the buddy.
        /// </summary>
        private static readonly HashSet<string> names =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static float verifyAt = -1f;
        private static float runTime;
        private static bool granted, gaveUp;
        private static int attempts;
        private static Trinket trinket;

        /// <summary>
        /// Clears all per-run state, so the next Tick waits two seconds of play again before
        /// granting.
        /// </summary>
        public static void Reset()
        {
            Left = -1f;
            runTime = 0f;
            granted = false; gaveUp = false;
            names.Clear();
            attempts = 0;
            verifyAt = -1f;
            trinket = null;
        }

        public static void Tick()
        {
            // Turning the rule off clears the timer, so turning it back on starts a full period
            // rather than a partly used one.
            if (!Cfg.BuddyEnabled.Value) { Left = -1f; return; }

            ENT_Player p = Util.Player();
            if (p == null || p.dead || CL_GameManager.isDead() || Inventory.instance == null) return;   // title / menu / load
            if (CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused) return;                    // pause menu: no death
            // runTime only grows while alive, unpaused and in a run, so the 2 s grant delay and
            // the 3 s checks count play time only.
            runTime += Time.deltaTime;

            // gaveUp keeps a failed search or grant from repeating every frame.
            if (!granted && !gaveUp && runTime > 2f) Grant();
            if (!granted) return;

            // Verify the buddy actually landed in the inventory, retry if not.
            if (verifyAt > 0f && runTime >= verifyAt)
            {
                // A check is pending only while verifyAt is positive. Each branch below either
                // clears it or schedules the next check.
                if (HasBuddyInInventory())
                {
                    verifyAt = -1f;
                    Util.Debug("Calming Buddy is in the inventory.");
                }
                else if (attempts < 3 && trinket != null)
                {
                    // At most 3 retries, 3 s apart. After that the timer keeps running even if the
                    // item never appears.
                    attempts++;
                    Util.Debug("Calming Buddy missing from inventory, giving it again (try " + attempts + ").");
                    // Granting is cleared in finally, so it stays true only for the length of the
                    // Activate call, even when that call throws.
                    Granting = true;
                    try { trinket.Activate(0f); } catch (Exception e) { Util.LogOnce("buddyretry", "Retry failed: " + e.Message); }
                    finally { Granting = false; }
                    verifyAt = runTime + 3f;
                }
                else
                {
                    verifyAt = -1f;
                    Util.LogOnce("buddygone", "Calming Buddy never showed up in the inventory.");
                }
            }

            if (Left < 0f) Left = Cfg.BuddyPetSeconds.Value;
            Left -= Time.deltaTime;
            if (Left <= 0f)
            {
                // The timer refills after the kill, so a death fires at most once per period
                // instead of on every frame.
                Left = Cfg.BuddyPetSeconds.Value;   // restart the timer after the kill
                Util.Debug("You forgot to pet your Calming Buddy.");
                try { p.Kill("calmingbuddy", Damageable.DamageInfo.CreateDamageInfo(99999f, "calmingbuddy")); }
                catch (Exception e) { Util.LogOnce("buddykill", "Buddy kill failed: " + e.Message); }
            }
        }

        /// <summary>
        /// Every early exit sets gaveUp, so a run with no usable trinket tries only once.
        /// </summary>
        private static void Grant()
        {
            Trinket t = FindTrinket();
            if (t == null) { gaveUp = true; Util.LogOnce("nobuddy", "Calming Buddy trinket not found - the buddy rule is off this run."); return; }

            // Collect the names the buddy item can go by.
            if (t.itemsToGrant != null)
            {
                foreach (Item_Object io in t.itemsToGrant)
                {
                    if (io == null) continue;
                    // The cleaned object name, prefab name and item name are all kept, because
                    // inventory items are matched by either prefabName or itemName.
                    names.Add(Util.Clean(io.name));
                    if (io.itemData != null)
                    {
                        if (!string.IsNullOrEmpty(io.itemData.prefabName)) names.Add(io.itemData.prefabName);
                        if (!string.IsNullOrEmpty(io.itemData.itemName)) names.Add(io.itemData.itemName);
                    }
                }
            }
            if (names.Count == 0)
            {
                gaveUp = true;
                Util.LogOnce("buddynoitem", "Calming Buddy trinket '" + t.name + "' has no item to pet - the buddy rule is off this run.");
                return;
            }

            // If the buddy is already held, the trinket is not run again, but the timer below
            // still starts.
            bool has = HasBuddyInInventory();
            if (!has)
            {
                // Only run the trinket once per run, tracked by a run-scoped flag.
                bool runFlag = false;
                // If the flag lookup throws, the flag is treated as unset and the trinket runs.
                try { runFlag = CL_GameManager.HasActiveFlag(GivenFlag, false); } catch { }
                if (!runFlag)
                {
                    Granting = true;
                    try { t.Activate(0f); }
                    catch (Exception e) { Util.LogOnce("buddygrant", "Giving the Calming Buddy failed: " + e.Message); gaveUp = true; return; }
                    finally { Granting = false; }
                    // The flag is set even when the item has not appeared yet. The check scheduled
                    // at verifyAt covers that case.
                    try { CL_GameManager.SetGameFlag(GivenFlag, true, "", false, false); } catch { }
                    if (!HasBuddyInInventory())
                        Util.Debug("Calming Buddy trinket ran but no buddy item showed up in the inventory yet.");
                }
            }

            granted = true;
            trinket = t;
            verifyAt = runTime + 3f;
            Left = Cfg.BuddyPetSeconds.Value;
            Util.Debug("Calming Buddy given (" + t.name + "): " + string.Join(", ", new List<string>(names).ToArray()));
        }

        // Find the Calming Buddy trinket. Search the asset database's trinkets
        // AND the current gamemode's trinket pool.
        // Returns null if it really isn't reachable.
        private static Trinket FindTrinket()
        {
            WKAssetDatabase db = Util.Db();
            List<Trinket> all = new List<Trinket>();
            if (db != null && db.trinketAssets != null) all.AddRange(db.trinketAssets);
            // current gamemode's pool
            M_Gamemode gm = CL_GameManager.GetCurrentGamemode();
            if (gm != null && gm.availableTrinkets != null && gm.availableTrinkets.trinkets != null)
                all.AddRange(gm.availableTrinkets.trinkets);

            // exact-ish match first, then any "buddy"
            foreach (Trinket t in all)
            {
                if (t == null || t.isBinding) continue;
                // Spaces are removed so a title written as separate words still matches
                // "calmingbuddy". Binding trinkets are skipped in both passes.
                string s = (t.name + " " + t.title).ToLowerInvariant().Replace(" ", "");
                if (s.Contains("calmingbuddy") || (s.Contains("calm") && s.Contains("buddy"))) return t;
            }
            // Fallback: the first non-binding trinket with "buddy" anywhere in its name or title.
            foreach (Trinket t in all)
            {
                if (t == null || t.isBinding) continue;
                if ((t.name + " " + t.title).ToLowerInvariant().Contains("buddy")) return t;
            }
            return null;
        }

        private static bool HasBuddyInInventory()
        {
            try
            {
                Inventory inv = Inventory.instance;
                if (inv == null) return false;
                // Any exception while reading the inventory counts as not holding the buddy.
                foreach (Item it in inv.GetItems(true, true, true))
                    if (IsBuddy(it)) return true;
            }
            catch { }
            return false;
        }

        public static bool IsBuddy(Item item)
        {
            if (item == null || names.Count == 0) return false;
            return (item.prefabName != null && names.Contains(item.prefabName)) ||
                   (item.itemName != null && names.Contains(item.itemName));
        }

        // An item was used - if it's the buddy, that pets it.
        public static void OnUse(Item item)
        {
            // Using the buddy before it is granted does nothing. A pet refills the full period
            // rather than adding to it.
            if (!granted || !IsBuddy(item)) return;
            Left = Cfg.BuddyPetSeconds.Value;
            Util.Debug("Petted the Calming Buddy.");
        }
    }
}
