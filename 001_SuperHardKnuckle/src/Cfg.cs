/*
 * Declares one static BepInEx config entry per tunable and binds them all in Bind, grouped into
 * the sections General, Global and one section per area of the game. Every field stays null until
 * Bind has run, so Bind must come before any code reads a field. SpawnRules and Timers read
 * entries through Value when they need them. SpawnRules caches the parsed red roach keyword list
 * until RegisterAssetOwners clears it.
 */
using BepInEx.Configuration;

namespace SuperHardKnuckle
{
    internal static class Cfg
    {
        /// <summary>
        /// General switches. Like every field here, this is null until Bind assigns it.
        /// </summary>
        public static ConfigEntry<bool> DebugLog;
        public static ConfigEntry<bool> ShowHud;
        public static ConfigEntry<bool> ForceHardMode;
        public static ConfigEntry<bool> ForceSurvival;
        public static ConfigEntry<bool> DisableLeaderboards;

        /// <summary>
        /// Global tunables. Several keys written to the config file differ from the field names:
        /// RedRoachExtra is stored as RedRoachExtraCopies and HopperInstakill as
        /// HopperRoachInstakill. Match file entries by the key string passed to Bind, not by the
        /// field name.
        /// </summary>
        public static ConfigEntry<float> GravityMult;
        public static ConfigEntry<float> HangSeconds;
        public static ConfigEntry<float> HammerDamageMult;
        /// <summary>
        /// Decide in SpawnRules compares this with Random.value. At 0.4, an engraved door spawns
        /// when the roll is below 0.4. At 1 or more, it always spawns without a roll. At 0 or
        /// below, it never spawns.
        /// </summary>
        public static ConfigEntry<float> EngravedDoorChance;
        /// <summary>
        /// A comma-separated list. IsRedRoach trims and lower-cases each keyword, drops empty ones,
        /// and tests whether a spawn description contains any of them as a substring.
        /// </summary>
        public static ConfigEntry<string> RedRoachKeywords;
        /// <summary>
        /// Timers.Tick adds frame time to RemainsTimer and spawns a Remains once the timer reaches
        /// this value. If no spot is found, the timer is set to this value minus 15, so the next
        /// try comes 15 seconds later. With the default of 600, the timer is set to 585.
        /// </summary>
        public static ConfigEntry<float> RemainsInterval;
        public static ConfigEntry<float> MassSpeedMult;
        public static ConfigEntry<bool> HopperInstakill;
        public static ConfigEntry<bool> TicksHoldOn;
        public static ConfigEntry<int> RedRoachExtra;
        public static ConfigEntry<float> RedRoachSpawnSeconds;
        public static ConfigEntry<int> RedRoachMax;
        public static ConfigEntry<int> TurretExtra;

        public static ConfigEntry<bool> BuddyEnabled;
        public static ConfigEntry<float> BuddyPetSeconds;

        public static ConfigEntry<float> SilosSturgeInterval;
        public static ConfigEntry<int> SilosSturgeMax;
        public static ConfigEntry<int> SilosSturgeExtra;
        public static ConfigEntry<int> SilosBloodbugExtra;
        public static ConfigEntry<float> SilosMassMult;
        public static ConfigEntry<float> SturgeDamageMult;
        public static ConfigEntry<string> TierOneMap;

        public static ConfigEntry<int> PipeworksBarnacleExtra;
        public static ConfigEntry<int> PipeworksHopperExtra;
        public static ConfigEntry<float> SteamDamageMult;

        public static ConfigEntry<bool> CavityRoute;
        public static ConfigEntry<string> ServiceShaftKeywords;
        public static ConfigEntry<string> AmalgamKeywords;
        public static ConfigEntry<float> RatKingSpeedMult;
        public static ConfigEntry<float> TeethSpeedMult;
        public static ConfigEntry<bool> TeethStaysUntilHidden;
        public static ConfigEntry<float> HiddenVisibility;
        public static ConfigEntry<float> VentThingSpeedMult;
        public static ConfigEntry<float> TurretDamageMult;
        public static ConfigEntry<float> TurretDroneChance;

        public static ConfigEntry<int> AbyssFaceCount;
        public static ConfigEntry<float> AbyssFallDeath;

