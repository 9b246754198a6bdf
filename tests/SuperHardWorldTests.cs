/*
 * Checks SUPER HARD changes to the world by running command scripts through GameFolder and reading
 * counts and fields from the returned log. Tests declare prefabs first, select the mode, enter
 * zones and spawn things. They then rely on the order of the count and show lines in the log.
 * Because the regex reads take values in log order, adding or removing a count command shifts the
 * arrays the assertions compare. Timer settings are lowered with Edit after a one-frame Play, so
 * the following run reaches them within a few hundred frames.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static Tests.GameFolder;

namespace Tests
{
    /// <summary>SUPER HARD in the world: spawn luck, enemies, faces, items, Remains, the Mother, ticks, Teeth, the Mass and timed spawns.</summary>
    public class SuperHardWorldTests
    {
        const string SuperHardPicked = "gamemode Campaign hardmode \"Hard Mode\" survival \"Survival\"\nselect Campaign skmod_super\n";
        /// <summary>
        /// Shared step into a Habitation hall level that several tests use as their zone; being a
        /// property, it builds the script text again at each use.
        /// </summary>
        static string Hab => In("M3_Habitation", "Hall", "hab_01");
        /// <summary>
        /// Reads the value from the last "count name = n" line as an int, so a test that counts the
        /// same name twice gets the newer number. When no such line exists, the [^1] index throws.
        /// </summary>
        static int Count(string log, string name) => int.Parse(Regex.Matches(log, "count " + name + " = (\\d+)")[^1].Groups[1].Value);

        /// <summary>
        /// Both RandomCheck results are printed one after the other. The body cavity subregion must
        /// return true with the forced-rule message, while Plain_Sub returns false. The roach and
        /// turret chance objects are given chance 0, so their rules firing shows they override the
        /// configured chance. Thirty door spawns at 40% average 12, and the 3 to 27 range leaves
        /// room for random spread.
        /// </summary>
        [Fact]
        public void SpawnLuckForcesCavityRedRoachesTurretsAndRollsEngravedDoors()
        {
            using var game = new GameFolder();
            string log = game.Play("subregion Habitation_BodyCavity 0\nsubregion Plain_Sub 0\n" +
                "prefab denizen Denizen_EngravedDoor DEN_EngravedDoor\nprefab entity DoorSpawner UT_SpawnEntityByID\nset DoorSpawner idToSpawn Denizen_EngravedDoor\n" +
                "prefab denizen Denizen_Roach_Explosive DEN_BasicDenizen\nprefab entity RoachChance UT_SpawnChance\nset RoachChance onSuccess.persistentTargets.0 Denizen_Roach_Explosive\nset RoachChance spawnSettings.chance 0\n" +
                "prefab entity TurretChance UT_EventChance\nset TurretChance spawnSettings.chance 0\n" + SuperHardPicked + "run Campaign\n" + Hab +
                "call Habitation_BodyCavity.spawnSettings SpawnTable.SpawnSettings.RandomCheck\ncall Plain_Sub.spawnSettings SpawnTable.SpawnSettings.RandomCheck\n" +
                "spawn RoachChance 0 0 0 rs\ncall rs UT_SpawnChance.Check\nspawn TurretChance 0 0 0 tc\ncall tc UT_EventChance.Check\n" +
                "spawn DoorSpawner 0 0 0 ds\n" + string.Concat(Enumerable.Repeat("call ds UT_SpawnEntityByID.Spawn\n", 30)) + "count Denizen_EngravedDoor\n");
            Assert.Contains("'body cavity forced' on: subregion habitation_bodycavity", log);
            Assert.Contains("= true\n> call Plain_Sub.spawnSettings SpawnTable.SpawnSettings.RandomCheck\n= false", log);
            Assert.Contains("'red roach always' on: ut_spawnchance  roachchance(clone) hab_01 denizen_roach_explosive", log);
            Assert.Contains("'turrets always' on: ut_eventchance", log);
            Assert.Contains("'engraved door 40%'", log);
            Assert.InRange(Count(log, "Denizen_EngravedDoor"), 3, 27);
        }

        /// <summary>
        /// In the Silos each bloodbug and sturge becomes 2, and two 30-frame waits keep it at 2, so
        /// copies are not copied again. In the Pipeworks the barnacle and hopper become 2 while the
        /// new bloodbug stays single, giving 2 + 1 = 3. A Nest barnacle adds 3 to the earlier 2 for
        /// 5. Three Habitation turrets become 9, and one red roach ends as 4. Drones follow seed 3
        /// and may number 1 to 3. The boss speeds are checked on the shown rat, teeth and vent
        /// thing.
        /// </summary>
        [Fact]
        public void EnemiesGetFasterAndCopiedByZoneAndCopiesAreNotCopiedAgain()
        {
            using var game = new GameFolder();
            string log = game.Play("prefab denizen Denizen_RatKing DEN_RatKing\nprefab denizen Denizen_Teeth DEN_Teeth\nprefab denizen Denizen_VentThing DEN_VentThing\n" +
                "prefab denizen Denizen_Bloodbug DEN_Bloodbug\nprefab denizen Denizen_Sturge DEN_BasicFlier\nprefab denizen Denizen_Barnacle DEN_Barnacle\n" +
                "prefab denizen Denizen_Hopper DEN_Hopper\nprefab denizen Denizen_Turret DEN_Turret\nprefab denizen Denizen_Roach_Explosive DEN_BasicDenizen\n" +
                "prefab denizen Denizen_Drone DEN_Drone\n" + SuperHardPicked + "run Campaign\n" +
                In("M1_Silos", "Entrance", "silo_01") + "spawn Denizen_Bloodbug 5 0 5\nspawn Denizen_Sturge 5 0 -5\nframes 30\nframes 30\ncount Denizen_Bloodbug\ncount Denizen_Sturge\n" +
                In("M2_Pipeworks", "Pipes", "pipe_01") + "spawn Denizen_Barnacle 5 0 5\nspawn Denizen_Hopper 5 0 -5\nspawn Denizen_Bloodbug 9 0 9\nframes 30\ncount Denizen_Barnacle\ncount Denizen_Hopper\ncount Denizen_Bloodbug\n" +
                In("The_Nest", "Pools", "pool_01") + "spawn Denizen_Barnacle 5 0 5\nframes 30\ncount Denizen_Barnacle\n" +
                Hab + "spawn Denizen_RatKing 8 0 0 rat\nspawn Denizen_Teeth 8 0 8 teeth\nspawn Denizen_VentThing 8 0 -8 vent\n" +
                "seed 3\nspawn Denizen_Turret -8 0 0\nspawn Denizen_Turret -20 0 0\nspawn Denizen_Turret -30 0 0\nspawn Denizen_Roach_Explosive -8 0 -8\nframes 30\n" +
                "count Denizen_Turret\ncount Denizen_Roach_Explosive\ncount Denizen_Drone\nshow rat\nshow teeth\nshow vent\n");
            string[] counts = Regex.Matches(log, @"count \w+ = (\d+)").Select(m => m.Groups[1].Value).ToArray();
            // Only the first eight counts are fixed; the ninth, the drone count, is random and
            // checked as a range below.
            Assert.Equal(new[] { "2", "2", "2", "2", "3", "5", "9", "4" }, counts.Take(8));
            Assert.InRange(Count(log, "Denizen_Drone"), 1, 3);
            Assert.Contains("rat.DEN_RatKing.speed = 10", log);
            Assert.Contains("teeth.DEN_Teeth.baseSpeed = 5.4\nteeth.DEN_Teeth.chargeSpeed = 14.4\nteeth.DEN_Teeth.walkSpeed = 3.6\nteeth.DEN_Teeth.jumpSpeed = 10.8", log);
            Assert.Contains("vent.DEN_VentThing.handSpeed = 5.4\nvent.DEN_VentThing.pullForce = 9", log);
        }

        [Fact]
        public void AbyssFacesAreToppedUpWithinTheirCap()
        {
            // One face spawned in an Abyss level must be topped up to 5 after 100 frames. Each
            // Kill round then removes faces and gives the rule 400 frames to refill.
            using var game = new GameFolder();
            // Builds a step that destroys n faces by their clone name, waits 400 frames and then
            // counts the faces left.
            string Kill(int n) => string.Concat(Enumerable.Repeat("call - UnityEngine.Object.Destroy \"Denizen_Face(Clone)\"\n", n)) + "frames 400\ncount Denizen_Face\n";
            string log = game.Play("prefab denizen Denizen_Face DEN_Face\n" + SuperHardPicked + "run Campaign\n" + In("Abyss", "Deep", "abyss_01") +
                "spawn Denizen_Face 0 10 0 face\nframes 100\ncount Denizen_Face\n" + Kill(4) + Kill(4) + Kill(2));
            // Copies per visit stop at twice AbyssFaceCount 5: 4, 4, then 2 of the 4 wanted, then none.
            Assert.Equal(new[] { "5", "5", "3", "1" }, Values(log, @"count Denizen_Face = (\d+)"));
            Assert.Contains("Abyss: faces topped up to 5", log);
        }

        /// <summary>
        /// In Habitation the Flare_T2 and the gold artifact stay, giving 1 and 1. In the Silos the
        /// amalgamator is gone, the only Flare_T2 is gone and one Flare_T1 exists. One plain Rebar
        /// exists although only a RebarRope was spawned. Both vendors must then sell Flare_T1
        /// instead of Flare_T2. In the Abyss the newly spawned artifact is removed, so the artifact
        /// count stays 1 with only the earlier one left.
        /// </summary>
        [Fact]
        public void WorldItemsAndVendorsFollowTheZone()
        {
            using var game = new GameFolder();
            string log = game.Play("prefab item Item_Amalgamator\nprefab item Item_Artifact_Gold\nprefab item Item_Flare_T2\nprefab item Item_Flare_T1\n" +
                "prefab item Item_RebarRope\nprefab item Item_Rebar\nprefab entity DiskVendor ENV_Vendor_Disk\nset DiskVendor purchaseObject Item_Flare_T2\n" +
                "prefab entity Vending ENV_VendingMachine\nset Vending purchaseList.0.itemObject Item_Flare_T2\n" + SuperHardPicked + "run Campaign\n" +
                Hab + "spawn Item_Flare_T2 2 0 0\nspawn Item_Artifact_Gold 2 0 2\nframes 60\ncount Item_Flare_T2\ncount Item_Artifact_Gold\n" +
                In("M1_Silos", "Entrance", "silo_01") + "spawn Item_Amalgamator 3 0 0\nspawn Item_RebarRope 5 0 0\nspawn DiskVendor 6 0 0 disk\nspawn Vending 7 0 0 vend\nframes 60\n" +
                "count Item_Amalgamator\ncount Item_Flare_T2\ncount Item_Flare_T1\ncount Item_Rebar\nshow disk\nshow vend\n" +
                In("Abyss", "Deep", "abyss_01") + "spawn Item_Artifact_Gold 2 0 4\nframes 60\ncount Item_Artifact_Gold\n");
            string[] counts = Regex.Matches(log, @"count \w+ = (\d+)").Select(m => m.Groups[1].Value).ToArray();
            Assert.Equal(new[] { "1", "1", "0", "0", "1", "1", "1" }, counts);
            Assert.Contains("Abyss: removed artifact Item_Artifact_Gold", log);
            Assert.Contains("disk.ENV_Vendor_Disk.purchaseObject = Item_Flare_T1", log);
            Assert.Contains("purchaseList = [{itemObject=Item_Flare_T1", log);
        }

        /// <summary>
        /// With RemainsIntervalSeconds at 5, the first 300 frames give one Remains. The next 300
        /// frames are paused and add none, and 300 unpaused frames bring the count to 2. The spawn
        /// height must be 0.10, and the spot must lie between 14 and 26 units from the origin on
        /// the ground plane, measured as the square root of x² + z².
        /// </summary>
        [Fact]
        public void RemainsComeOnTheirTimerOnlyWhilePlaying()
        {
            using var game = new GameFolder();
            game.Play("frames 1\n");
            game.Edit("com.wkmods.superhardknuckle", "RemainsIntervalSeconds", "5");
            string log = game.Play("prefab denizen Denizen_Remains DEN_Remains_Active\n" + SuperHardPicked + "run Campaign\nframes 300\ncount Denizen_Remains\n" +
                "set game isPaused true\nframes 300\ncount Denizen_Remains\nset game isPaused false\nframes 300\ncount Denizen_Remains\n");
            Assert.Equal(new[] { "1", "1", "2" }, Regex.Matches(log, @"count Denizen_Remains = (\d+)").Select(m => m.Groups[1].Value));
            Assert.Matches(@"Remains spawned at \((-?\d+\.\d+), 0\.10", log);
            // The second run destroys the Floor and spawns a new box floor later. No Remains exist
            // 10 frames after that, but one does 5 frames further on, so a spawn that first found
            // no ground still happens once the new floor exists.
            string retry = game.Play("prefab denizen Denizen_Remains DEN_Remains_Active\nprefab entity NewFloor BoxCollider\nset NewFloor size 100,1,100\nset NewFloor center 0,-0.5,0\n" +
                SuperHardPicked + "run Campaign\ncall - UnityEngine.Object.Destroy Floor\nframes 6 1\nspawn NewFloor 0 0 0\nframes 10 1\ncount Denizen_Remains\nframes 5 1\ncount Denizen_Remains\n");
            Assert.Equal(new[] { "0", "1" }, Regex.Matches(retry, @"count Denizen_Remains = (\d+)").Select(m => m.Groups[1].Value));
            var m = Regex.Match(log, @"Remains spawned at \((-?[\d.]+), [\d.]+, (-?[\d.]+)\)");
            float x = float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), z = float.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
            Assert.InRange(System.MathF.Sqrt(x * x + z * z), 14f, 26f);
        }

        /// <summary>
        /// MotherSeconds is set to 2. Standing still lets the gui show the countdown and lets the
        /// timer kill with the mother death type. In the saved run, two presses on b1, one on b2
        /// and holding the hold button b3 must reach the saved state. Moving 50 units back from the
        /// Mother, which was spawned at z 30, must end the threat without the player dying.
        /// </summary>
        [Fact]
        public void MotherCountsDownKillsOrIsSavedByButtons()
        {
            using var game = new GameFolder();
            game.Play("frames 1\n");
            game.Edit("com.wkmods.superhardknuckle", "MotherSeconds", "2");
            const string mother = "prefab denizen Denizen_Mother DEN_Mother\nprefab entity Button CL_Button\nprefab entity HoldButton CL_HoldButton\n";
            string killed = game.Play(mother + SuperHardPicked + "run Campaign\n" + In("The_Nest", "Mother_Room", "mother_01") + "spawn Denizen_Mother 0 0 30\nframes 20\ngui\nframes 150\nshow player\n");
            Assert.Contains("gui: MOTHER: 2s", killed);
            Assert.Contains("Mother timer ran out.", killed);
            Assert.Contains("ENT_Player.deathType = mother", killed);
            string saved = game.Play(mother + SuperHardPicked + "run Campaign\n" + In("The_Nest", "Mother_Room", "mother_01") + "spawn Denizen_Mother 0 0 30\nframes 10\n" +
                "spawn Button 0 0 40 b1\nspawn Button 0 0 45 b2\nspawn HoldButton 0 0 50 b3\ncall b1 CL_Button.Interact\ncall b1 CL_Button.Interact\ncall b2 CL_Button.Interact\nset b3 holding true\nframes 60\ngui\nframes 150\nshow player\n");
            Assert.Contains("(2/3)", saved);
            Assert.Contains("gui: SHE IS SAVED", saved);
            Assert.Contains("ENT_Player.dead = false", saved);
            string far = game.Play(mother + SuperHardPicked + "run Campaign\n" + In("The_Nest", "Mother_Room", "mother_01") + "spawn Denizen_Mother 0 0 30\nframes 10\nmove player 0 0 -50\nframes 150\nshow player\n");
            Assert.Contains("Made it past the Mother.", far);
            Assert.Contains("ENT_Player.dead = false", far);
        }

        /// <summary>
        /// While attached in the Silos, the tick ignores 50 damage, and the damage call prints
        /// false. A Detach call and a Kill follow, yet the tick is still alive and attached at the
        /// first show. After 800 frames it has let go. Then 10 damage in the Silos returns true,
        /// but the same 10 in the Nest pools returns false, which ends the log.
        /// </summary>
        [Fact]
        public void LatchedTickHoldsOnUntilFullAndTakesNoDamageInTheNest()
        {
            using var game = new GameFolder();
            string log = game.Play("prefab denizen Denizen_Hopper_Tick DEN_Hopper_Tick\n" + SuperHardPicked + "run Campaign\n" + In("M1_Silos", "Entrance", "silo_01") +
                "spawn Denizen_Hopper_Tick 1 0 1 tick\ncall tick DEN_Hopper_Tick.Attach player\ndamage tick 50\ncall tick DEN_Hopper_Tick.Detach\ncall tick GameEntity.Kill x null\nshow tick\n" +
                "frames 800\nshow tick\ndamage tick 10\n" + In("The_Nest", "Pools", "pool_01") + "damage tick 10\n");
            string first = log.Substring(log.IndexOf("> show tick"));
            Assert.Contains("= false", log.Substring(log.IndexOf("> damage tick 50")));
            Assert.Contains("tick.DEN_Hopper_Tick.dead = false", first);
            Assert.Contains("tick.DEN_Hopper_Tick.isAttached = true", first);
            Assert.Contains("tick.DEN_Hopper_Tick.isAttached = false", log.Substring(log.LastIndexOf("> show tick")));
            Assert.Contains("> damage tick 10\n= true", log);
            Assert.EndsWith("= false", log.Trim());
        }

        /// <summary>
        /// Despawn is refused and logged while the player is visible, so one Teeth remains. After
        /// visibility is set to 0.2, the same call removes it.
        /// </summary>
        [Fact]
        public void TeethStaysUntilThePlayerIsHidden()
        {
            using var game = new GameFolder();
            string log = game.Play("prefab denizen Denizen_Teeth DEN_Teeth\n" + SuperHardPicked + "run Campaign\n" + Hab +
                "spawn Denizen_Teeth 5 0 5 teeth\ncall teeth DEN_Teeth.Despawn\ncount Denizen_Teeth\nset player visibility 0.2\ncall teeth DEN_Teeth.Despawn\ncount Denizen_Teeth\n");
            Assert.Contains("Teeth tried to leave but you're not hidden", log);
            Assert.Equal(new[] { "1", "0" }, Regex.Matches(log, @"count Denizen_Teeth = (\d)").Select(m => m.Groups[1].Value));
        }

        /// <summary>
        /// speedMultiplier is read in log order: 1.6 in Habitation, 0.96 in the Silos, 1.6 in the
        /// Nest pools and 1 in the Mother room. After Mother_Room massSpeedMult is set to 0.5, the
        /// shown multiplier becomes 2, so 2 x 0.5 keeps the net speed at 1 in the Nest's last
        /// section.
        /// </summary>
        [Fact]
        public void MassSpeedByZoneWithANetOneInTheNestsLastSection()
        {
            using var game = new GameFolder();
            string log = game.Play(SuperHardPicked + "run Campaign\n" + Hab + "show mass\n" + In("M1_Silos", "Entrance", "silo_01") + "show mass\n" +
                In("The_Nest", "Pools", "pools_01") + "show mass\n" + In("The_Nest", "Mother_Room", "mother_01") + "show mass\n" +
                "set Mother_Room massSpeedMult 0.5\nframes 30\nshow mass\n");
            Assert.Equal(new[] { "1.6", "0.96", "1.6", "1", "2" }, Regex.Matches(log, @"speedMultiplier = ([\d.]+)").Select(m => m.Groups[1].Value));
        }

        /// <summary>
        /// Spawn timers are cut to 1 second, and the caps to 3 roaches and 2 sturges. After 500
        /// frames in the Silos the counts sit at the caps. After a safe area and 230 more frames,
        /// the roaches are still 3. The absence of "+3 red roach" and "+1 sturge" lines shows that
        /// the zone copy rules never added to these timed spawns.
        /// </summary>
        [Fact]
        public void TimedRedRoachesAndSilosSturgesRespectTheirCapsAndGetNoCopies()
        {
            using var game = new GameFolder();
            game.Play("frames 1\n");
            game.Edit("com.wkmods.superhardknuckle", "RedRoachSpawnSeconds", "1");
            game.Edit("com.wkmods.superhardknuckle", "RedRoachMaxAlive", "3");
            game.Edit("com.wkmods.superhardknuckle", "SturgeEverySeconds", "1");
            game.Edit("com.wkmods.superhardknuckle", "SturgeMaxAlive", "2");
            string log = game.Play("prefab denizen Denizen_Roach_Explosive DEN_BasicDenizen\nprefab denizen Denizen_Sturge DEN_BasicFlier\n" + SuperHardPicked + "run Campaign\n" +
                In("M1_Silos", "Entrance", "silo_01") + "frames 500\ncount Denizen_Roach_Explosive\ncount Denizen_Sturge\n" +
                "area M1_Silos Break silo_safe safe\nframes 30\nframes 200\ncount Denizen_Roach_Explosive\n");
            Assert.Equal(new[] { "3", "2", "3" }, Regex.Matches(log, @"count \w+ = (\d+)").Select(m => m.Groups[1].Value));
            Assert.DoesNotContain("+3 red roach", log);
            Assert.DoesNotContain("+1 sturge", log);
        }
    }
}
