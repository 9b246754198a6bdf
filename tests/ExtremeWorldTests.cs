/*
 * The same scripted sessions as the run tests, aimed at what EXTREME changes in the world around
 * the player. These tests cover enemy stats and extra copies, hazard timings and speeds, item and
 * vendor prices, forced or blocked spawns, reactions to camping and kills, and turret drones.
 * Several tests fix the random seed or count many spawns so that chance-based rules give stable or
 * bounded totals. Each check looks for an exact printed field or counts a log line that must
 * appear a set number of times.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static Tests.GameFolder;

namespace Tests
{
    /// <summary>EXTREME in the world: enemy tuning, hazards, items and vendors, pressure and drones.</summary>
    public class ExtremeWorldTests
    {
        /// <summary>
        /// Same run start as in the run tests: Campaign with hard mode and survival, skmod_extreme
        /// picked.
        /// </summary>
        const string Run = "gamemode Campaign hardmode \"Hard Mode\" survival \"Survival\"\nselect Campaign skmod_extreme\nrun Campaign\n";

        [Fact]
        public void EnemiesAreTunedOnceByFamilyWithZoneBonusAndCopies()
        {
            using var game = new GameFolder();
            // Each prefab stands for one enemy family, and extra component names are attached so
            // their fields can be printed too.
            string log = game.Play("prefab denizen Denizen_Hopper DEN_Hopper\nprefab denizen Denizen_Gasbag DEN_Gasbag UT_Explosion\n" +
                "prefab denizen Denizen_Bloodbug_Swarm DEN_BasicDenizen_Flier_Swarm\nprefab denizen Denizen_Barnacle_Zombie_Security DEN_Barnacle_Zombie ENT_Hitbox\n" +
                "prefab denizen Denizen_Roach DEN_Roach\nprefab denizen Denizen_Weird DEN_BasicDenizen AstarAgent\nprefab denizen Denizen_Turret DEN_Turret\n" + Run +
                In("M3_Habitation", "Hall", "hab_01") + "spawn Denizen_Hopper 5 0 5 hopper\nspawn Denizen_Gasbag 5 0 -5 gas\nspawn Denizen_Bloodbug_Swarm 9 0 -5 swarm\n" +
                "spawn Denizen_Barnacle_Zombie_Security 9 0 9 zombie\nspawn Denizen_Roach 20 0 0 roach\nspawn Denizen_Weird 25 0 0 weird\nspawn Denizen_Turret -20 0 0 turret\n" +
                "frames 30\nframes 30\ncount Denizen_Hopper\nshow hopper\nshow gas\nshow swarm\nshow zombie\nshow roach\nshow weird\nshow turret\n");
            // One hopper spawned plus two extra copies gives 3.
            Assert.Contains("count Denizen_Hopper = 3", log);
            Assert.Contains("hopper.DEN_Hopper.speed = 7.68", log);
            Assert.Contains("hopper.DEN_Hopper.sightDistance = 40", log);
            Assert.Contains("hopper.DEN_Hopper.attackCooldown = 0.5", log);
            Assert.Contains("gas.DEN_Gasbag.explodeDamage = 90", log);
            Assert.Contains("gas.UT_Explosion.maxDistance = 10\ngas.UT_Explosion.damageMult = 3", log);
            Assert.Contains("swarm.DEN_BasicDenizen_Flier_Swarm.swarmCount = 12", log);
            Assert.Contains("zombie.DEN_Barnacle_Zombie.maxHealth = 150", log);
            // The zombie's hitbox gets the same 150 max health as the denizen itself.
            Assert.Contains("zombie.ENT_Hitbox.maxHealth = 150", log);
            // The trailing newline makes this an exact match, so a value that merely starts with 4
            // fails.
            Assert.Contains("roach.DEN_Roach.speed = 4\n", log);
            Assert.Contains("weird.DEN_BasicDenizen.viewRadius = 26.25", log);
            Assert.Contains("weird.AstarAgent.maxSpeed = 6\nweird.AstarAgent.maxAcceleration = 12", log);
            Assert.Contains("turret.DEN_Turret.damage = 10\n", log);
            Assert.Contains("turret.DEN_Turret.shootDelay = 0.25", log);
            Assert.Single(Regex.Matches(log, "Tuned hopper roach"));
        }

        [Fact]
        public void RuleOrderCopyCapAndCopiesTunedOnlyOnce()
        {
            using var game = new GameFolder();
            // A spitter swarm, a barnacle zombie and 25 Spriders in the Nest's Pools test which
            // rule wins when a name fits several families, and the per-area limit on copies.
            string log = game.Play("prefab denizen Denizen_Bloodbug_Spitter_Swarm DEN_Bloodbug\nprefab denizen Barnacle_Zombie DEN_BasicDenizen\n" +
                "prefab denizen Denizen_Sprider DEN_BasicDenizen\n" + Run + In("The_Nest", "Pools", "pool_01") +
                "spawn Denizen_Bloodbug_Spitter_Swarm 5 0 5\nspawn Barnacle_Zombie 5 0 -5\n" +
                string.Concat(Enumerable.Range(0, 25).Select(i => "spawn Denizen_Sprider " + (i * 2) + " 0 20\n")) + "frames 30\nframes 30\nframes 30\ncount Denizen_Sprider\n");
            // The spitter rule wins over the swarm rule.
            Assert.Contains("Tuned spitter bloodbug", log);
            Assert.DoesNotContain("Tuned swarm bloodbug", log);
            // The zombie rule wins over the plain barnacle rule.
            Assert.Contains("Tuned barnacle zombie", log);
            Assert.DoesNotContain("Tuned barnacle (", log);
            Assert.Contains("Extra-copy cap reached for this area (90).", log);
            // All "+N" copy lines add up to exactly the cap of 90.
            Assert.Equal(90, Values(log, @"\+(\d+) (?:spitter bloodbug|barnacle zombie|Sprider) ").Sum(int.Parse));
            // 109 is the 25 spawned plus 84 copies, so the spitter and the zombie took the other 6
            // copies. The copies themselves made no further copies.
            Assert.Contains("count Denizen_Sprider = 109", log);
        }

        [Fact]
        public void WorldHazardsAreTunedOnceByZone()
        {
            using var game = new GameFolder();
            // Each prefab carries the component whose timing or speed the zone tunes.
            // Platform_Mover's first path point gets a waitTime of 2 so that its change can be
            // seen.
            string log = game.Play("prefab entity Handhold_Breakable CL_Handhold_Breakable\nprefab entity Handhold_Timed CL_Handhold HandholdModule_Timer\n" +
                "prefab entity Platform_Mover UT_PathMover\nset Platform_Mover pathPoints.0.waitTime 2\nprefab entity Elevator_Mover UT_PathMover\n" +
                "prefab entity Crusher_Timer UT_Timer\nprefab entity Steam_Random UT_RandomTimer\nprefab entity Steam_Fire UT_Fire\nprefab entity Barrel_Explosion UT_Explosion\n" +
                "prefab entity Force_Zone UT_ForceZone\nprefab entity Fan_Spin UT_Spin\nprefab entity Lift_Platform UT_Platform\nprefab entity Move_Platform UT_Platform\nprefab entity Laser_Wall DEN_Deathwall\n" + Run +
                In("M1_Silos", "Entrance", "silo_01") + "spawn Handhold_Breakable 1 0 0 hb\nspawn Handhold_Timed 1 0 1 ht\nspawn Platform_Mover 2 0 0 pm\nspawn Elevator_Mover 3 0 0 em\n" +
                "spawn Crusher_Timer 4 0 0 ct\nspawn Barrel_Explosion 5 0 0 be\nspawn Force_Zone 6 0 0 fz\nspawn Fan_Spin 7 0 0 fs\nspawn Move_Platform 8 0 0 mp\nspawn Lift_Platform 9 0 0 lp\n" +
                "frames 100\nframes 100\n" + In("M2_Pipeworks", "Pipes", "pipe_01") + "spawn Steam_Random 1 0 0 sr\nspawn Steam_Fire 2 0 0 sf\nframes 100\n" +
                In("M3_Habitation", "Delta_Security", "delta_01") + "spawn Laser_Wall 1 0 0 lw\nframes 100\n" +
                "show hb\nshow ht\nshow pm\nshow em\nshow ct\nshow be\nshow fz\nshow fs\nshow mp\nshow lp\nshow sr\nshow sf\nshow lw\n");
            // waitTime=1 is the 2 set on Platform_Mover, halved. The entries ending in a newline
            // must match the whole value.
            foreach (string line in new[] { "hb.CL_Handhold_Breakable.maxHoldTime = 1.5", "ht.HandholdModule_Timer.timer = 2", "pm.UT_PathMover.speed = 3",
                "pm.UT_PathMover.startWait = 0.5", "waitTime=1}", "em.UT_PathMover.speed = 2\n", "ct.UT_Timer.time = 1.5", "ct.UT_Timer.startDelay = 0.5",
                "be.UT_Explosion.maxDistance = 10", "fz.UT_ForceZone.forceMult = 1.75", "fs.UT_Spin.rotate = 90", "mp.UT_Platform.moveSpeed = 3",
                "lp.UT_Platform.moveSpeed = 2\n", "sr.UT_RandomTimer.randomMin = 1\nsr.UT_RandomTimer.randomMax = 2", "sf.UT_Fire.fireTime = 4", "lw.DEN_Deathwall.speed = 4\n" })
                Assert.Contains(line, log);
        }

        [Fact]
        public void PickupsVendorsAndSpawnDecisions()
        {
            using var game = new GameFolder();
            // The cavity subregion is given chance 1. The vending machine's five prices are set to
            // 5 to 9, the hazard spawner gets chance 0, and two spawners get items by ID.
            string log = game.Play("subregion Habitation_BodyCavity 1\nprefab item Item_Revive_Syringe\nprefab item Item_Flare\nprefab item Item_Keycard\n" +
                "prefab entity DiskVendor ENV_Vendor_Disk\nprefab entity EventVendor ENV_Vendor_Event\nprefab entity Vending ENV_VendingMachine\n" +
                string.Concat(Enumerable.Range(0, 5).Select(i => "set Vending purchaseList." + i + ".price " + (5 + i) + "\n")) +
                "prefab entity HazardSpawner UT_SpawnChance\nset HazardSpawner spawnSettings.chance 0\n" +
                "prefab entity FlareSpawner UT_SpawnEntityByID\nset FlareSpawner idToSpawn Item_Flare\nprefab entity KeySpawner UT_SpawnEntityByID\nset KeySpawner idToSpawn Item_Keycard\n" + Run +
                In("M3_Habitation", "Hall", "hab_01") + "call Habitation_BodyCavity.spawnSettings SpawnTable.SpawnSettings.RandomCheck\n" +
                "spawn Item_Revive_Syringe 1 0 0\nspawn DiskVendor 2 0 0 dv\nspawn EventVendor 3 0 0 ev\nspawn Vending 4 0 0 vm\nframes 100\nframes 100\n" +
                "call vm ENV_VendingMachine.GenerateOptions\ncall vm ENV_VendingMachine.GenerateOptions\ncount Item_Revive_Syringe\nshow dv\nshow ev\nshow vm\n" +
                In("Abyss", "Deadman_Deck", "deck_01") + "spawn HazardSpawner 3 0 3 hz\ncall hz UT_SpawnChance.Check\n" +
                "spawn FlareSpawner 30 0 30 fl\nframes 1\n" + string.Concat(Enumerable.Repeat("call fl UT_SpawnEntityByID.Spawn\n", 40)) +
                "spawn KeySpawner 30 0 35 ks\nframes 1\n" + string.Concat(Enumerable.Repeat("call ks UT_SpawnEntityByID.Spawn\n", 10)) + "count Item_Flare\ncount Item_Keycard\n");
            // The subregion's own RandomCheck is turned into a logged shortcut refusal.
            Assert.Contains("Shortcut disabled: subregion habitation_bodycavity", log);
            // The syringe spawned in the Hall is removed by the time of the count.
            Assert.Contains("count Item_Revive_Syringe = 0", log);
            Assert.Contains("dv.ENV_Vendor_Disk.cost = 30", log);
            Assert.Contains("ev.ENV_Vendor_Event.cost = 30", log);
            // Prices 5 and 6 become 15 and 18, which is x3.
            Assert.Contains("purchaseList = [{itemObject=null, price=15}, {itemObject=null, price=18}", log);
            // Only output after the show vm command is searched: two of the options stay available
            // after GenerateOptions is called twice.
            Assert.Equal(2, Regex.Matches(log.Substring(log.IndexOf("> show vm")), "available=true").Count);
            // On Deadman_Deck the zero-chance spawner is forced to spawn anyway.
            Assert.Contains("Spawn forced on: ut_spawnchance", log);
            // Forty spawn calls must give between 4 and 26 flares, so some flare spawns are
            // dropped at random.
            Assert.InRange(int.Parse(Values(log, @"count Item_Flare = (\d+)")[0]), 4, 26);
            // Ten keycard calls leave 11 keycards, so no keycard spawn is dropped.
            Assert.Contains("count Item_Keycard = 11", log);
        }

        [Fact]
        public void CampingCallsHostilesAmbushesAndEngravedDoorsSendAWave()
        {
            using var game = new GameFolder();
            // Seed 1 fixes the random rolls. A Thing stands 30 m away and another 100 m away while
            // the player waits 31 seconds. An engraved door then appears near the player in the
            // Entrance, and one more in a safe room.
            string log = game.Play("seed 1\nprefab denizen Denizen_Thing DEN_BasicDenizen\nprefab denizen Denizen_EngravedDoor DEN_EngravedDoor\n" + Run +
                In("M1_Silos", "Entrance", "silo_01") + "spawn Denizen_Thing 30 0 0 thing\nspawn Denizen_Thing 100 0 0 far\nframes 31 1\nshow thing\nshow far\n" +
                "frames 100 1\nspawn Denizen_EngravedDoor 60 0 60 door\nframes 10\nmove player 58 0 60\nframes 300\n" +
                In("M1_Silos", "Safe_Room", "safe_01") + "move player 0 0 0\nspawn Denizen_EngravedDoor 2 0 0\nframes 10\nframes 300\n");
            // Only the Thing within range answers the camping call, as the target checks below
            // show.
            Assert.Contains("Camping for 30 s: 1 enemies come to investigate.", log);
            Assert.Contains("thing.DEN_BasicDenizen.target = Player", log);
            Assert.Contains("far.DEN_BasicDenizen.target = null", log);
            Assert.Contains("Camping ambush: Denizen_Thing(Clone)", log);
            // Both doors send a wave, including the one in the safe room.
            Assert.Equal(2, Regex.Matches(log, "Engraved Door wave: ").Count);
        }

        [Fact]
        public void KillsInTheirZonesBringReactions()
        {
            using var game = new GameFolder();
            // Six Spriders in the Pools with s0 hit twice, eight barnacles in the Pipes with seed
            // 7, and ten bloodbugs in the Silos each killed once.
            string log = game.Play("prefab denizen Denizen_Sprider DEN_BasicDenizen\nprefab denizen Denizen_Barnacle DEN_Barnacle\nprefab denizen Denizen_Bloodbug DEN_Bloodbug\n" + Run +
                In("The_Nest", "Pools", "pool_01") + string.Concat(Enumerable.Range(0, 6).Select(i => "spawn Denizen_Sprider " + (10 + i) + " 0 10 s" + i + "\n")) +
                "frames 30\ndamage s0 1000\ndamage s0 1000\n" +
                In("M2_Pipeworks", "Pipes", "pipe_01") + "seed 7\n" + string.Concat(Enumerable.Range(0, 8).Select(i => "spawn Denizen_Barnacle " + (i * 2) + " 0 -10 b" + i + "\n")) +
                "frames 30\n" + string.Concat(Enumerable.Range(0, 8).Select(i => "damage b" + i + " 1000\n")) +
                In("M1_Silos", "Entrance", "silo_01") + string.Concat(Enumerable.Range(0, 10).Select(i => "spawn Denizen_Bloodbug " + (i * 2) + " 0 30 g" + i + "\n")) +
                "frames 30\n" + string.Concat(Enumerable.Range(0, 10).Select(i => "damage g" + i + " 1000\n")));
            // The second hit on the dead s0 raises no second alert. Four of the five Spriders left
            // are alerted.
            Assert.Single(Regex.Matches(log, "Sprider killed: 4 Spriders alerted."));
            Assert.Contains("nearby barnacles lash out.", log);
            Assert.Contains("Bloodbug death attracts another", log);
        }

        [Fact]
        public void AboutHalfOfTheHabitationTurretsGetASecondDrone()
        {
            using var game = new GameFolder();
            // Thirty turrets in the Habitation Hall, 10 units apart, with two batches of 30 frames
            // before counting drones.
            string log = game.Play("prefab denizen Denizen_Turret DEN_Turret\nprefab denizen Denizen_Drone DEN_Drone\n" + Run + In("M3_Habitation", "Hall", "hab_01") +
                string.Concat(Enumerable.Range(0, 30).Select(i => "spawn Denizen_Turret " + (i * 10) + " 0 50\n")) + "frames 30\nframes 30\ncount Denizen_Drone\n");
            // Twelve of thirty turrets get a second drone.
            Assert.Equal(12, Regex.Matches(log, "Second drone next to turret").Count);
            // 20 drones are the 12 second drones plus 8.
            Assert.Contains("count Denizen_Drone = 20", log);   // and SUPER HARD's 8 a visit
        }
    }
}
