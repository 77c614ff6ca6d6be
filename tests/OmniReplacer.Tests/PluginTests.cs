/*
 * Runs each plugin feature end to end. A TestGame is built from rule JSON and an optional scene
 * builder, started, and pumped frame by frame until the expected change shows on scene objects,
 * render settings, files or the log. Files that rules name (textures, meshes, bundles, audio,
 * scene settings) are written before Start when the first load must see them, and after Start when
 * a reload, hotkey or scene load is under test. Key presses go through the Input stub, and scene
 * changes go through SceneManager.LoadScene, which destroys the old scene's objects, builds the
 * new one and raises sceneLoaded.
 */
using System.IO;
using System.Linq;
using BepInEx;
using Host;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using static OmniReplacer.Tests.TestGame;

namespace OmniReplacer.Tests
{
    /// <summary>One test a feature, each through the plugin as the host example starts it.</summary>
    public class PluginTests
    {
        [Fact]
        public void Load_CreatesFirstRunFilesAndLogsThatItLoaded()
        {
            using var game = new TestGame().Start();
            string cfg = Paths.ConfigPath;
            // A first start with no config writes the starter files: the main rules file, the
            // scene settings file with its instructions, the JSONs folder for per-scene rules, and
            // one asset folder per kind plus a README.
            Assert.Contains("\"TargetRules\"", File.ReadAllText(Path.Combine(cfg, "ColorizedInk.json")));
            Assert.Contains("\"Instructions\"", File.ReadAllText(Path.Combine(cfg, "SceneSettings.json")));
            Assert.True(Directory.Exists(Path.Combine(cfg, "JSONs")));
            foreach (var dir in new[] { "Textures", "Audio", "Meshes" }) Assert.True(Directory.Exists(Path.Combine(cfg, "ColorizedInk", dir)), dir);
            Assert.True(File.Exists(Path.Combine(cfg, "ColorizedInk", "README.txt")));
            Assert.Contains("Omni Replacer loaded!", game.Log);
        }

        [Fact]
        public void BurstEndsInFullScanThatSetsImageColour()
        {
            using var game = new TestGame(Rules($$"""{ "Root": "PlayerUI", "ComponentType": "Image", "PropertyName": "color", "Value": {{RedJson}} }""")).Start();
            var image = Find("PlayerUI").GetComponent<Image>();
            // The load log line ending in " rules (" appears while the startup burst still runs.
            Assert.True(RunUntil(() => game.Log.Contains(" rules (")));
            // At that point the image is still white; the colour is written only when the burst
            // ends in a full scan.
            Assert.True(game.Plugin.IsBursting);
            Assert.Equal(Color.white, image.color);
            Assert.True(RunUntil(() => image.color == Red));
            Assert.False(game.Plugin.IsBursting);
        }

