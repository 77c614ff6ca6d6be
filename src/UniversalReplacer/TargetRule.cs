/*
 * Holds one replacement rule read from JSON and, through Init, turns its raw text fields into
 * ready-to-match data. This covers '|' alternatives split into '/' segment groups, deep-search
 * targets after '//', a normalized property name, Root and Path with any trailing [n] index
 * removed, a bitmask of component kinds, and a typed value. Init must run after deserialization
 * and before any field marked JsonIgnore is read, and it calls BakeValue as its last step.
 * MatchesScene checks the active scene against Scene or SceneContains, and the static StripIndex
 * and MatchesSiblingIndex handle the [n] index syntax.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace UniversalReplacer
{
    // --- Configuration Objects ---
    public class TargetRule
    {
        // ---- RAW JSON FIELDS ----
        public string Root;
        /// <summary>
        /// Each Contains and NotContains field accepts '|'-separated alternatives, and Init splits
        /// each alternative on '/' into a segment group.
        /// </summary>
        public string RootContains;
        public string Path;
        public string PathContains;
        public string RootNotContains;
        public string PathNotContains;
        /// <summary>
        /// Scene may be a build index number, an exact scene name or a suffix of the scene path;
        /// SceneContains is consulted only when Scene is empty.
        /// </summary>
        public string Scene;
        public string SceneContains;
        public string ComponentType;
        public bool AddComponent;
        public string PropertyName;
        /// <summary>
        /// Raw JSON token whose typed forms are filled in by BakeValue.
        /// </summary>
        public JToken Value;

        // ---- BAKED FIELDS ----
        [JsonIgnore] public string[] RootContainsParts;
        /// <summary>
        /// One segment array per '|' alternative, or null when the source field is empty.
        /// </summary>
        [JsonIgnore] public string[][] RootContainsPartSets;
        [JsonIgnore] public string[][] RootNotContainsPartSets;
        [JsonIgnore] public string[][] PathContainsPartSets;
        [JsonIgnore] public string[][] PathNotContainsPartSets;

        [JsonIgnore] public string[] PathContainsValues;      // split on '|', each trimmed
        [JsonIgnore] public string[] PathContainsClean;       // same but TrimEnd('*','/')
        [JsonIgnore] public string[] PathNotContainsValues;   // same
        [JsonIgnore] public string[][] PathMatchSets;         // either contains-list or Path's own segments

        [JsonIgnore] public int FastMask;        // Graphic|Renderer|Light|ParticleSystem|AudioSource
        [JsonIgnore] public string[] PathParts;  // Path (or first PathContains value) cleaned & split
        /// <summary>
        /// Set when the anchor (Path, or else the first PathContains value) contains "//".
        /// </summary>
        [JsonIgnore] public bool IsDeepSearch;
        [JsonIgnore] public string CleanDeepTarget;
        [JsonIgnore] public List<string> DeepTargets; // all segments after each '//'
        [JsonIgnore] public string CleanPathContains;        // first scoped fragment, cleaned
        [JsonIgnore] public string NormalizedPropName;  // lowercase, no "_" or "behavior."
        [JsonIgnore] public string NormalizedLeafName;  // NormalizedPropName minus any dotted prefix
        [JsonIgnore] public bool IsColorRule;           // property is colour-ish
        [JsonIgnore] public string RootExact;           // Root with any trailing [n] removed (null = none)
        [JsonIgnore] public string PathExact;           // same, for Path
        [JsonIgnore] public string PathLeaf;            // final segment of PathExact (fast-reject key)
        [JsonIgnore] public object ParsedValue;
        [JsonIgnore] public Color BakedColor;
        [JsonIgnore] public Gradient BakedGradient;
        [JsonIgnore] public float BakedFloat;
        [JsonIgnore] public string BakedString;
        [JsonIgnore] public bool BakedBool;

        /// <summary>
        /// Distinct powers of two, so FastAll = 1|2|4|8|16 = 31 selects every kind.
        /// </summary>
        internal const int FastGraphic = 1, FastRenderer = 2, FastLight = 4,
                           FastParticle = 8, FastAudio = 16, FastAll = 31;

        // --- Initialization ---
        public void Init()
        {
            // The split arrays come first because the anchor, CleanPathContains and PathMatchSets
            // below all read them.
            RootContainsPartSets = SplitSets(RootContains);
            RootNotContainsPartSets = SplitSets(RootNotContains);
            PathContainsPartSets = SplitSets(PathContains);
            PathNotContainsPartSets = SplitSets(PathNotContains);

            PathContainsValues = SplitValues(PathContains);
            PathNotContainsValues = SplitValues(PathNotContains);

            string propLower;
            int dot, bracket;

            if (PathContainsValues != null)
            {
                PathContainsClean = new string[PathContainsValues.Length];
                for (int k = 0; k < PathContainsValues.Length; k++)
                    PathContainsClean[k] = PathContainsValues[k].TrimEnd('*', '/');
            }

            // Only the first '|' alternative is kept here; the full list stays in
            // RootContainsPartSets.
            if (RootContainsPartSets != null && RootContainsPartSets.Length > 0)
                RootContainsParts = RootContainsPartSets[0];

            if (!string.IsNullOrEmpty(Scene))
            {
                Scene = Scene.Trim();
                // A numeric Scene such as "3" sets SceneBuildIndex = 3, after which MatchesScene
                // compares only the build index.
                if (int.TryParse(Scene, out int n)) SceneBuildIndex = n;
            }

            // Path takes priority; with Path empty and PathContains "A/B|C", the anchor is "A/B".
            string anchor = !string.IsNullOrEmpty(Path)
                ? Path
                : FirstValue(PathContainsValues);

            if (!string.IsNullOrEmpty(anchor))
            {
                if (anchor.Contains("//"))
                {
                    // Deep-search mode: "Chair//Ring/Glow" = find 'Chair', then search for 'Ring/Glow' beneath it
                    IsDeepSearch = true;
                    // "Chair//Ring/Glow" splits into {"Chair","Ring/Glow"}, giving DeepTargets
                    // {"Ring/Glow"}, CleanDeepTarget "Ring/Glow" and PathParts {"Chair"};
                    // "A//B//C*" gives DeepTargets {"B","C"} and CleanDeepTarget "C".
                    string[] segs = anchor.Split(DoubleSlash, StringSplitOptions.None);

                    // Segments that are empty after trimming are skipped, so DeepTargets can end
                    // up empty and CleanDeepTarget then becomes "".
                    DeepTargets = new List<string>(segs.Length - 1);
                    for (int i = 1; i < segs.Length; i++)
                    {
                        string cleanSeg = segs[i].TrimEnd('*', '/');
                        if (cleanSeg.Length > 0) DeepTargets.Add(cleanSeg); // one target per segment after each '//'
                    }

                    CleanDeepTarget = DeepTargets.Count > 0
                        ? DeepTargets[DeepTargets.Count - 1]
                        : "";

                    // In deep mode, only the part before the first "//" becomes PathParts, split
                    // on '/' without trimming.
                    PathParts = segs[0].Split(Slash, StringSplitOptions.RemoveEmptyEntries);
                }
                else
                {
                    PathParts = anchor.TrimEnd('*', '/').Split(Slash, StringSplitOptions.RemoveEmptyEntries);
                }
            }
            // In deep mode this is the last deep target even when PathContains is also set;
            // otherwise it is the first PathContains value with trailing '*' and '/' removed, or
            // null.
            CleanPathContains = IsDeepSearch
                ? CleanDeepTarget
                : FirstClean(PathContainsValues);
            // "behavior.material._EmissionMap" → "material.emissionmap"
            NormalizedPropName = (PropertyName ?? "").ToLowerInvariant()
                                                     .Replace("_", "")
                                                     .Replace("behavior.", "")
                                                     .Replace("behaviour.", "");
            // The leaf is the part after the last dot, cut at any '['; for example
            // "material.color[1]" gives "color[1]", then "color", which makes IsColorRule true.
            propLower = NormalizedPropName;
            dot = propLower.LastIndexOf('.');
            if (dot >= 0) propLower = propLower.Substring(dot + 1);
            bracket = propLower.IndexOf('[');
            if (bracket >= 0) propLower = propLower.Substring(0, bracket);
            NormalizedLeafName = propLower;
            // This is a substring test, so leaf names such as "tintcolor" or "basecolor" also
            // count as colour rules.
            IsColorRule = propLower.Contains("color") || propLower.Contains("tint");

            // Explicit PathContains groups win; otherwise the anchor's own segments form a single
            // group, and the result is null when neither exists.
            PathMatchSets = PathContainsPartSets ?? (PathParts != null ? new string[][] { PathParts } : null);

            // "Button[2]" gives RootExact "Button" and RootIndex 2; a value without a valid
            // trailing index is kept as is with index -1, and null stays null.
            RootExact = StripIndex(Root, out RootIndex);
            PathExact = StripIndex(Path, out PathIndex);
            // "Canvas/Panel/Label" gives "Label"; with no '/', LastIndexOf returns -1, so the
            // whole string is the leaf.
            PathLeaf = PathExact == null ? null : PathExact.Substring(PathExact.LastIndexOf('/') + 1);

            // Which component kinds could this rule touch?
            FastMask = 0;
            // The name match runs both ways: "SpriteRenderer" contains "Renderer" and sets bit 2,
            // while "ParticleSystemRenderer" sets 2|8 = 10. A name such as "Image" matches none of
            // them and leaves the mask at 0.
            if (string.IsNullOrEmpty(ComponentType))
                FastMask = FastAll;
            else
            {
                if (MatchesComponentName("Graphic")) FastMask |= FastGraphic;
                if (MatchesComponentName("Renderer")) FastMask |= FastRenderer;
                if (MatchesComponentName("Light")) FastMask |= FastLight;
                if (MatchesComponentName("ParticleSystem")) FastMask |= FastParticle;
                if (MatchesComponentName("AudioSource")) FastMask |= FastAudio;
            }

            // Baking comes last; it reads only Value, plus PropertyName for its warning.
            BakeValue();
        }

        // ---- helpers ----

        /// <summary>"a|b|c" → {"a","b","c"}; drops empty tokens and null for null input.</summary>
        private static string[] SplitValues(string raw)
        {
            // Empty tokens are removed before trimming, so a whitespace-only token survives as an
            // empty string.
            if (string.IsNullOrEmpty(raw)) return null;
            string[] parts = raw.Split(Pipe, StringSplitOptions.RemoveEmptyEntries);
            for (int k = 0; k < parts.Length; k++) parts[k] = parts[k].Trim();
            return parts.Length > 0 ? parts : null;
        }

        /// <summary>"a/b|c" → {{"a","b"},{"c"}} — one AND-group per '|' value.</summary>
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
        /// Called only when ComponentType is non-empty; the comparison ignores case.
        /// </summary>
        private bool MatchesComponentName(string typeName)
        {
            // Either direction
            return typeName.IndexOf(ComponentType, StringComparison.OrdinalIgnoreCase) >= 0 ||
                   ComponentType.IndexOf(typeName, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>"Root[12]" → "Root", idx=12. Leaves anything without a trailing [n] untouched.</summary>
        internal static string StripIndex(string raw, out int index)
        {
            // For "Root[12]", open = 4 and close = 7, so the text "12" is parsed and "Root" is
            // returned; "Item[x]", "Item[-1]" and "a[1]b" come back unchanged with index -1.
            index = -1;
            if (string.IsNullOrEmpty(raw)) return raw;
            int open = raw.LastIndexOf('[');
            int close = raw.EndsWith("]") ? raw.Length - 1 : -1;
            if (open < 0 || close != raw.Length - 1) return raw;
            if (!int.TryParse(raw.Substring(open + 1, close - open - 1), out int n) || n < 0) return raw;
            index = n;

            return raw.Substring(0, open);
        }

        /// <summary>True if t is the idx-th same-named child under its parent. idx=-1 always passes.</summary>
        internal static bool MatchesSiblingIndex(Transform t, int idx)
        {
            // Counts the siblings with the same name that come before t; among children A, B, A,
            // the second A matches idx 1.
            if (idx < 0) return true;
            Transform parent = t.parent;
            // Scene-root objects have no parent, so their plain sibling index is compared, without
            // filtering by name.
            if (parent == null) return t.GetSiblingIndex() == idx;
            int seen = 0;
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform sib = parent.GetChild(i);
                if (sib == t) return seen == idx;
                if (sib.name == t.name) seen++;
            }
            // Reached only if t is not found among its parent's children.
            return false;
        }

        // --- tiny nullable-safe array accessors ---
        private static string FirstValue(string[] vals)
        {
            return (vals != null && vals.Length > 0) ? vals[0] : null;
        }
        private static string FirstClean(string[] vals)
        {
            return (vals != null && vals.Length > 0) ? vals[0].TrimEnd('*', '/') : null;
        }

        public bool MatchesScene()
        {
            // A rule with neither scene field set matches every scene.
            if (string.IsNullOrEmpty(Scene) && string.IsNullOrEmpty(SceneContains)) return true;
            Scene active = SceneManager.GetActiveScene();

            if (!string.IsNullOrEmpty(Scene))
            {
                if (SceneBuildIndex >= 0) return active.buildIndex == SceneBuildIndex;
                if (string.Equals(active.name, Scene, StringComparison.OrdinalIgnoreCase)) return true;
                // The path suffix allows, for example, Scene "Menu.unity" to match a scene stored
                // at "Assets/Scenes/Menu.unity".
                if (!string.IsNullOrEmpty(active.path) &&
                    active.path.EndsWith(Scene, StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
            // Reached only when Scene is empty, so this is a case-insensitive substring test on
            // the scene name.
            return active.name.IndexOf(SceneContains, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static readonly char[] Slash = { '/' };
        private static readonly char[] Pipe = { '|' };
        private static readonly string[] DoubleSlash = { "//" };

        public int MaterialIndex = -1;
        /// <summary>
        /// Stays -1 unless Init parses Scene as an integer.
        /// </summary>
        [JsonIgnore] public int SceneBuildIndex = -1;
        [JsonIgnore] public int RootIndex = -1; // [N] on Root, else -1
        [JsonIgnore] public int PathIndex = -1; // [N] on Path, else -1

        internal void BakeValue()
        {
            // With no Value, nothing is baked and ParsedValue stays null.
            if (Value == null) return;
            try
            {
                switch (Value.Type)
                {
                    case JTokenType.Object:
                        // Any of r, g, x or y turns the object into a colour: {"x":1,"y":0.5}
                        // gives Color(1, 0.5, 0, 1), since missing channels default to 0 and a
                        // missing alpha to 1.
                        if (Value["r"] != null || Value["g"] != null ||
                            Value["x"] != null || Value["y"] != null)
                        {
                            BakedColor = new Color(
                                dv("r") ?? dv("x") ?? 0f,
                                dv("g") ?? dv("y") ?? 0f,
                                dv("b") ?? dv("z") ?? 0f,
                                dv("a") ?? dv("w") ?? 1f);
                            ParsedValue = BakedColor;
                            // The gradient is flat, with the same colour and alpha at time 0 and
                            // time 1.
                            BakedGradient = new Gradient();
                            BakedGradient.SetKeys(
                                new[] { new GradientColorKey(BakedColor, 0f), new GradientColorKey(BakedColor, 1f) },
                                new[] { new GradientAlphaKey(BakedColor.a, 0f), new GradientAlphaKey(BakedColor.a, 1f) });
                        }
                        else
                        {
                            // Any other object is kept as the raw JToken.
                            ParsedValue = Value; // let the slow path sort it out
                        }
                        break;
                    case JTokenType.String:
                        BakedString = (string)Value;
                        string low = BakedString.ToLowerInvariant();
                        // The extension check runs on the lowercased copy, so "Icon.PNG" is handed
                        // to GetTexture; the original spelling is what gets passed.
                        if (low.EndsWith(".png") || low.EndsWith(".jpg"))
                            ParsedValue = ResourceManager.GetTexture(BakedString);
                        else if (low.EndsWith(".wav") || low.EndsWith(".mp3") || low.EndsWith(".ogg"))
                            ParsedValue = ResourceManager.GetAudio(BakedString);
                        else if (low.EndsWith(".obj") || low.EndsWith(".bundle") || low.EndsWith(".ab"))
                            ParsedValue = ResourceManager.GetMesh(BakedString);
                        else
                            ParsedValue = BakedString;
                        break;
                    case JTokenType.Integer:
                    case JTokenType.Float:
                        // Integers are also stored as float, so 3 becomes 3f.
                        BakedFloat = Value.Value<float>();
                        ParsedValue = BakedFloat;
                        break;
                    case JTokenType.Boolean:
                        BakedBool = Value.Value<bool>();
                        ParsedValue = BakedBool;
                        break;
                    default:
                        // Arrays and other token types are converted generically with ToObject.
                        ParsedValue = Value.ToObject<object>();
                        break;
                }
            }
            catch (Exception e)
            {
                // Any exception during baking is logged instead of thrown, so Init still returns
                // and fields assigned before the failure keep their values.
                UniversalReplacer.Plugin.Log.LogWarning($"Rule '{PropertyName}': unreadable Value ({e.Message}) — rule will not apply.");
            }
        }

        private float? dv(string key)
        {
            JToken t = Value[key];
            // A missing key or a JSON null yields null, letting the ?? chains fall through to the
            // alias and then the default; a value that cannot be read as a float throws and is
            // caught in BakeValue.
            return (t == null || t.Type == JTokenType.Null) ? (float?)null : Value.Value<float>(key);
        }


    }
}
