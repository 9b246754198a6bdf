/*
 * Tracks Striders together with the speed and acceleration each had when first tracked. Tick, run
 * every frame, times how long the player stays over each one. After 4 s it sets both values to the
 * saved base divided by 0.9, and restores the base once the player leaves. Destroyed Striders are
 * dropped from the list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ExtremeKnuckle
{
    // Standing on a Strider for more than 4 s speeds it up.
    public static class Striders
    {
        class TrackedStrider { public DEN_Strider strider; public float speed, accel, onTime; public bool fast; }
        static readonly List<TrackedStrider> list = new List<TrackedStrider>();

        public static void Reset() { list.Clear(); }

        public static void Track(DEN_Strider d)
        {
            for (int i = 0; i < list.Count; i++) if (list[i].strider == d) return;
            list.Add(new TrackedStrider { strider = d, speed = d.speed, accel = d.acceleration });
        }

        public static void Tick()
        {
            if (list.Count == 0) return;
            var p = Ext.Player(); if (p == null) return;
            Vector3 pp = p.transform.position;
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var s = list[i];
                // Unity's overloaded null check also catches Striders that have been destroyed.
                // The reverse loop keeps RemoveAt from skipping entries.
                if (s.strider == null) { list.RemoveAt(i); continue; }
                // cheap distance gates first: this runs every frame
                Vector3 sp = s.strider.transform.position;
                var flat = new Vector2(pp.x - sp.x, pp.z - sp.z);
                // "Over" means within 4 units horizontally (16 is the squared radius), from 1
                // below to 8 above the Strider's origin, and not hanging.
                bool on = flat.sqrMagnitude < 16f && pp.y > sp.y - 1f && pp.y < sp.y + 8f && !p.IsHanging();
                s.onTime = on ? s.onTime + Time.deltaTime : 0f;
                bool fast = s.onTime > 4f;
                // Speed is written only when the state changes, not every frame.
                if (fast == s.fast) continue;
                s.fast = fast;
                float k = fast ? 1f / 0.9f : 1f;
                s.strider.speed = s.speed * k; s.strider.acceleration = s.accel * k;
                if (fast) Ext.Debug("You stayed on a Strider for 4 s: it speeds up.");
            }
        }
    }
}