        [Fact]
        public void Targeting_PicksExactlyTheObjectsTheFiltersName()
        {
            void Build()
            {
                Make("Menu", typeof(Image));
                Make("Enemy_A", typeof(Image));
                Make("Enemy_Boss", typeof(Image));
                // Three children share the name Slot, so the rule "Slot[1]" must pick one of them
                // by its order under Rack.
                for (int i = 0; i < 3; i++) Make("Rack/Slot", typeof(Image));
                Make("A/Cube", typeof(Image));
                Make("B/Cube", typeof(Image));
                Make("Deep/X/Y/Target", typeof(Image));
                Make("Lamp", typeof(Image));
                Make("Gated", typeof(Image));
                Make("Never", typeof(Image));
                Make("Off", typeof(Image));
            }
            string Rule(string filters) => $$"""{ {{filters}}, "ComponentType": "Image", "PropertyName": "color", "Value": {{RedJson}} }""";
            // Matching is as follows. "enemy" in RootContains matches Enemy_A regardless of case,
            // while RootNotContains keeps Enemy_Boss out. "X//Target" lets the double slash span
            // any depth (X/Y/Target). A Root array applies one rule to both A and B. PathContains
            // "Lamp" matches the root Lamp itself.
            using var game = new TestGame(Rules(
                Rule("\"Root\": \"Menu\""),
                Rule("\"RootContains\": \"enemy\", \"RootNotContains\": \"Boss\""),
                Rule("\"Root\": \"Rack\", \"Path\": \"Slot[1]\""),
                Rule("\"Root\": [\"A\", \"B\"], \"Path\": \"Cube\""),
                Rule("\"Root\": \"Deep\", \"Path\": \"X//Target\""),
                Rule("\"PathContains\": \"Lamp\""),
                Rule("\"Root\": \"Gated\", \"Scene\": \"OtherScene\""),
                Rule("\"Root\": \"Gated\", \"SceneContains\": \"test\""),
                Rule("\"Root\": \"Never\", \"Chance\": 0"),
                Rule("\"Root\": \"Off\", \"Enabled\": false")), Build).Start().Settle();

            Color ColourOf(string path) => Find(path).GetComponent<Image>().color;
            // Gated turns red even though its first rule names OtherScene, because the
            // SceneContains "test" rule matches the active TestScene regardless of case.
            foreach (var hit in new[] { "Menu", "Enemy_A", "A/Cube", "B/Cube", "Deep/X/Y/Target", "Lamp", "Gated" }) Assert.True(ColourOf(hit) == Red, hit);
            // Chance 0, Enabled false and RootNotContains each leave their root untouched.
            foreach (var miss in new[] { "Enemy_Boss", "Never", "Off" }) Assert.True(ColourOf(miss) == Color.white, miss);
            var slots = Find("Rack").GetComponentsInChildren(typeof(Image), true).Cast<Image>().Select(i => i.color == Red).ToArray();
            // The index counts from zero, so only the middle of the three slots turns red.
            Assert.Equal(new[] { false, true, false }, slots);
        }

        [Fact]
        public void Reflection_WritesDeepMembers()
        {
            void Build() { foreach (var n in "ABCDEFGHIJ") Make(n.ToString(), typeof(Brain)); Make("K", typeof(SubtitledAudioSource)); }
            string Rule(string root, string member, string value) => $$"""{ "Root": "{{root}}", "ComponentType": "Brain", "PropertyName": "{{member}}", "Value": {{value}} }""";
            // Member paths work as follows: [n] picks one element, [*] every element, [+] inserts
            // the value as a new element, [-n] removes element n and [-] the last one. A bare list
            // member takes a JSON array whole.
            using var game = new TestGame(Rules(
                Rule("A", "cues[1].text", "\"B!\""),
                Rule("B", "cues[*].text", "\"all\""),
                Rule("C", "cues[+]", "{ \"text\": \"mid\", \"time\": 0.7 }"),
                Rule("D", "cues[-0]", "true"),
                Rule("E", "cues[-]", "true"),
                Rule("F", "cues", "[{ \"text\": \"only\", \"time\": 9 }]"),
                Rule("G", "mood", "\"angry\""),
                Rule("H", "speed", "[3, 4]"),
                Rule("I", "enabled", "false"),
                Rule("J", "aim.x", "3"),
                """{ "Root": "K", "ComponentType": "SubtitledAudioSource", "PropertyName": "subtitles", "Value": "fast" }""",
                """{ "Root": "K", "ComponentType": "SubtitledAudioSource", "PropertyName": "enabled", "Value": false }"""), Build).Start().Settle();

            string Texts(string root) => string.Join(",", Find(root).GetComponent<Brain>().cues.Select(c => c.text));
            Assert.Equal("a,B!,c", Texts("A"));
            Assert.Equal("all,all,all", Texts("B"));
            // The inserted cue (time 0.7) lands between b (time 0.5) and c (time 1).
            Assert.Equal("a,b,mid,c", Texts("C"));
            // cues[-0] removes index 0, which leaves b,c.
            Assert.Equal("b,c", Texts("D"));
            // cues[-] drops the last cue, which leaves a,b.
            Assert.Equal("a,b", Texts("E"));
            Assert.Equal("only", Texts("F"));
            // The enum is set from the lower-case name "angry".
            Assert.Equal(Mood.Angry, Find("G").GetComponent<Brain>().mood);
            // With an array Value the outcome is one of its entries, so either 3 or 4 is accepted.
            Assert.Contains(Find("H").GetComponent<Brain>().speed, new[] { 3f, 4f });
            Assert.False(Find("I").GetComponent<Brain>().enabled);
            // Vector2 is a struct, yet setting aim.x takes effect on the component; y stays 0.
            Assert.Equal(new Vector2(3, 0), Find("J").GetComponent<Brain>().aim);
            // A value the member cannot hold is skipped, and the root's next rule still applies.
            Assert.False(Find("K").GetComponent<SubtitledAudioSource>().enabled);
        }

