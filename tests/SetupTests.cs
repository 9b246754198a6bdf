/*
 * Tests the run setup screen: which modes are offered for which game mode, what picking them does
 * to trinkets and game state, and how broken setting data is handled with one or both plugins.
 * They also cover leftover saved flags at the start of a run and the HUD label that tracks the
 * picked mode. Basis declares the game modes, trinkets and the cavity subregion shared by every
 * script. After and Count cut and count the log around echoed "> command" lines.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>The run setup screen and the mode switches.</summary>
    public class SetupTests
    {
        /// <summary>
        /// Campaign allows hard mode, Iron Knuckle and survival. Sandbox forbids hard mode. One
        /// trinket is plain and one is binding, and the cavity subregion has a 0.25 chance.
        /// </summary>
        const string Basis =
            "gamemode Campaign hardmode \"Hard Mode\" ironknuckle \"Iron Knuckle\" survival \"Survival\"\n" +
            "gamemode Sandbox free \"Free Play\"\nset Sandbox allowHardmode false\n" +
            "prefab item Item_Lucky\ntrinket Trinket_Lucky Item_Lucky\ntrinket Trinket_Bound binding\n" +
            "subregion Habitation_BodyCavity 0.25\n";

        /// <summary>
        /// Returns the log from the last echo of the command on, so repeated commands are read at
        /// their final use. If the command never ran, LastIndexOf returns -1 and Substring throws.
        /// </summary>
        static string After(string log, string command) => log.Substring(log.LastIndexOf("> " + command));
        /// <summary>
        /// Escapes the text so that brackets and dots in it count literally.
        /// </summary>
        static int Count(string log, string text) => Regex.Matches(log, Regex.Escape(text)).Count;

        [Fact]
        public void SuperHardIsOfferedOnceAndPickingItLeavesOnlyBindingTrinkets()
        {
            using var game = new GameFolder();
            string log = game.Play(Basis + "setup Campaign\nsetup Campaign\nsetup Sandbox\nselect Campaign skmod_super\nsetup Campaign\n");
            // Three Campaign setups offer SUPER HARD three times, once each. Sandbox, with hard
            // mode disallowed, never offers it.
            Assert.Equal(3, Count(log, "setting: skmod_super SUPER HARD"));
            string sandbox = After(log, "setup Sandbox");
            // Searches only from the Sandbox setup up to the next select command.
            Assert.DoesNotContain("skmod_", sandbox.Substring(0, sandbox.IndexOf("> select")));
            string picked = After(log, "setup Campaign");
            Assert.Contains("trinket: Trinket_Bound", picked);
            Assert.DoesNotContain("trinket: Trinket_Lucky", picked);
        }

        [Fact]
        public void BrokenSettingDataRemovesSuperHardForGoodWhenLoadedAlone()
        {
            using var game = new GameFolder("ExtremeKnuckle");
            // The leading "!" in the Broken mode's data makes setup throw when only SUPER HARD is
            // loaded. It then removes its setting, and a later Campaign setup no longer offers it.
            string log = game.Play(Basis + "gamemode Broken hardmode \"Hard Mode\" !ironknuckle \"Iron Knuckle\"\nsetup Broken\nsetup Campaign\n");
            Assert.Contains("Run setup crashed with SUPER HARD added, removing it", log);
            Assert.Contains("! NullReferenceException", log);
            Assert.DoesNotContain("skmod_super", After(log, "setup Campaign"));
        }

        [Fact]
        public void ExtremeFollowsSuperHardAndMendsBrokenSettingData()
        {
            using var game = new GameFolder();
            string log = game.Play(Basis + "gamemode Broken hardmode \"Hard Mode\" !ironknuckle \"Iron Knuckle\"\nsetup Broken\nsetup Sandbox\n");
            // With both plugins loaded, the settings are listed in order: Iron Knuckle, then SUPER
            // HARD, then EXTREME.
            Assert.Contains("setting: ironknuckle Iron Knuckle\nsetting: skmod_super SUPER HARD\nsetting: skmod_extreme EXTREME", log);
            Assert.DoesNotContain("crashed", log);
            Assert.DoesNotContain("skmod_extreme", After(log, "setup Sandbox"));
        }

        [Fact]
        public void SuperHardPickedForcesHardModeSurvivalLeaderboardsAndCavityUntilUnpicked()
        {
            using var game = new GameFolder();
            string log = game.Play(Basis + "setup Campaign\nselect Campaign skmod_super\nrun Campaign\nframes 2\nshow game\nshow Habitation_BodyCavity\n" +
                "select Campaign skmod_super off\nframes 2\nshow game\nshow Habitation_BodyCavity\n");
            // Cuts the log from the first show game up to the command that switches the mode off,
            // so the on-state checks cannot see later output.
            string on = log.Substring(log.IndexOf("> show game"), log.IndexOf("> select Campaign skmod_super off") - log.IndexOf("> show game"));
            Assert.Contains("game.hardmode = true", on);
            Assert.Contains("game.activeSettings = hardmode, survival, skmod_super", on);
            Assert.Contains("game.leaderboardsDisabled = true", on);
            Assert.DoesNotContain("Max health halved", log);
            // While SUPER HARD is on, the cavity subregion's 0.25 chance becomes 1 and is
            // guaranteed if not yet visited.
            Assert.Contains("M_Subregion.chance = 1\nHabitation_BodyCavity.M_Subregion.guaranteeIfNotVisited = true", on);
            string off = After(log, "show game");
            Assert.Contains("game.hardmode = false", off);
            Assert.Contains("game.leaderboardsDisabled = false", off);
            // Switching the mode off gives back the 0.25 chance and removes the guarantee.
            Assert.Contains("M_Subregion.chance = 0.25\nHabitation_BodyCavity.M_Subregion.guaranteeIfNotVisited = false", off);
        }

        [Fact]
        public void ExtremePickedRunsSuperHardWithItsNumbersAndGivesThemBack()
        {
            using var game = new GameFolder();
            string log = game.Play(Basis + "setup Campaign\nselect Campaign skmod_extreme\nrun Campaign\nframes 2\nshow game\nshow Habitation_BodyCavity\n" +
                "call - CL_AchievementManager.SetAchievementValue ACH_ONE true\nshow game\n" +
                "select Campaign skmod_extreme off\nselect Campaign skmod_super\nframes 2\nshow Habitation_BodyCavity\n");
            Assert.Contains("game.activeSettings = hardmode, survival, skmod_super, skmod_extreme", log);
            // EXTREME applies its own gravity x1.5 and Mass speed x2.20, while the settings file
            // below still holds SUPER HARD's 1.2 and 1.6.
            Assert.Contains("Gravity x1.5", log);
            Assert.Contains("speed x2.20", log);
            Assert.Contains("Habitation_BodyCavity.M_Subregion.chance = 0\n", log);
            Assert.Contains("game.achievementsAllowed = false", log);
            // The achievement set while achievements are disallowed does not appear in the output
            // after the last show game.
            Assert.DoesNotContain("ACH_ONE", After(log, "show game"));
            Assert.Contains("EXTREME off: SUPER HARD numbers restored.", log);
            // Going back from EXTREME to SUPER HARD restores the cavity chance from 0 to 1.
            Assert.Contains("M_Subregion.chance = 1\n", After(log, "show Habitation_BodyCavity"));
            string cfg = File.ReadAllText(game.Config("com.wkmods.superhardknuckle"));
            Assert.Contains("GravityMult = 1.2", cfg);
            Assert.Contains("MassSpeedMult = 1.6", cfg);
        }

        [Fact]
        public void NewRunClearsLeftoverSavedFlags()
        {
            using var game = new GameFolder();
            // Sets a saved flag before the run starts; starting a SUPER HARD run must clear it.
            string log = game.Play(Basis + "call - CL_GameManager.SetGameFlag skmod_cavity_done true \"\" true false\n" +
                "select Campaign skmod_super\nrun Campaign\nframes 1\nshow game\n");
            Assert.Contains("Cleared leftover saved flag skmod_cavity_done", log);
            // Both the flag list and the saved list print empty.
            Assert.Contains("game.flags =  | saved: \n", log);
        }

        [Fact]
        public void HudLabelFollowsTheModeAndHidesWhilePaused()
        {
            using var game = new GameFolder();
            string log = game.Play(Basis + "run Campaign\nframes 1\ngui\nselect Campaign skmod_super\nframes 1\ngui\n" +
                "set game isPaused true\ngui\nset game isPaused false\nselect Campaign skmod_extreme\nframes 1\ngui\n");
            // Splits the log at each gui echo: part 1 is before any mode is picked, part 2 has
            // SUPER HARD, part 3 is while paused and part 4 is after EXTREME is picked.
            string[] parts = log.Split("> gui");
            // Only the text up to the next echoed command is checked, so output from later
            // commands cannot count.
            Assert.DoesNotContain("gui:", parts[1].Split("> ")[0]);
            Assert.Contains("gui: SUPER HARD", parts[2]);
            Assert.DoesNotContain("gui:", parts[3].Split("> ")[0]);
            Assert.Contains("gui: EXTREME", parts[4]);
            // The EXTREME label replaces SUPER HARD's rather than being shown beside it.
            Assert.DoesNotContain("SUPER HARD", parts[4]);
        }
    }
}
