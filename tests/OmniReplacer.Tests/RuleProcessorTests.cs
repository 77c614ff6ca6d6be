/*
 * Exercises the rule processor end to end. Each test writes rule JSON into the config, builds a
 * scene, starts the plugins and lets them settle, then reads back the components the rules
 * targeted. Between them, the tests cover how each component kind takes a value, how Root, Path
 * and deep paths pick objects, and member paths into arrays. They also cover group toggles,
 * periodic enforcement, missing-path warnings, root indexes and random picks of values.
 */
using System.IO;
using System.Linq;
using Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static OmniReplacer.Tests.TestGame;

namespace OmniReplacer.Tests
{
    public class RuleProcessorTests
    {
        [Fact]
        public void FullScan_AppliesEachKindOfComponentItsOwnWay()
        {
            // The target is spliced in as raw JSON, so a caller can pass Root alone or Root with
            // Path.
            string Rule(string target, string type, string member, string value) => $$"""{ {{target}}, "ComponentType": "{{type}}", "PropertyName": "{{member}}", "Value": {{value}} }""";
            // Adds a trail and a renderer with two material slots to the demo scene, so the slot
            // index can be checked.
            void Build()
            {
                DemoScene.Build();
                Make("Trail", typeof(TrailRenderer));
                var two = Make("TwoSlots", typeof(MeshRenderer)).GetComponent<MeshRenderer>();
                two.sharedMaterials = new[] { new Material(Shader.Find("Standard")), new Material(Shader.Find("Standard")) };
            }
            // Each rule targets a different component kind, and the TwoSlots rule also carries
            // MaterialIndex 1.
            using var game = new TestGame(Rules(
                Rule("\"Root\": \"TwoSlots\"", "Renderer", "_Color", RedJson + ", \"MaterialIndex\": 1"),
                Rule("\"Root\": \"Weapon\"", "MeshRenderer", "Glossiness", "0.25"),
                Rule("\"Root\": \"Boss\", \"Path\": \"Body\"", "Renderer", "MainTex", "\"rp.png\""),
                Rule("\"Root\": \"EnemyBoss\"", "SpriteRenderer", "color", GreenJson),
                Rule("\"Root\": \"Laser\"", "LineRenderer", "endColor", RedJson),
                Rule("\"Root\": \"Trail\"", "TrailRenderer", "width", "3"),
                Rule("\"Root\": \"Sun\"", "Light", "intensity", "2"),
                Rule("\"Root\": \"Explosion\"", "ParticleSystem", "startColor", GreenJson),
                Rule("\"Root\": \"Pickup\"", "AudioSource", "volume", "0.5"),
                Rule("\"Root\": \"PlayerUI\", \"Path\": \"HUD\"", "Text", "text", "\"Hello\"")), Build);
            // The texture is written before Start, so it already exists when the Boss rule looks
            // it up.
            File.WriteAllBytes(Asset("Textures", "rp.png"), Png(2, 2));
            game.Start().Settle();

            var block = new MaterialPropertyBlock();
            var two = Find("TwoSlots").GetComponent<MeshRenderer>();
            two.GetPropertyBlock(block, 0);
            // Slot 0 stays empty because the rule names slot 1 only.
            Assert.True(block.isEmpty);
            two.GetPropertyBlock(block, 1);
            Assert.Equal(Red, block.GetColor("_Color"));
            Find("Weapon").GetComponent<MeshRenderer>().GetPropertyBlock(block, 0);
            // Glossiness and MainTex end up as the block properties _Glossiness and _MainTex.
            Assert.Equal(0.25f, block.GetFloat("_Glossiness"));
            Find("Boss/Body").GetComponent<MeshRenderer>().GetPropertyBlock(block, 0);
            Assert.Equal("rp.png", block.GetTexture("_MainTex").name);
            Assert.Equal(Green, Find("EnemyBoss").GetComponent<SpriteRenderer>().color);
            var line = Find("Laser").GetComponent<LineRenderer>();
            // One endColor rule leaves the start colour, the end colour and the first gradient key
            // all red.
            Assert.True(line.startColor == Red && line.endColor == Red && line.colorGradient.colorKeys[0].color == Red);
            var trail = Find("Trail").GetComponent<TrailRenderer>();
            // One width value fills both ends of the trail.
            Assert.True(trail.startWidth == 3f && trail.endWidth == 3f);
            Assert.Equal(2f, Find("Sun").GetComponent<Light>().intensity);
            var ps = Find("Explosion").GetComponent<ParticleSystem>();
            Assert.Equal(Green, ps.main.startColor.color);
            ps.GetComponent<ParticleSystemRenderer>().GetPropertyBlock(block, 0);
            // The particle colour reaches both the main module and the renderer's property block.
            Assert.Equal(Green, block.GetColor("_Color"));
            Assert.Equal(0.5f, Find("Pickup").GetComponent<AudioSource>().volume);
            Assert.Equal("Hello", Find("PlayerUI/HUD").GetComponent<Text>().text);
        }