        public static ConfigEntry<int> NestBarnacleExtra;
        /// <summary>
        /// The countdown starts when the player comes within 35 m of the Mother and stops without a
        /// kill beyond 70 m. Those distances are fixed in Timers, not configured here.
        /// </summary>
        public static ConfigEntry<float> MotherSeconds;
        /// <summary>
        /// Only distinct buttons count, keyed by instance ID. A value of 1 means the first button
        /// that qualifies saves her.
        /// </summary>
        public static ConfigEntry<int> MotherButtons;
        /// <summary>
        /// Measured from each pressed button to the Mother, not from the player. It is separate
        /// from the fixed 35/70 m timer distances.
        /// </summary>
        public static ConfigEntry<float> MotherRoomRadius;
        public static ConfigEntry<float> NestWaterDps;
        public static ConfigEntry<string> NestLastSectionKeywords;

        /// <summary>
        /// Each call reads the value stored under that section and key in the config file, or
        /// writes the default and description if the key is absent. Renaming a key or section here
        /// makes existing user values under the old name stop applying.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            // Section names passed to Bind decide where the entry appears in the config file. They
            // are independent of the field grouping above.
            DebugLog = c.Bind("General", "DebugLog", true,
                "Write what the mod changes (zones, boosted spawns, clones, replaced items) to the BepInEx log. Handy for tuning.");
            ShowHud = c.Bind("General", "ShowHud", true, "Show the small SUPER HARD label and timers on screen.");
            ForceHardMode = c.Bind("General", "ForceHardMode", true, "Super Hard always includes vanilla Hard Mode.");
            ForceSurvival = c.Bind("General", "ForceSurvival", true,
                "Super Hard always turns on the Survival setting (if the gamemode has one).");
            DisableLeaderboards = c.Bind("General", "DisableLeaderboards", true,
                "Don't submit modded Super Hard runs to the online leaderboards.");

            GravityMult = c.Bind("Global", "GravityMult", 1.2f, "Player gravity multiplier (1.2 = +20%).");
            HangSeconds = c.Bind("Global", "HangSeconds", 3f, "A full grip drains in this many seconds while hanging.");
            HammerDamageMult = c.Bind("Global", "HammerDamageMult", 0.6f, "Hammer damage multiplier.");
            EngravedDoorChance = c.Bind("Global", "EngravedDoorChance", 0.4f, "Spawn chance for Engraved Doors.");
            // The default list is matched as substrings against lower-cased descriptions. Adding a
            // short or generic keyword will mark many unrelated spawns as red roaches.
            RedRoachKeywords = c.Bind("Global", "RedRoachNames", "roach_explosive,redroach,red_roach,roach_red",
                "Names that count as red roaches (the game calls them Denizen_Roach_Explosive).");
            RedRoachExtra = c.Bind("Global", "RedRoachExtraCopies", 3, "Extra copies of every red roach that appears.");
            RedRoachSpawnSeconds = c.Bind("Global", "RedRoachSpawnSeconds", 35f,
                "A red roach also spawns near you this often, everywhere (0 = off).");
            RedRoachMax = c.Bind("Global", "RedRoachMaxAlive", 8,
                "Most extra red roaches from the timer alive at once.");
            TurretExtra = c.Bind("Global", "TurretExtraCopies", 2,
                "Extra copies of every turret, and every turret spawn chance is forced on.");
            HopperInstakill = c.Bind("Global", "HopperRoachInstakill", true,
                "Getting hurt by a hopper roach (Denizen_Hopper) kills you instantly, everywhere.");
            TicksHoldOn = c.Bind("Global", "TicksCantBeThrownOff", true,
                "Tick roaches can't be thrown off or killed while latched on - they let go only once they've drunk their fill.");
            MassSpeedMult = c.Bind("Global", "MassSpeedMult", 1.6f,
                "Mass speed everywhere. The Silos multiplier stacks on top of this, and the Nest's last section stays at 1x.");
            RemainsInterval = c.Bind("Global", "RemainsIntervalSeconds", 600f, "A Remains spawns near you every this many seconds.");
            BuddyEnabled = c.Bind("Global", "CalmingBuddy", true,
                "You always start with the Calming Buddy and must pet it (use it in your hand) regularly or you die.");
            BuddyPetSeconds = c.Bind("Global", "CalmingBuddyPetSeconds", 300f,
                "Seconds you can go without petting the Calming Buddy.");

