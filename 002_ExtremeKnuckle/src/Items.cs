/*
 * Applies EXTREME's item, vendor and spawn rules. SlowTick looks at each loaded item once, by
 * instance ID, and destroys unheld ones whose lowercased names contain a Banned keyword. It also
 * triples disk and event vendor costs once per vendor. Vending_Post runs after a vending machine
 * generates its options: it triples prices and leaves only about 40% of the available buttons.
 * Decide_Pre and Decide_Post wrap SUPER HARD's spawn decision: they block "cavity" shortcut
 * entries, force hazards on in test areas and thin out consumables. Reset clears the once-only ID
 * sets for a new run.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ExtremeKnuckle
{
    public static class Items
    {
        /// <summary>
        /// An item is examined only on the first scan that finds it, even if that scan skipped it
        /// as picked up or bagged.
        /// </summary>
        private static readonly HashSet<int> seenItems = new HashSet<int>();
        /// <summary>
        /// One set for disk, event and vending machines, so each object's price is multiplied only
        /// once.
        /// </summary>
        private static readonly HashSet<int> pricedVendors = new HashSet<int>();
        private static readonly HashSet<int> stockedVendors = new HashSet<int>();

        // Remove in EXTREME only: 1-up / revive (Amalgam included).
        private static readonly string[] Banned = { "amalgam", "revive", "extralife", "extra_life", "extra life", "1up", "oneup" };
        // Never thinned out: progress items and tools.
        private static readonly string[] Critical = { "key", "card", "fuse", "valve", "crank", "battery", "part", "quest", "artifact", "mother", "door", "lever", "progress", "story", "piton", "rebar", "rope", "hammer", "grapple", "buddy" };
        /// <summary>
        /// "battery" is also in Critical, and Decide_Post checks Critical last, so batteries are
        /// never thinned.
        /// </summary>
        private static readonly string[] Consumable = { "item_", "pill", "injector", "food", "ration", "bandage", "medkit", "heal", "flare", "soda", "can_", "candy", "snack", "drink", "battery" };

        public static void Reset()
        {
            seenItems.Clear();
            pricedVendors.Clear();
            stockedVendors.Clear();
        }

        private static bool HasAny(string s, string[] keys)
        {
            // Case-sensitive substring match: "item_" matches "item_pill", but "Pill" is not
            // matched by "pill".
            foreach (string k in keys) if (s.Contains(k)) return true;
            return false;
        }

        // ---- slow tick: banned pickups + prices

        public static void SlowTick()
        {
            ENT_Player player = Ext.Player();
            if (player == null) return;

            Item_Object[] items = UnityEngine.Object.FindObjectsByType<Item_Object>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            foreach (Item_Object item in items)
            {
                if (item == null) continue;
                if (!seenItems.Add(item.GetInstanceID())) continue;
                try
                {
                    // Items already picked up, in the bag or parented under the player are left
                    // alone.
                    if (item.itemData != null && (item.itemData.hasBeenPickedUp || item.itemData.inBag)) continue;
                    if (player != null && item.transform.IsChildOf(player.transform)) continue;
                    string nm = SHB.ItemRules.ItemName(item).ToLowerInvariant();
                    if (HasAny(nm, Banned))
                    {
                        Ext.Debug("Removed " + nm + " (not allowed in EXTREME)");
                        UnityEngine.Object.Destroy(item.gameObject);
                    }
                }
                catch { }
            }

            ENV_Vendor_Disk[] diskVendors = UnityEngine.Object.FindObjectsByType<ENV_Vendor_Disk>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            foreach (ENV_Vendor_Disk d in diskVendors)
            {
                if (d == null) continue;
                if (pricedVendors.Add(d.GetInstanceID()))
                {
                    d.cost *= 3;
                    Ext.DebugOnce("diskv", "Disk vendor prices x3 (" + d.cost + ")");
                }
            }

            ENV_Vendor_Event[] eventVendors = UnityEngine.Object.FindObjectsByType<ENV_Vendor_Event>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            foreach (ENV_Vendor_Event e in eventVendors)
            {
                if (e == null) continue;
                if (pricedVendors.Add(e.GetInstanceID()))
                {
                    e.cost *= 3;
                    Ext.DebugOnce("evv", "Event vendor prices x3 (" + e.cost + ")");
                }
            }
        }

        // Vending machines: x3 price + smaller stock.
        public static void Vending_Post(ENV_VendingMachine __instance)
        {
            if (__instance == null || !Ext.IsOn()) return;
            try
            {
                int id = __instance.GetInstanceID();
                if (__instance.purchaseList != null && pricedVendors.Add(id))
                    foreach (ENV_VendingMachine.Purchase p in __instance.purchaseList)
                        if (p != null) p.price *= 3;
                if (__instance.buttons != null && stockedVendors.Add(id))
                {
                    // The seed is XORed with a constant, and a given seed always gives the same
                    // shuffle, so the kept buttons repeat for it.
                    System.Random rnd = new System.Random(R.Get<int>(__instance, "localSeed", 0) ^ 0x5EED);
                    int kept = 0, removed = 0;
                    List<ENV_VendingMachine.VendingButton> avail = new List<ENV_VendingMachine.VendingButton>();
                    foreach (ENV_VendingMachine.VendingButton b in __instance.buttons)
                        if (b != null && b.available) avail.Add(b);
                    int totalAvail = avail.Count;
                    // Example: 7 available buttons gives RoundToInt(2.8) = 3 kept. At least 1 is
                    // kept, and with none available nothing is disabled.
                    int keep = Mathf.Max(1, Mathf.RoundToInt(totalAvail * 0.4f));
                    // Fisher–Yates shuffle, so the first keep entries form a random subset.
                    for (int i = avail.Count - 1; i > 0; i--)
                    {
                        int j = rnd.Next(i + 1);
                        ENV_VendingMachine.VendingButton tmp = avail[i]; avail[i] = avail[j]; avail[j] = tmp;
                    }
                    for (int i = 0; i < avail.Count; i++)
                    {
                        // Only buttons beyond keep are changed, and only ones that were available,
                        // so kept is at most keep.
                        if (i < keep) kept++; else { avail[i].available = false; }
                    }
                    R.Call(__instance, "UpdateButtons");
                    Ext.Debug("Vending machine: prices x3, stock " + kept + "/" + totalAvail);
                }
            }
            catch (Exception e)
            {
                Ext.LogOnce("vend", "Vendor rule failed: " + e.Message);
            }
        }

        // ---- spawn rules

        public static bool Decide_Pre(SpawnTable.SpawnSettings __0, ref bool __1)
        {
            if (!Ext.IsOn()) return true;
            string d = Desc(__0);
            // Shortcut entries are vetoed outright: the result is set to false and the original
            // decision is skipped.
            if (d != null && d.Contains("cavity"))
            {
                // Logs only when the entry would have spawned, and once per description hash.
                if (__1) Ext.DebugOnce("cav" + d.GetHashCode(), "Shortcut disabled: " + d);
                __1 = false;
                return false;
            }
            return true;
        }

        public static void Decide_Post(SpawnTable.SpawnSettings __0, ref bool __1)
        {
            if (!Ext.IsOn()) return;
            string d = Desc(__0);
            // Runs after the original so it can override its result; cavity entries have already
            // been settled by the prefix.
            if (string.IsNullOrEmpty(d) || d.Contains("cavity")) return;
            bool before = __1;
            SHB.Zone z = Ext.Zone;

            bool isItem = d.Contains("item_") || d.Contains("item ");

            if (!isItem)
            {
                // Test zones: hazards always spawn.
                bool inTestZone =
                    (z == SHB.Zone.Abyss && Ext.Sub("deadman", "dead man", "handle"))
                    || (z == SHB.Zone.Nest && Ext.Sub("infested", "hot zone", "hotzone", "feeding", "trough"))
                    || (z == SHB.Zone.Habitation && Ext.Sub("delta"));
                // In test areas, hazard, trap and denizen entries are forced to spawn, except gold
                // roaches and buddies.
                if (inTestZone && HasAny(d, new[] { "hazard", "trap", "steam", "laser", "electr", "spike", "orchid", "spore", "mine",
                        "denizen_", "den_", "turret" })
                    && !d.Contains("roach_gold") && !d.Contains("buddy"))
                    __1 = true;
            }
            else if (__1 && HasAny(d, Consumable) && !HasAny(d, Critical))
            {
                // Example: consumables keep 35% of their spawns, or 17.5% in the Silos; a
                // Random.value above that removes the spawn.
                float keep = 0.35f * (z == SHB.Zone.Silos ? 0.5f : 1f);
                if (UnityEngine.Random.value > keep) __1 = false;
            }

            // The log key includes the new result, so a removal and a forced spawn of the same
            // entry are each logged once.
            if (before != __1)
                Ext.DebugOnce("dec" + d.GetHashCode() + __1, "Spawn " + (__1 ? "forced on" : "removed") + ": " + d);
        }

        private static string Desc(SpawnTable.SpawnSettings s)
        {
            if (s == null) return null;
            return SHB.SpawnRules.Owner(s);
        }
    }
}
