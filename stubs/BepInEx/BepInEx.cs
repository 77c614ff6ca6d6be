/*
 * Stand-in for BepInEx 5, the mod loader that hosts the plugin: the plugin base class with its
 * logger, the BepInPlugin and BepInDependency attributes, the game's BepInEx folders (Paths), and a
 * log source that writes to the console and to BepInEx/LogOutput.log. The host sets the game folder.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta?.Name ?? GetType().Name);
        }
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

        /// <summary>Host side: the game folder that holds BepInEx/.</summary>
        public static void SetGameRoot(string gameRootPath) => GameRootPath = gameRootPath;
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private static readonly object Gate = new object();
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogError(object data) => Log("Error", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogMessage(object data) => Log("Message", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogDebug(object data) => Log("Debug", data);

        /// <summary>
        /// In BepInEx a log source only raises an event, and registered listeners write the console
        /// and LogOutput.log lines. This stub writes the line to the console itself and appends it
        /// to the file, under one lock shared by all sources, and drops file errors.
        /// </summary>
        private void Log(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            lock (Gate)
            {
                Console.WriteLine(line);
                try
                {
                    Directory.CreateDirectory(Paths.BepInExRootPath);
                    File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }
}