        [Fact]
        public void Assets_TexturesSpritesMeshesAndAudioComeFromTheirFolders()
        {
            using var game = new TestGame(Rules(
                """{ "Root": "Photo", "ComponentType": "RawImage", "PropertyName": "texture", "Value": "sample.png" }""",
                """{ "Root": "PlayerUI", "ComponentType": "Image", "PropertyName": "sprite", "Value": "sample.png" }""",
                """{ "Root": "Weapon", "ComponentType": "MeshFilter", "PropertyName": "mesh", "Value": "sample.obj" }""",
                """{ "Root": "Level1", "Path": "Props/Cubes/Cube 1", "ComponentType": "MeshFilter", "PropertyName": "mesh", "Value": "sample.bundle" }""",
                """{ "Root": "Pickup", "ComponentType": "AudioSource", "PropertyName": "clip", "Value": "sample.wav" }"""),
                () => { DemoScene.Build(); Make("Photo", typeof(RawImage)); });
            // The asset files are written before Start, so the first full scan finds each one in
            // its kind's folder.
            File.WriteAllBytes(Asset("Textures", "sample.png"), Png(4, 2));
            File.WriteAllText(Asset("Meshes", "sample.obj"), "v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nf 1 2 3 4\n");
            File.WriteAllText(Asset("Meshes", "sample.bundle"), "Mesh Gear\nMaterial Steel\n");
            File.WriteAllBytes(Asset("Audio", "sample.wav"), System.Text.Encoding.ASCII.GetBytes("RIFF\0\0\0\0WAVEfmt "));
            game.Start().Settle();

            Assert.Equal(4, Find("Photo").GetComponent<RawImage>().texture.width);
            Assert.Equal(2, Find("PlayerUI").GetComponent<Image>().sprite.texture.height);
            // The OBJ's single four-vertex face becomes two triangles: 2 × 3 = 6 indices.
            Assert.Equal(6, Find("Weapon").GetComponent<MeshFilter>().sharedMesh.triangles.Length);
            // The bundle-backed mesh carries the bundle file's name, not the "Gear" entry inside
            // it.
            Assert.Equal("sample.bundle", Find("Level1/Props/Cubes/Cube 1").GetComponent<MeshFilter>().sharedMesh.name);
            // The clip is named after its WAV file; only a header-sized file is written here.
            Assert.Equal("sample.wav", Find("Pickup").GetComponent<AudioSource>().clip?.name);
        }

