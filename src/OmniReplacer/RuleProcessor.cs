/*
 * Applies configured rules to objects in the active scene and records every change so it can be
 * enforced again or undone. ScanFullScene and AddComponentSweep queue root objects, and their
 * Chunk counterparts work through that queue under a millisecond budget, returning true while work
 * remains. Matches for slow rules go to a deferred list that is drained the same way. Each root is
 * checked against rules grouped by exact root name, root-name parts, path parts and global scope.
 * ApplyToTarget then tries dedicated patchers for UI graphics, particles, renderers and trails
 * before falling back to reflection over a dotted member path. Each success is stored in a cache
 * keyed by component, rule, property and material slot, which EnforceActiveRules rewrites a slice
 * at a time and RevertAll unwinds.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace OmniReplacer
{
    /// <summary>
    /// One instance holds the applied-change cache for a ConfigManager; the static members below
    /// are shared by all instances and hold scratch buffers and reflection results.
    /// </summary>
    public class RuleProcessor
    {
        private static readonly List<Component> _sharedCompList = new List<Component>(64);
        /// <summary>
        /// Component lists per GameObject instance ID, filled lazily by ApplyToTarget and emptied
        /// at the start of each ProcessObjectFast call, so one root's many rules read each object's
        /// components only once.
        /// </summary>
        private static readonly Dictionary<int, List<Component>> _goComponentCache = new Dictionary<int, List<Component>>(64);
        /// <summary>
        /// Breadth-first work queue reused by DoDeepSearch and cleared before each step of a search
        /// chain.
        /// </summary>
        private static readonly Queue<Transform> _deepQueue = new Queue<Transform>(256);
        /// <summary>
        /// Keys of cache entries whose component or rule is gone, gathered during
        /// EnforceActiveRules and removed only after its loop has finished.
        /// </summary>
        private static readonly List<CacheKey> _deadKeys = new List<CacheKey>(32);
        /// <summary>
        /// One property block reused for every renderer write; it is refilled with GetPropertyBlock
        /// for the slot before any value is set, so nothing carries over between slots.
        /// </summary>
        private static readonly MaterialPropertyBlock _mpbScratch = new MaterialPropertyBlock();
        /// <summary>
        /// Resolved member chains keyed by component type and dotted property path; failed
        /// resolutions are stored as null so they are not attempted again.
        /// </summary>
        private static readonly Dictionary<(Type, string), List<MemberStep>> _reflectionCache = new Dictionary<(Type, string), List<MemberStep>>();
        /// <summary>
        /// Used by ParseValueDynamic to pick one entry when a JSON array is applied to a single
        /// value.
        /// </summary>
        private static readonly System.Random _rng = new System.Random();
        /// <summary>
        /// Pairs of component instance ID and rule whose value was already written; ApplyToTarget
        /// consumes a pair and records the change without writing the value again.
        /// </summary>
        private static readonly HashSet<(int, TargetRule)> _spawnApplied = new HashSet<(int, TargetRule)>();

        /// <summary>
        /// Marks the rule as already applied to this component, so a later ApplyToTarget files it
        /// in the cache instead of patching.
        /// </summary>
        internal static void MarkSpawnApplied(Component c, TargetRule r) => _spawnApplied.Add((c.GetInstanceID(), r));
        /// <summary>
        /// Removes the pair and reports whether it was present, so each mark counts at most once.
        /// </summary>
        private static bool ConsumeSpawnApplied(Component c, TargetRule r) => _spawnApplied.Remove((c.GetInstanceID(), r));

        /// <summary>
        /// Every applied change, keyed by component instance, rule, property path and material
        /// slot; the presence of a key is what stops the same change from being applied twice.
        /// </summary>
        private readonly Dictionary<CacheKey, CachedState> _cache = new Dictionary<CacheKey, CachedState>();

        /// <summary>
        /// Per component type, whether a given rule type text occurs in the type name; each inner
        /// dictionary ignores case.
        /// </summary>
        private readonly Dictionary<Type, Dictionary<string, bool>> _typeMatchCache
            = new Dictionary<Type, Dictionary<string, bool>>();

        private readonly ConfigManager _config;
        /// <summary>
        /// Instance IDs of roots already queued for the add-component sweep; ScanFullScene clears
        /// it, so each root is swept at most once per full scan.
        /// </summary>
        private readonly HashSet<int> _sweptRoots = new HashSet<int>();
        /// <summary>
        /// Root count seen at the last sweep check; starting at -1 makes the first call count as a
        /// change.
        /// </summary>
        private int _sweptRootCount = -1;
        /// <summary>
        /// Position in the cache key snapshot where the next EnforceActiveRules slice starts.
        /// </summary>
        private int _enforceCursor;
        private const float EnforceChunkBudgetMs = 1.5f;
        /// <summary>
        /// Seconds left before an unchanged root count may pass the early return again; it is reset
        /// to 2 on every pass that gets beyond that return.
        /// </summary>
        private float _sweepFallbackTimer;
        private List<GameObject> _sweepRoots = new List<GameObject>();
        private int _sweepCursor;
        private bool _sweepPending;
        private const float SweepBudgetMs = 2f;
        private List<GameObject> _sceneScanRoots = new List<GameObject>();
        private int _sceneScanCursor;
        private bool _sceneScanPending;
        private const float SceneScanBudgetMs = 5f;
        /// <summary>
        /// Rules already warned about for finding nothing, so each rule logs once until the next
        /// ScanFullScene.
        /// </summary>
        private readonly HashSet<TargetRule> _warnedNoMatch = new HashSet<TargetRule>();
        /// <summary>
        /// Matches found during a full-scene scan whose rules cost too much to run inside the scan
        /// budget; DrainDeferred applies them in the order they were added.
        /// </summary>
        private readonly List<(GameObject, TargetRule)> _deferredApply = new List<(GameObject, TargetRule)>();
        private const float DeferredBudgetMs = 3f;
        /// <summary>
        /// Two lists that are swapped between deep-search steps: one holds the nodes matched by the
        /// previous step, the other gathers nodes for the next step.
        /// </summary>
        private readonly List<Transform> _deepFrontier = new List<Transform>(64);
        private readonly List<Transform> _deepNext = new List<Transform>(64);

        public RuleProcessor(ConfigManager config)
        {
            _config = config;
        }

        /// <summary>
        /// Loads textures up front for rules whose baked string ends in .png or .jpg, in any case,
        /// and stores each texture as the rule's parsed value. Rules already holding a Texture2D
        /// are skipped, so a loaded texture is not loaded again.
        /// </summary>
        public void PreloadTextures()
        {
            if (_config.Rules == null) return;
            for (int i = 0; i < _config.Rules.Count; i++)
            {
                TargetRule rule = _config.Rules[i];
                if (rule.ParsedValue is Texture2D) continue;
                // A null baked string becomes empty and so matches neither extension.
                string v = (rule.BakedString ?? "").ToLowerInvariant();
                if (v.EndsWith(".png") || v.EndsWith(".jpg"))
                    rule.ParsedValue = ResourceManager.GetTexture(rule.BakedString);
            }
        }

        /// <summary>
        /// Starts a new full-scene pass. It forgets which roots were swept and which rules warned,
        /// and takes a snapshot of the active scene's roots for ScanFullSceneChunk; nothing is
        /// applied here.
        /// </summary>
        public void ScanFullScene()
        {
            _sweptRoots.Clear();
            _warnedNoMatch.Clear();
            _sceneScanRoots.Clear();
            foreach (var go in SceneManager.GetActiveScene().GetRootGameObjects())
                if (go != null) _sceneScanRoots.Add(go);
            _sceneScanCursor = 0;
            // With no roots, no pass is pending and the first chunk call returns false.
            _sceneScanPending = _sceneScanRoots.Count > 0;
        }

        /// <summary>
        /// Processes queued roots until the list ends or 5 ms pass, then drains deferred work, and
        /// returns true while roots remain. The budget is checked only between roots, so one large
        /// hierarchy can run past it.
        /// </summary>
        public bool ScanFullSceneChunk()
        {
            if (!_sceneScanPending || _sceneScanRoots.Count == 0) return false;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (_sceneScanCursor < _sceneScanRoots.Count && sw.Elapsed.TotalMilliseconds < SceneScanBudgetMs)
            {
                var go = _sceneScanRoots[_sceneScanCursor++];
                // Passing true lets slow rules be deferred instead of running inside the budget.
                if (go != null) ProcessObjectFast(go, true);
            }
            // Deferred work is drained on every call, including the last, so matches queued by the
            // final roots are started before the pass reports done.
            DrainDeferred();
            if (_sceneScanCursor >= _sceneScanRoots.Count)
            {
                _sceneScanPending = false;
                _sceneScanRoots.Clear();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Decides whether to queue roots for add-component rules. It does nothing unless some rule
        /// adds components, and it rebuilds the queue only when the scene's root count differs from
        /// the last check; roots already swept since the last full scan are left out, so only new
        /// roots are queued.
        /// </summary>
        public void AddComponentSweep()
        {
            if (_config.Rules == null) return;
            bool hasAC = false;
            for (int i = 0; i < _config.Rules.Count; i++) if (_config.Rules[i].AddComponent) { hasAC = true; break; }
            if (!hasAC) return;
            var scene = SceneManager.GetActiveScene();
            int rootCount = scene.rootCount;
            // Counts down by frame time; while the count is unchanged and the timer is still
            // positive, the method returns at once.
            _sweepFallbackTimer -= Time.deltaTime;
            if (rootCount == _sweptRootCount && _sweepFallbackTimer > 0f) return;
            bool rootsChanged = rootCount != _sweptRootCount;
            _sweptRootCount = rootCount;
            // A changed count rebuilds the queue from roots not yet in _sweptRoots, because
            // HashSet.Add returns false for an ID already seen. With the count unchanged and the
            // timer expired, only the timer is restarted and nothing new is queued.
            if (rootsChanged)
            {
                _sweepFallbackTimer = 2f;
                _sweepRoots.Clear();
                foreach (var go in scene.GetRootGameObjects())
                    if (go != null && _sweptRoots.Add(go.GetInstanceID())) _sweepRoots.Add(go);
                _sweepCursor = 0;
                _sweepPending = _sweepRoots.Count > 0;
            }
            else _sweepFallbackTimer = 2f;
        }

        /// <summary>
        /// Works through the sweep queue for up to 2 ms, testing each root against every
        /// add-component rule for the current scene and applying matches at once, with no deferral.
        /// Returns true while roots remain.
        /// </summary>
        public bool AddComponentSweepChunk()
        {
            if (!_sweepPending || _sweepRoots == null || _sweepRoots.Count == 0) return false;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (_sweepCursor < _sweepRoots.Count && sw.Elapsed.TotalMilliseconds < SweepBudgetMs)
            {
                var go = _sweepRoots[_sweepCursor++];
                if (go == null) continue;
                var rootT = go.transform;
                string name = go.name;
                for (int i = 0; i < _config.Rules.Count; i++)
                {
                    var rule = _config.Rules[i];
                    if (!rule.AddComponent || !rule.MatchesScene() || !IsRuleEnabled(rule)) continue;
                    // A root passes by exact name when RootExact is set, or by matching any
                    // RootContainsPartSets entry. A match on an exclusion part set rejects it, as
                    // does a wrong sibling index; a negative RootIndex accepts any position.
                    bool rootOk = (!string.IsNullOrEmpty(rule.RootExact) && name == rule.RootExact)
                                  || InstantProcessor.MatchAnyPartSet(rootT, rule.RootContainsPartSets);
                    if (!rootOk || InstantProcessor.MatchAnyPartSet(rootT, rule.RootNotContainsPartSets)) continue;
                    if (rule.RootIndex >= 0 && !TargetRule.MatchesSiblingIndex(rootT, rule.RootIndex)) continue;
                    ApplyToTarget(go, rule);
                }
            }
            if (_sweepCursor >= _sweepRoots.Count)
            {
                _sweepPending = false;
                _sweepRoots.Clear();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rule groups can be switched off in the config, and disabled rules are skipped before any
        /// search.
        /// </summary>
        private bool IsRuleEnabled(TargetRule rule) => _config.IsGroupEnabled(rule);

        /// <summary>
        /// Applies rules to one root directly, with nothing deferred.
        /// </summary>
        public void ProcessObject(GameObject root) => ProcessObjectFast(root, false);

        /// <summary>
        /// Runs four rule groups against one root, in order: rules keyed by the exact root name,
        /// buckets keyed by root-name parts, rules selected by path parts, and global rules. When
        /// fastImmediate is true, matches for slow rules are queued for DrainDeferred instead of
        /// applied.
        /// </summary>
        private void ProcessObjectFast(GameObject root, bool fastImmediate)
        {
            if (root == null || _config.Rules == null || _config.Rules.Count == 0) return;
            // Clearing here makes component lists be read fresh for each root.
            _goComponentCache.Clear();
            Transform rootT = root.transform;

            // Scene and enabled checks for this group and the next happen inside MatchAndApply. The
            // rules are keyed by the name without "[n]", so the root's index is checked here.
            if (_config.RulesByRoot.TryGetValue(root.name, out var byRoot))
                for (int i = 0; i < byRoot.Count; i++)
                    if (TargetRule.MatchesSiblingIndex(rootT, byRoot[i].RootIndex)) MatchAndApply(rootT, byRoot[i], fastImmediate);

            for (int b = 0; b < _config.RulesByRootContains.Count; b++)
            {
                var kv = _config.RulesByRootContains[b];
                if (kv.Value == null || kv.Value.Count == 0) continue;
                // All rules in a bucket share the root tests, so only the first rule's include and
                // exclude part sets are checked, once for the whole bucket.
                var first = kv.Value[0];
                if (!InstantProcessor.MatchAnyPartSet(rootT, first.RootContainsPartSets)) continue;
                if (InstantProcessor.MatchAnyPartSet(rootT, first.RootNotContainsPartSets)) continue;
                for (int i = 0; i < kv.Value.Count; i++) MatchAndApply(rootT, kv.Value[i], fastImmediate);
            }

            for (int i = 0; i < _config.RulesByPathContains.Count; i++)
            {
                var rule = _config.RulesByPathContains[i];
                if (!rule.MatchesScene() || !IsRuleEnabled(rule)) continue;
                // A root matching an exclusion part set is skipped; a null PathMatchSets means no
                // parts are required.
                if (InstantProcessor.MatchAnyPartSet(rootT, rule.PathNotContainsPartSets)) continue;
                var ps = rule.PathMatchSets;
                if (ps != null && !InstantProcessor.MatchAnyPartSet(rootT, ps)) continue;
                // The root itself matched the path parts, so it is the target; only a deep search
                // looks further down.
                if (rule.IsDeepSearch) MatchAndApply(rootT, rule, fastImmediate);
                else ApplyMatch(rootT.gameObject, rule, fastImmediate);
            }

            for (int i = 0; i < _config.RulesGlobal.Count; i++)
            {
                var rule = _config.RulesGlobal[i];
                if (!rule.MatchesScene() || !IsRuleEnabled(rule)) continue;
                MatchAndApply(rootT, rule, fastImmediate);
            }
        }

        /// <summary>
        /// Applies queued matches in the order they were added and stops after 3 ms, leaving the
        /// rest for the next call. An entry whose GameObject was destroyed in the meantime compares
        /// equal to null under Unity's object equality and is dropped.
        /// </summary>
        public void DrainDeferred()
        {
            if (_deferredApply.Count == 0) return;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (_deferredApply.Count > 0 && sw.Elapsed.TotalMilliseconds < DeferredBudgetMs)
            {
                var pair = _deferredApply[0];
                _deferredApply.RemoveAt(0);
                if (pair.Item1 != null) ApplyToTarget(pair.Item1, pair.Item2);
            }
        }

        /// <summary>
        /// Finds the object a rule targets under one root and passes it to ApplyMatch. With no path
        /// the target is the root itself. A deep-search rule scans descendants. Otherwise Path is
        /// followed segment by segment with optional sibling indices, or PathContains is handed to
        /// Transform.Find.
        /// </summary>
        private void MatchAndApply(Transform rootT, TargetRule rule, bool fastImmediate)
        {
            if (!rule.MatchesScene()) return;
            if (!IsRuleEnabled(rule)) return;
            if (string.IsNullOrEmpty(rule.Path) && string.IsNullOrEmpty(rule.PathContains))
            {
                ApplyMatch(rootT.gameObject, rule, fastImmediate);
                return;
            }
            if (rule.IsDeepSearch)
            {
                DoDeepSearch(rootT, rule, found => ApplyMatch(found.gameObject, rule, fastImmediate));
                return;
            }
            string path = !string.IsNullOrEmpty(rule.Path) ? rule.Path : rule.PathContains;
            // Transform.Find treats PathContains as an exact slash-separated path below the root,
            // not as a substring.
            Transform target = !string.IsNullOrEmpty(rule.Path) ? FindIndexed(rootT, rule.Path) : rootT.Find(rule.PathContains);
            // A found object is still rejected when its own name contains an excluded value or its
            // sibling index differs from PathIndex, and a rejection counts as finding nothing. The
            // warning is logged only the first time per rule, because HashSet.Add returns false
            // for a rule already warned.
            if (target != null && !NameExcluded(target.name, rule) && TargetRule.MatchesSiblingIndex(target, rule.PathIndex))
                ApplyMatch(target.gameObject, rule, fastImmediate);
            else if (_warnedNoMatch.Add(rule))
                Plugin.Log.LogWarning($"Rule found nothing: {rule.ComponentType} {rule.PropertyName} — path '{path}' under root '{rootT.name}'");
        }

        /// <summary>
        /// Applies at once unless the scan asked for speed and the rule is slow; in that case the
        /// object and rule are queued.
        /// </summary>
        private void ApplyMatch(GameObject go, TargetRule rule, bool fastImmediate)
        {
            if (!rule.ShouldApply()) return;
            if (!fastImmediate || IsFast(rule)) ApplyToTarget(go, rule);
            else _deferredApply.Add((go, rule));
        }

        /// <summary>
        /// Decides whether a rule is cheap enough to run inside a scan chunk. Prefab and
        /// add-component rules never are. A rule with a component type and a nonzero FastMask is,
        /// and so is a plain enabled toggle whose property path has no dot; everything else is
        /// deferred.
        /// </summary>
        private static bool IsFast(TargetRule rule)
        {
            if (rule.NormalizedLeafName == "prefab") return false;
            if (rule.AddComponent) return false;
            if (!string.IsNullOrEmpty(rule.ComponentType) && rule.FastMask != 0) return true;
            if (rule.NormalizedLeafName == "enabled" && !string.IsNullOrEmpty(rule.PropertyName) && rule.PropertyName.IndexOf('.') < 0) return true;
            return false;
        }

        /// <summary>
        /// Follows a slash-separated path one child level per segment and returns null as soon as a
        /// segment finds no child. TargetRule.StripIndex splits each segment into a name and a
        /// wanted index; with index n the n-th child of that name is picked, counting from zero,
        /// and a negative index takes the first. A segment read as name Slot with index 1 picks the
        /// second child named Slot. Empty segments, such as from a leading slash, are skipped.
        /// </summary>
        private static Transform FindIndexed(Transform root, string path)
        {
            Transform current = root;
            foreach (string seg in path.Split('/'))
            {
                if (current == null || seg.Length == 0) continue;
                string name = TargetRule.StripIndex(seg, out int want);
                int ord = 0;
                Transform pick = null;
                for (int i = 0; i < current.childCount; i++)
                {
                    Transform c = current.GetChild(i);
                    if (c.name != name) continue;
                    if (want >= 0 && ord++ != want) continue;
                    pick = c;
                    break;
                }
                current = pick;
                if (current == null) return null;
            }
            return current;
        }

        /// <summary>
        /// True when the name contains any of the rule's excluded values, ignoring case; a rule
        /// without exclusions excludes nothing.
        /// </summary>
        private static bool NameExcluded(string name, TargetRule rule)
        {
            var excl = rule.PathNotContainsValues;
            if (excl == null) return false;
            for (int i = 0; i < excl.Length; i++)
                if (name.IndexOf(excl[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Variant that applies each object found straight through ApplyToTarget, with no deferral.
        /// </summary>
        private void DoDeepSearch(Transform root, TargetRule rule)
            => DoDeepSearch(root, rule, found => { if (!NameExcluded(found.name, rule)) ApplyToTarget(found.gameObject, rule); });

        /// <summary>
        /// Searches below root through a chain of name fragments. Each fragment is looked for
        /// breadth-first, starting from the nodes the previous fragment matched, and descent stops
        /// at a match, so only the shallowest matching node on each branch is kept. Matches of the
        /// last fragment go to the callback unless their name is excluded. A fragment of * matches
        /// every node; on the last step it also descends, so the start nodes and all their
        /// descendants are reported.
        /// </summary>
        private void DoDeepSearch(Transform root, TargetRule rule, Action<Transform> applied)
        {
            // Without DeepTargets, the rule's single CleanDeepTarget forms a one-step chain.
            var chain = rule.DeepTargets ?? new List<string> { rule.CleanDeepTarget };
            if (chain.Count == 0) return;
            var frontier = _deepFrontier; frontier.Clear(); frontier.Add(root);
            var next = _deepNext; next.Clear();
            for (int t = 0; t < chain.Count && frontier.Count > 0; t++)
            {
                string target = chain[t];
                bool final = t == chain.Count - 1;
                _deepQueue.Clear();
                for (int k = 0; k < frontier.Count; k++) _deepQueue.Enqueue(frontier[k]);
                while (_deepQueue.Count > 0)
                {
                    Transform cur = _deepQueue.Dequeue();
                    // The frontier nodes themselves are tested, so a node matched in one step can
                    // also match the next fragment.
                    bool match = target == "*" || cur.name.IndexOf(target, StringComparison.OrdinalIgnoreCase) >= 0;
                    if (match)
                    {
                        if (final)
                        {
                            if (!NameExcluded(cur.name, rule)) applied(cur);
                            if (target == "*")
                                for (int i = 0; i < cur.childCount; i++) _deepQueue.Enqueue(cur.GetChild(i));
                        }
                        else next.Add(cur);
                    }
                    else
                        for (int i = 0; i < cur.childCount; i++) _deepQueue.Enqueue(cur.GetChild(i));
                }
                // Swapping reuses both lists, and the loop ends early once a step has matched
                // nothing.
                var tmp = frontier; frontier = next; next = tmp; next.Clear();
            }
        }

        /// <summary>
        /// True when the names of t and its ancestors contain the parts in order from last to
        /// first, ignoring case. The last part must occur in t or an ancestor, the part before it
        /// in a node strictly above that one, and so on. For parts UI and Button with the chain
        /// Canvas/UI/Panel/Button, Button matches at t and UI at its grandparent, so the result is
        /// true. Null or empty parts match anything.
        /// </summary>
        internal static bool MatchesPath(Transform t, string[] parts)
        {
            if (parts == null || parts.Length == 0) return true;
            Transform node = t;
            for (int i = parts.Length - 1; i >= 0; i--)
            {
                bool found = false;
                for (; node != null; node = node.parent)
                {
                    if (node.name.IndexOf(parts[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        found = true;
                        node = node.parent;
                        break;
                    }
                }
                if (!found) return false;
            }
            return true;
        }

        /// <summary>
        /// Tests whether the rule's type text occurs in the component's short type name, ignoring
        /// case, and caches the answer per pair. Image therefore matches both Image and RawImage.
        /// An empty rule type matches every component.
        /// </summary>
        private bool IsComponentTypeMatch(Type compType, string ruleTargetType)
        {
            if (string.IsNullOrEmpty(ruleTargetType)) return true;

            // Get or create dictionary for this Type
            if (!_typeMatchCache.TryGetValue(compType, out var subDict))
            {
                subDict = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                _typeMatchCache[compType] = subDict;
            }

            // Get or compute match for this ruleTargetType
            if (!subDict.TryGetValue(ruleTargetType, out bool result))
            {
                result = compType.Name.IndexOf(ruleTargetType, StringComparison.OrdinalIgnoreCase) >= 0;
                subDict[ruleTargetType] = result;
            }

            return result;
        }

        /// <summary>
        /// Applies one rule to every matching component on the object and records each success in
        /// _cache, skipping a component that already holds this change. Patchers are tried in a
        /// fixed order and the first success wins: enabled toggle, UI Graphic, ParticleSystem,
        /// Renderer material, line or trail, a MarkSpawnApplied mark, then reflection. When no
        /// component matches and the rule adds components, the type is found by name, added and
        /// patched by reflection.
        /// </summary>
        private void ApplyToTarget(GameObject go, TargetRule rule)
        {
            if (!rule.ShouldApply()) return;

            int goId = go.GetInstanceID();
            // Component lists come from the shared per-object cache and are read on first use for
            // this object.
            if (!_goComponentCache.TryGetValue(goId, out var comps))
            {
                comps = new List<Component>(64);
                go.GetComponents(comps);
                _goComponentCache[goId] = comps;
            }
            bool matched = false;

            for (int i = 0; i < comps.Count; i++)
            {
                Component comp = comps[i];
                if (comp == null) continue;

                // matched is set even when no patcher succeeds, so a matching component that
                // cannot be patched still prevents an AddComponent.
                if (!IsComponentTypeMatch(comp.GetType(), rule.ComponentType)) continue;

                matched = true;
                var cacheKey = new CacheKey
                {
                    InstanceID = comp.GetInstanceID(),
                    Rule = rule,
                    PropertyName = rule.PropertyName,
                    MaterialIndex = rule.MaterialIndex
                };

                // A cached key means the change is already in force and tracked; patching again
                // would overwrite the recorded original with the patched value.
                if (_cache.ContainsKey(cacheKey)) continue;

                bool patched = false;
                object orig = null;
                Action<Component, TargetRule, object> revert = null;
                // A top-level enabled rule with a bool value toggles Behaviour.enabled directly;
                // if the component is not a Behaviour, the other patchers still get their chance.
                if (rule.NormalizedLeafName == "enabled" && rule.PropertyName.IndexOf('.') < 0)
                {
                    if (comp is Behaviour beh && rule.ParsedValue is bool bv)
                    {
                        orig = beh.enabled;
                        beh.enabled = bv;
                        patched = true;
                        revert = RevertBehaviour;
                    }
                }
                // Each branch is guarded by !patched, so a successful enabled toggle stops the
                // rest.
                if (!patched && comp is Graphic gfx && TryPatchGraphic(gfx, rule, out orig))
                {
                    patched = true;
                    revert = RevertGraphic;
                }
                else if (!patched && comp is ParticleSystem ps && TryPatchParticleSystem(ps, rule))
                {
                    // Particle and trail changes are recorded with no revert action, so RevertAll
                    // leaves them as they were set.
                    patched = true;
                }
                else if (!patched && comp is Renderer rndr && TryPatchRendererMaterial(rndr, rule))
                {
                    patched = true;
                    revert = RevertRenderer;
                }
                else if (!patched && ((comp is LineRenderer || comp is TrailRenderer) && TryPatchTrailColors(comp, rule)))
                {
                    patched = true;
                }
                else if (!patched && ConsumeSpawnApplied(comp, rule))
                {
                    // The value was already written elsewhere, so no original is captured here and
                    // the revert receives null.
                    patched = true;
                    revert = RevertReflection;
                }
                else if (!patched && TryPatchViaReflection(comp, rule, out object reflOrig))
                {
                    orig = reflOrig;
                    patched = true;
                    revert = RevertReflection;
                }

                if (patched)
                {
                    Plugin.Log.LogInfo($"Rule applied: {rule.PropertyName} on {comp.GetType().Name} ({go.name})");
                    // The member chain is resolved even for non-reflection patches so that
                    // EnforceActiveRules can rewrite the value later. When the path does not
                    // resolve on this type, the entry is kept but never enforced again, except for
                    // enabled toggles.
                    var chain = ResolveChain(comp.GetType(), rule.PropertyName);
                    _cache[cacheKey] = new CachedState
                    {
                        Target = comp,
                        Rule = rule,
                        OriginalValue = orig,
                        RevertAction = revert,
                        Chain = chain,
                        FinalMemberType = ChainValueType(chain)
                    };
                }
            }

            // Only when no component on the object matched is a new one added.
            if (!matched && rule.AddComponent && !string.IsNullOrEmpty(rule.ComponentType))
            {
                Type acType = FindTypeByName(rule.ComponentType);
                // A type that is not a Component is refused, because GameObject.AddComponent
                // requires one.
                if (acType == null || !typeof(Component).IsAssignableFrom(acType))
                {
                    Plugin.Log.LogWarning($"AddComponent: type '{rule.ComponentType}' not found or not a Component ({go.name}).");
                    return;
                }
                try
                {
                    Component added = go.AddComponent(acType);
                    // Later rules for this object find the new component instead of adding another.
                    comps.Add(added);
                    Plugin.Log.LogInfo($"AddComponent: created {acType.Name} on {go.name}");
                    // With no property path, adding the component is the whole effect and nothing
                    // is cached.
                    if (string.IsNullOrEmpty(rule.PropertyName)) return;
                    var cacheKey = new CacheKey
                    {
                        InstanceID = added.GetInstanceID(),
                        Rule = rule,
                        PropertyName = rule.PropertyName,
                        MaterialIndex = rule.MaterialIndex
                    };
                    // The new component is patched by reflection only, not by the dedicated
                    // patchers above. The member type is kept as above, so enforcement can parse
                    // the value again.
                    var acChain = ResolveChain(acType, rule.PropertyName);
                    if (TryPatchViaReflection(added, rule, out object orig))
                        _cache[cacheKey] = new CachedState
                        {
                            Target = added,
                            Rule = rule,
                            OriginalValue = orig,
                            RevertAction = RevertReflection,
                            Chain = acChain,
                            FinalMemberType = ChainValueType(acChain)
                        };
                    else
                        Plugin.Log.LogWarning($"AddComponent: '{rule.PropertyName}' did not apply on new {acType.Name} ({go.name}) — check the member names.");
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"AddComponent failed ({rule.ComponentType} on {go.name}): {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Restores enabled only when the stored original is a bool.
        /// </summary>
        private static void RevertBehaviour(Component comp, TargetRule rule, object orig)
        {
            if (comp is Behaviour b && orig is bool bv) b.enabled = bv;
        }

        /// <summary>
        /// Identifies one applied change. The rule is compared by reference, so two rules with
        /// identical settings still get separate entries.
        /// </summary>
        private struct CacheKey : IEquatable<CacheKey>
        {
            public int InstanceID;
            public TargetRule Rule;
            public string PropertyName;
            public int MaterialIndex;

            public bool Equals(CacheKey other) =>
                InstanceID == other.InstanceID &&
                ReferenceEquals(Rule, other.Rule) &&
                MaterialIndex == other.MaterialIndex &&
                PropertyName == other.PropertyName;

            /// <summary>
            /// The XOR mix can collide, for example on swapped values, but Equals settles such
            /// ties.
            /// </summary>
            public override int GetHashCode() =>
                (InstanceID * 397) ^ (PropertyName?.GetHashCode() ?? 0) ^
                MaterialIndex ^ (Rule?.GetHashCode() ?? 0);
        }
        
        /// <summary>
        /// Resolves a type by name, first as a full name in each loaded assembly and then by exact
        /// short name. Assemblies whose types cannot be loaded are skipped. Only hits are cached;
        /// the cache lookup ignores case while the assembly lookups do not.
        /// </summary>
        private static Type FindTypeByName(string name)
        {
            if (_typeByName.TryGetValue(name, out var cached)) return cached;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t;
                try { t = asm.GetType(name) ?? System.Linq.Enumerable.FirstOrDefault(asm.GetTypes(), x => x.Name == name); }
                catch { continue; }
                if (t != null) { _typeByName[name] = t; return t; }
            }
            return null;
        }
        private static readonly Dictionary<string, Type> _typeByName
            = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Everything needed to enforce or undo one change. Target and Rule pass to the revert
        /// action together with OriginalValue. Chain and FinalMemberType let EnforceActiveRules
        /// rewrite the value, which it parses once, keeps in EnforceValue and hands out through
        /// EnforceFn.
        /// </summary>
        private class CachedState
        {
            public Component Target;
            public TargetRule Rule;
            public object OriginalValue;
            public Action<Component, TargetRule, object> RevertAction;
            public List<MemberStep> Chain;
            public Type FinalMemberType;
            public object EnforceValue;
            public bool EnforceValueCached;
            public Func<Type, object> EnforceFn;
        }

        /// <summary>
        /// One segment of a member path. Index holds n from [n], or -1 for none. All marks [*],
        /// Append marks [+], and Remove marks [-] or [-n]; a Remove with Index -1 means the last
        /// element.
        /// </summary>
        private class MemberStep
        {
            public MemberInfo Member;
            public int Index = -1;
            public bool All;
            public bool Append;
            public bool Remove;
        }

        /// <summary>
        /// Per element type, a reader for its time field or property, or null when there is none;
        /// null results are cached too.
        /// </summary>
        private static readonly Dictionary<Type, Func<object, float>> _timeAccessors
            = new Dictionary<Type, Func<object, float>>();
        /// <summary>
        /// Looks first for a field named time or Time, public or not, then for a public property
        /// with either name, and converts the value to float. Appended elements that have a time
        /// are inserted in time order.
        /// </summary>
        private static Func<object, float> TimeAccessor(Type elemType)
        {
            if (_timeAccessors.TryGetValue(elemType, out var cached)) return cached;
            FieldInfo fi = elemType.GetField("time", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                        ?? elemType.GetField("Time", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            PropertyInfo pi = fi == null
                ? (elemType.GetProperty("time") ?? elemType.GetProperty("Time"))
                : null;
            Func<object, float> f = null;
            if (fi != null) f = o => Convert.ToSingle(fi.GetValue(o));
            else if (pi != null && pi.CanRead) f = o => Convert.ToSingle(pi.GetValue(o, null));
            _timeAccessors[elemType] = f;
            return f;
        }

        /// <summary>
        /// Converts the rule's raw JSON into elements to append: each entry of an array, or else
        /// the single value. Any conversion failure returns null, so nothing is appended.
        /// </summary>
        private static List<object> BuildAppendValues(TargetRule rule, Type elemType)
        {
            if (rule.Value == null) return null;
            var list = new List<object>();
            try
            {
                if (rule.Value is JArray arr)
                    foreach (var jt in arr) list.Add(jt.ToObject(elemType));
                else
                    list.Add(rule.Value.ToObject(elemType));
            }
            catch { return null; }
            return list;
        }

        /// <summary>
        /// Element type of a collection: the array element, the single generic argument of a
        /// generic type, or the T of an implemented IEnumerable&lt;T&gt;; otherwise null. A
        /// single-argument generic that is not a collection, such as Nullable&lt;int&gt;, also
        /// yields its argument.
        /// </summary>
        private static Type ElementType(Type t)
        {
            if (t == null) return null;
            if (t.IsArray) return t.GetElementType();
            if (t.IsGenericType)
            {
                var ga = t.GetGenericArguments();
                if (ga.Length == 1) return ga[0];
            }
            foreach (var i in t.GetInterfaces())
                if (i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                    return i.GetGenericArguments()[0];
            return null;
        }

        /// <summary>
        /// Type of the value a resolved chain writes, or null for no chain. For an indexed or [*]
        /// last step the enforced value is a single element, so the element type is used; for a
        /// Color[] member that is Color.
        /// </summary>
        private static Type ChainValueType(List<MemberStep> chain)
        {
            if (chain == null) return null;
            var last = chain[chain.Count - 1];
            Type t = last.Member is PropertyInfo prop ? prop.PropertyType : ((FieldInfo)last.Member).FieldType;
            return last.Index >= 0 || last.All ? ElementType(t) ?? t : t;
        }

        /// <summary>
        /// Turns a dotted path such as materials[0].color into member steps, walking from the
        /// component type through each member's type. Brackets carry [n], [*], [+], [-] or [-n],
        /// and any of them switches the current type to the element type. Segments named Behavior
        /// or Behaviour are skipped, and a missing mesh member falls back to sharedMesh. A bad
        /// index, a missing member or a non-collection under brackets gives null, and both outcomes
        /// are cached.
        /// </summary>
        private static List<MemberStep> ResolveChain(Type type, string propertyName)
        {
            if (_reflectionCache.TryGetValue((type, propertyName), out var cached)) return cached;
            try
            {
                var chain = new List<MemberStep>();
                Type cur = type;
                bool ok = true;
                foreach (string segRaw in propertyName.Split('.'))
                {
                    string seg = segRaw;
                    int ri = -1;
                    bool all = false;
                    bool append = false;
                    bool remove = false;
                    int br = segRaw.IndexOf('[');
                    if (br >= 0 && segRaw.EndsWith("]"))
                    {
                        string inner = segRaw.Substring(br + 1, segRaw.Length - br - 2);
                        if (inner == "*") all = true;
                        else if (inner == "+") append = true;
                        else if (inner.StartsWith("-"))
                        {
                            remove = true;
                            // A bare [-] leaves ri at -1, which means remove the last element;
                            // [-3] removes element 3.
                            if (inner.Length > 1 && !int.TryParse(inner.Substring(1), out ri)) { ok = false; break; }
                        }
                        else if (!int.TryParse(inner, out ri)) { ok = false; break; }
                        seg = segRaw.Substring(0, br);
                    }
                    // A skipped segment adds no step and keeps the current type.
                    if (seg.Equals("Behavior", StringComparison.OrdinalIgnoreCase) ||
                        seg.Equals("Behaviour", StringComparison.OrdinalIgnoreCase)) continue;
                    MemberInfo mi = FindMemberRobust(cur, seg);
                    if (mi == null && seg.Equals("mesh", StringComparison.OrdinalIgnoreCase))
                        mi = FindMemberRobust(cur, "sharedMesh");
                    if (mi == null) { ok = false; break; }
                    chain.Add(new MemberStep { Member = mi, Index = ri, All = all, Append = append, Remove = remove });
                    cur = mi is PropertyInfo prop ? prop.PropertyType : ((FieldInfo)mi).FieldType;
                    if (ri >= 0 || all || append || remove)
                    {
                        cur = ElementType(cur);
                        if (cur == null) { ok = false; break; }
                    }
                }
                var result = ok && chain.Count > 0 ? chain : null;
                _reflectionCache[(type, propertyName)] = result;
                return result;
            }
            catch { _reflectionCache[(type, propertyName)] = null; return null; }
        }

        private static object GetMemberValue(object holder, MemberInfo m)
            => m is PropertyInfo pi ? pi.GetValue(holder, null) : ((FieldInfo)m).GetValue(holder);

        /// <summary>
        /// Returns false instead of throwing for read-only properties and readonly fields, so
        /// callers treat them as not applied.
        /// </summary>
        private static bool SetMemberValue(object holder, MemberInfo m, object value)
        {
            if (m is PropertyInfo pi)
            {
                if (!pi.CanWrite) return false;
                pi.SetValue(holder, value, null);
                return true;
            }
            var fi = (FieldInfo)m;
            if (fi.IsInitOnly) return false;
            fi.SetValue(holder, value);
            return true;
        }

        /// <summary>
        /// Follows the chain from step i and writes the value at its end. When originals is given,
        /// each overwritten value is added to it in visiting order. Missing intermediate objects
        /// are created with their default constructor, or as empty arrays, and stored. A [*] step
        /// recurses into every element and succeeds if any element did. valueFn supplies one value
        /// for a member type. valuesFn supplies append lists; when it is null, [+] and [-] are
        /// disabled, which is how enforcement avoids growing or shrinking lists again.
        /// </summary>
        private static bool WalkAndSet(object currentObj, List<MemberStep> chain, int i,
            Func<Type, object> valueFn, Func<Type, List<object>> valuesFn, List<object> originals)
        {
            for (; i < chain.Count - 1; i++)
            {
                var step = chain[i];
                // [+] and [-] only have meaning on the last step.
                if (step.Append || step.Remove) return false;
                object val = GetMemberValue(currentObj, step.Member);
                if (val == null)
                {
                    Type ft = step.Member is PropertyInfo prop ? prop.PropertyType : ((FieldInfo)step.Member).FieldType;
                    // Abstract, interface and string members cannot be created blank, so the walk
                    // stops.
                    if (ft.IsAbstract || ft.IsInterface || ft == typeof(string)) return false;
                    try { val = ft.IsArray ? Array.CreateInstance(ElementType(ft) ?? typeof(object), 0) : Activator.CreateInstance(ft); }
                    catch { return false; }
                    if (!SetMemberValue(currentObj, step.Member, val)) return false;
                }

                if (step.All)
                {
                    var listAll = val as IList;
                    if (listAll == null) return false;
                    bool any = false;
                    for (int k = 0; k < listAll.Count; k++)
                    {
                        object elem = listAll[k];
                        if (elem != null && WalkAndSet(elem, chain, i + 1, valueFn, valuesFn, originals)) { any = true; if (elem is ValueType) listAll[k] = elem; }
                    }
                    return any;
                }
                // A struct is reached as a boxed copy, so the rest of the chain is set on the copy,
                // which is then stored back where it came from.
                if (step.Index >= 0)
                {
                    var list = val as IList;
                    if (list == null || step.Index >= list.Count) return false;
                    currentObj = list[step.Index];
                    if (currentObj is ValueType)
                    {
                        if (!WalkAndSet(currentObj, chain, i + 1, valueFn, valuesFn, originals)) return false;
                        list[step.Index] = currentObj;
                        return true;
                    }
                }
                else if (val is ValueType) return WalkAndSet(val, chain, i + 1, valueFn, valuesFn, originals) && SetMemberValue(currentObj, step.Member, val);
                else currentObj = val;
                if (currentObj == null) return false;
            }

            var last = chain[chain.Count - 1];
            if (last.Index >= 0 || last.All || last.Append || last.Remove)
            {
                var m = last.Member;
                Type memberType = m is PropertyInfo prop ? prop.PropertyType : ((FieldInfo)m).FieldType;
                Type memberElemType = ElementType(memberType) ?? typeof(object);

                if (last.Remove)
                {
                    if (valuesFn == null) return false;
                    object ov = GetMemberValue(currentObj, m);
                    var cur = ov as IList;
                    if (cur == null || cur.Count == 0) return false;
                    // Without an index the last element is removed; for a list of 4 and [-1],
                    // element 1 is removed and 3 remain.
                    int rIdx = last.Index >= 0 ? last.Index : cur.Count - 1;
                    if (rIdx < 0 || rIdx >= cur.Count) return false;
                    // Arrays cannot shrink, so a new array without that element replaces the
                    // member, and the old array itself is kept as the original.
                    if (memberType.IsArray)
                    {
                        var arr = Array.CreateInstance(memberElemType, cur.Count - 1);
                        int w = 0;
                        for (int k = 0; k < cur.Count; k++) if (k != rIdx) arr.SetValue(cur[k], w++);
                        originals?.Add(ov);
                        if (!SetMemberValue(currentObj, m, arr)) return false;
                    }
                    else
                    {
                        // Lists are changed in place, so a copy is saved first; if the member type
                        // cannot be constructed, a plain List<object> copy is kept instead.
                        if (cur.IsReadOnly) return false;
                        IList snapR = null;
                        if (originals != null)
                        {
                            try { snapR = (IList)Activator.CreateInstance(memberType); }
                            catch { snapR = new List<object>(); }
                            for (int k = 0; k < cur.Count; k++) snapR.Add(cur[k]);
                        }
                        originals?.Add(snapR);
                        cur.RemoveAt(rIdx);
                    }
                    return true;
                }
                if (last.Append)
                {
                    if (valuesFn == null) return false;
                    var appendVals = valuesFn(memberElemType);
                    if (appendVals == null || appendVals.Count == 0) return false;
                    object ov = GetMemberValue(currentObj, m);
                    var curList = ov as IList;
                    // When elements have a time, each appended value goes before the first element
                    // with a later time, which keeps keys ordered: appending time 0.7 to times 0,
                    // 0.5, 1 puts it at index 2. Without a time, values go to the end.
                    var timeOf = TimeAccessor(memberElemType);
                    // Arrays are rebuilt from the merged elements, and the old array is saved as
                    // the original.
                    if (memberType.IsArray)
                    {
                        var merged = new List<object>((curList?.Count ?? 0) + appendVals.Count);
                        if (curList != null) for (int k = 0; k < curList.Count; k++) merged.Add(curList[k]);
                        for (int k = 0; k < appendVals.Count; k++)
                        {
                            if (timeOf == null) merged.Add(appendVals[k]);
                            else
                            {
                                float ta = timeOf(appendVals[k]);
                                int pos = merged.Count;
                                for (int q = 0; q < merged.Count; q++) if (timeOf(merged[q]) > ta) { pos = q; break; }
                                merged.Insert(pos, appendVals[k]);
                            }
                        }
                        var arr = Array.CreateInstance(memberElemType, merged.Count);
                        for (int k = 0; k < merged.Count; k++) arr.SetValue(merged[k], k);
                        originals?.Add(ov);
                        if (!SetMemberValue(currentObj, m, arr)) return false;
                    }
                    else
                    {
                        // A missing or read-only list cannot take new elements.
                        if (curList == null || curList.IsReadOnly) return false;
                        IList snapA = null;
                        if (originals != null)
                        {
                            try { snapA = (IList)Activator.CreateInstance(memberType); }
                            catch { snapA = new List<object>(); }
                            for (int k = 0; k < curList.Count; k++) snapA.Add(curList[k]);
                        }
                        originals?.Add(snapA);
                        for (int k = 0; k < appendVals.Count; k++)
                        {
                            if (timeOf == null) curList.Add(appendVals[k]);
                            else
                            {
                                float ta = timeOf(appendVals[k]);
                                int pos = curList.Count;
                                for (int q = 0; q < curList.Count; q++) if (timeOf(curList[q]) > ta) { pos = q; break; }
                                curList.Insert(pos, appendVals[k]);
                            }
                        }
                    }
                    return true;
                }

                // Replaces elements. [*] writes the same value into every slot and fails on an
                // empty list; [n] fails when n is past the end. Each replaced element is saved as
                // an original.
                var list = GetMemberValue(currentObj, m) as IList;
                if (list == null) return false;
                object newElem = valueFn(memberElemType);
                if (newElem == null) return false;
                if (last.All)
                {
                    for (int k = 0; k < list.Count; k++)
                    {
                        originals?.Add(list[k]);
                        list[k] = newElem;
                    }
                    return list.Count > 0;
                }
                if (last.Index >= list.Count) return false;
                originals?.Add(list[last.Index]);
                list[last.Index] = newElem;
                return true;
            }

            // For a plain member, the value is parsed for the member's declared type, and the old
            // value is read before the write.
            var fm = last.Member;
            Type vt = fm is PropertyInfo finalProp ? finalProp.PropertyType : ((FieldInfo)fm).FieldType;
            object v = valueFn(vt);
            if (v == null) return false;
            object orig = GetMemberValue(currentObj, fm);
            if (!SetMemberValue(currentObj, fm, v)) return false;
            originals?.Add(orig);
            return true;
        }

        /// <summary>
        /// Undoes WalkAndSet by walking the same chain and taking saved originals from vals in the
        /// order they were stored. It relies on the walk visiting the same elements in the same
        /// order as when the values were saved.
        /// </summary>
        private static void RestoreLeaves(object currentObj, List<MemberStep> chain, int i, IEnumerator<object> vals)
        {
            for (; i < chain.Count - 1; i++)
            {
                var step = chain[i];
                object val = GetMemberValue(currentObj, step.Member);
                if (val == null) return;
                if (step.All)
                {
                    var listAll = val as IList;
                    if (listAll == null) return;
                    for (int k = 0; k < listAll.Count; k++)
                    {
                        object elem = listAll[k];
                        if (elem != null) { RestoreLeaves(elem, chain, i + 1, vals); if (elem is ValueType) listAll[k] = elem; }
                    }
                    return;
                }
                // Boxed structs are stored back, as in WalkAndSet.
                if (step.Index >= 0)
                {
                    var list = val as IList;
                    if (list == null || step.Index >= list.Count) return;
                    currentObj = list[step.Index];
                    if (currentObj is ValueType) { RestoreLeaves(currentObj, chain, i + 1, vals); list[step.Index] = currentObj; return; }
                }
                else if (val is ValueType) { RestoreLeaves(val, chain, i + 1, vals); SetMemberValue(currentObj, step.Member, val); return; }
                else currentObj = val;
                if (currentObj == null) return;
            }

            var last = chain[chain.Count - 1];
            // Append and remove saved the whole previous array or list, so that collection
            // replaces the member.
            if (last.Append || last.Remove)
            {
                if (vals.MoveNext()) SetMemberValue(currentObj, last.Member, vals.Current);
                return;
            }
            if (last.Index >= 0 || last.All)
            {
                var list = GetMemberValue(currentObj, last.Member) as IList;
                if (list == null) return;
                if (last.All)
                {
                    for (int k = 0; k < list.Count && vals.MoveNext(); k++) list[k] = vals.Current;
                    return;
                }
                if (last.Index < list.Count && vals.MoveNext()) list[last.Index] = vals.Current;
                return;
            }
            if (!vals.MoveNext()) return;
            SetMemberValue(currentObj, last.Member, vals.Current);
        }

        /// <summary>
        /// Patches a component by reflection from its property path. The overwritten values are
        /// returned as a list only when at least one was saved; otherwise the original stays null.
        /// </summary>
        internal static bool TryPatchViaReflection(Component comp, TargetRule rule, out object originalValue)
        {
            originalValue = null;
            var chain = ResolveChain(comp.GetType(), rule.PropertyName);
            if (chain == null) return false;
            var originals = new List<object>(4);
            bool ok = WalkAndSet(comp, chain, 0,
                t => ParseValueDynamic(rule, t),
                t => BuildAppendValues(rule, t),
                originals);
            if (ok && originals.Count > 0) originalValue = originals;
            return ok;
        }

        /// <summary>
        /// Produces a value of targetType from the rule. An array aimed at a single value picks
        /// one entry at random, so [1, 2, 3] for a float member yields 1, 2 or 3 and
        /// ["a.wav", "b.wav"] for a clip loads one of the two. Sprites and meshes are loaded from
        /// the baked string through ResourceManager, enum names are parsed ignoring case, and
        /// strings, objects, colours and textures take the parsed value as it is. JSON objects and
        /// arrays are deserialised to the type. Other values go through Convert.ChangeType, and if
        /// that fails the parsed value is returned unchanged when the member can hold it, else null.
        /// </summary>
        private static object ParseValueDynamic(TargetRule rule, Type targetType)
        {
            if (rule == null || targetType == null) return null;
            // A rule with no parsed value gives null, which every caller treats as nothing to
            // apply.
            if (rule.ParsedValue == null) return null;
            // The entry picked from an array resolves as that single Value would, so a file name
            // loads its asset.
            if (rule.Value is JArray arr && !targetType.IsArray && !typeof(IList).IsAssignableFrom(targetType))
            {
                if (arr.Count == 0) return null;
                var pick = new TargetRule { Value = arr[_rng.Next(arr.Count)] };
                pick.BakeValue();
                return ParseValueDynamic(pick, targetType);
            }
            if (targetType == typeof(Sprite) && !string.IsNullOrEmpty(rule.BakedString))
                return ResourceManager.GetSprite(rule.BakedString);
            if (targetType == typeof(Mesh) && !string.IsNullOrEmpty(rule.BakedString))
                return ResourceManager.GetMesh(rule.BakedString);
            if (targetType.IsEnum && !string.IsNullOrEmpty(rule.BakedString))
            {
                try { return Enum.Parse(targetType, rule.BakedString, true); }
                catch { }
            }

            if (targetType == typeof(string) || targetType == typeof(object) ||
                targetType == typeof(Color) || targetType == typeof(Texture2D)) return rule.ParsedValue;

            if (rule.Value != null && (rule.Value.Type == JTokenType.Object || rule.Value.Type == JTokenType.Array))
            {
                try { return rule.Value.ToObject(targetType); }
                catch { return null; }
            }
            try { return Convert.ChangeType(rule.ParsedValue, targetType); }
            catch { }
            return targetType.IsInstanceOfType(rule.ParsedValue) ? rule.ParsedValue : null;
        }

        /// <summary>
        /// Restores a reflection change. A list of originals is replayed through RestoreLeaves
        /// along a freshly resolved chain. Any other value is turned into JSON and wrapped in a
        /// temporary rule for the same path, which is initialised and applied as a normal patch.
        /// </summary>
        private void RevertReflection(Component comp, TargetRule rule, object origVal)
        {
            if (origVal == null) return;
            if (origVal is List<object> origChain && origChain.Count > 0)
            {
                var ch = ResolveChain(comp.GetType(), rule.PropertyName);
                if (ch == null) return;
                RestoreLeaves(comp, ch, 0, origChain.GetEnumerator());
                return;
            }
            JToken origToken = null;
            try { origToken = origVal is JToken t ? t : JToken.FromObject(origVal); } catch { }
            var revRule = new TargetRule { PropertyName = rule.PropertyName, Value = origToken };
            revRule.Init();
            TryPatchViaReflection(comp, revRule, out _);
        }
        /// <summary>
        /// Handles UI changes directly. A colour rule sets Graphic.color, and text, sprite and
        /// texture leaves set Text.text, Image.sprite and RawImage.texture. The previous value is
        /// returned for RevertGraphic, and the assignment is skipped when the value already
        /// matches.
        /// </summary>
        private static bool TryPatchGraphic(Graphic g, TargetRule rule, out object orig)
        {
            orig = null;
            if (rule.ParsedValue == null) return false;
            if (rule.IsColorRule && rule.ParsedValue is Color col)
            {
                orig = g.color;
                if (g.color != col) g.color = col;
                return true;
            }
            if (g is Text t && rule.NormalizedLeafName == "text" && rule.ParsedValue is string str)
            {
                orig = t.text;
                if (t.text != str) t.text = str;
                return true;
            }
            if (g is Image img && rule.NormalizedLeafName == "sprite" && rule.ParsedValue is Sprite sp)
            {
                orig = img.sprite;
                if (img.sprite != sp) img.sprite = sp;
                return true;
            }
            if (g is RawImage ri && (rule.NormalizedLeafName == "texture" || rule.NormalizedLeafName == "maintex")
                && rule.ParsedValue is Texture2D tex)
            {
                orig = ri.texture;
                if (ri.texture != tex) ri.texture = tex;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Restores whichever of the four values was saved, chosen by the type of the original.
        /// </summary>
        private static void RevertGraphic(Component comp, TargetRule rule, object orig)
        {
            if (!(comp is Graphic g)) return;
            if (orig is Color c) { if (g.color != c) g.color = c; }
            // A null original is restored too: the text, sprite or texture was empty before.
            else if (comp is Text tx && (orig == null || orig is string)) tx.text = (string)orig;
            else if (comp is Image im && (orig == null || orig is Sprite)) im.sprite = (Sprite)orig;
            else if (comp is RawImage raw && (orig == null || orig is Texture2D)) raw.texture = (Texture2D)orig;
        }

        /// <summary>
        /// For colour rules, sets the particle start colour through InstantProcessor and, when
        /// trails are on, both trail gradients, ignoring any failure. Then, for each material slot
        /// of the particle renderer (or only MaterialIndex), a property block receives the colour
        /// under the rule's own property name. It also writes _EmissionColor for emission leaves,
        /// _TintColor for tint leaves, and otherwise both _TintColor and _Color. Returns true if
        /// anything was set.
        /// </summary>
        private static bool TryPatchParticleSystem(ParticleSystem ps, TargetRule rule)
        {
            bool patched = false;
            if (rule.NormalizedLeafName.Contains("color") && rule.ParsedValue is Color)
            {
                try
                {
                    if (InstantProcessor.SetParticleStartColor(ps, rule.BakedColor))
                        patched = true;
                    // Particle module structs write through to their system, so assigning on the
                    // copy is enough.
                    var trails = ps.trails;
                    if (trails.enabled)
                    {
                        trails.colorOverLifetime = new ParticleSystem.MinMaxGradient(rule.BakedColor);
                        trails.colorOverTrail = new ParticleSystem.MinMaxGradient(rule.BakedColor);
                    }
                }
                catch { }
            }
            // This part runs for any colour value, whether or not the leaf names a colour.
            if (ps.TryGetComponent<ParticleSystemRenderer>(out var psr) && rule.ParsedValue is Color)
            {
                var mats = psr.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (rule.MaterialIndex >= 0 && rule.MaterialIndex != i) continue;
                    Material mat = mats[i];
                    if (mat == null) continue;
                    bool anyMatch = false;
                    // Starting from the slot's existing block keeps the other values already set
                    // on it.
                    psr.GetPropertyBlock(_mpbScratch, i);
                    string leaf = rule.NormalizedLeafName;
                    if (mat.HasProperty(rule.PropertyName))
                    {
                         _mpbScratch.SetColor(rule.PropertyName, rule.BakedColor);
                         anyMatch = true;
                    }
                    if (leaf.Contains("emission") || leaf.Contains("emis"))
                    {
                        if (mat.HasProperty("_EmissionColor"))
                        {
                            _mpbScratch.SetColor("_EmissionColor", rule.BakedColor);
                            anyMatch = true;
                        }
                    }
                    else if (leaf.Contains("tint"))
                    {
                        if (mat.HasProperty("_TintColor"))
                        {
                            _mpbScratch.SetColor("_TintColor", rule.BakedColor);
                            anyMatch = true;
                        }
                    }
                    else
                    {
                        if (mat.HasProperty("_TintColor"))
                        {
                            _mpbScratch.SetColor("_TintColor", rule.BakedColor);
                            anyMatch = true;
                        }
                        if (mat.HasProperty("_Color"))
                        {
                            _mpbScratch.SetColor("_Color", rule.BakedColor);
                            anyMatch = true;
                        }
                    }
                    if (anyMatch)
                    {
                        psr.SetPropertyBlock(_mpbScratch, i);
                        patched = true;
                    }
                }
            }
            return patched;
        }

        /// <summary>
        /// Sets a material property through a per-slot property block and leaves shared materials
        /// untouched. The name is tried as given, then with a leading underscore, and MainTex maps
        /// to _MainTex, so a rule for Color on a material with _Color writes _Color. Textures,
        /// colours and numbers are supported, and any other value skips the slot. Particle
        /// renderers are left to TryPatchParticleSystem.
        /// </summary>
        private static bool TryPatchRendererMaterial(Renderer r, TargetRule rule)
        {
            if (r is ParticleSystemRenderer) return false;
            var mats = r.sharedMaterials;
            if (mats == null || mats.Length == 0) return false;
            bool patched = false;
            string propName = rule.PropertyName;
            for (int i = 0; i < mats.Length; i++)
            {
                if (rule.MaterialIndex >= 0 && rule.MaterialIndex != i) continue;
                Material mat = mats[i];
                if (mat == null) continue;
                string key = propName;
                bool has = false;
                if (mat.HasProperty(propName)) has = true;
                else if (mat.HasProperty("_" + propName)) { key = "_" + propName; has = true; }
                else if (propName == "MainTex" || propName == "_MainTex") { key = "_MainTex"; has = true; }
                if (!has) continue;
                r.GetPropertyBlock(_mpbScratch, i);
                if (rule.ParsedValue is Texture2D tex) _mpbScratch.SetTexture(key, tex);
                else if (rule.ParsedValue is Color) _mpbScratch.SetColor(key, rule.BakedColor);
                else if (rule.ParsedValue is float || rule.ParsedValue is int) _mpbScratch.SetFloat(key, rule.BakedFloat);
                else continue;
                r.SetPropertyBlock(_mpbScratch, i);
                patched = true;
            }
            return patched;
        }
        /// <summary>
        /// Undoes renderer changes by clearing the property block of the rule's slot, or of the
        /// whole renderer when no valid slot is set, so no original value is needed.
        /// </summary>
        private static void RevertRenderer(Component comp, TargetRule rule, object orig)
        {
            if (!(comp is Renderer r) || r is ParticleSystemRenderer) return;
            if (rule.MaterialIndex >= 0 && rule.MaterialIndex < r.sharedMaterials.Length)
                r.SetPropertyBlock(null, rule.MaterialIndex);
            else
                r.SetPropertyBlock(null);
        }

        /// <summary>
        /// Handles colour and width leaves on line and trail renderers. Width leaves set start and
        /// end width to the baked float, and multiplier leaves set widthMultiplier. Colour leaves,
        /// which need a Color value, set the gradient and then the start and end colours. Any other
        /// leaf returns false so the later patchers can try.
        /// </summary>
        private static bool TryPatchTrailColors(Component comp, TargetRule rule)
        {
            string leaf = rule.NormalizedLeafName;

            if (leaf != "color" && leaf != "startcolor" && leaf != "endcolor" && leaf != "tintcolor" &&
                leaf != "width" && leaf != "startwidth" && leaf != "endwidth" &&
                leaf != "widthmultiplier" && leaf != "multiplier")
                return false;

            if (leaf.Contains("width") || leaf.Contains("multiplier"))
            {
                if (comp is LineRenderer lr)
                {
                    if (leaf.Contains("multiplier"))
                        lr.widthMultiplier = rule.BakedFloat;
                    else
                    {
                        lr.startWidth = rule.BakedFloat;
                        lr.endWidth = rule.BakedFloat;
                    }
                    return true;
                }
                if (comp is TrailRenderer tr)
                {
                    if (leaf.Contains("multiplier"))
                        tr.widthMultiplier = rule.BakedFloat;
                    else
                    {
                        tr.startWidth = rule.BakedFloat;
                        tr.endWidth = rule.BakedFloat;
                    }
                    return true;
                }
            }
            else if (rule.ParsedValue is Color)
            {
                if (comp is LineRenderer lr)
                {
                    lr.colorGradient = rule.BakedGradient;
                    lr.startColor = rule.BakedColor;
                    lr.endColor = rule.BakedColor;
                    return true;
                }
                if (comp is TrailRenderer tr)
                {
                    tr.colorGradient = rule.BakedGradient;
                    tr.startColor = rule.BakedColor;
                    tr.endColor = rule.BakedColor;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Looks for a property, then a field, of that name, ignoring case and including non-public
        /// members. It climbs base types because private members declared on a base class are not
        /// returned when the derived type is queried.
        /// </summary>
        private static MemberInfo FindMemberRobust(Type type, string name)
        {
            while (type != null && type != typeof(object))
            {
                var m = (MemberInfo)type.GetProperty(name,
                           BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase)
                     ?? type.GetField(name,
                           BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
                if (m != null) return m;
                type = type.BaseType;
            }
            return null;
        }

        /// <summary>
        /// Runs every recorded revert action, logging failures at debug level and skipping entries
        /// that have no action or whose component is destroyed. It then forgets all records and
        /// spawn marks, so a later scan applies everything afresh.
        /// </summary>
        public void RevertAll()
        {
            foreach (var state in _cache.Values)
            {
                if (state.RevertAction == null || state.Target == null) continue;
                try { state.RevertAction(state.Target, state.Rule, state.OriginalValue); }
                catch (Exception ex) { Plugin.Log.LogDebug($"Revert skipped: {ex.Message}"); }
            }
            _cache.Clear();
            _enforceCursor = 0;
            _spawnApplied.Clear();
        }

        /// <summary>
        /// Applies recorded changes again, a slice at a time, starting at the cursor and wrapping
        /// around a snapshot of the keys until every entry was visited or 1.5 ms pass. Entries
        /// whose component or rule is gone are removed afterwards. Enabled toggles are set
        /// directly; other entries write their cached value through WalkAndSet with no originals
        /// and no append values, so [+] and [-] entries are never repeated.
        /// </summary>
        public void EnforceActiveRules()
        {
            _deadKeys.Clear();
            int total = _cache.Count;
            if (total == 0) { _enforceCursor = 0; return; }
            // Keys are copied so that the dictionary can be read while dead keys are gathered;
            // their order is whatever the dictionary yields.
            var keys = new List<CacheKey>(_cache.Keys);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            int scanned = 0;

            while (scanned < total && sw.Elapsed.TotalMilliseconds < EnforceChunkBudgetMs)
            {
                // The index wraps around, so with 10 entries and the cursor at 8, entries 8, 9, 0,
                // 1 and so on are visited.
                int idx = (_enforceCursor + scanned) % total;
                scanned++;
                var key = keys[idx];
                if (!_cache.TryGetValue(key, out var state)) continue;

                if (state.Target == null) { _deadKeys.Add(key); continue; }

                var rule = state.Rule;
                if (rule == null) { _deadKeys.Add(key); continue; }

                if (rule.NormalizedLeafName == "enabled" && (state.Chain == null || state.Chain.Count == 1))
                {
                    if (state.Target is Behaviour be && rule.ParsedValue is bool bv)
                    {
                        be.enabled = bv;
                        continue;
                    }
                }
                if (state.Chain == null) continue;

                // The value is parsed once per entry and reused, so a random array pick made here
                // stays the same on later passes.
                if (!state.EnforceValueCached)
                {
                    object v = ParseValueDynamic(rule, state.FinalMemberType);
                    if (v == null) continue;
                    state.EnforceValue = v;
                    state.EnforceValueCached = true;
                    state.EnforceFn = _ => state.EnforceValue;
                }
                WalkAndSet(state.Target, state.Chain, 0, state.EnforceFn, null, null);
            }
            // The cursor moves by the entries scanned, skipped ones included: with the cursor at 8,
            // 10 entries and 3 scanned, the next slice starts at 1.
            _enforceCursor = (_enforceCursor + scanned) % total;
            for (int i = 0; i < _deadKeys.Count; i++) _cache.Remove(_deadKeys[i]);
        }
    }
}
