/*
 * Applies per-frame rules to the player while the mode is on: gravity is scaled once per player
 * object, swimming in the Nest poisons, and a long fall in the Abyss kills. Reset clears the
 * static state at each new run, and HasInfiniteStamina reads a private field for the grip drain
 * patch.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace SuperHardKnuckle
{
    internal static class PlayerRules
    {
        /// <summary>
        /// Records which player object already had its gravity scaled, so the multiplier is applied
        /// once per player and does not compound every frame.
        /// </summary>
        static ENT_Player gravityPlayer;
        static float appliedMult = 1f;
        static float poisonTimer;
        static bool fallKillDone;

        static readonly AccessTools.FieldRef<ENT_Player, bool> infiniteStamina =
            Util.SafeFieldRef<ENT_Player, bool>("infiniteStamina");

        public static void Reset()
        {
            gravityPlayer = null;
            appliedMult = 1f;
            poisonTimer = 0f;
            fallKillDone = false;
        }

        public static void Tick()
        {
            ENT_Player p = Util.Player();
            if (p == null) return;

            // A new player object, after a Reset or a respawn, gets the multiplier on its current
            // gravity.
            if (gravityPlayer != p)
            {
                gravityPlayer = p;
                appliedMult = Cfg.GravityMult.Value;
                p.gravity *= appliedMult;
                Util.Debug("Gravity x" + appliedMult + " -> " + p.gravity);
            }

            if (p.dead || CL_GameManager.isDead()) return;

            // Toxic water in the Nest.
            if (Zones.Current == Zone.Nest && Cfg.NestWaterDps.Value > 0f && p.IsSwimming())
            {
                // Damage lands every half second. NestWaterDps is a percent of max health per
                // second: maxHealth 100 and a value of 10 give 5 per tick, with a minimum of 1.
                poisonTimer += Time.deltaTime;
                if (poisonTimer >= 0.5f)
                {
                    poisonTimer = 0f;
                    float amount = Mathf.Max(1f, p.maxHealth * Cfg.NestWaterDps.Value / 100f * 0.5f);
                    try { p.Damage(Damageable.DamageInfo.CreateDamageInfo(amount, "poison")); }
                    catch (Exception ex) { Util.LogOnce("poison", "Water poison failed: " + ex.Message); }
                }
            }
            else poisonTimer = 0f;

            // Deadly fall in the Abyss.
            if (Zones.Current == Zone.Abyss && !fallKillDone)
            {
                float fell = 0f;
                try { fell = p.GetCurrentFallDistance(); } catch { }
                if (fell >= Cfg.AbyssFallDeath.Value)
                {
                    // Set before Kill so that the kill is attempted only once per fall.
                    fallKillDone = true;
                    Util.Debug("Fell " + fell.ToString("0") + " m in the Abyss - the nightmare takes you.");
                    try { p.Kill("nightmare", Damageable.DamageInfo.CreateDamageInfo(99999f, "nightmare")); }
                    catch (Exception ex) { Util.LogOnce("fallkill", "Abyss fall kill failed: " + ex.Message); }
                }
            }
            // Once the player is alive again, the fall kill can fire again.
            if (fallKillDone && !p.dead) fallKillDone = false;
        }

        public static bool HasInfiniteStamina(ENT_Player p)
        {
            if (infiniteStamina == null || p == null) return false;
            // If the field reference is missing or the read fails, stamina counts as finite.
            try { return infiniteStamina(p); } catch { return false; }
        }
    }
}