        [Fact]
        public void AddComponent_AddsTheMissingComponentAndSetsItsMember()
        {
            using var game = new TestGame(Config("\"GroupToggles\": { \"F2\": \"drones\" }",
                """{ "Root": "Robot", "ComponentType": "Brain", "AddComponent": true, "PropertyName": "speed", "Value": 5 }""",
                """{ "Root": "Robot", "ComponentType": "Brain", "AddComponent": true, "PropertyName": "mood", "Value": "Angry" }""",
                """{ "Root": "Drone", "Group": "drones", "ComponentType": "Brain", "AddComponent": true, "PropertyName": "speed", "Value": 2 }"""),
                () => Make("Robot")).Start().Settle();
            Assert.True(RunUntil(() => Find("Robot").GetComponent<Brain>() != null));
            var brains = new System.Collections.Generic.List<Brain>();
            Find("Robot").GetComponents(brains);
            // Both Robot rules ask to add Brain, yet the object ends with a single Brain that
            // carries both values.
            Assert.Single(brains);
            Assert.Equal((5f, Mood.Angry), (brains[0].speed, brains[0].mood));

            // A switched-off group adds nothing to roots that appear later.
            Input.PressKey(KeyCode.F2);
            // Drone is made only after the toggle's burst is over.
            Assert.True(RunUntil(() => game.Log.Contains("'drones' disabled") && !game.Plugin.IsBursting));
            var drone = Make("Drone");
            // After 30 frames Drone still has no Brain, because its only rule belongs to the
            // disabled group.
            EngineLoop.RunFrames(30);
            Assert.Null(drone.GetComponent<Brain>());
        }

        [Fact]
        public void Prefab_SpawnsTheBundlePrefabAtTargetOrRoot()
        {
            string Rule(string root, string spec) => $$"""{ "Root": "{{root}}", "Path": "Slot", "PropertyName": "prefab", "Value": { "type": "assetbundle", {{spec}} } }""";
            using var game = new TestGame(Rules(
                Rule("SpawnT", "\"bundle\": \"props.bundle\", \"asset\": \"Crate\", \"instantiate_at\": \"target\""),
                Rule("SpawnR", "\"bundle\": \"props.bundle\", \"asset\": \"Crate\", \"instantiate_at\": \"root\", \"destroy_original\": true"),
                Rule("SpawnM", "\"bundle\": \"missing.bundle\", \"asset\": \"Crate\""),
                Rule("SpawnD", "\"bundle\": \"props.bundle\", \"asset\": \"Crate\", \"instantiate_at\": \"target\", \"destroy_original\": true")), () => { });
            // The bundle text lists one GameObject named Crate. Bundles, like meshes, are read
            // from the Meshes folder.
            File.WriteAllText(Asset("Meshes", "props.bundle"), "GameObject Crate\n");
            game.Start().Settle();

            // Prefab rules run in the instant pass, which roots that appear after the full scan get.
            var t = Make("SpawnT/Slot");
            t.transform.localPosition = new Vector3(1, 2, 3);
            var r = Make("SpawnR/Slot");
            r.transform.position = new Vector3(5, 0, 0);
            Make("SpawnM/Slot");
            var d = Make("SpawnD/Slot");
            d.transform.localPosition = new Vector3(0, 4, 0);
            // A few frames let the instant pass reach each new Slot.
            EngineLoop.RunFrames(3);

            var child = t.transform.Find("Crate(Clone)");
            Assert.NotNull(child);
            // With instantiate_at target, the clone is parented under Slot at local zero,
            // regardless of Slot's own offset (1, 2, 3).
            Assert.Equal(Vector3.zero, child.localPosition);
            var loose = SceneManager.GetActiveScene().GetRootGameObjects().Single(g => g.name == "Crate(Clone)");
            // With instantiate_at root, the clone sits at the scene root at Slot's world position
            // (5, 0, 0), and destroy_original then removes that Slot.
            Assert.Equal(new Vector3(5, 0, 0), loose.transform.position);
            Assert.True(r == null);
            // A missing bundle spawns nothing and only logs the asset it could not find.
            Assert.Equal(0, Find("SpawnM/Slot").transform.childCount);
            // A destroyed target leaves the clone in its place under its parent.
            Assert.True(d == null);
            // The clone takes the local position (0, 4, 0) that the destroyed Slot had.
            Assert.Equal(new Vector3(0, 4, 0), Find("SpawnD/Crate(Clone)").transform.localPosition);
            Assert.Contains("prefab asset 'missing.bundle/Crate' not found", game.Log);
        }