            // Silos entries start here. Entries of type int and float reject nothing at bind time,
            // so zero or negative values pass straight through to the code that reads them.
            SilosSturgeInterval = c.Bind("Silos", "SturgeEverySeconds", 25f,
                "A Sturge spawns near you this often in the Silos (0 = off).");
            SilosSturgeMax = c.Bind("Silos", "SturgeMaxAlive", 8, "Most extra Sturges from the timer alive at once.");
            SilosSturgeExtra = c.Bind("Silos", "SturgeExtraCopies", 1,
                "Extra copies of every Sturge that appears in the Silos.");
            SilosBloodbugExtra = c.Bind("Silos", "BloodbugExtra", 1,
                "Extra copies of every bloodbug (any variant). 1 = double.");
            SilosMassMult = c.Bind("Silos", "MassSpeedMult", 0.6f, "Mass speed multiplier in the Silos.");
            SturgeDamageMult = c.Bind("Silos", "SturgeDamageMult", 2f, "Sturge damage multiplier.");
            TierOneMap = c.Bind("Silos", "TierOneReplacements", "Item_RebarRope=Item_Rebar",
                "Extra item swaps for Silos (name=replacement; ...). Anything ending _T2/_T3 is swapped to _T1 automatically.");

            PipeworksBarnacleExtra = c.Bind("Pipeworks", "BarnacleExtra", 1,
                "Extra copies of every barnacle in Pipeworks.");
            PipeworksHopperExtra = c.Bind("Pipeworks", "HopperExtra", 1,
                "Extra copies of every hopper roach in Pipeworks.");
            SteamDamageMult = c.Bind("Pipeworks", "SteamDamageMult", 2.5f, "Steam pipe damage multiplier.");

            // Habitation entries start here. The keyword entries in this section are stored as
            // single comma-separated strings, in the same form as the red roach names.
            CavityRoute = c.Bind("Habitation", "SecurityShaftNeedsBodyCavity", true,
                "The Security Shaft stays sealed until you beat the Body Cavity shortcut in this run. Beating it sends you back to the Habitation break room.");
            ServiceShaftKeywords = c.Bind("Habitation", "ServiceShaftLevelKeywords", "habitation_shaft_0,habitation_shaft_1,habitation_shaft_to,security",
                "Level names that count as the shaft behind the break-room gate (the game calls it Service Shaft). The break room (M3_Habitation_Shaft_Intro) never counts.");
            AmalgamKeywords = c.Bind("Habitation", "AmalgamatorKeywords", "amalgam",
                "Items/perks with these names are never given out (the Amalgamator).");
            RatKingSpeedMult = c.Bind("Habitation", "RatKingSpeedMult", 2.5f, "Rat King speed multiplier.");
            TeethSpeedMult = c.Bind("Habitation", "TeethSpeedMult", 1.8f, "Teeth speed multiplier.");
            TeethStaysUntilHidden = c.Bind("Habitation", "TeethStaysUntilHidden", true,
                "Teeth won't despawn until you are hidden.");
            HiddenVisibility = c.Bind("Habitation", "HiddenVisibility", 0.35f,
                "You count as hidden when the game's visibility value is below this.");
            VentThingSpeedMult = c.Bind("Habitation", "VentThingSpeedMult", 1.8f,
                "Vent thing hand speed and pull multiplier.");
            TurretDamageMult = c.Bind("Habitation", "TurretDamageMult", 2f, "Turret damage multiplier.");
            TurretDroneChance = c.Bind("Habitation", "TurretDroneChance", 0.5f,
                "Chance a drone spawns next to each turret.");

            // Abyss entries. The count and distance are used as given, with no clamping here.
            AbyssFaceCount = c.Bind("Abyss", "FaceCount", 5, "How many faces hunt you in the Abyss.");
            AbyssFallDeath = c.Bind("Abyss", "FallDeathMeters", 100f, "Falling this far in the Abyss kills you.");

            // Nest entries. MotherSeconds, MotherButtons and MotherRoomRadius feed the Mother
            // timer and the button tracking in Timers.
            NestBarnacleExtra = c.Bind("Nest", "BarnacleExtra", 2, "Extra copies of every barnacle in the Nest.");
            MotherSeconds = c.Bind("Nest", "MotherSeconds", 30f,
                "Seconds you get near the Mother before she kills you.");
            MotherButtons = c.Bind("Nest", "MotherSavedAfterButtons", 3,
                "Pressing this many different buttons in the Mother's room saves her and stops the timer.");
            MotherRoomRadius = c.Bind("Nest", "MotherRoomRadius", 80f,
                "Buttons within this many metres of the Mother count as hers.");
            NestWaterDps = c.Bind("Nest", "WaterPoisonPercentPerSecond", 8f,
                "Percent of max health lost per second while in Nest water.");
            NestLastSectionKeywords = c.Bind("Nest", "LastSectionKeywords", "mother",
                "Level/subregion names that count as the Nest's last section (the final subregion always counts).");
        }
    }
}
