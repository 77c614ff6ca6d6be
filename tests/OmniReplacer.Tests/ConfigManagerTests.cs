/*
 * Drives ConfigManager directly on rule files written to disk. The tests check how JSON rules and
 * settings are parsed, clamped and sorted into lookup buckets, and how a bad value or a bad file
 * is handled. Each test starts a TestGame before it touches the manager, then reads the result
 * from the manager's public collections. The Load helper turns the file watcher off, so a later
 * write changes the rule set only when the test calls ReloadConfig or LoadSceneRules itself.
 */
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;
using static OmniReplacer.Tests.TestGame;

namespace OmniReplacer.Tests
{
    public class ConfigManagerTests
    {
        /// <summary>
        /// Writes the JSON to a rules file in an "other" subfolder of the config path and builds a
        /// manager on it. It waits for the load by pumping frames until at least one rule appears,
        /// so the JSON passed in must yield a rule or the assertion fails.
        /// </summary>
        private static ConfigManager Load(string json)
        {
            string path = Path.Combine(Paths.ConfigPath, "other", "rules.json");
            // File.WriteAllText does not create missing folders, so the subfolder is made first.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, json);
            var config = new ConfigManager(path);
            // With the watcher off, later writes to this file take effect only through explicit
            // calls.
            config.EnableWatcher(false);
            Assert.True(RunUntil(() => config.Rules.Count > 0));
            return config;
        }

        [Fact]
        public void FirstLoad_PutsSceneSettingsAndPreloadedClipsInForceWithoutAReload()
        {
            using var game = new TestGame(Rules("""{ "Root": "Pickup", "ComponentType": "AudioSource", "PropertyName": "clip", "Value": "first.wav" }"""));
            // The scene settings and the clip file are written before Start, so the first load
            // must apply the TestScene entry (fog on) and the clip without any reload.
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "SceneSettings.json"), """{ "Scene": "TestScene", "fog": true }""");
            File.WriteAllBytes(Asset("Audio", "first.wav"), System.Text.Encoding.ASCII.GetBytes("RIFF\0\0\0\0WAVEfmt "));
            RenderSettings.fog = false;
            game.Start().Settle();