        [Fact]
        public void NewRoots_GetRulesFromTheScannerAndLargeOnesOverLaterFrames()
        {
            using var game = new TestGame(Rules(
                $$"""{ "RootContains": "Late", "ComponentType": "Image", "PropertyName": "color", "Value": {{RedJson}} }""")).Start().Settle();
            var late = Make("Late", typeof(Image));
            var big = Make("LateBig", typeof(Image));
            // The root plus 60 children make 61 transforms, which the scanner logs as a large root
            // and handles over later frames.
            for (int i = 0; i < 60; i++) Make("LateBig/Part" + i);
            // The limit of 10 passed to RunUntil bounds the wait. Both the small root and the
            // deferred large one get coloured without any burst.
            Assert.True(RunUntil(() => late.GetComponent<Image>().color == Red && big.GetComponent<Image>().color == Red, 10));
            Assert.False(game.Plugin.IsBursting);
            Assert.Contains("Deferred large root: LateBig (61 transforms)", game.Log);
        }

        [Fact]
        public void Enforcement_WritesAppliedValuesAgain()
        {
            using var game = new TestGame(Config("\"EnforceIntervalSeconds\": 0.25",
                $$"""{ "Root": "PlayerUI", "ComponentType": "Image", "PropertyName": "color", "Value": {{RedJson}} }""")).Start().Settle();
            var image = Find("PlayerUI").GetComponent<Image>();
            // The colour is changed outside the plugin. With EnforceIntervalSeconds at 0.25, the
            // rule writes Red again.
            image.color = Blue;
            Assert.True(RunUntil(() => image.color == Red, 30));
        }

        [Fact]
        public void HotReload_RevertsOldRulesAppliesNewOnesAndKeepsThemOnABadFile()
        {
            using var game = new TestGame(Rules(
                $$"""{ "Root": "PlayerUI", "ComponentType": "Image", "PropertyName": "color", "Value": {{RedJson}} }""")).Start().Settle();
            var image = Find("PlayerUI").GetComponent<Image>();
            var enemy = Find("Enemy_01").GetComponent<SpriteRenderer>();
            Assert.Equal(Red, image.color);

            // A clip file added after start loads with the reload that names it.
            File.WriteAllBytes(Asset("Audio", "job10.wav"), System.Text.Encoding.ASCII.GetBytes("RIFF\0\0\0\0WAVEfmt "));
            // No reload is called, so this write alone must trigger the reload. The PlayerUI rule
            // is gone, so its colour reverts to white, Enemy_01 turns green, and the clip file
            // added after start is loaded.
            File.WriteAllText(ConfigFile, Rules($$"""{ "Root": "Enemy_01", "ComponentType": "SpriteRenderer", "PropertyName": "color", "Value": {{GreenJson}} }""",
                """{ "Root": "Pickup", "ComponentType": "AudioSource", "PropertyName": "clip", "Value": "job10.wav" }"""));
            Assert.True(RunUntil(() => enemy.color == Green && image.color == Color.white && Find("Pickup").GetComponent<AudioSource>().clip?.name == "job10.wav"));

            File.WriteAllText(ConfigFile, "{ \"TargetRules\": [ oops");
            Assert.True(RunUntil(() => game.Log.Contains("Erro ao ler JSON")));
            // 45 more frames pass, and the earlier rules are still in force after the bad file.
            EngineLoop.RunFrames(45);
            Assert.Equal(Green, enemy.color);
        }

