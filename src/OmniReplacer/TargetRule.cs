/*
 * Describes one replacement rule as read from JSON and prepares it for fast matching. Init must
 * run once after deserialization and before any matching, because it fills every JsonIgnore cache
 * from the public fields. It splits pipe-separated alternatives into slash-separated segment
 * chains, parses the path pattern into anchor segments plus deep targets, and normalizes the
 * property name. It also computes a bitmask of component domains and has BakeValue turn Value into
 * typed fields. At match time, MatchesScene, ShouldApply, StripIndex and MatchesSiblingIndex
 * answer per-object questions from those caches.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OmniReplacer
{
    /// <summary>
    /// Newtonsoft.Json fills the public fields from a rule entry; every JsonIgnore field keeps its
    /// default until Init runs.
    /// </summary>
    public class TargetRule
    {
        public string Id;
        public string Root;
        public string RootContains;
        public string Path;
        public string PathContains;
        public string RootNotContains;
        public string PathNotContains;
        public string Scene;
        public string SceneContains;
        public string Group;
        /// <summary>
        /// Read by ShouldApply: 1 or more always applies, 0 or less never does, and a value between
        /// is compared against UnityEngine.Random.value on each call.
        /// </summary>
        public float Chance = 1.0f;
        public int MaterialIndex = -1;
        public string ComponentType;
        public bool AddComponent = false;
        public string PropertyName;
        public JToken Value;

        // Internal — populated at load, never serialised.
        [JsonIgnore] public int SceneBuildIndex = -1;

        // Split caches — avoid Split() allocations on the hot path.
        [JsonIgnore] public string[] RootContainsParts;
        /// <summary>
        /// One segment array per pipe alternative, so "A/B|C" gives [[A,B],[C]]. These arrays can
        /// come from the static _setCache and be shared by several rules, so they must not be
        /// modified.
        /// </summary>
        [JsonIgnore] public string[][] RootContainsPartSets;
        [JsonIgnore] public string[][] RootNotContainsPartSets;
        [JsonIgnore] public string[][] PathContainsPartSets;
        [JsonIgnore] public string[][] PathNotContainsPartSets;
        /// <summary>
        /// Trimmed pipe alternatives, not split by slash; PathContainsClean holds the same entries
        /// with trailing '*' and '/' removed.
        /// </summary>
        [JsonIgnore] public string[] PathContainsValues;
        [JsonIgnore] public string[] PathContainsClean;
        [JsonIgnore] public string[] PathNotContainsValues;
        [JsonIgnore] public string[][] PathMatchSets;
        /// <summary>
        /// Set by Init from ComponentType using the Fast* bits below; an empty ComponentType gives
        /// FastAll.
        /// </summary>
        [JsonIgnore] public int FastMask;

        // Path target split
        [JsonIgnore] public string[] PathParts;

        // "//" double-star: "A//B" anchors at A and matches B at any
        // descendant depth. PathParts holds the segments before the "//";
        // DeepTargets holds the cleaned segments after each "//" ("*" kept
        // as is), and CleanDeepTarget is the last of them.
        //   Path = "A/*"     -> PathParts = [A]; DeepTargets = ["*"].
        //   PathContains     -> with no deep search, the contains-anchor
        //                       ("CleanPathContains") is the first
        //                       cleaned alternative.
        [JsonIgnore] public bool IsDeepSearch;
        [JsonIgnore] public string CleanDeepTarget;
        [JsonIgnore] public List<string> DeepTargets;
        [JsonIgnore] public string CleanPathContains;

        // Property normalized once
        [JsonIgnore] public string NormalizedPropName;

        // Dotted-path handling: "m_Color.r", "textColor.a", "outlineColor.r"
        // The leaf segment is what drives type inference + color detection;
        // the whole path is what the writer walks.
        [JsonIgnore] public string NormalizedLeafName;
        [JsonIgnore] public bool IsColorRule;

        // Hot-path strings: "[N]" siblings are stripped once at load.
        [JsonIgnore] public string RootExact;
        [JsonIgnore] public string PathExact;
        [JsonIgnore] public string PathLeaf;
        /// <summary>
        /// -1 means no "[N]" suffix was given, and MatchesSiblingIndex then accepts any sibling.
        /// </summary>
        [JsonIgnore] public int RootIndex = -1;
        [JsonIgnore] public int PathIndex = -1;
        [JsonIgnore] public string MemoSig;

        // Value baked into its target type once at load.
        [JsonIgnore] public object ParsedValue;
        [JsonIgnore] public Color BakedColor;
        [JsonIgnore] public Gradient BakedGradient;
        [JsonIgnore] public float BakedFloat;
        [JsonIgnore] public string BakedString;
        [JsonIgnore] public bool BakedBool;

        private static readonly char[] Slash = new char[] { '/' };
        private static readonly char[] Pipe = new char[] { '|' };
        private static readonly string[] DoubleSlash = new string[] { "//" };

        /// <summary>
        /// Upper bound on _setCache entries; on reaching it the whole cache is cleared rather than
        /// one entry evicted.
        /// </summary>
        private const int MaxSetCache = 64;

        // FastMask bits — which component domains this rule can touch.
        internal const int FastGraphic = 1, FastRenderer = 2, FastLight = 4,
                           FastParticle = 8, FastAudio = 16, FastAll = 31;

        /// <summary>
        /// Steps depend on earlier ones: PathContainsValues feeds the path pattern, IsDeepSearch
        /// decides CleanPathContains, PathParts and PathContainsPartSets feed PathMatchSets, and
        /// BakeValue runs last.
        /// </summary>
        public void Init()
        {
            RootContainsPartSets = GetSplitSets(RootContains);
            RootNotContainsPartSets = GetSplitSets(RootNotContains);
            // The \x01 separator keeps root filters distinct when joined: "AB" with "" and "A"
            // with "B" give different keys.
            MemoSig = RootContains + "\x01" + RootNotContains;
            PathContainsPartSets = GetSplitSets(PathContains);
            PathNotContainsPartSets = GetSplitSets(PathNotContains);
            PathContainsValues = SplitValues(PathContains);
            PathNotContainsValues = SplitValues(PathNotContains);
            // PathContainsClean stays null when PathContains is empty or holds only pipes.
            if (PathContainsValues != null) {
                PathContainsClean = new string[PathContainsValues.Length];
                for (int i = 0; i < PathContainsValues.Length; i++)
                    PathContainsClean[i] = PathContainsValues[i].TrimEnd('*', '/');
            }
            // The first alternative is kept on its own, so "A/B|C" gives RootContainsParts [A,B].
            if (RootContainsPartSets != null && RootContainsPartSets.Length > 0)
                RootContainsParts = RootContainsPartSets[0];

            if (!string.IsNullOrEmpty(Scene))
            {
                Scene = Scene.Trim();
                // A numeric Scene such as "3" becomes a build index, and MatchesScene then
                // compares only buildIndex.
                if (int.TryParse(Scene, out int bi))
                    SceneBuildIndex = bi;
            }

            // Path wins over PathContains. With only PathContains "X/Y|Z", just "X/Y" is parsed
            // below, and the other alternatives take no part in deep-search parsing.
            string pathStr = !string.IsNullOrEmpty(Path) ? Path : FirstValue(PathContainsValues);

            if (!string.IsNullOrEmpty(pathStr))
            {
                if (pathStr.Contains("//"))
                {
                    // Double-star: "A//B/C" anchors at A then matches the
                    // remaining chain at any descendant depth. The path
                    // segments are split once here.
                    IsDeepSearch = true;
                    // Example: "A/B//C//D*" splits into ["A/B","C","D*"], which gives PathParts
                    // [A,B], DeepTargets [C,D] and CleanDeepTarget "D".
                    string[] doubleParts = pathStr.Split(DoubleSlash, StringSplitOptions.None);
                    DeepTargets = new List<string>(doubleParts.Length - 1);
                    for (int di = 1; di < doubleParts.Length; di++)
                    {
                        string dp = doubleParts[di];
                        if (dp == "*") DeepTargets.Add("*");
                        else
                        {
                            // cleaned segment can be empty
                            dp = dp.TrimEnd('*', '/');
                            if (dp.Length > 0) DeepTargets.Add(dp);
                        }
                    }
                    // With no usable segment after "//", as in "A//", DeepTargets is empty and
                    // CleanDeepTarget is the empty string.
                    CleanDeepTarget = DeepTargets.Count > 0 ? DeepTargets[DeepTargets.Count - 1] : "";
                    PathParts = doubleParts[0].Split(Slash, StringSplitOptions.RemoveEmptyEntries);
                }
                else if (pathStr.EndsWith("/*"))
                {
                    // "Player/Inventory/*"
                    IsDeepSearch = true;
                    string cleanPath = pathStr.Substring(0, pathStr.Length - 2);
                    PathParts = cleanPath.Split(Slash, StringSplitOptions.RemoveEmptyEntries);
                    DeepTargets = new List<string> { "*" };
                    CleanDeepTarget = "*";
                }
                else
                {
                    PathParts = pathStr.TrimEnd('*', '/').Split(Slash, StringSplitOptions.RemoveEmptyEntries);
                }
            }

            // For a deep rule this is the last deep target, even when the pattern came from Path
            // rather than PathContains.
            CleanPathContains = IsDeepSearch ? CleanDeepTarget : FirstClean(PathContainsValues);

            // Normalize: "m_FontColor" -> "fontcolor", "behavior.circleColor" -> "circlecolor";
            // the serialized-field prefix "m_" is dropped from each member name first.
            NormalizedPropName = System.Text.RegularExpressions.Regex.Replace((PropertyName ?? "").ToLowerInvariant(), @"(^|\.)m_", "$1")
                                                     .Replace("_", "")
                                                     .Replace("behavior.", "")
                                                     .Replace("behaviour.", "");

            // Leaf = whatever comes after the last dot. "fontcolor.r" -> "r",
            // "localposition.x" -> "x". If there are no dots, leaf == whole
            // normalized name, which keeps every existing single-property
            // rule ("book", "color", "position", "text", ...) behaving
            // exactly as before.
            string leaf = NormalizedPropName;
            int last = leaf.LastIndexOf('.');
            if (last >= 0) leaf = leaf.Substring(last + 1);
            // An index suffix is cut from the leaf: "m_Materials[1]" normalizes to "materials[1]"
            // and leaves the leaf "materials".
            int bracket = leaf.IndexOf('[');
            if (bracket >= 0) leaf = leaf.Substring(0, bracket);
            // Because only the leaf decides, "textColor.a" is not a color rule: its leaf "a"
            // contains neither "color" nor "tint".
            NormalizedLeafName = leaf;

            // "fontcolor", "outlinecolor", "basemapcolor" and any "tint"
            // leaf all count.
            IsColorRule = leaf.Contains("color") || leaf.Contains("tint");

            // Deep rules match on their anchor chain; the others share the
            // pipe chains cached above, or their single path chain.
            PathMatchSets = IsDeepSearch && PathParts != null
                ? new string[][] { PathParts }
                : PathContainsPartSets ?? (PathParts != null ? new string[][] { PathParts } : null);

            // Only Root and Path take a sibling index. "Canvas/Button[2]" gives PathExact
            // "Canvas/Button", PathIndex 2 and PathLeaf "Button"; with no slash, PathLeaf is the
            // whole PathExact.
            RootExact = StripIndex(Root, out RootIndex);
            PathExact = StripIndex(Path, out PathIndex);
            PathLeaf = PathExact == null ? null : PathExact.Substring(PathExact.LastIndexOf('/') + 1);

            // Which component domains this rule can possibly touch.
            FastMask = 0;
            if (string.IsNullOrEmpty(ComponentType)) FastMask = FastAll;
            else
            {
                // Matching runs both ways and ignores case. "SpriteRenderer" contains "Renderer"
                // and sets FastRenderer, while "Particle" lies inside "ParticleSystem" and sets
                // FastParticle. A type matching none of the names leaves FastMask at 0.
                if (MatchesComponentName("Graphic")) FastMask |= FastGraphic;
                if (MatchesComponentName("Renderer")) FastMask |= FastRenderer;
                if (MatchesComponentName("Light")) FastMask |= FastLight;
                if (MatchesComponentName("ParticleSystem")) FastMask |= FastParticle;
                if (MatchesComponentName("AudioSource")) FastMask |= FastAudio;
            }

            // Runs last; for file-like strings it loads resources through ResourceManager during
            // Init.
            BakeValue();
        }

        private static string[] SplitValues(string raw)
        {
            // Empty pieces are removed and the rest trimmed: "A| B " gives ["A","B"], and "||"
            // gives null.
            if (string.IsNullOrEmpty(raw)) return null;
            string[] vals = raw.Split(Pipe, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < vals.Length; i++) vals[i] = vals[i].Trim();
            return vals.Length > 0 ? vals : null;
        }

        private static readonly Dictionary<string, string[][]> _setCache =
            new Dictionary<string, string[][]>(8);

        /// <summary>
        /// Memoizes SplitSets by the raw string, so rules with identical filters get the same
        /// arrays. Empty input returns null and is never cached.
        /// </summary>
        private static string[][] GetSplitSets(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            if (_setCache.TryGetValue(raw, out var cached)) return cached;
            var sets = SplitSets(raw);
            if (sets == null) return null;
            // When full, the whole cache is cleared before the new entry is stored, so at most
            // MaxSetCache entries exist.
            if (_setCache.Count >= MaxSetCache) _setCache.Clear();
            _setCache[raw] = sets;
            return sets;
        }

        private static string[][] SplitSets(string raw)
        {
            string[] vals = SplitValues(raw);
            if (vals == null) return null;
            string[][] sets = new string[vals.Length][];
            for (int i = 0; i < vals.Length; i++)
                sets[i] = vals[i].Split(Slash, StringSplitOptions.RemoveEmptyEntries);
            return sets;
        }

        /// <summary>
        /// Only called once Init has ruled out an empty ComponentType, which both IndexOf calls
        /// rely on.
        /// </summary>
        private bool MatchesComponentName(string typeName)
        {
            return typeName.IndexOf(ComponentType, StringComparison.OrdinalIgnoreCase) >= 0
                || ComponentType.IndexOf(typeName, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Strip a trailing "[N]" sibling index off a path
        /// segment, so "parent/child[N]" names the Nth same-named
        /// sibling.</summary>
        internal static string StripIndex(string raw, out int index)
        {
            index = -1;
            if (string.IsNullOrEmpty(raw)) return raw;
            // LastIndexOf finds the final bracket: "A[1]/B[2]" gives "A[1]/B" and 2. "Item[x]",
            // "Item[-1]" and "A[1]/B" come back unchanged with index -1.
            int o = raw.LastIndexOf('[');
            if (o < 0 || !raw.EndsWith("]")) return raw;
            string body = raw.Substring(o + 1, raw.Length - o - 2);
            if (!int.TryParse(body, out int i) || i < 0) return raw;
            index = i;
            return raw.Substring(0, o);
        }

        /// <summary>
        /// The index counts only same-named siblings: with children [X, Y, X], the second X has
        /// index 1. A scene root counts the same-named roots of its scene. The method returns
        /// false if t is not found under its parent.
        /// </summary>
        internal static bool MatchesSiblingIndex(Transform t, int idx)
        {
            if (idx < 0) return true;
            Transform p = t.parent;
            var roots = p == null ? t.gameObject.scene.GetRootGameObjects() : null;
            int n = 0;
            for (int i = 0; i < (p != null ? p.childCount : roots.Length); i++)
            {
                Transform c = p != null ? p.GetChild(i) : roots[i].transform;
                if (c == t) return n == idx;
                if (c.name == t.name) n++;
            }
            return false;
        }

        private static string FirstValue(string[] vals)
        {
            if (vals == null || vals.Length == 0) return null;
            return vals[0];
        }

        private static string FirstClean(string[] vals)
        {
            if (vals == null || vals.Length == 0) return null;
            return vals[0].TrimEnd('*', '/');
        }

        /// <summary>
        /// Scene takes precedence and SceneContains is ignored whenever Scene is set. A name such
        /// as "Levels/Forest.unity" can also match through the end of the scene path.
        /// </summary>
        public bool MatchesScene()
        {
            if (string.IsNullOrEmpty(Scene) && string.IsNullOrEmpty(SceneContains)) return true;
            Scene active = SceneManager.GetActiveScene();
            if (!string.IsNullOrEmpty(Scene))
            {
                // build index beats name
                if (SceneBuildIndex >= 0) return active.buildIndex == SceneBuildIndex;
                if (string.Equals(active.name, Scene, StringComparison.OrdinalIgnoreCase)) return true;
                return !string.IsNullOrEmpty(active.path) && active.path.EndsWith(Scene, StringComparison.OrdinalIgnoreCase);
            }
            return active.name.IndexOf(SceneContains, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public bool ShouldApply()
        {
            if (Chance >= 1.0f) return true;
            if (Chance <= 0f) return false;
            return UnityEngine.Random.value < Chance;
        }

        /// <summary>Parse Value once. Colors, gradients, and strings that end
        /// in a known extension become real Unity objects held on the rule;
        /// numbers and bools are baked into their fields.</summary>
        internal void BakeValue()
        {
            // A missing Value leaves ParsedValue null and every Baked field at its default.
            if (Value == null) return;
            try
            {
                // JSON-object form {"r":n,"g":n,"b":n,"a":n} or the {"x","y","z","w"}
                // alias.
                float? Comp(string key) =>
                    Value[key] is JToken jt && jt.Type != JTokenType.Null ? (float?)jt.Value<float>() : null;
                switch (Value.Type)
                {
                    case JTokenType.Object:
                        // Any of r, g, x or y marks a color. Missing channels default to 0 and
                        // alpha to 1, so {"r":1} bakes opaque red, and r wins over x when both are
                        // present. {"b":1} alone stays a raw JToken.
                        if (Value["r"] != null || Value["g"] != null || Value["x"] != null || Value["y"] != null)
                        {
                            BakedColor = new Color(
                                Comp("r") ?? Comp("x") ?? 0f,
                                Comp("g") ?? Comp("y") ?? 0f,
                                Comp("b") ?? Comp("z") ?? 0f,
                                Comp("a") ?? Comp("w") ?? 1f);
                            ParsedValue = BakedColor;
                            // The gradient is flat, with the same color and alpha at time 0 and
                            // time 1.
                            BakedGradient = new Gradient();
                            BakedGradient.SetKeys(new[] { new GradientColorKey(BakedColor, 0f), new GradientColorKey(BakedColor, 1f) },
                                                  new[] { new GradientAlphaKey(BakedColor.a, 0f), new GradientAlphaKey(BakedColor.a, 1f) });
                        }
                        else ParsedValue = Value;
                        break;
                    case JTokenType.String:
                        BakedString = (string)Value;
                        string low = BakedString.ToLowerInvariant();
                        // Extensions are compared in lower case, so "Hit.WAV" loads as audio. Only
                        // these extensions trigger a load; any other string stays text.
                        if (low.EndsWith(".png") || low.EndsWith(".jpg")) ParsedValue = ResourceManager.GetTexture(BakedString);
                        else if (low.EndsWith(".wav") || low.EndsWith(".mp3") || low.EndsWith(".ogg")) ParsedValue = ResourceManager.GetAudio(BakedString);
                        else if (low.EndsWith(".obj") || low.EndsWith(".bundle") || low.EndsWith(".ab")) ParsedValue = ResourceManager.GetMesh(BakedString);
                        else ParsedValue = BakedString;
                        break;
                    case JTokenType.Integer:
                    case JTokenType.Float:
                        // Integers are baked as floats too, so 3 becomes 3f.
                        BakedFloat = Value.Value<float>();
                        ParsedValue = BakedFloat;
                        break;
                    case JTokenType.Boolean:
                        BakedBool = Value.Value<bool>();
                        ParsedValue = BakedBool;
                        break;
                    default:
                        // Arrays and other token types are converted generically and get no Baked
                        // field.
                        ParsedValue = Value.ToObject<object>();
                        break;
                }
            }
            catch (Exception e)
            {
                // An unreadable Value is reported and left unbaked.
                Plugin.Log.LogWarning($"Rule '{PropertyName}': unreadable Value ({e.Message}) — rule will not apply.");
            }
        }
    }
}
