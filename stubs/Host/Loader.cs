// The start: stands in for the plugin loader and the game around it. Loads every plugin in
// BepInEx/plugins (hard dependencies first, a plugin whose hard dependency is missing is skipped),
// then plays a scenario of game actions (Scenario.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace Host
{
    public static class Loader
    {
        public static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        public static readonly List<GameObject> PluginObjects = new List<GameObject>();

        class Candidate { public Type Type; public BepInPlugin Info; public string[] HardDeps; }

        public static void LoadPlugins()
        {
            var found = new List<Candidate>();
            if (Directory.Exists(Paths.PluginPath))
                foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
                    foreach (Type t in Assembly.LoadFrom(dll).GetTypes())
                    {
                        BepInPlugin info = t.GetCustomAttribute<BepInPlugin>();
                        if (info == null || !typeof(BaseUnityPlugin).IsAssignableFrom(t) || t.IsAbstract) continue;
                        string[] deps = t.GetCustomAttributes<BepInDependency>()
                            .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                            .Select(d => d.DependencyGUID).ToArray();
                        found.Add(new Candidate { Type = t, Info = info, HardDeps = deps });
                    }

            var loaded = new HashSet<string>();
            var pending = new List<Candidate>(found);
            while (pending.Count > 0)
            {
                // Picks the first waiting plugin whose hard dependencies are all loaded. BepInEx's
                // chainloader also orders by soft dependencies and rejects a dependency below its
                // minimum version, which this loop ignores.
                Candidate next = pending.FirstOrDefault(c => c.HardDeps.All(loaded.Contains));
                if (next == null) break;
                pending.Remove(next);
                Log.LogInfo("Loading [" + next.Info.Name + " " + next.Info.Version + "]");
                // Each plugin gets its own GameObject named by its GUID, whereas BepInEx adds
                // every plugin as a component of one shared manager object.
                var go = new GameObject(next.Info.GUID);
                PluginObjects.Add(go);
                go.AddComponent(next.Type);
                loaded.Add(next.Info.GUID);
            }
            foreach (Candidate c in pending)
                Log.LogError("Could not load [" + c.Info.Name + " " + c.Info.Version + "] because it has missing dependencies: "
                    + string.Join(", ", c.HardDeps.Where(d => !loaded.Contains(d))));
        }

        public static int Main(string[] args)
        {
            Engine.OnException = e => new ManualLogSource("Unity").LogError(e.GetType().Name + ": " + e.Message);
            // The fixed seed 0 makes every run repeat the same random values, whereas Unity seeds
            // Random differently on each start.
            UnityEngine.Random.InitState(0);
            Assembly.Load("AstarPathfindingProject");
            CL_AssetManager.database = ScriptableObject.CreateInstance<WKAssetDatabase>();
            LoadPlugins();
            TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
            return new Scenario().Run(input);
        }
    }
}