        [Fact]
        public void Hotkeys_ReloadConfigAssetsSceneFileAndGroups()
        {
            // GroupToggles binds key G to group "ui", and ReloadConfig moves from its default to
            // F9.
            const string settings = "\"Hotkeys\": { \"ReloadConfig\": \"F9\" }, \"GroupToggles\": { \"g\": \"ui\" }";
            using var game = new TestGame(Config(settings,
                $$"""{ "Root": "PlayerUI", "Group": "ui", "ComponentType": "Image", "PropertyName": "color", "Value": {{RedJson}} }""",
                """{ "Root": "Photo", "ComponentType": "RawImage", "PropertyName": "texture", "Value": "job11.png" }""",
                """{ "Root": "Pickup", "ComponentType": "AudioSource", "PropertyName": "clip", "Value": "job11.wav" }"""),
                () => { DemoScene.Build(); Make("Photo", typeof(RawImage)); });
            File.WriteAllBytes(Asset("Textures", "job11.png"), Png(4, 4));
            game.Start().Settle();
            var image = Find("PlayerUI").GetComponent<Image>();
            var photo = Find("Photo").GetComponent<RawImage>();

            // A group key switches its rules off and on again.
            Input.PressKey(KeyCode.G);
            // Switching the group off reverts PlayerUI to white. The second press waits until that
            // burst is over.
            Assert.True(RunUntil(() => image.color == Color.white && !game.Plugin.IsBursting));
            EngineLoop.RunFrames(20);
            Input.PressKey(KeyCode.G);
            Assert.True(RunUntil(() => image.color == Red));

            // F7 picks up a texture that changed on disk and a clip added after start.
            File.WriteAllBytes(Asset("Textures", "job11.png"), Png(8, 8));
            // The file is rewritten at a new size, and its write time is moved a minute ahead so
            // that it surely differs from the earlier write.
            File.SetLastWriteTimeUtc(Asset("Textures", "job11.png"), System.DateTime.UtcNow.AddMinutes(1));
            File.WriteAllBytes(Asset("Audio", "job11.wav"), System.Text.Encoding.ASCII.GetBytes("RIFF\0\0\0\0WAVEfmt "));
            Input.PressKey(KeyCode.F7);
            // F7 reloads assets: the texture comes back 8×8, and the clip file added after start
            // is loaded.
            Assert.True(RunUntil(() => photo.texture != null && photo.texture.width == 8 && Find("Pickup").GetComponent<AudioSource>().clip?.name == "job11.wav"));

            // The rebound reload key rereads SceneSettings.json, which the watcher does not watch.
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "SceneSettings.json"), """[ { "haloStrength": 0.25 } ]""");
            RenderSettings.haloStrength = 1f;
            EngineLoop.RunFrames(40);
            // After 40 frames the halo is still 1, so the change to this file alone did nothing.
            Assert.Equal(1f, RenderSettings.haloStrength);
            Input.PressKey(KeyCode.F9);
            // An array entry with no Scene key applies to the current scene, and the ui rule is
            // still Red after the full reload.
            Assert.True(RunUntil(() => RenderSettings.haloStrength == 0.25f && image.color == Red));

