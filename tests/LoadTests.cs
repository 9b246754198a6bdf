/*
 * Checks that both plugins load with all their patches applied, that EXTREME loads only after and
 * never without SUPER HARD, and that each plugin writes a settings file whose edited values are
 * read on the next start.
 */
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>Both plugins load in dependency order and keep their settings files.</summary>
    public class LoadTests
    {
        [Fact]
        public void BothPluginsLoadWithEveryPatchAndExtremeAfterSuperHard()
        {
            using var game = new GameFolder();
            string log = game.Play("frames 1\n");
            Assert.Matches(@"Patches: \d+ applied, 0 failed\.", log);
            Assert.Matches(@"EXTREME patches: \d+ applied, 0 failed\.", log);
            Assert.DoesNotContain("Could not patch", log);
            Assert.DoesNotContain("not found", log);
            // SUPER HARD's load line must come earlier in the log than EXTREME's.
            Assert.True(log.IndexOf("SuperHardKnuckle 1.0.12 loaded") < log.IndexOf("ExtremeKnuckle 1.2.0 loaded"));
            // The load line must also reach BepInEx's own log file, not just the returned play
            // log.
            Assert.Contains("ExtremeKnuckle 1.2.0 loaded", File.ReadAllText(Path.Combine(game.Dir, "BepInEx", "LogOutput.log")));
        }

        [Fact]
        public void ExtremeIsSkippedWithoutSuperHardNamingTheMissingDependency()
        {
            // The argument names the plugin this folder leaves out, so EXTREME starts without the
            // mod it depends on.
            using var game = new GameFolder("SuperHardKnuckle");
            string log = game.Play("frames 1\n");
            Assert.DoesNotContain("ExtremeKnuckle 1.2.0 loaded", log);
            Assert.Contains("missing dependencies: com.wkmods.superhardknuckle", log);
        }

        [Fact]
        public void SettingsFilesAreWrittenAndAnEditedValueIsReadAtTheNextStart()
        {
            using var game = new GameFolder();
            game.Play("frames 1\n");
            string cfg = File.ReadAllText(game.Config("com.wkmods.superhardknuckle"));
            // RedRoachExtraCopies must sit in the Global section of SUPER HARD's file.
            Assert.Matches(@"\[Global\][\s\S]*RedRoachExtraCopies = 3", cfg);
            Assert.True(File.Exists(game.Config("com.eltatia.extremeknuckle")));

            // A run with only SUPER HARD picked, where the gravity message is expected.
            const string run = "gamemode Campaign hardmode \"Hard Mode\"\nselect Campaign skmod_super\nrun Campaign\nframes 2\n";
            Assert.Contains("Gravity x1.2", game.Play(run));
            // Turning DebugLog off in the file silences that message on the next play.
            game.Edit("com.wkmods.superhardknuckle", "DebugLog", "false");
            Assert.DoesNotContain("Gravity x1.2", game.Play(run));
        }
    }
}