            Assert.True(RenderSettings.fog);
            Assert.Equal("first.wav", Find("Pickup").GetComponent<AudioSource>().clip?.name);
        }

        [Fact]
        public void Parse_ExpandsRootPathArraysAndReadsChanceEnabledAndSettings()
        {
            using var game = new TestGame().Start();
            var config = Load("""
                { "EnforceIntervalSeconds": -2,
                  "Hotkeys": { "ReloadConfig": "f9", "ReloadAssets": "Nope" },
                  "GroupToggles": { "f1": "a", "F1": "b", "Bad": "c", "F2": 3, "F3": "" },
                  "profiler": { "enabled": "true", "thresholdMs": -1 },
                  "TargetRules": [
                    { "Root": ["A", "B"], "Path": ["x", "y"], "PropertyName": "p", "Chance": 50 },
                    { "Root": "C", "PropertyName": "q", "Chance": 0.25 },
                    { "Root": "D", "PropertyName": "r", "Chance": 150 },
                    { "Root": "E", "PropertyName": "s", "Chance": -3 },
                    { "Root": "F", "PropertyName": "t", "Enabled": false },
                    { "Root": "G", "PropertyName": "u", "Enabled": "false" } ] }
                """);
            // Root and Path arrays expand to every pairing: two roots times two paths give A/x,
            // A/y, B/x and B/y. Rule F (Enabled false) is dropped, but rule G, whose Enabled is
            // the string "false", is kept.
            Assert.Equal(new[] { "A/x", "A/y", "B/x", "B/y", "C/", "D/", "E/", "G/" }, config.Rules.Select(r => r.Root + "/" + r.Path));
            // Traced per rule: Chance 50 gives 0.5 for each of the four expanded rules, 0.25
            // stays, 150 ends at 1, -3 ends at 0, and a rule with no Chance gets 1.
            Assert.Equal(new[] { 0.5f, 0.5f, 0.5f, 0.5f, 0.25f, 1f, 0f, 1f }, config.Rules.Select(r => r.Chance));
            // Root lookup ignores case: key "a" finds both rules whose root is "A".
            Assert.Equal(2, config.RulesByRoot["a"].Count);
            // A negative enforce interval is read as 0.
            Assert.Equal(0f, config.EnforceIntervalSeconds);
            // Key names are read without regard to case ("f9" gives F9). The unknown name "Nope"
            // keeps the default F7, and the unset scene-file key is F8.
            Assert.Equal((KeyCode.F9, KeyCode.F7, KeyCode.F8), (config.ReloadConfigKey, config.ReloadAssetsKey, config.CreateSceneJsonKey));
            // "f1" and "F1" name the same key, so the later entry "b" wins. "Bad" (no such key), a
            // number value and an empty group name are dropped, which leaves one entry.
            Assert.Equal("b", Assert.Single(config.GroupToggles, kv => kv.Key == KeyCode.F1).Value);
            Assert.Single(config.GroupToggles);
            // The string "true" does not turn the profiler on, and this section leaves the slow
            // threshold at 0.
            Assert.False(config.ProfilerEnabled);
            Assert.Equal(0f, config.ProfilerSlowThresholdMs);
        }

        [Fact]
        public void Index_PutsEachRuleUnderItsRootContainsPathOrGlobalBucket()
        {
            using var game = new TestGame().Start();
            var config = Load("""
                { "TargetRules": [
                    { "Root": "A", "RootContains": "ignored", "PropertyName": "p" },
                    { "RootContains": "Enemy", "RootNotContains": "Boss", "PropertyName": "p" },
                    { "RootContains": ["Enemy"], "RootNotContains": "Boss", "PropertyName": "q" },
                    { "RootContains": "Enemy", "PropertyName": "p" },
                    { "Path": "Canvas/Button", "PropertyName": "p" },
                    { "PathContains": "Lamp", "PropertyName": "p" },
                    { "Group": "g", "PropertyName": "p" } ] }
                """);
            // A rule with an exact Root goes only into the root index, even when it also has
            // RootContains.
            Assert.Single(config.RulesByRoot);
            // Rules with the same contains and not-contains terms share a bucket, whether the term
            // is a string or a one-element array. So the two 'Enemy'-but-not-'Boss' rules make a
            // bucket of 2, and the plain 'Enemy' rule makes a bucket of 1.
            Assert.Equal(new[] { 2, 1 }, config.RulesByRootContains.Select(kv => kv.Value.Count));
            // Both the exact Path rule and the PathContains rule land in the path-contains index.
            Assert.Equal(2, config.RulesByPathContains.Count);
            // Only the rule with no root or path filter (Group only) is global.
            Assert.Single(config.RulesGlobal);
            // A name can match through a contains term ("SmallEnemy") or through an exact root
            // regardless of case ("a").
            Assert.True(config.CouldMatchByName("SmallEnemy") && config.CouldMatchByName("a") && !config.CouldMatchByName("Tree"));
            // Groups start enabled. ToggleGroup returns the new state, so the first call yields
            // false and the second yields true.
            Assert.False(config.ToggleGroup("g"));
            Assert.False(config.IsGroupEnabled(config.RulesGlobal[0]));
            Assert.True(config.ToggleGroup("g"));
        }

        [Fact]
        public void MainConfig_AnUnreadableChanceAbortsTheParseAndKeepsTheRules()
        {
            using var game = new TestGame().Start();
            var config = Load("""{ "TargetRules": [ { "Root": "A", "PropertyName": "p" } ] }""");
            var before = config.Rules;
            // "often" cannot be read as a Chance, and in the main config that fails the whole
            // parse, not just the rule.
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "other", "rules.json"), """{ "TargetRules": [ { "Root": "B", "PropertyName": "p", "Chance": "often" } ] }""");
            config.ReloadConfig(true);
            Assert.True(RunUntil(() => game.Log.Contains("Erro ao ler JSON")));
            // The manager keeps the very same list object, not a new or emptied one.
            Assert.Same(before, config.Rules);
        }

        [Fact]
        public void SceneRules_SkipABadRuleOrFileAndFallBackToTheBuildIndex()
        {
            using var game = new TestGame().Start();
            var config = Load("""{ "TargetRules": [ { "Root": "A", "PropertyName": "p" } ] }""");
            string dir = config.JsonRulesDir;
            // In global.json the unreadable Chance skips only its own rule, logged as rule #1, and
            // the Root array still expands into G2 and G3. These rules have no ComponentType or
            // PropertyName and still load.
            File.WriteAllText(Path.Combine(dir, "global.json"), """{ "TargetRules": [ { "Root": "G1", "Chance": "often" }, { "Root": ["G2", "G3"] } ] }""");
            File.WriteAllText(Path.Combine(dir, "Broken.json"), "{ nope");
            File.WriteAllText(Path.Combine(dir, "4.json"), """{ "targetRules": [ { "Root": "Four" } ] }""");

            // Broken.json exists but does not parse, so the set holds only the global rules. A
            // scene file that fails does not fall back to 4.json, and the main config's rule A is
            // no longer in the set.
            config.LoadSceneRules("Broken", 4);
            Assert.Equal(new[] { "G2", "G3" }, config.Rules.Select(r => r.Root));
            Assert.Contains("Skipping rule #1", game.Log);
            Assert.Contains("Failed to load scene rules", game.Log);

            // There is no Missing.json, so the build-index file 4.json is used. Its lower-case
            // "targetRules" key is still read.
            config.LoadSceneRules("Missing", 4);
            Assert.Equal(new[] { "G2", "G3", "Four" }, config.Rules.Select(r => r.Root));

            File.WriteAllText(Path.Combine(dir, "Kept.json"), """{ "TargetRules": [ { "Root": "Mine" } ] }""");
            // CreateSceneJson leaves the existing Kept.json as it is, so loading gives its rule
            // "Mine" rather than an empty list.
            config.CreateSceneJson("Kept", 9);
            config.LoadSceneRules("Kept", 9);
            Assert.Equal(new[] { "G2", "G3", "Mine" }, config.Rules.Select(r => r.Root));
        }
    }
}