        [Fact]
        public void MatchesPath_FindsThePartsInOrderFromTheLeafUp()
        {
            // Loads a scene at build index -1 whose build delegate makes the whole
            // Canvas/UI/Panel/Button chain.
            UnityEngine.SceneManagement.SceneManager.LoadScene("Paths", -1, () => Make("Canvas/UI/Panel/Button"));
            var button = Find("Canvas/UI/Panel/Button").transform;
            // Case is ignored, so ui matches UI.
            Assert.True(RuleProcessor.MatchesPath(button, new[] { "ui", "Button" }));
            // A part may match part of a name, and parts need not be adjacent: Pan matches Panel,
            // with UI skipped.
            Assert.True(RuleProcessor.MatchesPath(button, new[] { "Canvas", "Pan" }));
            // Order counts, so Button followed by UI fails.
            Assert.False(RuleProcessor.MatchesPath(button, new[] { "Button", "UI" }));
            // Each part needs its own object, so one Button cannot match twice.
            Assert.False(RuleProcessor.MatchesPath(button, new[] { "Button", "Button" }));
            // An empty part list matches.
            Assert.True(RuleProcessor.MatchesPath(button, new string[0]));
        }

        [Fact]
        public void DeepSearch_StarReachesEverythingBelowAndChainsKeepTheShallowestMatch()
        {
            void Build()
            {
                Make("Bag", typeof(Image));
                Make("Bag/Pouch/Coin", typeof(Image));
                Make("Ship/Deck/Gun/Barrel", typeof(Image));
                Make("Ship/Deck/Gun/Gun", typeof(Image));
                Make("Ship/Hold/Barrel", typeof(Image));
            }
            string Rule(string root, string path) => $$"""{ "Root": "{{root}}", "Path": "{{path}}", "ComponentType": "Image", "PropertyName": "color", "Value": {{RedJson}} }""";
            using var game = new TestGame(Rules(Rule("Bag", "Items/*"), Rule("Ship", "x//Gun//Barrel")), Build).Start().Settle();
            bool IsRed(string path) => Find(path).GetComponent<Image>().color == Red;
            Assert.True(IsRed("Bag") && IsRed("Bag/Pouch/Coin"));
            Assert.True(IsRed("Ship/Deck/Gun/Barrel"));
            // Hold/Barrel has no Gun above it, so the chain does not reach it.
            Assert.False(IsRed("Ship/Hold/Barrel"));
            // Gun/Gun matches Gun but not the Barrel the chain ends in.
            Assert.False(IsRed("Ship/Deck/Gun/Gun"));
        }

        [Fact]
        public void Reflection_ArraysAreRebuiltAndAnOutOfRangeIndexChangesNothing()
        {
            string Rule(string member, string value) => $$"""{ "Root": "Bot", "Group": "g", "ComponentType": "Brain", "PropertyName": "{{member}}", "Value": {{value}} }""";
            // F2 toggles group g, which all three rules belong to.
            using var game = new TestGame(Config("\"GroupToggles\": { \"F2\": \"g\" }",
                Rule("marks[+]", "[{ \"text\": \"late\", \"time\": 9 }, { \"text\": \"early\", \"time\": 1 }]"),
                Rule("cues[-5]", "true"),
                Rule("cues[7].text", "\"nope\"")), () => Make("Bot", typeof(Brain))).Start().Settle();
            var brain = Find("Bot").GetComponent<Brain>();
            Assert.True(RunUntil(() => brain.marks.Length == 4));
            // The appended marks land among the existing ones rather than after them:
            // x,early,y,late.
            Assert.Equal("x,early,y,late", string.Join(",", brain.marks.Select(m => m.text)));
            // Both out-of-range indexes, -5 and 7, leave cues as they were.
            Assert.Equal("a,b,c", string.Join(",", brain.cues.Select(c => c.text)));

            Input.PressKey(KeyCode.F2);
            // Toggling the group removes the appended marks again.
            Assert.True(RunUntil(() => brain.marks.Length == 2));
            Assert.Equal("x,y", string.Join(",", brain.marks.Select(m => m.text)));
        }

