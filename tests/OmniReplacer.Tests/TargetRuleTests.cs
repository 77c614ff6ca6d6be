/*
 * Checks how TargetRule.Init turns rule text into the derived fields that matching relies on. The
 * tests also cover the static helpers for trailing indexes and same-named siblings, value baking,
 * scene matching and the Chance gate. Most tests only build a rule, call Init and compare fields,
 * while the scene tests load a scene first.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace OmniReplacer.Tests
{
    public class TargetRuleTests
    {
        /// <summary>
        /// Calls Init to fill the derived fields and returns the rule, so it can be used inline.
        /// </summary>
        private static TargetRule Init(TargetRule rule)
        {
            rule.Init();
            return rule;
        }

        [Fact]
        public void Init_SplitsDeepPathsIntoAnchorAndTargets()
        {
            // Split at //, A/B becomes the anchor path and C and D the chained deep targets, with
            // the trailing * stripped from D.
            var chain = Init(new TargetRule { Path = "A/B//C//D*" });
            Assert.True(chain.IsDeepSearch);
            Assert.Equal(new[] { "A", "B" }, chain.PathParts);
            Assert.Equal(new[] { "C", "D" }, chain.DeepTargets);
            Assert.Equal("D", chain.CleanDeepTarget);
            Assert.Equal(new[] { new[] { "A", "B" } }, chain.PathMatchSets);

            var below = Init(new TargetRule { PathContains = "Player/Inventory/*" });
            Assert.True(below.IsDeepSearch);
            Assert.Equal(new[] { "Player", "Inventory" }, below.PathParts);
            Assert.Equal(new[] { "*" }, below.DeepTargets);
            Assert.Equal("*", below.CleanPathContains);

            // Nothing after // leaves no targets and an empty clean target.
            var empty = Init(new TargetRule { Path = "A//" });
            Assert.Empty(empty.DeepTargets);
            Assert.Equal("", empty.CleanDeepTarget);
        }

        [Fact]
        public void Init_SplitsPipeAlternativesAndCleansThem()
        {
            // Alternatives are split at |, trimmed, and dropped when empty. The first alternative
            // also fills the single-path fields.
            var rule = Init(new TargetRule { RootContains = "A/B| C ||", PathContains = "X/Y*|Z/" });
            Assert.Equal(new[] { new[] { "A", "B" }, new[] { "C" } }, rule.RootContainsPartSets);
            Assert.Equal(new[] { "A", "B" }, rule.RootContainsParts);
            // Cleaning removes the trailing * and the trailing slash.
            Assert.Equal(new[] { "X/Y", "Z" }, rule.PathContainsClean);
            Assert.Equal(new[] { "X", "Y" }, rule.PathParts);
            Assert.Equal("X/Y", rule.CleanPathContains);
        }

        [Fact]
        public void StripIndexAndSiblingIndex_CountOnlySameNamedSiblings()
        {
            // Only the index on the last segment is stripped, so A[1] stays.
            Assert.Equal("A[1]/B", TargetRule.StripIndex("A[1]/B[2]", out int i));
            Assert.Equal(2, i);
            // A non-number, a negative number, or an index not on the last segment is left alone
            // and gives -1.
            foreach (var raw in new[] { "Item[x]", "Item[-1]", "A[1]/B" })
            {
                Assert.Equal(raw, TargetRule.StripIndex(raw, out i));
                Assert.Equal(-1, i);
            }
            var rule = Init(new TargetRule { Root = "Rack[3]", Path = "Canvas/Button[2]" });
            // Both root and path lose their index, and PathLeaf is the path's last segment.
            Assert.Equal(("Rack", 3, "Canvas/Button", 2, "Button"), (rule.RootExact, rule.RootIndex, rule.PathExact, rule.PathIndex, rule.PathLeaf));

            SceneManager.LoadScene("Siblings", -1, () =>
            {
                var p = new GameObject("P").transform;
                // The children are X, Y, X, so child 2 is the second X.
                foreach (var n in new[] { "X", "Y", "X" }) new GameObject(n).transform.SetParent(p);
            });
            var parent = TestGame.Find("P").transform;
            // Only same-named siblings count, so the second X is index 1, not 2.
            Assert.True(TargetRule.MatchesSiblingIndex(parent.GetChild(2), 1));
            Assert.False(TargetRule.MatchesSiblingIndex(parent.GetChild(2), 2));
            // Y is first among Ys despite the X before it.
            Assert.True(TargetRule.MatchesSiblingIndex(parent.GetChild(1), 0));
            // -1 matches any child.
            Assert.True(TargetRule.MatchesSiblingIndex(parent.GetChild(0), -1));
        }

        /// <summary>
        /// Names are lowercased and lose underscores and an m_ prefix. The leaf is the last dotted
        /// part without its index. The colour flag follows the leaf, so textColor.a, whose leaf is
        /// a, is not a colour rule.
        /// </summary>
        [Theory]
        [InlineData("Font_Color", "fontcolor", "fontcolor", true)]
        [InlineData("m_FontColor", "fontcolor", "fontcolor", true)]
        [InlineData("textColor.a", "textcolor.a", "a", false)]
        [InlineData("behaviour.circleTint", "circletint", "circletint", true)]
        [InlineData("Materials[1]", "materials[1]", "materials", false)]
        public void Init_NormalizesTheNameAndFindsColourRulesByTheirLeaf(string property, string normalized, string leaf, bool colour)
        {
            var rule = Init(new TargetRule { PropertyName = property });
            Assert.Equal((normalized, leaf, colour), (rule.NormalizedPropName, rule.NormalizedLeafName, rule.IsColorRule));
        }

        /// <summary>
        /// No type gives every fast kind, and case is ignored, as graphic shows. An unknown type
        /// such as Brain gives 0.
        /// </summary>
        [Theory]
        [InlineData("", TargetRule.FastAll)]
        [InlineData("SpriteRenderer", TargetRule.FastRenderer)]
        [InlineData("Particle", TargetRule.FastParticle)]
        [InlineData("graphic", TargetRule.FastGraphic)]
        [InlineData("Brain", 0)]
        public void Init_SetsFastMaskFromTheComponentType(string type, int mask)
        {
            Assert.Equal(mask, Init(new TargetRule { ComponentType = type }).FastMask);
        }

        [Fact]
        public void BakeValue_TurnsObjectsIntoColoursAndNumbersIntoFloats()
        {
            var red = Init(new TargetRule { Value = JToken.Parse("{ \"r\": 1 }") });
            Assert.Equal(new Color(1, 0, 0, 1), red.ParsedValue);
            // Missing g and b read 0 and alpha defaults to 1. The baked gradient's second key
            // holds the same red.
            Assert.Equal(new Color(1, 0, 0, 1), red.BakedGradient.colorKeys[1].color);
            // x, y and w stand for r, g and a, and the missing z reads 0.
            Assert.Equal(new Color(0.5f, 0.25f, 0, 0.5f), Init(new TargetRule { Value = JToken.Parse("{ \"x\": 0.5, \"y\": 0.25, \"w\": 0.5 }") }).ParsedValue);
            // An object with only b stays a JObject rather than becoming a colour.
            Assert.IsType<JObject>(Init(new TargetRule { Value = JToken.Parse("{ \"b\": 1 }") }).ParsedValue);
            // An integer becomes a float, while booleans and strings stay as they are.
            Assert.Equal(3f, Init(new TargetRule { Value = 3 }).ParsedValue);
            Assert.Equal(false, Init(new TargetRule { Value = false }).ParsedValue);
            Assert.Equal("plain", Init(new TargetRule { Value = "plain" }).ParsedValue);
        }

        [Fact]
        public void MatchesScene_ByBuildIndexNamePathSuffixOrContains()
        {
            // Forest at build index 3, with no build delegate.
            SceneManager.LoadScene("Forest", 3, null);
            bool Matches(string scene, string contains = null) => Init(new TargetRule { Scene = scene, SceneContains = contains }).MatchesScene();
            Assert.True(Matches("3"));
            Assert.False(Matches("4"));
            Assert.True(Matches("FOREST"));
            Assert.True(Matches("Scenes/Forest.unity"));
            // Scene and SceneContains must both match, so est is not enough when Desert fails.
            Assert.False(Matches("Desert", "est"));
            Assert.True(Matches(null, "rEs"));
            // A rule with no scene condition matches.
            Assert.True(Matches(null));
        }

        [Fact]
        public void ShouldApply_NeverAtZeroAlwaysAtOne()
        {
            var never = Init(new TargetRule { Chance = 0f });
            var always = Init(new TargetRule { Chance = 1f });
            // Fifty tries at each end of the Chance range.
            for (int i = 0; i < 50; i++) Assert.True(!never.ShouldApply() && always.ShouldApply());
        }
    }
}
