using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Host;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OmniReplacer.Tests
{
    /// <summary>A game folder, a scene and the plugins started in it as the host example starts them.</summary>
    public sealed class TestGame : IDisposable
    {
        public static readonly Color Red = new Color(1f, 0f, 0f, 1f), Green = new Color(0f, 1f, 0f, 1f), Blue = new Color(0f, 0f, 1f, 1f);
        public const string RedJson = "{ \"r\": 1, \"g\": 0, \"b\": 0, \"a\": 1 }", GreenJson = "{ \"r\": 0, \"g\": 1, \"b\": 0, \"a\": 1 }";

        static TestGame()
        {
            // Warms Json.NET up, so the plugin's first parse ends well inside its half-second burst.
            JObject.Parse("{\"a\":[1,{\"b\":2.5}]}").ToObject<Dictionary<string, object>>();
            JsonConvert.SerializeObject(new { a = new[] { 1 } }, Formatting.Indented);
        }

        public string Root { get; }
        public GameObject Manager { get; private set; }
        public Plugin Plugin => Plugin.Instance;
        public static string ConfigFile => Path.Combine(Paths.ConfigPath, "ColorizedInk.json");

        public TestGame(string config = null, Action build = null, string scene = "TestScene", int buildIndex = 0)
        {
            Root = Path.Combine(Path.GetTempPath(), "omni-tests", Guid.NewGuid().ToString("N"));
            Paths.SetGameRoot(Root);
            Directory.CreateDirectory(Paths.ConfigPath);
            if (config != null) File.WriteAllText(ConfigFile, config);
            SceneManager.LoadScene(scene, buildIndex, build ?? DemoScene.Build);
        }

        /// <summary>A config holding these rules (JSON objects) and any top-level settings given.</summary>
        public static string Config(string settings, params string[] rules)
            => "{ " + (string.IsNullOrEmpty(settings) ? "" : settings + ", ") + "\"TargetRules\": [" + string.Join(",", rules) + "] }";

        public static string Rules(params string[] rules) => Config(null, rules);

        public TestGame Start()
        {
            Manager = Chainloader.Start(typeof(CoreScanner.CoreScannerPlugin).Assembly, typeof(Plugin).Assembly);
            return this;
        }

        /// <summary>Runs frames until the rules are loaded and the burst has ended in a full scan,
        /// and half a second more for the scan, which goes a few roots a frame.</summary>
        public TestGame Settle()
        {
            Assert.True(RunUntil(() => Log.Contains(" rules (")), "rules never loaded");
            Assert.True(RunUntil(() => !Plugin.IsBursting), "the burst never ended");
            EngineLoop.RunFrames(30);
            return this;
        }

        public static bool RunUntil(Func<bool> done, int maxFrames = 300)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (done()) return true;
                EngineLoop.Frame();
            }
            return done();
        }

        public string Log
        {
            get
            {
                string path = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
                if (!File.Exists(path)) return "";
                using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var r = new StreamReader(s)) return r.ReadToEnd();
            }
        }

        public static string Asset(string folder, string name)
        {
            string dir = Path.Combine(Paths.ConfigPath, "ColorizedInk", folder);
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }

        /// <summary>A PNG file header of this size, which is what the texture loader reads.</summary>
        public static byte[] Png(int width, int height)
        {
            var b = new byte[33];
            new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(b, 0);
            BitConverter.GetBytes(width).Reverse().ToArray().CopyTo(b, 16);
            BitConverter.GetBytes(height).Reverse().ToArray().CopyTo(b, 20);
            return b;
        }

        /// <summary>An object of the active scene by its path from the root.</summary>
        public static GameObject Find(string path)
        {
            int slash = path.IndexOf('/');
            string rootName = slash < 0 ? path : path.Substring(0, slash);
            var root = SceneManager.GetActiveScene().GetRootGameObjects().FirstOrDefault(g => g.name == rootName);
            if (root == null || slash < 0) return root;
            var t = root.transform.Find(path.Substring(slash + 1));
            return t == null ? null : t.gameObject;
        }

        /// <summary>Makes a new object at this path, reusing the objects above it, with these components.</summary>
        public static GameObject Make(string path, params Type[] components)
        {
            int slash = path.LastIndexOf('/');
            if (slash < 0) return new GameObject(path, components);
            var parent = Find(path.Substring(0, slash)) ?? Make(path.Substring(0, slash));
            return DemoScene.Child(parent, path.Substring(slash + 1), components);
        }

        public void Dispose()
        {
            if (Manager != null) UnityEngine.Object.Destroy(Manager);
            EngineLoop.Frame();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
