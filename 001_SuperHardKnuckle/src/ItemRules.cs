/*
 * Cleans up world items and vendor stock on a slow tick. Amalgamator items are deleted when the
 * cavity route option is on, and artifacts are deleted in the Abyss. In the Silos, items whose
 * name carries a tier suffix from _T2 to _T9 are swapped for their _T1 prefab, and disk and
 * vending machines are rewritten the same way. Instance IDs in two sets keep each item and vendor
 * from being handled twice. TierOne maps names through an override map that is built lazily from
 * config, then through the suffix pattern. Reset clears both sets and the map.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace SuperHardKnuckle
{
    internal static class ItemRules
    {
        static readonly HashSet<int> seenItems = new HashSet<int>();
        static readonly HashSet<int> seenVendors = new HashSet<int>();
        /// <summary>
        /// Matches _T plus a single digit 2 to 9 that ends the name or is followed by an
        /// underscore: "Foo_T3" becomes "Foo_T1" and "Foo_T3_Bar" becomes "Foo_T1_Bar", while
        /// "Foo_T1" and "Foo_T23" do not match. Matching ignores case, but the replacement is
        /// always written as "_T1".
        /// </summary>
        static readonly Regex tierRx = new Regex("_T([2-9])(?=$|_)", RegexOptions.IgnoreCase);

        public static void Reset()
        {
            seenItems.Clear();
            seenVendors.Clear();
            // A null map makes the next TierOne call parse Cfg.TierOneMap again, so edits to that
            // option apply after a Reset.
            extraMap = null;
        }

        // A polite pass over a handful of Item_Objects, done rarely.
        public static void SlowTick()
        {
            Zone zone = Zones.Current;
            ENT_Player player = Util.Player();

            Item_Object[] items = UnityEngine.Object.FindObjectsByType<Item_Object>(
                FindObjectsInactive.Exclude, FindObjectsSortMode.None);

            foreach (Item_Object io in items)
            {
                if (io == null) continue;
                // The ID is recorded before any check. Items skipped below for being picked up,
                // held or in an inventory, and Abyss items that are not artifacts, keep their ID
                // and are not examined again until Reset. Only the fall-through at the end
                // un-marks an item.
                if (!seenItems.Add(io.GetInstanceID())) continue;
                try
                {
                    if (io.itemData != null && (io.itemData.hasBeenPickedUp || io.itemData.inBag)) continue;
                    // Items attached to the player are not world items.
                    if (player != null && io.transform.IsChildOf(player.transform)) continue;
                    if (io.GetComponentInParent<Inventory>() != null) continue;

                    string name = ItemName(io);

                    // The cavity route is useless on this gamemode, so make the
                    // Amalgamator vanish instead of sitting there pointlessly.
                    if (Cfg.CavityRoute.Value && CavityRoute.IsAmalgam(name))
                    {
                        Util.Debug("No Amalgamator on Super Hard: removed " + name);
                        UnityEngine.Object.Destroy(io.gameObject);
                        continue;
                    }

                    // Only the Silos and Abyss cases act here; every other zone falls through to
                    // the removal below.
                    switch (zone)
                    {
                        case Zone.Silos:
                        case Zone.Abyss:
                            if (zone == Zone.Abyss && name.ToLowerInvariant().Contains("artifact"))
                            {
                                Util.Debug("Abyss: removed artifact " + name);
                                UnityEngine.Object.Destroy(io.gameObject);
                                continue;
                            }
                            if (zone == Zone.Silos)
                            {
                                string t1 = TierOne(name);
                                if (t1 == null) continue;

                                GameObject prefab = Util.ItemPrefab(t1);
                                if (prefab == null)
                                {
                                    Util.DebugOnce("noT1" + t1, "Silos: wanted to swap " + name + " -> " + t1 + " but no such item.");
                                    continue;
                                }

                                // The replacement takes the original's position, rotation and
                                // parent. Its ID is marked as seen so it is not run through
                                // TierOne again, for example by an override entry that maps a
                                // tier-one name.
                                GameObject go = Util.Spawn(prefab, io.transform.position, io.transform.rotation, io.transform.parent);
                                Item_Object made = go != null ? go.GetComponent<Item_Object>() : null;
                                if (made != null) seenItems.Add(made.GetInstanceID());
                                Util.Debug("Silos: swapped " + name + " -> " + t1);
                                UnityEngine.Object.Destroy(io.gameObject);
                            }
                            continue;
                    }

                    // Nothing to do in this zone; look at the item again later.
                    seenItems.Remove(io.GetInstanceID());
                }
                catch (Exception e) { Util.LogOnce("item" + io.name, "Item rule failed on " + io.name + ": " + e.Message); }
            }

            // Vendors are only rewritten in the Silos, after the item pass.
            if (zone == Zone.Silos) FixVendors();
        }

        // Disk and gum machines store their catalogue in fields, so swapping the
        // Item_Object in the world does NOT change what they sell.
        static void FixVendors()
        {
            ENV_Vendor_Disk[] diskVendors = UnityEngine.Object.FindObjectsByType<ENV_Vendor_Disk>(
                FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            foreach (ENV_Vendor_Disk g in diskVendors)
            {
                // Each vendor is handled once per instance ID until Reset, even when it has
                // nothing to change.
                if (g == null || !seenVendors.Add(g.GetInstanceID())) continue;
                if (g.purchaseObject == null) continue;
                Item_Object t1 = TierOneObject(g.purchaseObject);
                if (t1 != null)
                {
                    Util.Debug("Silos: disk vendor now sells " + t1.name + " instead of " + g.purchaseObject.name);
                    g.purchaseObject = t1;
                }
            }

            ENV_VendingMachine[] machines = UnityEngine.Object.FindObjectsByType<ENV_VendingMachine>(
                FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            foreach (ENV_VendingMachine m in machines)
            {
                if (m == null || !seenVendors.Add(m.GetInstanceID())) continue;
                if (m.purchaseList == null) continue;
                foreach (ENV_VendingMachine.Purchase p in m.purchaseList)
                {
                    if (p == null || p.itemObject == null) continue;
                    Item_Object t1 = TierOneObject(p.itemObject);
                    if (t1 != null)
                    {
                        Util.Debug("Silos: vending machine slot " + p.itemObject.name + " -> " + t1.name);
                        p.itemObject = t1;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the Item_Object on the tier-one prefab for io's cleaned name. Returns null when
        /// the name has no tier-one mapping or no prefab has that name.
        /// </summary>
        static Item_Object TierOneObject(Item_Object io)
        {
            string t1 = TierOne(Util.Clean(io.name));
            if (t1 == null) return null;
            GameObject go = Util.ItemPrefab(t1);
            return go != null ? go.GetComponent<Item_Object>() : null;
        }

        /// <summary>
        /// Uses itemData.prefabName when it can be read and is non-empty, otherwise the GameObject
        /// name, then cleans it. An exception while reading itemData is swallowed and leads to the
        /// fallback.
        /// </summary>
        static string ItemName(Item_Object io)
        {
            string n = null;
            try { if (io.itemData != null) n = io.itemData.prefabName; } catch { }
            if (string.IsNullOrEmpty(n)) n = io.gameObject.name;
            return Util.Clean(n);
        }

        // Route by suffix, not a fixed list of names. Items added later get handled
        // automatically. The map is only for things that do not follow the pattern.
        public static string TierOne(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;

            // Config entries are split on ';' or ',' and each entry must be exactly "from=to" with
            // both sides non-blank, such as "A=B;C=D". Malformed entries are skipped, and a
            // repeated key keeps its last value. Keys compare without case.
            if (extraMap == null)
            {
                extraMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string pair in Cfg.TierOneMap.Value.Split(new char[] { ';', ',' }))
                {
                    string[] kv = pair.Split('=');
                    if (kv.Length == 2 && kv[0].Trim().Length > 0 && kv[1].Trim().Length > 0)
                        extraMap[kv[0].Trim()] = kv[1].Trim();
                }
            }

            string forced;
            // An override entry takes priority over the suffix rule, even for names that already
            // match the pattern.
            if (extraMap.TryGetValue(name, out forced)) return forced;

            if (tierRx.IsMatch(name)) return tierRx.Replace(name, "_T1");
            return null;
        }

        static Dictionary<string, string> extraMap;
    }
}