        [Fact]
        public void Enforcement_RewritesValuesButNeverAppendsAgain()
        {
            using var game = new TestGame(Config("\"EnforceIntervalSeconds\": 0.1",
                """{ "Root": "Bot", "ComponentType": "Brain", "PropertyName": "cues[+]", "Value": { "text": "d", "time": 2 } }""",
                """{ "Root": "Bot", "ComponentType": "Brain", "PropertyName": "speed", "Value": 7 }"""),
                () => Make("Bot", typeof(Brain))).Start().Settle();
            var brain = Find("Bot").GetComponent<Brain>();
            // Changes speed behind the rule's back, so enforcement has something to rewrite.
            brain.speed = 1f;
            EngineLoop.RunFrames(30);
            Assert.Equal(7f, brain.speed);
            // Speed is rewritten, but d is not appended a second time.
            Assert.Equal("a,b,c,d", string.Join(",", brain.cues.Select(c => c.text)));
        }

        [Fact]
        public void MissingPath_WarnsOncePerRule()
        {
            // Two roots share the name Crate, and neither has a Lid.
            void Build() { Make("Crate"); Make("Crate"); }
            using var game = new TestGame(Rules("""{ "Root": "Crate", "Path": "Lid", "ComponentType": "Image", "PropertyName": "color", "Value": 1 }"""), Build).Start().Settle();
            // One warning for the rule, not one per Crate root.
            Assert.Single(game.Log.Split('\n'), l => l.Contains("Rule found nothing: Image color — path 'Lid' under root 'Crate'"));
        }

        [Fact]
        public void RootIndex_CountsOnlySameNamedRootsInTheFullScanAndForNewRoots()
        {
            // Other sits between the two Dup roots, so the second Dup is root 2 overall but Dup[1]
            // among its namesakes.
            void Build() { Make("Dup", typeof(Image)); Make("Other"); Make("Dup", typeof(Image)); }
            using var game = new TestGame(Rules(
                $$"""{ "Root": "Dup[1]", "ComponentType": "Image", "PropertyName": "color", "Value": {{RedJson}} }""",
                $$"""{ "Root": "Late[1]", "ComponentType": "Image", "PropertyName": "color", "Value": {{RedJson}} }"""), Build).Start().Settle();
            var dups = UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects().Where(g => g.name == "Dup").ToArray();
            // Indexes count from 0, so the first Dup keeps white.
            Assert.Equal(Color.white, dups[0].GetComponent<Image>().color);
            Assert.Equal(Red, dups[1].GetComponent<Image>().color);
            var first = Make("Late", typeof(Image));
            // Frames pass so the first Late root is seen before the second one appears.
            EngineLoop.RunFrames(10);
            var second = Make("Late", typeof(Image));
            // Late[1] still reaches the second Late root, created after the full scan.
            Assert.True(RunUntil(() => second.GetComponent<Image>().color == Red, 30));
            Assert.Equal(Color.white, first.GetComponent<Image>().color);
        }

        [Fact]
        public void RandomPick_LoadsThePickedFileAsASingleValueWould()
        {
            using var game = new TestGame(Rules("""{ "Root": "Pickup", "ComponentType": "AudioSource", "PropertyName": "clip", "Value": ["p1.wav", "p2.wav"] }"""));
            // Both candidate files get the same short content, so whichever one is picked loads.
            foreach (var name in new[] { "p1.wav", "p2.wav" }) File.WriteAllBytes(Asset("Audio", name), System.Text.Encoding.ASCII.GetBytes("RIFF\0\0\0\0WAVEfmt "));
            game.Start().Settle();
            // Either name is accepted, since the pick is random.
            Assert.Contains(Find("Pickup").GetComponent<AudioSource>().clip?.name, new[] { "p1.wav", "p2.wav" });
        }
    }
}
