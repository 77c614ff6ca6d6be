/*
 * Loads the plugin's JSON rule configuration, turns it into TargetRule objects, and keeps several
 * lookup indexes over them that other code queries while the game runs. A reload first reads the
 * file on the calling thread. It then parses the text on a worker task into plain RawRule records,
 * and builds and indexes the TargetRules back through Plugin.EnqueueAction. A version counter
 * drops results from reloads that a newer one has superseded. A file watcher only schedules a
 * reload; Tick performs it once writes have been quiet for half a second. Per-scene files in the
 * JSONs folder can replace the indexed rule set, and group toggles switch rule groups on and off
 * without rebuilding anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace OmniReplacer {
/// <summary>
/// Holds both the parsed settings and the live rule indexes. Each rebuild clears and refills the
/// index collections in place, so references to them held elsewhere keep seeing current contents,
/// while Rules itself is replaced by a new list.
/// </summary>
public class ConfigManager {
    public List<TargetRule> Rules { get; private set; } = new List<TargetRule>();
    /// <summary>
    /// Rules whose RootExact is set, keyed by that name case-insensitively. Each rule goes into
    /// exactly one of this, RulesByRootContains, RulesByPathContains or RulesGlobal, checked in
    /// that order.
    /// </summary>
    public Dictionary<string, List<TargetRule>> RulesByRoot { get; } = new Dictionary<string, List<TargetRule>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One entry per distinct RootContains plus RootNotContains pair, so rules sharing both filters
    /// are grouped under one key.
    /// </summary>
    public List<KeyValuePair<string, List<TargetRule>>> RulesByRootContains { get; } = new List<KeyValuePair<string, List<TargetRule>>>();
    /// <summary>
    /// Rules with no root filter but with a Path or PathContains.
    /// </summary>
    public List<TargetRule> RulesByPathContains { get; } = new List<TargetRule>();
    /// <summary>
    /// Rules with no root or path filter at all.
    /// </summary>
    public List<TargetRule> RulesGlobal { get; } = new List<TargetRule>();
    /// <summary>
    /// Lowercased name fragments gathered from every rule's filters; CouldMatchByName reads them.
    /// </summary>
    private HashSet<string> _ruleNameTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Never negative: parsing clamps it with Math.Max(0, value).
    /// </summary>
    public float EnforceIntervalSeconds { get; private set; } = 1.0f;
    public KeyCode ReloadConfigKey { get; private set; } = KeyCode.F6;
    public KeyCode ReloadAssetsKey { get; private set; } = KeyCode.F7;
    public KeyCode CreateSceneJsonKey { get; private set; } = KeyCode.F8;
    /// <summary>
    /// Maps each group name to its rules, case-insensitively; rules with an empty Group are left
    /// out.
    /// </summary>
    public Dictionary<string, List<TargetRule>> RulesByGroup { get; } = new Dictionary<string, List<TargetRule>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Rebuilds never clear this set, so a group switched off stays off after the config file is
    /// edited and reloaded.
    /// </summary>
    public HashSet<string> DisabledGroups { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Replaced wholesale from the main config on each BuildRules; scene rule files do not change
    /// it.
    /// </summary>
    public Dictionary<KeyCode, string> GroupToggles { get; } = new Dictionary<KeyCode, string>();
    /// <summary>
    /// A JObject for settings that apply everywhere or a JArray of per-scene blocks. It comes from
    /// SceneSettings.json when that file exists, otherwise from the inline key, and is null when
    /// neither is present.
    /// </summary>
    public JToken SceneSettings { get; private set; }
    public string ConfigDir { get; private set; }
    public string JsonRulesDir { get; private set; }
    /// <summary>
    /// Raised after a rebuild only when that rebuild was asked to trigger; exceptions thrown by
    /// handlers are caught and logged at debug level.
    /// </summary>
    public Action OnConfigReloaded;
    public bool ProfilerEnabled { get; private set; }
    /// <summary>
    /// Clamped to at least 0 when parsed.
    /// </summary>
    public float ProfilerSlowThresholdMs { get; private set; } = 2f;
    /// <summary>
    /// Game time at which a debounced reload is due; -1 means no reload is pending.
    /// </summary>
    private float _reloadAt = -1f;
    private const float ReloadDebounceSeconds = 0.5f;
    private readonly string _path;
    private FileSystemWatcher _watcher;
    /// <summary>
    /// Incremented by every ReloadConfig call; a finished parse is applied only if no newer reload
    /// has started since.
    /// </summary>
    private int _reloadVersion;
    /// <summary>
    /// ReloadConfig runs before SetupWatcher because it creates the config directory, and the
    /// watcher is skipped when that directory does not exist. The first load raises
    /// OnConfigReloaded too, so its scene and profiler settings take effect at the first build;
    /// the indexes stay empty until the queued build step has run.
    /// </summary>
    public ConfigManager(string path) {
        _path = path;
        // GetDirectoryName returns null for a root path, hence the empty-string fallback.
        ConfigDir = Path.GetDirectoryName(path) ?? "";
        JsonRulesDir = Path.Combine(ConfigDir, "JSONs");
        ReloadConfig(true);
        SetupWatcher();
    }
    /// <summary>
    /// Each rule is baked on its own, so a rule whose BakeValue throws is skipped silently and the
    /// rest still bake.
    /// </summary>
    public void RebakeRules() { foreach (var r in Rules) { try { r.BakeValue(); } catch { } } }
    /// <summary>
    /// Clears the deadline before reloading, so one burst of file events produces a single reload.
    /// Example: change events at 10.0 s and 10.3 s push the deadline to 10.8 s, and the first call
    /// at or after 10.8 s reloads once.
    /// </summary>
    internal void Tick() {
        if (_reloadAt >= 0f && Time.time >= _reloadAt) { _reloadAt = -1f; ReloadConfig(true); }
    }
    /// <summary>
    /// The trigger flag is passed through to BuildRules and decides whether OnConfigReloaded is
    /// raised. Any failure while creating folders or templates, or while reading the file, logs an
    /// error and returns, leaving the current rules in place.
    /// </summary>
    public void ReloadConfig(bool trigger) {
        string localDir, jsonRulesDir;
        try {
            localDir = Path.GetDirectoryName(_path);
            // When the path is a bare file name the directory is empty, creation is skipped, and
            // the JSONs folder resolves relative to the working directory.
            if (!string.IsNullOrEmpty(localDir) && !Directory.Exists(localDir)) Directory.CreateDirectory(localDir);
            jsonRulesDir = Path.Combine(localDir ?? "", "JSONs");
            if (!Directory.Exists(jsonRulesDir)) Directory.CreateDirectory(jsonRulesDir);
            // Templates are written only when missing, never over an existing file.
            if (!File.Exists(_path)) WriteTemplate(_path);
            string scenePath = Path.Combine(localDir ?? "", "SceneSettings.json");
            // Once this file exists ParseRules prefers it, so from the first run on it overrides
            // any inline SceneSettings key in the main config.
            if (!File.Exists(scenePath)) WriteSceneSettingsTemplate(scenePath);
        } catch (Exception ex) { Plugin.Log.LogError($"Erro ao criar template: {ex.Message}"); return; }
        string content;
        // The text is read synchronously, so the worker task parses a fixed snapshot of the file.
        try { content = File.ReadAllText(_path); } catch (Exception ex) { Plugin.Log.LogError($"Erro ao ler JSON: {ex.Message}"); return; }
        // Captured by the closure below. Example: if reloads 3 and 4 overlap and 3 finishes last,
        // its check compares 3 with 4 and its result is dropped.
        int version = ++_reloadVersion;
        // Only JSON parsing and the SceneSettings.json read run on the worker; building and
        // indexing rules are queued back through Plugin.EnqueueAction.
        System.Threading.Tasks.Task.Run(() => {
            ParseResult res;
            // A malformed file, or a Chance that cannot convert to a number, aborts the whole
            // parse and keeps the previous rules.
            try { res = ParseRules(content, _path); } catch (Exception ex) { Plugin.EnqueueAction(() => Plugin.Log.LogError($"Erro ao ler JSON: {ex.Message}")); return; }
            Plugin.EnqueueAction(() => { if (version == _reloadVersion) BuildRules(res, trigger); });
        });
    }
    /// <summary>
    /// Returns the group's new state: true when it was disabled and is now enabled, false when it
    /// has just been disabled or the name is empty. The name need not belong to any loaded rule.
    /// </summary>
    public bool ToggleGroup(string name) {
        if (string.IsNullOrEmpty(name)) return false;
        if (DisabledGroups.Contains(name)) { DisabledGroups.Remove(name); return true; }
        DisabledGroups.Add(name);
        return false;
    }
    /// <summary>
    /// Rules without a Group always count as enabled.
    /// </summary>
    public bool IsGroupEnabled(TargetRule rule) {
        return string.IsNullOrEmpty(rule.Group) || !DisabledGroups.Contains(rule.Group);
    }
    /// <summary>
    /// Quick prefilter that returns true when the lowercased name contains any collected token, or
    /// equals an exact Root key case-insensitively. Tokens match as substrings, so a Root of
    /// "Player" also lets "PlayerUI" through. Rules without root or path filters add no tokens, so
    /// a false result says nothing about them.
    /// </summary>
    public bool CouldMatchByName(string name) {
        if (string.IsNullOrEmpty(name)) return false;
        string nl = name.ToLowerInvariant();
        foreach (var tok in _ruleNameTokens) if (nl.Contains(tok)) return true;
        return RulesByRoot.ContainsKey(name);
    }
    // ───── inicialização e escrita do arquivo de configuração ───── 
    private static void WriteTemplate(string path) {
        // The generated file serves as documentation plus defaults. ParseRules reads only
        // TargetRules and the top-level settings keys, so the Examples entries and the
        // Instructions text never become rules, and TargetRules starts empty. Its Hotkeys omit
        // CreateSceneJson, which therefore keeps its F8 default.
        var template = new {
            Instructions = "Place your rules in the TargetRules array. Supported targets: Renderer, Graphic (UI), " +
                      "ParticleSystem, AudioSource, Light, and ANY component via reflection (ComponentType + PropertyName). " +
                      "Scene = scene name / build index limits the rule to that scene; SceneContains = substring match. " +
                      "Root/Path accept a JSON array of exact names — one rule hits every listed object. " +
                      "Append \"[n]\" to a Root/Path name to pick the n-th same-named sibling (0-based, for duplicates). " +
                      "RootContains/PathContains accept \"a|b\" or a JSON array (OR). " +
                      "RootNotContains/PathNotContains exclude matches. " +
                      "Path/PathContains support \"A//B//C\" chained deep search. " +
                      "PropertyName supports deep member paths with indexing: \"subtitles.lines[0].line\", " +
                      "\"subtitles.lines[*].line\" writes every element, \"subtitles.lines[+]\" appends element(s), " +
                      "\"subtitles.lines[-2]\"/\"[-]\" removes an element, and assigning a JSON array to a " +
                      "collection member replaces it. PropertyName \"mesh\" on MeshFilter or SkinnedMeshRenderer " +
                      "swaps geometry: Value = a file in Meshes/ (\".obj\" parsed at runtime, or \".bundle\" for " +
                      "a real Unity Mesh incl. skinning). " +
                      "\"Enabled\": false disables a rule without deleting it. " +
                      "\"AddComponent\": true creates the ComponentType on the object when it doesn't exist. " +
                      "Optional top-level \"SceneSettings\" edits RenderSettings: fog/fogColor/fogMode/" +
                      "fogDensity/fogStartDistance/fogEndDistance, " +
                      "ambientMode/ambientIntensity/ambientLight/ambientSkyColor/ambientEquatorColor/" +
                      "ambientGroundColor, subtractiveShadowColor, haloStrength, skybox (a .bundle Material " +
                      "from Meshes/), skyboxImage (a panorama png/jpg from Textures/ → Skybox/Panoramic), " +
                      "skyboxTint/skyboxExposure/skyboxRotation. " +
                      "An object applies to every scene; an array applies per-scene, each block gated by its " +
                      "own Scene/SceneContains. SceneSettings may also live in a separate SceneSettings.json " +
                      "next to this file (it overrides the inline key).",
            EnforceIntervalSeconds = 1.0,
            Hotkeys = new { ReloadConfig = "F6", ReloadAssets = "F7" },
            Examples = new object[] {
                new { Description = "Change an Image color to Red", Root = "PlayerUI", RootContains = "", PathContains = "", ComponentType = "Image",    PropertyName = "color",               Value = new { r = 1.0, g = 0.0, b = 0.0, a = 1.0 } },
                new { Description = "Change a Renderer material emission color", Root = "", RootContains = "", PathContains = "Boss/Body", ComponentType = "Renderer", PropertyName = "_EmissionColor", Value = new { r = 0.0, g = 1.0, b = 0.0, a = 0.0 } },
                new { Description = "Change particle intensity", Root = "", RootContains = "", PathContains = "Explosion", ComponentType = "ParticleSystem", PropertyName = "startColor",  Value = new { r = 1.0, g = 1.0, b = 0.0, a = 1.0 } },
                new { Description = "Only in one scene (name or build index)", Scene = "Intro", SceneContains = "", RootContains = "", PathContains = "HUD", ComponentType = "Text", PropertyName = "color", Value = new { r = 1.0, g = 0.0, b = 0.0, a = 1.0 } },
                new { Description = "Deep member path: set line 2 of a SubtitledAudioSource",
                      Root = "", RootContains = "", PathContains = "SubtitleSource", ComponentType = "SubtitledAudioSource",
                      PropertyName = "subtitles.lines[2].subtitle", Value = "New subtitle text" },
                new { Description = "Append a new subtitle line ([+]) to a SubtitledAudioSource",
                      Root = "", RootContains = "", PathContains = "SubtitleSource", ComponentType = "SubtitledAudioSource",
                      PropertyName = "subtitles.lines[+]", Value = new { subtitle = "Extra line", time = 3.5 } },
                new { Description = "Replace all subtitle lines on a SubtitledAudioSource",
                      Root = "", RootContains = "", PathContains = "SubtitleSource", ComponentType = "SubtitledAudioSource",
                      PropertyName = "subtitles.lines", Value = new[] {
                          new { subtitle = "Line A", time = 0.0 }, new { subtitle = "Line B", time = 1.5 } } },
                new { Description = "Exclusions: red tint on enemies except bosses", Root = "", RootContains = "Enemy", RootNotContains = "Boss", PathContains = "", ComponentType = "SpriteRenderer", PropertyName = "color", Value = new { r = 1.0, g = 0.0, b = 0.0, a = 1.0 } },
                new { Description = "Swap a mesh: .obj or .bundle from Meshes/ (SkinnedMeshRenderer 'mesh' maps to sharedMesh)", Root = "", RootContains = "", PathContains = "Weapon", ComponentType = "MeshFilter", PropertyName = "mesh", Value = "sword.obj" },
                new { Description = "One rule, many objects: Root/Path accept arrays of EXACT names (no substring over-matching)", Root = new[] { "Cube 1", "Cube 5", "Cube 8" }, RootContains = "", PathContains = "", ComponentType = "Renderer", PropertyName = "material.color", Value = new { r = 1.0, g = 0.0, b = 0.0, a = 1.0 } },
                new { Description = "Multiple deep objects: list each full child path under the root", Root = "Level1", Path = new[] { "Props/Cubes/Cube 1", "Props/Cubes/Cube 5" }, ComponentType = "Renderer", PropertyName = "material.color", Value = new { r = 0.0, g = 0.0, b = 1.0, a = 1.0 } },
                new { Description = "Same object in several roots: Root array x single Path = cross product (A/Cube and B/Cube)", Root = new[] { "A", "B" }, Path = "Cube", ComponentType = "Renderer", PropertyName = "material.color", Value = new { r = 0.0, g = 1.0, b = 0.0, a = 1.0 } },
                new { Description = "PathContains array = substring OR (looser; can over-match similar names)", Root = "", RootContains = "", PathContains = new[] { "Props/Cubes/Cube 1", "Props/Cubes/Cube 5" }, ComponentType = "Renderer", PropertyName = "material.color", Value = new { r = 1.0, g = 1.0, b = 0.0, a = 1.0 } },
                new { Description = "Disable a rule without deleting it", Enabled = false, Root = "", RootContains = "", PathContains = "HUD", ComponentType = "Image", PropertyName = "color", Value = new { r = 0.5, g = 0.5, b = 0.5, a = 1.0 } },
                new { Description = "Random pick: array Value on a non-collection member chooses one entry per apply", Root = "", RootContains = "", PathContains = "Pickup", ComponentType = "AudioSource", PropertyName = "clip", Value = new[] { "snd_a.wav", "snd_b.wav", "snd_c.wav" } },
            },
            TargetRules = new List<TargetRule>()
        };
        // Json.NET writes the anonymous type's property names as they are, which are the
        // PascalCase keys ParseRules looks up first.
        File.WriteAllText(path, JsonConvert.SerializeObject(template, Formatting.Indented));
    }
    /// <summary>
    /// ReloadConfig creates this file when it is missing, so these placeholder blocks become the
    /// active SceneSettings until the user edits or removes them.
    /// </summary>
    private static void WriteSceneSettingsTemplate(string path) {
        var template = new object[] {
            new { Instructions = "Each object in this array applies RenderSettings edits to scenes matching its Scene " +
                          "(name/buildIndex/path suffix) or SceneContains (substring) key. Supported keys: " +
                          "fog, fogColor ({r,g,b,a} or \"#RRGGBB\"), fogMode (Linear/Exponential/ExponentialSquared), " +
                          "fogDensity, fogStartDistance, fogEndDistance, ambientMode (Skybox/Trilight/Flat/Custom), " +
                          "ambientIntensity, ambientLight, ambientSkyColor, ambientEquatorColor, ambientGroundColor, " +
                          "subtractiveShadowColor, haloStrength, skybox (.bundle Material in Meshes/), " +
                          "skyboxImage (panorama png/jpg in Textures/), skyboxTint, skyboxExposure, skyboxRotation." },
            new { Scene = "YourSceneName", fog = true, fogColor = new { r = 0.4, g = 0.1, b = 0.5, a = 1.0 },
                  fogMode = "Exponential", fogDensity = 0.05, ambientIntensity = 0.3,
                  skyboxImage = "mysky.png", skyboxTint = new { r = 1.0, g = 0.3, b = 0.3, a = 1.0 } },
            new { _Description = "Linear fog by distance + trilight ambient, only in scenes whose name contains 'cybergrind'",
                  SceneContains = "cybergrind", fog = true, fogColor = "#8040A0",
                  fogMode = "Linear", fogStartDistance = 10.0, fogEndDistance = 120.0,
                  ambientMode = "Trilight", ambientSkyColor = new { r = 0.5, g = 0.2, b = 0.6, a = 1.0 },
                  ambientEquatorColor = new { r = 0.2, g = 0.1, b = 0.3, a = 1.0 },
                  ambientGroundColor = new { r = 0.05, g = 0.02, b = 0.1, a = 1.0 } },
            new { _Description = "Skybox from a .bundle material + rotation/exposure tweaks",
                  Scene = "AnotherScene", skybox = "nightsky.bundle", skyboxRotation = 45.0, skyboxExposure = 1.6,
                  haloStrength = 0.5 },
        };
        File.WriteAllText(path, JsonConvert.SerializeObject(template, Formatting.Indented));
    }
    // ───── parsing e construção das regras ───── 
    private class RawRule {
        /// <summary>
        /// Parse-time record, so the worker task builds no TargetRule; empty strings rather than
        /// null mark absent filters.
        /// </summary>
        public string Id, Root, RootContains, Path, PathContains, ComponentType, PropertyName, RootNotContains, PathNotContains, Scene, SceneContains, Group;
        /// <summary>
        /// Defaults: MaterialIndex is -1 when absent or unconvertible, Enabled is true unless a
        /// JSON boolean says otherwise, and Chance is 1, the top of its 0..1 range.
        /// </summary>
        public JToken Value; public bool AddComponent; public int MaterialIndex = -1; public bool Enabled = true; public float Chance = 1f;
    }

    /// <summary>
    /// Everything one parse produces, handed from the worker task to BuildRules. Its defaults
    /// repeat the ConfigManager defaults, so deleting a key such as Hotkeys resets that setting on
    /// the next reload.
    /// </summary>
    private class ParseResult {
        public List<RawRule> Rules; public float EnforceSeconds; public KeyCode ReloadKey, AssetsKey, CreateSceneKey;
        public JToken SceneSettings; public Dictionary<KeyCode, string> GroupToggles;
        public bool ProfilerEnabled; public float ProfilerSlowThresholdMs = 2f;
    }
    /// <summary>
    /// Each top-level key is looked up in PascalCase and then camelCase only; other casings are
    /// ignored.
    /// </summary>
    private static ParseResult ParseRules(string content, string configPath) {
        var json = JObject.Parse(content);
        var res = new ParseResult { Rules = new List<RawRule>(), EnforceSeconds = 1.0f, ReloadKey = KeyCode.F6, AssetsKey = KeyCode.F7, CreateSceneKey = KeyCode.F8, GroupToggles = new Dictionary<KeyCode, string>() };
        var enfTok = json["EnforceIntervalSeconds"] ?? json["enforceIntervalSeconds"];
        // A non-numeric value is ignored and the 1 s default kept; negative values become 0.
        if (enfTok != null && enfTok.Type != JTokenType.Null) { try { res.EnforceSeconds = Math.Max(0f, enfTok.Value<float>()); } catch { } }
        var hotkeys = (json["Hotkeys"] ?? json["hotkeys"]) as JObject;
        if (hotkeys != null) {
            // Key names parse case-insensitively against KeyCode, so "f9" gives F9; blank or
            // unknown names keep the default.
            res.ReloadKey = ParseKey(hotkeys["ReloadConfig"] ?? hotkeys["reloadConfig"], res.ReloadKey);
            res.AssetsKey = ParseKey(hotkeys["ReloadAssets"] ?? hotkeys["reloadAssets"], res.AssetsKey);
            res.CreateSceneKey = ParseKey(hotkeys["CreateSceneJson"] ?? hotkeys["createSceneJson"], res.CreateSceneKey);
        }
        // GroupToggles: mapa tecla → nome do grupo que a tecla liga/desliga em runtime.
        var gtog = (json["GroupToggles"] ?? json["groupToggles"]) as JObject;
        if (gtog != null) {
            foreach (var prop in gtog) {
                // Only string values count: numbers, objects and empty strings are skipped, and so
                // are property names that are not KeyCode names. Two spellings of one key, such as
                // "F1" and "f1", map to the same KeyCode, and the later one wins.
                var val = prop.Value as JValue;
                if (val == null) continue;
                string grp = val.Value as string;
                if (!string.IsNullOrEmpty(grp) && Enum.TryParse(prop.Key, true, out KeyCode kc)) res.GroupToggles[kc] = grp;
            }
        }
        // SceneSettings pode vir inline; o SceneSettings.json ao lado (aplicado depois) prevalece.
        var ssTok = json["SceneSettings"] ?? json["sceneSettings"];
        // Scalar values are ignored, leaving SceneSettings null unless the separate file supplies
        // it.
        if (ssTok is JObject || ssTok is JArray) res.SceneSettings = ssTok;
        // Profiler: opt-in.
        var prof = (json["Profiler"] ?? json["profiler"]) as JObject;
        if (prof != null) {
            var pe = prof["Enabled"] ?? prof["enabled"];
            // Only a real JSON boolean is read; the string "true" leaves profiling off.
            if (pe != null && pe.Type == JTokenType.Boolean) res.ProfilerEnabled = pe.Value<bool>();
            // Three accepted names, tried in this order; a negative threshold clamps to 0.
            var lsa = prof["LogSlowAboveMs"] ?? prof["logSlowAboveMs"] ?? prof["thresholdMs"];
            if (lsa != null && lsa.Type != JTokenType.Null) { try { res.ProfilerSlowThresholdMs = Math.Max(0f, lsa.Value<float>()); } catch { } }
        }
        // Read after the inline key so the file overrides it; problems here only log a warning and
        // never abort the rule parse.
        try {
            string sceneFile = Path.Combine(Path.GetDirectoryName(configPath) ?? "", "SceneSettings.json");
            if (File.Exists(sceneFile)) {
                var sj = JToken.Parse(File.ReadAllText(sceneFile));
                if (sj is JObject || sj is JArray) res.SceneSettings = sj;
                else Plugin.Log.LogWarning("SceneSettings.json: expected an object or array — ignored.");
            }
        } catch (Exception ex) { Plugin.Log.LogWarning($"SceneSettings.json: {ex.Message}"); }
        var rules = (json["TargetRules"] ?? json["targetRules"]) as JArray;
        // A config without a TargetRules array still applies its settings but yields no rules.
        if (rules == null) return res;
        foreach (var r in rules) {
            // Root/Path aceitam um objeto único (string) ou uma lista (array).
            // Expande cada par (Root x Path) numa regra própria — vetorizado.
            var roots = ListValues(r["Root"]);
            var paths = ListValues(r["Path"]);
            // A missing, scalar or empty-list Root or Path counts as one value left untouched in
            // the token. Example: Root ["A","B"] with Path "Cube" gives nr=2 and np=1, which
            // yields two rules, A/Cube and B/Cube.
            int nr = roots != null ? roots.Count : 1;
            int np = paths != null ? paths.Count : 1;
            for (int i = 0; i < nr; i++)
                for (int k = 0; k < np; k++) {
                // With a single combination the original token is edited in place, since the
                // parsed document is discarded afterwards. Otherwise each combination gets a deep
                // clone, so every expanded rule owns its own Value token.
                var rc = nr == 1 && np == 1 ? r : r.DeepClone();
                if (roots != null) rc["Root"] = roots[i];
                if (paths != null) rc["Path"] = paths[k];
                // Scalar fields fall back to empty strings, while the Contains filters accept
                // either a string or an array that StringOrArray joins with '|'.
                var raw = new RawRule {
                    Id            = rc["Id"]?.ToString() ?? "",
                    Chance        = ParseChance(rc["Chance"]),
                    Root          = rc["Root"]?.ToString() ?? "",
                    RootContains  = StringOrArray(rc["RootContains"]),
                    Path          = rc["Path"]?.ToString() ?? "",
                    PathContains  = StringOrArray(rc["PathContains"]),
                    RootNotContains = StringOrArray(rc["RootNotContains"]),
                    PathNotContains = StringOrArray(rc["PathNotContains"]),
                    Scene         = rc["Scene"]?.ToString() ?? "",
                    SceneContains = rc["SceneContains"]?.ToString() ?? "",
                    Group         = rc["Group"]?.ToString() ?? "",
                    AddComponent  = rc["AddComponent"] != null && rc["AddComponent"].Type == JTokenType.Boolean && rc["AddComponent"].Value<bool>(),
                    ComponentType = rc["ComponentType"]?.ToString() ?? "",
                    PropertyName  = rc["PropertyName"]?.ToString() ?? "",
                    Value         = rc["Value"],
                };
                var mi = rc["MaterialIndex"];
                // A MaterialIndex that cannot convert to int falls back to -1 rather than failing
                // the rule.
                if (mi != null && mi.Type != JTokenType.Null) { try { raw.MaterialIndex = mi.ToObject<int>(); } catch { raw.MaterialIndex = -1; } }
                var en = rc["Enabled"];
                // Only a JSON boolean false turns a rule off; disabled rules are still recorded
                // here and are dropped in BuildRules.
                if (en != null && en.Type == JTokenType.Boolean) raw.Enabled = en.Value<bool>();
                res.Rules.Add(raw);
                } // fim do expand Root x Path
        }
        return res;
    }
    // Achata um token JSON (array de strings) numa lista de nomes não-vazios; null se não for array
    private static List<string> ListValues(JToken t) {
        // Entries are stringified, so numbers are accepted. Null and empty entries are dropped,
        // and a list left empty returns null, so callers treat it like a single untouched value.
        if (!(t is JArray arr)) return null;
        var l = new List<string>();
        foreach (var x in arr) { var s = x?.ToString(); if (!string.IsNullOrEmpty(s)) l.Add(s); }
        return l.Count > 0 ? l : null;
    }
    // Achata um token JSON (string OU array) em uma única string separada por '|'.
    private static string StringOrArray(JToken t) {
        // Example: ["Enemy","","Mob"] becomes "Enemy|Mob". A plain string passes through
        // unchanged, so it may already contain '|' itself.
        if (t == null || t.Type == JTokenType.Null) return "";
        if (t is JArray arr) {
            var sb = new System.Text.StringBuilder();
            foreach (var x in arr) { var s = x?.ToString(); if (!string.IsNullOrEmpty(s)) { if (sb.Length > 0) sb.Append('|'); sb.Append(s); } }
            return sb.ToString();
        }
        return t.ToString();
    }
    private static KeyCode ParseKey(JToken t, KeyCode fallback) {
        string s = t?.ToString();
        return string.IsNullOrEmpty(s) || !Enum.TryParse(s, true, out KeyCode kc) ? fallback : kc;
    }
    // Chance: JSON 50 = 50%, 0.5 = 50%. Aceita 0..1 ou 0..100.
    private static float ParseChance(JToken t) {
        // A missing token means 1. Values above 1 are read as percentages: 50 gives 0.5, 0.5 stays
        // 0.5, and exactly 1 means 100%, not 1%. Results clamp to 0..1, so 150 becomes 1 and -3
        // becomes 0.
        float p = t != null ? t.Value<float>() : 1f;
        if (p > 1f) p /= 100f;
        return Mathf.Clamp01(p);
    }
    /// <summary>
    /// Runs from the action that ReloadConfig queues. It applies settings and turns RawRules into
    /// initialized TargetRules, then hands them to BuildRuleDictionaries, which publishes the
    /// indexes and may raise OnConfigReloaded.
    /// </summary>
    private void BuildRules(ParseResult res, bool trigger) {
        ResourceManager.RefreshChangedTextures();
        EnforceIntervalSeconds = res.EnforceSeconds;
        ReloadConfigKey = res.ReloadKey;
        ReloadAssetsKey = res.AssetsKey;
        CreateSceneJsonKey = res.CreateSceneKey;
        SceneSettings = res.SceneSettings;
        ProfilerEnabled = res.ProfilerEnabled;
        ProfilerSlowThresholdMs = res.ProfilerSlowThresholdMs;
        // These local buckets repeat the classification done in BuildRuleDictionaries and supply
        // the counts for the summary log.
        var newRules = new List<TargetRule>(res.Rules.Count);
        var newRulesByRoot = new Dictionary<string, List<TargetRule>>(StringComparer.OrdinalIgnoreCase);
        var pendingRootContains = new Dictionary<string, List<TargetRule>>(StringComparer.OrdinalIgnoreCase);
        var newRulesByPathContains = new List<TargetRule>();
        var newRulesGlobal = new List<TargetRule>();
        int ruleIndex = 0;
        foreach (var raw in res.Rules) {
            // Counted before the Enabled check, so the number in warnings is the 1-based position
            // in the expanded list. A first JSON rule with two Roots becomes #1 and #2, and the
            // next JSON rule is #3.
            ruleIndex++;
            if (!raw.Enabled) continue;
            TargetRule rule;
            try {
                rule = new TargetRule {
                    Id              = raw.Id,
                    Root            = raw.Root,
                    RootContains    = raw.RootContains,
                    Path            = raw.Path,
                    PathContains    = raw.PathContains,
                    RootNotContains = raw.RootNotContains,
                    PathNotContains = raw.PathNotContains,
                    Scene           = raw.Scene,
                    SceneContains   = raw.SceneContains,
                    Group           = raw.Group,
                    ComponentType   = raw.ComponentType,
                    PropertyName    = raw.PropertyName,
                    Value           = raw.Value,
                    MaterialIndex   = raw.MaterialIndex,
                    AddComponent    = raw.AddComponent,
                    Chance          = raw.Chance,
                };
                // Init may throw for a rule it cannot prepare; only that rule is logged and
                // skipped.
                rule.Init();
            } catch (Exception ex) {
                Plugin.Log.LogWarning($"Skipping rule #{ruleIndex} ({raw.PropertyName}): {ex.Message}");
                continue;
            }
            newRules.Add(rule);
            // Precedence: an exact root wins over RootContains, which wins over Path or
            // PathContains; anything else is global.
            if (!string.IsNullOrEmpty(rule.RootExact)) {
                if (!newRulesByRoot.TryGetValue(rule.RootExact, out var lst)) { lst = new List<TargetRule>(); newRulesByRoot[rule.RootExact] = lst; }
                lst.Add(rule);
            } else if (!string.IsNullOrEmpty(rule.RootContains)) {
                // The \x01 separator keeps pairs such as "ab"+"c" and "a"+"bc" under different
                // keys.
                string key = $"{rule.RootContains}\x01{rule.RootNotContains}";
                if (!pendingRootContains.TryGetValue(key, out var lst)) { lst = new List<TargetRule>(); pendingRootContains[key] = lst; }
                lst.Add(rule);
            } else if (!string.IsNullOrEmpty(rule.PathContains) || !string.IsNullOrEmpty(rule.Path)) {
                newRulesByPathContains.Add(rule);
            } else {
                newRulesGlobal.Add(rule);
            }
        }
        // Passing the flag on lets the constructor's first load and reloads from Tick notify
        // listeners.
        BuildRuleDictionaries(newRules, trigger);
        // Toggle keys are replaced, but DisabledGroups is not touched, so disabled states persist
        // even for groups that no longer have rules.
        GroupToggles.Clear();
        foreach (var kv in res.GroupToggles) GroupToggles[kv.Key] = kv.Value;
        Plugin.Log.LogInfo($"ColorizedInk: {RulesByGroup.Count} rule groups loaded.");
        Plugin.Log.LogInfo($"ColorizedInk: {newRules.Count} rules ({newRulesByRoot.Count} root / {RulesByRootContains.Count} rootContains / {newRulesByPathContains.Count} pathContains / {newRulesGlobal.Count} global).");
    }
    /// <summary>Indexa todas as TargetRules em dicionários de lookup.</summary>
    private void BuildRuleDictionaries(List<TargetRule> rules, bool trigger) {
        Rules = rules;
        // Índices de lookup
        RulesByRoot.Clear(); RulesByRootContains.Clear(); RulesByPathContains.Clear(); RulesGlobal.Clear();
        // Tokens are cleared together with the indexes, so CouldMatchByName never answers from a
        // previous rule set.
        RulesByGroup.Clear(); _ruleNameTokens.Clear();
        // RootContains acumulado como Dictionary para achar regras com o mesmo RootContains
        var newRulesByPathContains = new List<TargetRule>();
        var newRulesGlobal         = new List<TargetRule>();
        var pendingRootContains    = new Dictionary<string, List<TargetRule>>(StringComparer.OrdinalIgnoreCase);
        // Prefiltro por nome: tokens (Root e partes de RootContains/PathContains/Path) a partir dos quais o nome pode casar.
        foreach (var r in rules) {
            // An exact Root contributes its name after TargetRule.StripIndex, lowercased; empty
            // results are not added.
            if (!string.IsNullOrEmpty(r.RootExact)) { var n = TargetRule.StripIndex(r.RootExact, out _); if (n.Length > 0) _ruleNameTokens.Add(n.ToLowerInvariant()); }
            // Every part of every RootContains and PathContains set, and each Path part, also
            // becomes a token, so the prefilter passes any object whose name contains one of them.
            if (r.RootContainsPartSets != null) foreach (var set in r.RootContainsPartSets) foreach (var p in set) if (p.Length > 0) _ruleNameTokens.Add(p.ToLowerInvariant());
            if (r.PathContainsPartSets != null) foreach (var set in r.PathContainsPartSets) foreach (var p in set) if (p.Length > 0) _ruleNameTokens.Add(p.ToLowerInvariant());
            if (r.PathParts != null) foreach (var p in r.PathParts) if (p.Length > 0) _ruleNameTokens.Add(p.ToLowerInvariant());
            // Same precedence as in BuildRules: exact root, then RootContains, then Path or
            // PathContains, then global.
            if (!string.IsNullOrEmpty(r.RootExact)) {
                if (!RulesByRoot.TryGetValue(r.RootExact, out var l)) { l = new List<TargetRule>(); RulesByRoot[r.RootExact] = l; }
                l.Add(r);
            } else if (!string.IsNullOrEmpty(r.RootContains)) {
                // Agregado por RootContains para achar objetos que casem
                string key = $"{r.RootContains}\x01{r.RootNotContains}";
                if (!pendingRootContains.TryGetValue(key, out var l)) { l = new List<TargetRule>(); pendingRootContains[key] = l; }
                l.Add(r);
            } else if (!string.IsNullOrEmpty(r.PathContains) || !string.IsNullOrEmpty(r.Path)) {
                newRulesByPathContains.Add(r);
            } else {
                newRulesGlobal.Add(r);
            }
        }
        // Refilled in place rather than reassigned, since these index properties are get-only.
        RulesByPathContains.Clear(); RulesByPathContains.AddRange(newRulesByPathContains);
        RulesGlobal.Clear();       RulesGlobal.AddRange(newRulesGlobal);
        RulesByRootContains.Clear();
        foreach (var kv in pendingRootContains) RulesByRootContains.Add(new KeyValuePair<string, List<TargetRule>>(kv.Key, kv.Value));
        // Preenche o índice estrutural Grupo -> Regras.
        foreach (var r in rules) {
            if (string.IsNullOrEmpty(r.Group)) continue;
            if (!RulesByGroup.TryGetValue(r.Group, out var gl)) { gl = new List<TargetRule>(); RulesByGroup[r.Group] = gl; }
            gl.Add(r);
        }
        // A failing handler is logged at debug level and does not undo the rebuild.
        if (trigger) { try { OnConfigReloaded?.Invoke(); } catch (Exception ex) { Plugin.Log.LogDebug($"Aviso: {ex.Message}"); } }
    }
    // ───── carregamento de regras específicas por cena ───── 
    public void LoadSceneRules(string sceneName, int buildIndex) {
        // Without a JSONs folder nothing changes; with one, the combined rules replace the whole
        // active set, including the main config's rules.
        if (string.IsNullOrEmpty(JsonRulesDir) || !Directory.Exists(JsonRulesDir)) return;
        var combined = new List<TargetRule>();
        // Global file
        string globalPath = Path.Combine(JsonRulesDir, "global.json");
        // global.json is loaded first, so its rules come before the scene's rules in Rules.
        if (File.Exists(globalPath)) {
            try { combined.AddRange(LoadRulesFromFile(globalPath)); } catch (Exception ex) { Plugin.Log.LogWarning($"Failed to load global.json: {ex.Message}"); }
        }
        // Scene-specific file
        string scenePath = Path.Combine(JsonRulesDir, sceneName + ".json");
        // The scene name is tried first and the build index only as a fallback: scene "Intro" at
        // index 3 reads Intro.json, else 3.json.
        if (!File.Exists(scenePath))
            scenePath = Path.Combine(JsonRulesDir, $"{buildIndex}.json");
        if (File.Exists(scenePath)) {
            try { combined.AddRange(LoadRulesFromFile(scenePath)); } catch (Exception ex) { Plugin.Log.LogWarning($"Failed to load scene rules '{scenePath}': {ex.Message}"); }
        }
        // Always notifies listeners. If neither file exists the combined list is empty and every
        // index is cleared.
        BuildRuleDictionaries(combined, true);
    }
    /// <summary>Cria um JSON para a cena atual com as configurações de enforce e hotkeys.</summary>
    public void CreateSceneJson(string sceneName, int buildIndex) {
        // The file is named by scene name only, and an existing file for the scene is never
        // overwritten.
        if (string.IsNullOrEmpty(JsonRulesDir)) return;
        if (!Directory.Exists(JsonRulesDir)) Directory.CreateDirectory(JsonRulesDir);
        string path = Path.Combine(JsonRulesDir, sceneName + ".json");
        if (File.Exists(path)) return;
        // Snapshots the current settings next to an empty rule array. LoadRulesFromFile reads only
        // TargetRules from these files, so the other keys do not affect scene loading.
        var json = new JObject {
            ["config_version"] = 2,
            ["EnforceIntervalSeconds"] = EnforceIntervalSeconds,
            ["Hotkeys"] = new JObject {
                ["ReloadConfig"] = ReloadConfigKey.ToString(),
                ["ReloadAssets"] = ReloadAssetsKey.ToString(),
                ["CreateSceneJson"] = CreateSceneJsonKey.ToString(),
            },
            ["GroupToggles"] = new JObject(),
            ["Profiler"] = new JObject {
                ["Enabled"] = ProfilerEnabled,
                ["LogSlowAboveMs"] = ProfilerSlowThresholdMs,
            },
            ["TargetRules"] = new JArray()
        };
        // Only the write itself is guarded; a failure logs an error.
        try {
            File.WriteAllText(path, json.ToString(Formatting.Indented));
            Plugin.Log.LogInfo($"Created scene rules: {path}");
        } catch (Exception ex) { Plugin.Log.LogError($"Failed to create scene rules '{path}': {ex.Message}"); }
    }
    /// <summary>
    /// An unreadable or malformed file throws to the caller, which logs and skips it, while a
    /// failing rule is only skipped. Rules are built and initialized directly on the calling
    /// thread, without the worker task.
    /// </summary>
    private List<TargetRule> LoadRulesFromFile(string path) {
        var json = JObject.Parse(File.ReadAllText(path));
        var rules = (json["TargetRules"] ?? json["targetRules"]) as JArray;
        if (rules == null) return new List<TargetRule>();

        var result = new List<TargetRule>();
        int ruleIndex = 0;
        foreach (var r in rules) {
            // Counts JSON entries, so all expansions of one entry share the same number in
            // warnings.
            ruleIndex++;
            // Root/Path aceitam um objeto único (string) ou uma lista (array).
            // Expande cada par (Root x Path) numa regra própria — vetorizado.
            var roots = ListValues(r["Root"]);
            var paths = ListValues(r["Path"]);
            int nr = roots != null ? roots.Count : 1;
            int np = paths != null ? paths.Count : 1;
            for (int i = 0; i < nr; i++)
                for (int k = 0; k < np; k++) {
                // Each Root x Path expansion is guarded separately, so one bad combination does
                // not drop its siblings.
                try {
                    var rc = nr == 1 && np == 1 ? r : r.DeepClone();
                    if (roots != null) rc["Root"] = roots[i];
                    if (paths != null) rc["Path"] = paths[k];
                    // As in the main config, only a JSON boolean false turns a rule off.
                    var en = rc["Enabled"];
                    if (en != null && en.Type == JTokenType.Boolean && !en.Value<bool>()) continue;
                    var rule = new TargetRule {
                        Id            = rc["Id"]?.ToString() ?? "",
                        Chance        = ParseChance(rc["Chance"]),
                        Root          = rc["Root"]?.ToString() ?? "",
                        RootContains  = StringOrArray(rc["RootContains"]),
                        Path          = rc["Path"]?.ToString() ?? "",
                        PathContains  = StringOrArray(rc["PathContains"]),
                        RootNotContains = StringOrArray(rc["RootNotContains"]),
                        PathNotContains = StringOrArray(rc["PathNotContains"]),
                        Scene         = rc["Scene"]?.ToString() ?? "",
                        SceneContains = rc["SceneContains"]?.ToString() ?? "",
                        Group         = rc["Group"]?.ToString() ?? "",
                        AddComponent  = rc["AddComponent"] != null && rc["AddComponent"].Type == JTokenType.Boolean && rc["AddComponent"].Value<bool>(),
                        ComponentType = rc["ComponentType"]?.ToString() ?? "",
                        PropertyName  = rc["PropertyName"]?.ToString() ?? "",
                        Value         = rc["Value"],
                        MaterialIndex = -1,
                    };
                    var mit = rc["MaterialIndex"];
                    if (mit != null && mit.Type != JTokenType.Null) { try { rule.MaterialIndex = mit.ToObject<int>(); } catch { rule.MaterialIndex = -1; } }
                    rule.Init();
                    result.Add(rule);
                } catch (Exception ex) {
                    Plugin.Log.LogWarning($"Skipping rule #{ruleIndex} in {path}: {ex.Message}");
                }
            } // fim do expand Root x Path
        }
        return result;
    }
    /// <summary>
    /// Watches only the main config file; SceneSettings.json and the JSONs folder are read during a
    /// reload but never trigger one.
    /// </summary>
    private void SetupWatcher() {
        string dir = Path.GetDirectoryName(_path);
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
        // The handlers run on a watcher thread, so they only queue work. A change moves the
        // debounce deadline to 0.5 s past the current game time, and an error logs a warning and
        // re-enables raising events.
        _watcher = new FileSystemWatcher(dir, Path.GetFileName(_path)) {
            EnableRaisingEvents = true,
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName
        };
        // Debounce de 0.5s na main thread pra lidar com múltiplos eventos de escrita
        FileSystemEventHandler onSave = (s, e) => Plugin.EnqueueAction(() => { _reloadAt = Time.time + ReloadDebounceSeconds; });
        _watcher.Changed += onSave;
        // Editors that save through a temp file renamed over the config, or delete and recreate it.
        _watcher.Created += onSave;
        _watcher.Renamed += (s, e) => onSave(s, e);
        // Se o watcher der erro, reativa sem estourar
        _watcher.Error += (s, e) => Plugin.EnqueueAction(() => { Plugin.Log.LogWarning("Config watcher error: " + e.GetException().Message + " — re-enabling."); try { _watcher.EnableRaisingEvents = true; } catch { } });
    }
    /// <summary>
    /// Does nothing when no watcher was created because the config directory was missing.
    /// </summary>
    public void EnableWatcher(bool en) { if (_watcher != null) _watcher.EnableRaisingEvents = en; }
}
}
