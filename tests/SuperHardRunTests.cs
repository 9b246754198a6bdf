/*
 * Runs scripted SUPER HARD campaigns through GameFolder and checks the text log that each Play
 * returns, one scenario per test. Each test builds a command script, usually SuperHardPicked then
 * Start, and adds movement, frames, spawns, edits and show or gui commands. It then searches the
 * log for expected lines. Section and Field cut out one command's output and read numbers from it,
 * so the assertions depend on the exact wording and echo format of the log. Settings are changed
 * with Edit between two Play calls on the same GameFolder.
 */
using System.Text.RegularExpressions;
using Xunit;
using static Tests.GameFolder;

namespace Tests
{
    /// <summary>SUPER HARD in a run: zones, the player, grip, trinkets, the buddy, damage, the hammer and the cavity route.</summary>
    public class SuperHardRunTests
    {
        /// <summary>
        /// Script prefix shared by every scenario here: the gamemode line and the skmod_super
        /// selection always come before Start, with any prefab, trinket or perk declarations placed
        /// ahead of them.
        /// </summary>
        const string SuperHardPicked = "gamemode Campaign hardmode \"Hard Mode\" survival \"Survival\"\nselect Campaign skmod_super\n";
        const string Start = "run Campaign\n";

        /// <summary>
        /// Returns the output of the first command echoed as "&gt; " + from, up to the next
        /// occurrence of to or the end of the log; by default to is the next command echo.
        /// Searching from i + 2 skips the marker's own "&gt; ", so the section is never cut to zero
        /// length. If from never appears, i is -1 and Substring throws, which fails the test.
        /// </summary>
        static string Section(string log, string from, string to = "> ")
        {
            int i = log.IndexOf("> " + from);
            int j = log.IndexOf(to, i + 2);
            return j < 0 ? log.Substring(i) : log.Substring(i, j - i);
        }

