// Test helper: a copy of the Host's game folder in a temp directory, where the host runs a scenario
// as its own process (so each test starts the plugins fresh).
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Tests
{
    public sealed class GameFolder : IDisposable
    {
        static readonly string HostDir = typeof(GameFolder).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "HostDir").Value;
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "knuckle-" + Guid.NewGuid().ToString("N"));

        public GameFolder(params string[] withoutPlugins)
        {
            foreach (string file in Directory.GetFiles(HostDir, "*", SearchOption.AllDirectories))
            {
                string rel = Path.GetRelativePath(HostDir, file);
                if (rel.StartsWith(Path.Combine("BepInEx", "config")) || rel.EndsWith("LogOutput.log")) continue;
                if (withoutPlugins.Any(p => rel == Path.Combine("BepInEx", "plugins", p + ".dll"))) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Dir, rel)));
                File.Copy(file, Path.Combine(Dir, rel));
            }
        }

        public string Config(string guid) => Path.Combine(Dir, "BepInEx", "config", guid + ".cfg");

        /// <summary>Sets KEY = VALUE in a settings file the first start wrote.</summary>
        public void Edit(string guid, string key, string value)
        {
            string[] lines = File.ReadAllLines(Config(guid));
            for (int i = 0; i < lines.Length; i++)
                if (lines[i].StartsWith(key + " = ")) lines[i] = key + " = " + value;
            File.WriteAllLines(Config(guid), lines);
        }

        /// <summary>Runs the host on the scenario; the output and the exit code.</summary>
        public (string Output, int Exit) Run(string scenario)
        {
            var psi = new ProcessStartInfo("dotnet", "Host.dll") { WorkingDirectory = Dir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using Process p = Process.Start(psi);
            p.StandardInput.Write(scenario);
            p.StandardInput.Close();
            var err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (output + err.Result, p.ExitCode);
        }

        public string Play(string scenario)
        {
            var (output, exit) = Run(scenario);
            if (exit != 0) throw new Exception("host exited " + exit + ":\n" + output);
            return output;
        }

        /// <summary>Scenario lines that move the player into an area and let the zone be seen.</summary>
        public static string In(string region, string sub, string level) => "area " + region + " " + sub + " " + level + "\nframes 30\n";

        /// <summary>The first group of each match in the host's output.</summary>
        public static string[] Values(string log, string pattern) => Regex.Matches(log, pattern).Select(m => m.Groups[1].Value).ToArray();

        public void Dispose() { try { Directory.Delete(Dir, true); } catch (IOException) { } }
    }
}
