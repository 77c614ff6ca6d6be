/*
 * The host's part of BepInEx: loads the plugins found in the given assemblies the way BepInEx's
 * chainloader does, each after the plugins it depends on, all on one manager GameObject that
 * survives scene loads. A plugin whose hard dependency is missing is not loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace Host
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static GameObject Start(params Assembly[] assemblies)
        {
            var plugins = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            var loaded = new HashSet<string>();
            var failed = new HashSet<string>();
            foreach (var guid in plugins.Keys) Load(guid, plugins, manager, loaded, failed);
            Log.LogMessage($"Chainloader startup complete: {loaded.Count} plugin(s) loaded");
            return manager;
        }

        private static bool Load(string guid, Dictionary<string, Type> plugins, GameObject manager, HashSet<string> loaded, HashSet<string> failed)
        {
            if (loaded.Contains(guid)) return true;
            if (failed.Contains(guid) || !plugins.TryGetValue(guid, out var type)) return false;
            failed.Add(guid); // guards against dependency cycles until the plugin is loaded
            var meta = type.GetCustomAttribute<BepInPlugin>();
            foreach (var dep in type.GetCustomAttributes<BepInDependency>())
            {
                if (Load(dep.DependencyGUID, plugins, manager, loaded, failed) || dep.Flags != BepInDependency.DependencyFlags.HardDependency) continue;
                Log.LogError($"Could not load [{meta.Name} {meta.Version}] because it has missing dependencies: {dep.DependencyGUID}");
                return false;
            }
            Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
            manager.AddComponent(type);
            failed.Remove(guid);
            loaded.Add(guid);
            return true;
        }
    }
}