            // F8 writes the scene's rule file and loads it, which holds no rules yet.
            Input.PressKey(KeyCode.F8);
            // The new scene file has no rules and replaces the rule set, so PlayerUI reverts to
            // white.
            Assert.True(RunUntil(() => image.color == Color.white));
            Assert.Contains("\"TargetRules\": []", File.ReadAllText(Path.Combine(Paths.ConfigPath, "JSONs", "TestScene.json")));
        }

        [Fact]
        public void SceneLoad_MakesGlobalPlusSceneFileTheRuleSet()
        {
            string Rule(string root, string enabled = "true") => $$"""{ "Root": "{{root}}", "Enabled": {{enabled}}, "ComponentType": "SpriteRenderer", "PropertyName": "color", "Value": {{RedJson}} }""";
            void Build() { DemoScene.Build(); Make("Ghost", typeof(SpriteRenderer)); }
            // The main config has no rules; after each scene load the rule set comes from
            // JSONs/global.json plus one scene file.
            using var game = new TestGame(Rules()).Start().Settle();
            string dir = Path.Combine(Paths.ConfigPath, "JSONs");
            // Ghost's rule is disabled in the global file.
            File.WriteAllText(Path.Combine(dir, "global.json"), Rules(Rule("Enemy_01"), Rule("Ghost", "false")));
            File.WriteAllText(Path.Combine(dir, "Arena.json"), Rules(Rule("EnemyBoss")));
            File.WriteAllText(Path.Combine(dir, "5.json"), Rules(Rule("Ghost")));
            Color ColourOf(string root) => Find(root).GetComponent<SpriteRenderer>().color;

            // Arena.json exists, so 5.json is not used and Ghost stays white. The global Enemy_01
            // rule and Arena's EnemyBoss rule turn both red.
            SceneManager.LoadScene("Arena", 5, Build);
            Assert.True(RunUntil(() => ColourOf("Enemy_01") == Red && ColourOf("EnemyBoss") == Red && !game.Plugin.IsBursting));
            Assert.Equal(Color.white, ColourOf("Ghost"));

            // There is no Cave.json, so build index 5 selects 5.json and Ghost turns red.
            // EnemyBoss, rebuilt with the new scene, is left white.
            SceneManager.LoadScene("Cave", 5, Build);
            Assert.True(RunUntil(() => ColourOf("Enemy_01") == Red && ColourOf("Ghost") == Red && !game.Plugin.IsBursting));
            Assert.Equal(Color.white, ColourOf("EnemyBoss"));
        }

        [Fact]
        public void SceneSettings_ApplyFogAmbientAndSkyboxForTheMatchingScene()
        {
            using var game = new TestGame(Rules());
            // Entries are matched by Scene, and only the Night entry applies, so Day's fogDensity
            // leaves 0.01 in place.
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "SceneSettings.json"), """
                [ { "Scene": "Night", "fog": true, "fogColor": "#FF0000", "fogMode": "linear", "ambientIntensity": 0.25, "skybox": "sky.bundle" },
                  { "Scene": "Day", "fogDensity": 0.9 } ]
                """);
            // SceneSettings_7.json is read for build index 7, on top of the named entry.
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "SceneSettings_7.json"), """{ "haloStrength": 0.75 }""");
            File.WriteAllText(Asset("Meshes", "sky.bundle"), "Material NightSky\n");
            RenderSettings.fog = false;
            RenderSettings.fogDensity = 0.01f;
            RenderSettings.ambientIntensity = RenderSettings.haloStrength = 1f;
            game.Start().Settle();

            // No frames are pumped after LoadScene, so the settings must already be in place when
            // the call returns.
            SceneManager.LoadScene("Night", 7, DemoScene.Build);
            Assert.True(RenderSettings.fog);
            // "#FF0000" is read as hex and equals Red, and "linear" maps to FogMode.Linear.
            Assert.Equal(Red, RenderSettings.fogColor);
            Assert.Equal(FogMode.Linear, RenderSettings.fogMode);
            Assert.Equal(0.25f, RenderSettings.ambientIntensity);
            // The skybox is the material named inside sky.bundle.
            Assert.Equal("NightSky", RenderSettings.skybox.name);
            Assert.Equal(0.75f, RenderSettings.haloStrength);
            Assert.Equal(0.01f, RenderSettings.fogDensity);
        }

        [Fact]
        public void Profiler_LogsSlowRulesOnceTurnedOn()
        {
            string rule = $$"""{ "Id": "lateColour", "RootContains": "Late", "ComponentType": "Image", "PropertyName": "color", "Value": {{RedJson}} }""";
            using var game = new TestGame(Rules(rule)).Start().Settle();
            // Rewriting the config turns the profiler on with a 0 ms threshold, so a timed run of
            // the rule counts as slow and is logged under its Id.
            File.WriteAllText(ConfigFile, Config("\"Profiler\": { \"Enabled\": true, \"LogSlowAboveMs\": 0 }", rule));
            int n = 0;
            Assert.True(RunUntil(() =>
            {
                // Every 30th frame adds a new matching root so that the rule keeps running; the
                // wait is bounded at 480.
                if (Time.frameCount % 30 == 0) Make("Late" + n++, typeof(Image));
                return game.Log.Contains("[Profiler] slow rule 'lateColour'");
            }, 480));
        }

        [Fact]
        public void Reapply_FirstRevertsGraphicsPropertyBlocksAndMembers()
        {
            using var game = new TestGame(Config("\"GroupToggles\": { \"F1\": \"look\" }",
                $$"""{ "Root": "PlayerUI", "Group": "look", "ComponentType": "Image", "PropertyName": "color", "Value": {{RedJson}} }""",
                $$"""{ "Root": "Weapon", "Group": "look", "ComponentType": "Renderer", "PropertyName": "_Color", "Value": {{RedJson}} }""",
                """{ "Root": "SubtitleSource", "Group": "look", "ComponentType": "SubtitledAudioSource", "PropertyName": "subtitles.lines[0].subtitle", "Value": "Hi" }""",
                """{ "Root": "Robot", "Group": "look", "ComponentType": "Brain", "PropertyName": "aim.x", "Value": 3 }""",
                """{ "Root": "Photo", "Group": "look", "ComponentType": "RawImage", "PropertyName": "texture", "Value": "job15.png" }"""),
                () => { DemoScene.Build(); Make("Robot", typeof(Brain)); Make("Photo", typeof(RawImage)); });
            File.WriteAllBytes(Asset("Textures", "job15.png"), Png(2, 2));
            game.Start().Settle();
            var image = Find("PlayerUI").GetComponent<Image>();
            var renderer = Find("Weapon").GetComponent<MeshRenderer>();
            var lines = Find("SubtitleSource").GetComponent<SubtitledAudioSource>().subtitles.lines;
            var brain = Find("Robot").GetComponent<Brain>();
            var photo = Find("Photo").GetComponent<RawImage>();
            // Every rule is in group "look", covering a graphic colour, a renderer colour set
            // through a property block, a nested subtitle line, a struct field and a texture.
            Assert.True(image.color == Red && renderer.HasPropertyBlock() && lines[0].subtitle == "Hi" && brain.aim.x == 3 && photo.texture != null);

            Input.PressKey(KeyCode.F1);
            Assert.True(RunUntil(() => image.color == Color.white));
            // Reverting removes the property block altogether rather than writing the old colour
            // into it.
            Assert.False(renderer.HasPropertyBlock());
            Assert.Equal("Line 0", lines[0].subtitle);
            Assert.Equal(0f, brain.aim.x);
            // The photo had no texture before the rule, so reverting leaves it null.
            Assert.Null(photo.texture);
        }

        [Fact]
        public void FolderBootstrap_MakesTheFolderOrFallsBackUnderPlugins()
        {
            // A unique temp folder serves as the game root.
            string root = Path.Combine(Path.GetTempPath(), "omni-tests", System.Guid.NewGuid().ToString("N"));
            Paths.SetGameRoot(root);
            Directory.CreateDirectory(root);
            var errors = new System.Collections.Generic.List<string>();

            // Ensure returns true when it creates the folder, and it writes the given README
            // there.
            Assert.True(FolderBootstrap.Ensure(root, "Data", out string path, "read me", errors.Add));
            Assert.Equal(Path.Combine(root, "Data"), path);
            Assert.Equal("read me", File.ReadAllText(Path.Combine(path, "README.txt")));
            // On the existing folder a second call returns false and keeps the first README text.
            Assert.False(FolderBootstrap.Ensure(root, "Data", out _, "changed", errors.Add));
            Assert.Equal("read me", File.ReadAllText(Path.Combine(path, "README.txt")));
            Assert.Empty(errors);

            string notADirectory = Path.Combine(root, "file");
            File.WriteAllText(notADirectory, "");
            // A plain file sits where the base folder should be, so creation fails. Ensure returns
            // false, reports through the callback, and falls back to Data under the plugin path,
            // where a README is still written.
            Assert.False(FolderBootstrap.Ensure(notADirectory, "Data", out path, "x", errors.Add));
            Assert.Equal(Path.Combine(Paths.PluginPath, "Data"), path);
            Assert.True(File.Exists(Path.Combine(path, "README.txt")));
            Assert.Contains(errors, e => e.StartsWith("FolderBootstrap: failed to create"));
            // Only the temp root is removed; the fallback folder under the plugin path is left.
            Directory.Delete(root, true);
        }
    }
}
