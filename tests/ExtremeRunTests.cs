/*
 * Each test drives one scripted play session of the game with EXTREME picked and checks the log it
 * returns. A GameFolder is created per test and disposed at the end. Its Play method runs
 * newline-separated commands that declare prefabs, spawn, damage, move, advance frames and print
 * state. The helpers In and Values come from GameFolder. Most checks compare printed fields or
 * counted log lines against numbers the mode is expected to produce, so a changed tuning value
 * shows up here as a mismatched string.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static Tests.GameFolder;

namespace Tests
{
    /// <summary>EXTREME in a run: the player, the Mass, the timers, the Hunter, striders and the HUD.</summary>
    public class ExtremeRunTests
    {
        /// <summary>
        /// Declares Campaign with hard mode and survival as its settings, picks skmod_extreme and
        /// starts the run; every test here prefixes its script with it.
        /// </summary>
        const string Run = "gamemode Campaign hardmode \"Hard Mode\" survival \"Survival\"\nselect Campaign skmod_extreme\nrun Campaign\n";

        [Fact]
        public void PlayerHasHeavierGravityHalfHealthAndLethalLandings()
        {
            using var game = new GameFolder();
            // A reusable landing: health 50, falling, a 26 m fall distance and a direct
            // FallingDamage call. It is replayed under hanging, swimming, a fall-damage grace time
            // and revival to show that each of these spares the player.
            const string land = "set player health 50\nset player falling true\nset player curFallDistance 26\ncall player ENT_Player.FallingDamage\n";
            string log = game.Play(Run + In("M3_Habitation", "Hall", "hab_01") + "frames 100\nshow player\nset player maxHealth 120\nframes 2\nshow player\n" +
                "set player hands.0.hanging true\n" + land + "set player hands.0.hanging false\nset player swimming true\n" + land + "set player swimming false\n" +
                "set player ignoreFallDamageTime 5\n" + land + "set player ignoreFallDamageTime 0\nset game reviving true\n" + land + "set game reviving false\nshow player\n" +
                In("Abyss", "Deep", "abyss_01") + "set player falling true\nset player curFallDistance 30\ncall player ENT_Player.FallingDamage\nshow player\n" + In("M3_Habitation", "Hall", "hab_01") + land + "show player\n");
            // The gravity message must appear once, even though the player is inspected five times
            // and its maxHealth is set again.
            Assert.Single(Regex.Matches(log, "Gravity x"));
            // 14.715 is 9.81 × 1.5, so gravity keeps the x1.5 factor on every inspection.
            Assert.Equal(new[] { "14.715", "14.715", "14.715", "14.715", "14.715" }, Values(log, @"ENT_Player.gravity = ([\d.]+)"));
            // After maxHealth is set to 120, two frames later it reads 60, so a raised value is
            // halved again rather than kept.
            Assert.Equal(new[] { "50", "60", "60", "60", "60" }, Values(log, @"ENT_Player.maxHealth = ([\d.]+)"));
            // Only the fifth reading is dead: the hanging, swimming, grace-time and reviving
            // landings, and the 30 m Abyss fall, all leave the player alive; the last plain
            // landing in the Hall kills.
            Assert.Equal(new[] { "false", "false", "false", "false", "true" }, Values(log, @"ENT_Player.dead = (\w+)"));
            // 26 m is over the 25 m limit, so the first plain landing is lethal.
            Assert.Contains("Fell 26.0 m (limit 25 m): dead.", log);
            // The Abyss fall is never reported, even though 30 m is further than the lethal 26 m.
            Assert.DoesNotContain("Fell 30.0 m", log);
        }

        /// <summary>
        /// Each damage source is applied once at 2 or 1 points so the log shows the factor it gets:
        /// 2 -&gt; 5 is x2.5, 2 -&gt; 6 is x3, 1 -&gt; 3 is x3, 1 -&gt; 2.5 is x2.5.
        /// </summary>
        [Fact]
        public void DamageRulesKillMultiplyOrSpareBySourceAndArea()
        {
            using var game = new GameFolder();
            string log = game.Play("prefab denizen Denizen_Teeth DEN_Teeth\nprefab denizen Denizen_Bloodbug DEN_Bloodbug\nprefab denizen Denizen_Bloodbug_Spitter DEN_Bloodbug\n" +
                "prefab denizen Denizen_Drone DEN_Drone\nprefab denizen Denizen_Gasbag DEN_Gasbag\nprefab denizen Denizen_Face DEN_Face\n" + Run +
                In("M1_Silos", "Entrance", "silo_01") + "spawn Denizen_Bloodbug 10 0 0 bug\nspawn Denizen_Bloodbug_Spitter 10 0 5 spit\nspawn Denizen_Drone 0 5 0 drone\n" +
                "damage player 2 bug\ndamage player 2 spit\ndamage player 2 drone\ndamage player 2 - electric\ndamage player 2 - steam\ndamage player 2 - poison\n" +
                In("The_Nest", "Hot_Zone", "nest_01") + "damage player 1 - fire\n" + In("Abyss", "Deadman_Deck", "deck_01") + "damage player 1 - cold\n" +
                "set player hands.0.hanging true\nspawn Denizen_Gasbag 0 0 10 gas\ndamage player 1 gas\nshow player\nset player hands.0.hanging false\n" +
                "spawn Denizen_Face 0 0 20 face\ndamage player 1 face\nshow player\n");
            // Names are matched in lower case with the clone suffix, as the log prints them.
            Assert.Contains("Damage 2 -> 5 from: denizen_bloodbug(clone)", log);
            // The spitter shares DEN_Bloodbug with the plain bloodbug, but it gets no
            // multiplied-damage line.
            Assert.DoesNotContain("from: denizen_bloodbug_spitter", log);
            Assert.Contains("Damage 2 -> 5 from: denizen_drone", log);
            Assert.Contains("Damage 2 -> 6 from: electric", log);
            Assert.Contains("Damage 1 -> 3 from: fire", log);
            // Cold on Deadman_Deck gets x2.5, while fire in the Nest's Hot_Zone gets x3.
            Assert.Contains("Damage 1 -> 2.5 from: cold", log);
            // The gasbag sits 10 units ahead on z while the player hangs, and the hit pushes the
            // player 4 units back along z.
            Assert.Contains("ENT_Player.knockback = (0.00, 0.00, -4.00)", log);
            Assert.Contains("Instant death: caught by a Nightmare face", log);
            // 21.5 fits a start of 50 less 5, 2, 5, 6, 2, 2, 3, 2.5 and 1, with spitter, steam,
            // poison and gas damage left unmultiplied. The face then makes health 0.
            Assert.Equal(new[] { "21.5", "0" }, Values(log, @"ENT_Player.health = ([\d.]+)"));
        }

        [Fact]
        public void CrusherAndDeltaLaserKillAndFacesHeadForTheLanding()
        {
            using var game = new GameFolder();
            // The face starts 10 up and 20 ahead while the player falls in the Abyss for 150
            // frames.
            string log = game.Play("prefab denizen Denizen_Face DEN_Face\n" + Run +
                In("Abyss", "Deep", "abyss_01") + "spawn Denizen_Face 0 10 20 face\nset player falling true\nframes 150\nshow face\nset player falling false\n" +
                "damage player 1 - crush\nshow player\n");
            // The face's override target is the origin, where the player stands, and the flag that
            // makes it use that target is set.
            Assert.Contains("face.DEN_Face.overrideTarget = (0.00, 0.00, 0.00)\nface.DEN_Face.hasOverrideTarget = true", log);
            Assert.Contains("Instant death: crusher", log);
            // A second play in the same folder checks the laser grid, which is spawned as a plain
            // BoxCollider prefab in Delta_Labs.
            string laser = game.Play("prefab entity Laser_Grid BoxCollider\n" + Run + In("M3_Habitation", "Delta_Labs", "delta_01") + "spawn Laser_Grid 0 0 5 laser\ndamage player 1 laser\n");
            Assert.Contains("Instant death: Delta Labs laser", laser);
        }

        [Fact]
        public void BuddyPetOnTheGroundRestoresGripAtMostEveryThreeSeconds()
        {
            using var game = new GameFolder();
            // The buddy is used twice straight away and once more 160 frames later. A perk is then
            // added, which the mode must block.
            string log = game.Play("prefab item Item_CalmingBuddy\ntrinket Trinket_CalmingBuddy Item_CalmingBuddy\nperk Perk_Amalgamator\n" + Run + "frames 200\n" +
                "set player infiniteStamina true\nset player hands.0.gripStrength 50\nuse Item_CalmingBuddy\nuse Item_CalmingBuddy\nframes 160\nuse Item_CalmingBuddy\nshow player\n" +
                "call player ENT_Player.AddPerk Perk_Amalgamator 1 false\n");
            // Only two of the three uses restore grip: the second use comes too soon after the
            // first, and the third comes after the three-second wait.
            Assert.Equal(2, Regex.Matches(log, "on the ground: \\+20% grip").Count);
            // Grip started at 50 and reads 72 after the two restores, with stamina made infinite
            // so it does not drain meanwhile.
            Assert.Contains("{id=0, hanging=false, gripStrength=72", log);
            Assert.Contains("blocked perk Perk_Amalgamator", log);
            // The AddPerk call returns null once the perk is blocked, and that is the last thing
            // in the log.
            Assert.EndsWith("= null", log.Trim());
        }

        [Fact]
        public void MassSpeedRisesWithTimeAndByArea()
        {
            using var game = new GameFolder();
            // "frames N 1" advances N one-second steps, so each area is read on entry and again
            // after 540, 250, 300 and 200 seconds.
            string log = game.Play(Run + In("M3_Habitation", "Hall", "hab_01") + "show mass\nframes 540 1\nshow mass\n" +
                In("M1_Silos", "Entrance", "silo_01") + "show mass\nframes 250 1\nshow mass\n" +
                In("M2_Pipeworks", "Organ_Hall", "pipe_01") + "show mass\nframes 300 1\nshow mass\n" +
                In("The_Nest", "Feeding_Troughs", "nest_01") + "show mass\nframes 200 1\nshow mass\n");
            // The pairs are Hall 2.2 to 2.5, Silos 1.1 to 1.4, Organ_Hall 2.2 to 2.6 and
            // Feeding_Troughs 2.2 to 2.75. Silos enters at half the others' rate, and the rise
            // grows in the later areas.
            Assert.Equal(new[] { "2.2", "2.5", "1.1", "1.4", "2.2", "2.6", "2.2", "2.75" }, Values(log, @"speedMultiplier = ([\d.]+)"));
            Assert.Single(Regex.Matches(log, "40% quieter"));
            // 0.6 is full volume less the 40% reported once above.
            Assert.Contains("DEN_DeathFloor.globalVolume = 0.6", log);
        }

        /// <summary>Seconds of play, stepping aside every 10 s so that nothing counts as camping.</summary>
        static string Walk(int seconds) => string.Concat(Enumerable.Range(0, seconds / 10).Select(i => "frames 10 1\nmove player " + (i % 2 * 5) + " 0 0\n"));

        [Fact]
        public void RemainsCountOutsideSafeRoomsAndStopAtTwo()
        {
            using var game = new GameFolder();
            // 250 s in the Hall, 300 s in a safe room, then two more 250 s stretches in the Hall,
            // counting Remains after each stretch.
            string log = game.Play("prefab denizen Denizen_Remains DEN_Remains_Active\n" + Run + In("M3_Habitation", "Hall", "hab_01") +
                Walk(250) + "count Denizen_Remains\n" + In("M3_Habitation", "Safe_Room", "safe_01 safe") + Walk(300) + "count Denizen_Remains\n" +
                In("M3_Habitation", "Hall", "hab_01") + Walk(250) + "count Denizen_Remains\n" + Walk(250) + "count Denizen_Remains\n");
            // Safe-room time adds nothing (1 stays 1), the next Hall stretch brings the second,
            // and the last stretch stays at the cap of 2.
            Assert.Equal(new[] { "1", "1", "2", "2" }, Values(log, @"count Denizen_Remains = (\d+)"));
            Assert.Contains("Remains timer: already 2 Remains hunting you.", log);
        }

        [Fact]
        public void MotherChaseStartsAtFiftyMetresAndEndsByEscapeOrDeath()
        {
            using var game = new GameFolder();
            // The Mother spawns 45 m ahead, inside the 50 m range, and the HUD is read after 10
            // frames.
            string nest = "prefab denizen Denizen_Mother DEN_Mother\n" + Run + In("The_Nest", "Mother_Room", "mother_01") + "spawn Denizen_Mother 0 0 45\nframes 10\ngui\n";
            // Stepping to z = -60 puts the player about 105 m away, which counts as an escape. The
            // later step back does not restart the countdown.
            string escaped = game.Play(nest + "move player 0 0 -60\nframes 10\ngui\nmove player 0 0 10\nframes 10\ngui\n");
            Assert.Contains("gui: SHE SEES YOU - RUN", escaped);
            Assert.Contains("gui: MOTHER: 15s", escaped);
            Assert.Contains("gui: ESCAPED", escaped);
            // Only the output after the last gui command is checked, so the countdown is gone once
            // escaped.
            Assert.DoesNotContain("MOTHER:", escaped.Substring(escaped.LastIndexOf("> gui")));
            // Staying put for 800 frames lets the countdown run out and kill the player.
            string caught = game.Play(nest + "frames 800\nshow player\n");
            Assert.Contains("Mother escape countdown ran out.", caught);
            Assert.Contains("ENT_Player.deathType = mother", caught);
        }

        [Fact]
        public void HunterFollowsSlowComesBackAndCatchesUp()
        {
            using var game = new GameFolder();
            // A hunter prefab and its controller are declared first. After 1100 frames one
            // EXTREME_Hunter exists and the HUD warns.
            string log = game.Play("prefab denizen Denizen_Hunter DEN_Hunter\nprefab entity HunterController UT_Hunter_Controller\nset HunterController hunterPrefab Denizen_Hunter\n" +
                Run + "frames 1100\ncount EXTREME_Hunter\ngui\nshow EXTREME_Hunter\n" +
                "call - UnityEngine.Object.Destroy EXTREME_Hunter\nframes 600\ncount EXTREME_Hunter\nframes 700\ncount EXTREME_Hunter\n" +
                "set EXTREME_Hunter trackPositions.0 1,2,3\nshow EXTREME_Hunter\nmove player 500 0 0\nframes 500\nshow EXTREME_Hunter\n");
            // Counts: one hunter after 1100 frames, none 600 frames after it is destroyed, one
            // again after 700 more.
            Assert.Equal(new[] { "1", "0", "1" }, Values(log, @"count EXTREME_Hunter = (\d+)"));
            Assert.Contains("gui: IT'S FOLLOWING YOU", log);
            // The hunter moves at a steady 2.75 with no speed-up, and it survives the Mass.
            Assert.Contains("EXTREME_Hunter.DEN_Hunter.startSpeed = 2.75\nEXTREME_Hunter.DEN_Hunter.speedIncreaseRate = 0", log);
            Assert.Contains("EXTREME_Hunter.DEN_Hunter.diesInMass = false", log);
            Assert.DoesNotContain("Tuned Hunter", log);
            Assert.Contains("The Hunter is gone... for now.", log);
            Assert.Contains("The Hunter caught up with you", log);
            // The last two printed tracks are the planted (1,2,3) point and then an empty list,
            // after the player jumped 500 units away and 500 frames passed. A catch-up clears the
            // track.
            Assert.Equal(new[] { "(1.00, 2.00, 3.00)", "" }, Values(log, @"DEN_Hunter.trackPositions = \[(.*)\]").TakeLast(2));
        }

        [Fact]
        public void StandingOnAStriderSpeedsItUpUntilYouStepOff()
        {
            using var game = new GameFolder();
            // The strider is spawned one unit below the player, so the player stands on it. The
            // player then steps 30 units away on x and z.
            string log = game.Play("prefab denizen Denizen_Strider DEN_Strider\n" + Run + "spawn Denizen_Strider 0 -1 0 strider\nframes 100\nshow strider\n" +
                "frames 200\nshow strider\nmove player 30 0 30\nframes 5\nshow strider\n");
            // Speed is 7.2 after 100 frames, 8 after 200 more on it, and back to 7.2 five frames
            // after stepping off.
            Assert.Equal(new[] { "7.2", "8", "7.2" }, Values(log, @"DEN_Strider.speed = ([\d.]+)"));
            Assert.Contains("strider.DEN_Strider.turnSpeed = 3", log);
        }

        [Fact]
        public void HudLabelsAreHiddenWhenTurnedOff()
        {
            using var game = new GameFolder();
            // A first play writes the settings files so that Edit has a ShowLabel entry to change.
            game.Play("frames 1\n");
            game.Edit("com.eltatia.extremeknuckle", "ShowLabel", "false");
            // Both the EXTREME label and the SUPER HARD label after the cavity_complete flag must
            // stay hidden with ShowLabel off.
            string log = game.Play(Run + "frames 1\ngui\ncall - CL_GameManager.SetGameFlag cavity_complete true \"\" false false\ngui\n");
            Assert.DoesNotContain("gui: EXTREME", log);
            Assert.DoesNotContain("gui: SUPER HARD", log);
        }
    }
}