        /// <summary>
        /// Reads the number written after the last "path = " in the text, parsed with the invariant
        /// culture so the dot is always the decimal point. The path is regex-escaped, and when
        /// there is no match the [^1] index throws. Taking the last match gives the newest value
        /// when the same field is shown more than once.
        /// </summary>
        static float Field(string log, string path) =>
            float.Parse(Regex.Matches(log, Regex.Escape(path) + " = ([-0-9.]+)")[^1].Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Each step enters a place where only one of region, subregion or level names a zone, so
        /// each assertion shows which key decided it. Silo_Nest_Link as a subregion gives Nest, the
        /// abyss_01 level gives Abyss, and the body cavity subregion gives its own Habitation
        /// label. The final step registers Nest_Final and puts it into The_Nest's first subregion
        /// group, after which it is reported as the Nest's last section, like Mother_Room.
        /// </summary>
        [Fact]
        public void ZoneComesFromRegionThenSubregionThenLevelAndTheLastKeyWins()
        {
            using var game = new GameFolder();
            string log = game.Play(SuperHardPicked + Start +
                In("M1_Silos", "Pipeworks_A", "nest_01") +
                In("Somewhere", "Silo_Nest_Link", "hall_01") +
                In("Somewhere", "Else", "abyss_01") +
                In("Somewhere", "Habitation_BodyCavity", "hall_02") +
                In("The_Nest", "Mother_Room", "deep_01") +
                "subregion Nest_Final 0\nset The_Nest subregionGroups.0.subregions.0 Nest_Final\n" + In("The_Nest", "Nest_Final", "final_01"));
            Assert.Contains("Zone = Silos   [M1_Silos", log);
            Assert.Contains("Zone = Nest   [Somewhere", log);
            Assert.Contains("Zone = Abyss   [Somewhere", log);
            Assert.Contains("Zone = Habitation (body cavity)", log);
            Assert.Contains("Zone = Nest (last section)   [The_Nest The_Nest / Mother_Room", log);
            Assert.Contains("Zone = Nest (last section)   [The_Nest The_Nest / Nest_Final", log);
        }

        /// <summary>
        /// Gravity must be announced only once and come out at 11.772, which is 9.81 x 1.2. Health
        /// is read only from the output before swimming is switched off, so the 92 is measured
        /// while the Nest pool water is acting. The fall sets 120 m directly, and two frames are
        /// enough for the Abyss rule to kill with the nightmare death type.
        /// </summary>
        [Fact]
        public void GravityOnceNestWaterPoisonsAndAnAbyssFallKills()
        {
            using var game = new GameFolder();
            string log = game.Play(SuperHardPicked + Start + "frames 100\nshow player\n" +
                In("The_Nest", "Pools", "pool_01") + "set player swimming true\nframes 50\nshow player\nset player swimming false\n" +
                In("Abyss", "Drop", "abyss_01") + "set player falling true\nset player curFallDistance 120\nframes 2\nshow player\n");
            Assert.Single(Regex.Matches(log, "Gravity x1.2"));
            Assert.Equal(11.772f, Field(Section(log, "show player"), "ENT_Player.gravity"), 3);
            Assert.Equal(92f, Field(log.Substring(0, log.IndexOf("> set player swimming false")), "ENT_Player.health"));
            Assert.Contains("Fell 120 m in the Abyss", log);
            Assert.Contains("ENT_Player.deathType = nightmare", log);
        }

        /// <summary>
        /// Grip falls from 100 to 66.667 in 50 frames, a third of it. The next 150 frames could
        /// drain a full 100, and the value must stop at 0 rather than go negative. After grip is
        /// reset to 100 with infinite stamina on, 50 more hanging frames leave it untouched.
        /// </summary>
        [Fact]
        public void HangingGripDrainsInHangSecondsButNotWithInfiniteStamina()
        {
            using var game = new GameFolder();
            string log = game.Play(SuperHardPicked + Start + "set player hands.0.hanging true\nframes 50\nshow player\nframes 150\nshow player\n" +
                "set player hands.0.gripStrength 100\nset player infiniteStamina true\nframes 50\nshow player\n");
            // Splitting on the show echo makes shows[1] to shows[3] the three snapshots in order,
            // each running up to the next show.
            string[] shows = log.Split("> show player");
            Assert.Contains("{id=0, hanging=true, gripStrength=66.667", shows[1]);
            Assert.Contains("{id=0, hanging=true, gripStrength=0,", shows[2]);
            Assert.Contains("{id=0, hanging=true, gripStrength=100,", shows[3]);
        }

        /// <summary>
        /// Trinket_Lucky is declared without the binding word and Trinket_Chain with it. Activating
        /// both must log a block for Lucky and leave only Item_Chain in the inventory printed by
        /// show player.
        /// </summary>
        [Fact]
        public void OnlyBindingTrinketsActivate()
        {
            using var game = new GameFolder();
            string log = game.Play("prefab item Item_Lucky\nprefab item Item_Chain\ntrinket Trinket_Lucky Item_Lucky\ntrinket Trinket_Chain binding Item_Chain\n" +
                SuperHardPicked + Start + "call Trinket_Lucky Trinket.Activate 0\ncall Trinket_Chain Trinket.Activate 0\nshow player\n");
            Assert.Contains("Trinket blocked: Trinket_Lucky", log);
            // Only the text after "Inventory.items = " is searched, so item names printed in other
            // fields cannot satisfy the checks.
            string items = Section(log, "show player").Split("Inventory.items = ")[1];
            Assert.Contains("Item_Chain", items);
            Assert.DoesNotContain("Item_Lucky", items);
        }

        /// <summary>
        /// CalmingBuddyPetSeconds is set to 4 between two Play calls. In the second run the buddy
        /// is handed out and used once after 300 frames. The player must still be alive 150 frames
        /// after that and dead, with the calmingbuddy death type, 100 frames later. Section picks
        /// the first show player, which is taken while the pet still counts.
        /// </summary>
        [Fact]
        public void CalmingBuddyIsGivenPettedAndKillsWhenForgotten()
        {
            using var game = new GameFolder();
            game.Play("frames 1\n");
            game.Edit("com.wkmods.superhardknuckle", "CalmingBuddyPetSeconds", "4");
            string log = game.Play("prefab item Item_CalmingBuddy\ntrinket Trinket_CalmingBuddy Item_CalmingBuddy\n" + SuperHardPicked + Start +
                "frames 300\nuse Item_CalmingBuddy\nframes 150\nshow player\nframes 100\nshow player\n");
            Assert.Contains("Calming Buddy is in the inventory.", log);
            Assert.Contains("Petted the Calming Buddy.", log);
            Assert.Contains("ENT_Player.dead = false", Section(log, "show player"));
            Assert.Contains("You forgot to pet your Calming Buddy.", log);
            Assert.Contains("ENT_Player.deathType = calmingbuddy", log);
        }

        /// <summary>
        /// The zone decides the multiplier: a sturge in the Silos turns 5 into 10, steam in the
        /// Pipeworks turns 4 into 10, and a turret in Habitation turns 3 into 6. Health 69 means 31
        /// was lost, which fits 5 + 10 + 10 + 6 if the first steam hit, made before any zone, lands
        /// unchanged. A hopper's 1 becomes 99999, and only the last show player must report death.
        /// </summary>
        [Fact]
        public void DamageRulesByZoneAndTheHopperKills()
        {
            using var game = new GameFolder();
            string log = game.Play("prefab denizen Denizen_Sturge DEN_BasicFlier\nprefab denizen Denizen_Turret DEN_Turret\nprefab denizen DEN_Hopper DEN_Hopper\n" +
                SuperHardPicked + Start +
                "damage player 5 - steam\n" +
                In("M1_Silos", "Entrance", "silo_01") + "spawn Denizen_Sturge 5 0 5 sturge\ndamage player 5 sturge\n" +
                In("M2_Pipeworks", "Pipes", "pipe_01") + "damage player 4 - steam\n" +
                In("M3_Habitation", "Hall", "hab_01") + "spawn Denizen_Turret 5 0 5 turret\ndamage player 3 turret\nshow player\n" +
                "spawn DEN_Hopper 5 0 -5 hopper\ndamage player 1 hopper\nshow player\n");
            Assert.Contains("Damage 5 -> 10 from: denizen_sturge", log);
            Assert.Contains("Damage 4 -> 10 from:  steam", log);
            Assert.Contains("Damage 3 -> 6 from: denizen_turret", log);
            Assert.Equal(69f, Field(Section(log, "show player"), "ENT_Player.health"));
            Assert.Contains("Damage 1 -> 99999 from: den_hopper", log);
            Assert.Contains("ENT_Player.dead = true", log.Substring(log.LastIndexOf("> show player")));
        }

        /// <summary>
        /// One melee hit reports 6 as lastHitDamage while the damage field still reads 10. The
        /// weaker hit is applied per swing and is not written back into the weapon's stored damage.
        /// </summary>
        [Fact]
        public void HammerHitsWeakerAndKeepsItsDamageFields()
        {
            using var game = new GameFolder();
            string log = game.Play("prefab item Item_Hammer HandItem_Melee\n" + SuperHardPicked + Start + "spawn Item_Hammer 3 0 0 hammer\ncall hammer HandItem_Melee.Hit\nshow hammer\n");
            Assert.Equal(6f, Field(log, "HandItem_Melee.lastHitDamage"));
            Assert.Equal(10f, Field(log, "HandItem_Melee.damage"));
        }

        /// <summary>
        /// The player stands in a safe break room at (10, 0, 0), waits 300 frames in the hall and
        /// moves to (20, 0, 0). Entering the Shaft level before the cavity is beaten must push the
        /// player back to the break-room spot rather than the later one, and the gui must show the
        /// sealed gate. After the cavity level and a return to the hall, the beaten message, a new
        /// position and the skmod_run_cavity_done game flag must appear. The closing AddPerk call
        /// must end the log with a null result.
        /// </summary>
        [Fact]
        public void ShaftIsSealedUntilTheBodyCavityIsBeaten()
        {
            using var game = new GameFolder();
            string log = game.Play("perk Perk_Amalgamator Amalgamator\n" + SuperHardPicked + Start +
                "area M3_Habitation Break M3_Habitation_BreakRoom safe\nframes 30\nmove player 10 0 0\n" +
                "area M3_Habitation Hall hab_hall_01\nframes 300\nmove player 20 0 0\n" +
                In("M3_Habitation", "Shaft", "M3_Habitation_Shaft_01") + "show player\ngui\n" +
                In("M3_Habitation", "Habitation_BodyCavity", "cavity_01") +
                In("M3_Habitation", "Hall", "hab_hall_01") + "show player\nshow game\n" +
                "call player ENT_Player.AddPerk Perk_Amalgamator 1 false\n");
            Assert.Contains("Security Shaft is sealed - pushed back to (10.00, 0.00, 0.00)", log);
            Assert.Contains("player.position = (10.00, 0.20, 0.00)", log);
            Assert.Contains("gui: SECURITY GATE SEALED - beat the Body Cavity first", log);
            Assert.Contains("Body cavity beaten (reached the end of the body cavity)", log);
            Assert.Contains("player.position = (0.00, 0.20, 0.00)", log);
            Assert.Contains("game.flags = skmod_run_cavity_done", log);
            Assert.EndsWith("= null", log.Trim());
        }

        /// <summary>
        /// A Shaft area marked safe does not seal. With SecurityShaftNeedsBodyCavity set to false,
        /// even the real shaft level stays open after walking in from the hall. The edit comes
        /// after the first Play, so it affects only the second.
        /// </summary>
        [Fact]
        public void SafeLevelOrTheRuleTurnedOffLeavesTheShaftOpen()
        {
            using var game = new GameFolder();
            string walk = In("M3_Habitation", "Hall", "hab_hall_01") + "area M3_Habitation Shaft security_office safe\nframes 30\n";
            Assert.DoesNotContain("Security Shaft is sealed", game.Play(SuperHardPicked + Start + walk));
            game.Edit("com.wkmods.superhardknuckle", "SecurityShaftNeedsBodyCavity", "false");
            Assert.DoesNotContain("Security Shaft is sealed", game.Play(SuperHardPicked + Start + In("M3_Habitation", "Hall", "hab_hall_01") + In("M3_Habitation", "Shaft", "M3_Habitation_Shaft_01")));
        }

        /// <summary>
        /// Three separate runs each reach the beaten state by a different route. One kills the Rat
        /// King with 5000 damage inside the cavity and walks back to the hall. One calls
        /// LeaveChamber on a chamber loader spawned there. One sets the cavity_complete game flag
        /// without entering the cavity at all. The reason in brackets tells which route was taken.
        /// </summary>
        [Fact]
        public void CavityCountsAsBeatenByRatKingChamberOrFlag()
        {
            using var game = new GameFolder();
            string into = In("M3_Habitation", "Hall", "hab_hall_01") + In("M3_Habitation", "Habitation_BodyCavity", "cavity_01");
            string rat = game.Play("prefab denizen Denizen_RatKing DEN_RatKing\n" + SuperHardPicked + Start + into +
                "spawn Denizen_RatKing 30 0 0 rat\nframes 30\ndamage rat 5000\nframes 30\n" + In("M3_Habitation", "Hall", "hab_hall_01"));
            Assert.Contains("Body cavity beaten (came back after dealing with the Rat King)", rat);
            string chamber = game.Play("prefab entity Chamber UT_ChamberLoader\n" + SuperHardPicked + Start + into +
                "spawn Chamber 0 0 0 chamber\ncall chamber UT_ChamberLoader.LeaveChamber\n");
            Assert.Contains("Body cavity beaten (left the body cavity chamber)", chamber);
            string flag = game.Play(SuperHardPicked + Start + "frames 30\ncall - CL_GameManager.SetGameFlag cavity_complete true \"\" false false\n");
            Assert.Contains("Body cavity beaten (game flag cavity_complete)", flag);
        }

        /// <summary>
        /// After the cavity_complete flag the banner must be on screen at the first two gui checks
        /// and gone by the third, 210 frames after the flag. Splitting on "&gt; gui" makes guis[1]
        /// to guis[3] the three checks.
        /// </summary>
        [Fact]
        public void FlashShowsForFourSeconds()
        {
            using var game = new GameFolder();
            string log = game.Play(SuperHardPicked + Start + "frames 30\ncall - CL_GameManager.SetGameFlag cavity_complete true \"\" false false\ngui\nframes 150\ngui\nframes 60\ngui\n");
            string[] guis = log.Split("> gui");
            Assert.Contains("gui: BODY CAVITY BEATEN", guis[1]);
            Assert.Contains("gui: BODY CAVITY BEATEN", guis[2]);
            Assert.DoesNotContain("BODY CAVITY", guis[3]);
        }
    }
}
