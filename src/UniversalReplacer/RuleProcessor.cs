/*
 * Applies configured rules to objects in the active scene. Targets are found by exact root name,
 * root or path containment, indexed child paths, or a level-by-level breadth-first name search.
 * Each component whose type name contains the rule's component type is then patched, either by a
 * dedicated handler (Behaviour enabling, UI graphics, particle systems, renderer materials, line
 * and trail renderers) or by reflection over a dotted member chain. Each success is cached with
 * its original value, a revert callback and the resolved chain. EnforceActiveRules rewrites cached
 * values, and RevertAll restores originals and empties the cache.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace UniversalReplacer
{
    /// <summary>
    /// Per-instance state covers the patch cache, the type-match memo, the swept roots, the warned
    /// rules and the deep-search lists. The member-chain, type-name, time-accessor and
    /// spawn-applied caches, the random source, the component list, the search queue, the property
    /// block and the dead-key list are static, so every RuleProcessor shares them.
    /// </summary>
    public class RuleProcessor
    {
        // Scratch list reused by ApplyToTarget so the per-rule GetComponents<Component> call
        // doesn't allocate a fresh array every time.
        private static readonly List<Component> _sharedCompList = new List<Component>(64);

        // Scratch queue reused by DoDeepSearch's BFS — avoids allocating a new Queue<Transform>
        // every deep-search invocation.
        private static readonly Queue<Transform> _deepQueue = new Queue<Transform>(256);

        /// <summary>
        /// Every use first calls GetPropertyBlock for the same renderer and slot. That keeps
        /// overrides already on the slot, and only the rule's property is added before
        /// SetPropertyBlock.
        /// </summary>
        private static readonly MaterialPropertyBlock _mpb = new MaterialPropertyBlock();

        private readonly ConfigManager _config;
        /// <summary>
        /// AddComponentSweep counts this down by Time.deltaTime. Once it reaches zero or below, a
        /// sweep runs even if the root count is unchanged, and the timer resets to two seconds.
        /// </summary>
        private float _sweepFallbackTimer;
        /// <summary>
        /// EnforceActiveRules gathers keys of destroyed targets here while enumerating the cache
        /// and removes them afterwards, because a Dictionary cannot be modified while it is being
        /// enumerated.
        /// </summary>
        private static readonly List<CacheKey> _deadKeys = new List<CacheKey>(32);
        /// <summary>
        /// Records a (component instance ID, rule) pair. ApplyToTarget later treats the pair as
        /// already handled and caches it with RevertReflection without writing the property again.
        /// </summary>
        internal static void MarkSpawnApplied(Component c, TargetRule r)
        {
            _spawnApplied.Add((c.GetInstanceID(), r));
        }
        /// <summary>
        /// Remove both tests for the mark and clears it, so one mark lets exactly one ApplyToTarget
        /// pass skip the write.
        /// </summary>
        private static bool ConsumeSpawnApplied(Component c, TargetRule r)
            => _spawnApplied.Remove((c.GetInstanceID(), r));

        /// <summary>
        /// Identifies one applied patch. A component can carry one entry per rule, and the same
        /// rule with a different MaterialIndex gets a separate entry. Rule equality is by
        /// reference, so two rule objects with identical settings are tracked independently.
        /// </summary>
        private struct CacheKey : IEquatable<CacheKey>
        {
            public int InstanceID;
            public TargetRule Rule;
            public string PropertyName;
            public int MaterialIndex;

            /// <summary>
            /// PropertyName uses ordinal string equality, so property names that differ only in
            /// case make distinct keys.
            /// </summary>
            public bool Equals(CacheKey other) => InstanceID == other.InstanceID && ReferenceEquals(Rule, other.Rule) && MaterialIndex == other.MaterialIndex && PropertyName == other.PropertyName;
            public override int GetHashCode() => (InstanceID * 397) ^ (PropertyName?.GetHashCode() ?? 0) ^ MaterialIndex ^ (Rule?.GetHashCode() ?? 0);
        }

        /// <summary>
        /// One segment of a dotted property path as parsed by ResolveChain. Member is the field or
        /// property, Index comes from [n] or [-n], All from [*], Append from [+], and Remove from
        /// [-] or [-n].
        /// </summary>
        private class MemberStep
        {
            public MemberInfo Member;
            /// <summary>
            /// -1 means no index; on a Remove step it means the last element.
            /// </summary>
            public int Index = -1;
            public bool All;
            public bool Append;
            public bool Remove;
        }

        /// <summary>
        /// Holds everything needed to re-apply or undo one patch. ApplyToTarget stores it in
        /// _cache, and EnforceActiveRules and RevertAll read it.
        /// </summary>
        private class CachedState
        {
            public Component Target;
            public TargetRule Rule;
            /// <summary>
            /// Its shape depends on the handler that applied the rule: a bool for enabling, the
            /// previous Color, Sprite or Texture2D for UI graphics, and a List&lt;object&gt; of
            /// replaced leaf values for reflection. It is null for the renderer, particle and trail
            /// handlers and for spawn-marked entries.
            /// </summary>
            public object OriginalValue;
            /// <summary>
            /// Null for the particle and trail handlers, so RevertAll skips those entries.
            /// </summary>
            public Action<Component, TargetRule, object> RevertAction;
            /// <summary>
            /// Null when the property path does not resolve to members of the component type, for
            /// example a name that exists only as a shader property. EnforceActiveRules then
            /// re-applies nothing for the entry except the bare enabled case.
            /// </summary>
            public List<MemberStep> Chain;
            public Type FinalMemberType; // cached once per (target type, property)

            // Enforce-loop cache: the parsed value + a pre-built fn for the last target type, so
            // EnforceActiveRules doesn't reparse the rule and reallocate a closure every tick.
            public object EnforceValue;
            /// <summary>
            /// This is a separate flag because a parse that returns null is not cached, so the
            /// parse is retried on the next enforcement call.
            /// </summary>
            public bool EnforceValueCached;
            public Func<Type, object> EnforceFn;
        }

        /// <summary>
        /// A key's presence is what stops ApplyToTarget from patching the same component for the
        /// same rule again. RevertAll empties it, and EnforceActiveRules prunes destroyed targets.
        /// </summary>
        private readonly Dictionary<CacheKey, CachedState> _cache = new Dictionary<CacheKey, CachedState>();
        /// <summary>
        /// Failed resolutions are stored as null too, so an unresolvable path is attempted only
        /// once per component type and path string.
        /// </summary>
        private static readonly Dictionary<(Type Type, string Name), List<MemberStep>> _reflectionCache = new Dictionary<(Type, string), List<MemberStep>>();
        /// <summary>
        /// The outer key is the component type and the inner key the rule's type string compared
        /// case-insensitively, so "image" and "Image" share one memo entry.
        /// </summary>
        private readonly Dictionary<Type, Dictionary<string, bool>> _typeMatchCache = new Dictionary<Type, Dictionary<string, bool>>();
        /// <summary>
        /// Instance IDs of roots AddComponentSweep has already processed. Only ScanFullScene clears
        /// it, so between full scans each root is swept once, even when the timer forces another
        /// pass.
        /// </summary>
        private readonly HashSet<int> _sweptRoots = new HashSet<int>();
        /// <summary>
        /// Starts at -1, which no real root count equals, so the first sweep always runs.
        /// </summary>
        private int _sweptRootCount = -1;
        /// <summary>
        /// Rules that already logged "found nothing". Each rule warns once until ScanFullScene
        /// clears the set.
        /// </summary>
        private readonly HashSet<TargetRule> _warnedNoMatch = new HashSet<TargetRule>();
        /// <summary>
        /// Picks one candidate when a JSON array value targets a single non-collection member.
        /// </summary>
        private static readonly System.Random _rng = new System.Random();
        /// <summary>
        /// Current and next levels of DoDeepSearch. The method swaps them each level, so both lists
        /// are reused.
        /// </summary>
        private readonly List<Transform> _deepFrontier = new List<Transform>(64), _deepNext = new List<Transform>(64);
        private static readonly HashSet<(int, TargetRule)> _spawnApplied = new HashSet<(int, TargetRule)>();
        /// <summary>
        /// Only successful lookups are stored. Keys compare case-insensitively, so after
        /// "PointEffector2D" is found, "pointeffector2d" hits the cache, although a first lookup
        /// with that casing would not find the type.
        /// </summary>
        private static readonly Dictionary<string, Type> _typeByName = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        public RuleProcessor(ConfigManager config) { _config = config; }

        /// <summary>
        /// Resets the swept-root and warned-rule sets, then runs ProcessObject on each root of the
        /// active scene. _sweptRootCount is left as is, so the next AddComponentSweep still waits
        /// for a root-count change or its timer.
        /// </summary>
        public void ScanFullScene()
        {
            _sweptRoots.Clear();
            _warnedNoMatch.Clear();
            foreach (GameObject root in SceneManager.GetActiveScene().GetRootGameObjects())
                ProcessObject(root);
        }

        // Walks every root in the scene once looking for AddComponent rules and applies it.
        // Gated by a cheap rootCount change since a scripts-only config never needs re-sweeping
        // unless scene content actually changed. The ~2s fallback timer covers change-detection
        // misses on heavily-instantiating scenes.
        public void AddComponentSweep()
        {
            // With no rules, or no AddComponent rule among them, the sweep returns before the
            // timer is touched, so the timer does not run down.
            if (_config.Rules == null) return;
            bool has = false;
            for (int i = 0; i < _config.Rules.Count; i++) if (_config.Rules[i].AddComponent) { has = true; break; }
            if (!has) return;

            var scene = SceneManager.GetActiveScene();
            int count = scene.rootCount;
            _sweepFallbackTimer -= Time.deltaTime;
            // Example: with rootCount steady at 40 and frames of about 0.016 s, the timer reaches
            // zero after roughly 125 frames and a pass runs. A new root that changes the count to
            // 41 triggers a pass on the next call.
            if (count == _sweptRootCount && _sweepFallbackTimer > 0f) return;
            _sweptRootCount = count;
            _sweepFallbackTimer = 2f;

            foreach (GameObject root in scene.GetRootGameObjects())
            {
                // Set.Add returns false for an ID already swept, so each pass only does work on
                // roots it has not seen.
                if (root == null || !_sweptRoots.Add(root.GetInstanceID()))
                    continue;
                Transform t = root.transform;
                string name = root.name;
                for (int i = 0; i < _config.Rules.Count; i++)
                {
                    TargetRule rule = _config.Rules[i];
                    if (!rule.AddComponent || !rule.MatchesScene()) continue;
                    // An exact RootExact match counts as a hit; otherwise the root must match one
                    // of the containment part sets.
                    bool named = !string.IsNullOrEmpty(rule.RootExact) && name == rule.RootExact;
                    bool matchContains = named || InstantProcessor.MatchAnyPartSet(t, rule.RootContainsPartSets);
                    if (!matchContains) continue;
                    // Exclusion sets override both kinds of hit.
                    if (InstantProcessor.MatchAnyPartSet(t, rule.RootNotContainsPartSets)) continue;
                    // A negative RootIndex disables the sibling-position filter.
                    if (rule.RootIndex >= 0 && !TargetRule.MatchesSiblingIndex(t, rule.RootIndex)) continue;
                    // The rule is applied to the root object itself; any Path on the rule is not
                    // followed here.
                    ApplyToTarget(root, rule);
                }
            }
        }

        /// <summary>
        /// Runs four rule groups against one root in a fixed order: exact root name, root-name
        /// containment groups, path-containment rules, then global rules. A component reached by
        /// several rules gets one cache entry per rule. A rule already cached for a component skips
        /// it, so a repeat call on the same root only reaches components not patched before.
        /// </summary>
        public void ProcessObject(GameObject root)
        {
            // A null root, missing rules or an empty rule list end the call before any lookup.
            if (root == null || _config.Rules == null || _config.Rules.Count == 0) return;
            Transform t = root.transform;

            // 0. Rules keyed by root name
            if (_config.RulesByRoot.TryGetValue(root.name, out var rootNameRules))
                for (int j = 0; j < rootNameRules.Count; j++)
                    ApplyPathing(t, rootNameRules[j]);
            // 0b. Rules matched on root-name containment — one containment check per distinct
            // part-set pattern, not per individual rule.
            for (int gi = 0; gi < _config.RulesByRootContains.Count; gi++)
            {
                // Only the group's first rule supplies the containment and exclusion part sets.
                // The outcome decides for every rule in the group, and each rule still passes
                // through ApplyPathing and its own scene check.
                var grp = _config.RulesByRootContains[gi];
                if (grp.Value == null || grp.Value.Count == 0) continue;
                TargetRule matchRule = grp.Value[0];
                if (!InstantProcessor.MatchAnyPartSet(t, matchRule.RootContainsPartSets)) continue;
                if (InstantProcessor.MatchAnyPartSet(t, matchRule.RootNotContainsPartSets)) continue;
                for (int j = 0; j < grp.Value.Count; j++)
                    ApplyPathing(t, grp.Value[j]);
            }
            // 0c. Rules matched on path containment
            for (int gi = 0; gi < _config.RulesByPathContains.Count; gi++)
            {
                // These rules are tested against the root transform directly, with the scene and
                // exclusion checks first.
                TargetRule rule = _config.RulesByPathContains[gi];
                if (!rule.MatchesScene()) continue;
                if (InstantProcessor.MatchAnyPartSet(t, rule.PathNotContainsPartSets)) continue;
                var setsForMatching = rule.PathMatchSets;
                // Match sets are tested only for non-deep rules; a deep-search rule searches below
                // the root instead. A rule with null match sets is applied without a containment
                // test.
                if (setsForMatching != null && !rule.IsDeepSearch && !InstantProcessor.MatchAnyPartSet(t, setsForMatching)) continue;
                if (rule.IsDeepSearch) DoDeepSearch(t, rule);
                else ApplyToTarget(t.gameObject, rule);
            }
            // 1. Global Rules
            for (int i = 0; i < _config.RulesGlobal.Count; i++)
            {
                // Global rules run against every root that reaches this method, filtered only by
                // their scene check here and again in ApplyPathing.
                TargetRule rule = _config.RulesGlobal[i];
                if (rule.MatchesScene()) ApplyPathing(t, rule);
            }
        }

        /// <summary>
        /// Chooses the target under root. With neither Path nor PathContains the target is the root
        /// itself; a deep-search rule runs a breadth-first name search; otherwise a single
        /// transform is looked up by path. In that last case the name must also pass the exclusion
        /// list and the sibling index must match PathIndex.
        /// </summary>
        private void ApplyPathing(Transform root, TargetRule rule)
        {
            if (!rule.MatchesScene()) return;
            if (string.IsNullOrEmpty(rule.Path) && string.IsNullOrEmpty(rule.PathContains))
            {
                ApplyToTarget(root.gameObject, rule);
            }
            else if (rule.IsDeepSearch)
            {
                DoDeepSearch(root, rule);
            }
            else
            {
                string segPath = !string.IsNullOrEmpty(rule.Path) ? rule.Path : rule.PathContains;
                // Path goes through FindIndexed, which understands [N] segments. PathContains goes
                // to Transform.Find, which treats the string as a slash-separated path of exact
                // child names.
                Transform targetTransform = !string.IsNullOrEmpty(rule.Path) ? FindIndexed(root, rule.Path) : root.Find(rule.PathContains);

                // A miss logs at most one warning per rule until ScanFullScene clears
                // _warnedNoMatch, so repeated spawns do not flood the log.
                if (targetTransform != null && !NameExcluded(targetTransform.name, rule)
                    && TargetRule.MatchesSiblingIndex(targetTransform, rule.PathIndex))
                    ApplyToTarget(targetTransform.gameObject, rule);
                else if (_warnedNoMatch.Add(rule))
                    Plugin.Log.LogWarning("Rule found nothing: " + rule.ComponentType + " " + rule.PropertyName + " — path '" + segPath + "' under root '" + root.name + "'");
            }
        }

        // Transform.Find cannot express [N] indexing, so match each segment with StripIndex and
        // count same-named siblings.
        private static Transform FindIndexed(Transform root, string path)
        {
            // wanted counts only same-named siblings, starting from zero, and a negative value
            // takes the first name match. Example: children A, B, A, A with wanted 1 skip the A at
            // child 0 and return the A at child 2.
            Transform current = root;
            string[] segments = path.Split('/');
            for (int i = 0; i < segments.Length; i++)
            {
                // Empty segments from leading, trailing or doubled slashes are skipped, so
                // "/Panel//Icon" walks the same way as "Panel/Icon".
                if (current == null || segments[i].Length == 0) continue;
                int wanted;
                string name = TargetRule.StripIndex(segments[i], out wanted);
                int seen = 0;
                Transform found = null;
                for (int c = 0; c < current.childCount; c++)
                {
                    Transform child = current.GetChild(c);
                    if (child.name != name) continue;
                    if (wanted < 0 || seen++ == wanted) { found = child; break; }
                }
                current = found;
                // An unmatched segment ends the search with null rather than continuing from a
                // partial path.
                if (current == null) return null;
            }
            return current;
        }

        // True when the name contains any of the rule's exclusion values (case-insensitive).
        private static bool NameExcluded(string name, TargetRule rule)
        {
            // A null exclusion array excludes nothing. Example: "Enemy_Shadow" checked against
            // ["shadow"] is excluded, because the substring test ignores case.
            string[] excl = rule.PathNotContainsValues;
            if (excl == null) return false;
            for (int i = 0; i < excl.Length; i++)
                if (name.IndexOf(excl[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Each token in DeepTargets is one level. Level 0 searches breadth-first from root for
        /// names containing the first token and does not descend below a match. Matches become the
        /// frontier for the next token, and at the final token the rule is applied to each match
        /// not excluded by name. Example: tokens Panel then Icon on Root/Panel/Row/IconA reach
        /// Panel at level 0, then IconA at level 1.
        /// </summary>
        private void DoDeepSearch(Transform root, TargetRule rule)
        {
            // Without DeepTargets, the single CleanDeepTarget token is the whole search.
            var targets = rule.DeepTargets ?? new List<string> { rule.CleanDeepTarget };
            if (targets.Count == 0) return;
            var frontier = _deepFrontier; frontier.Clear(); frontier.Add(root);
            var next = _deepNext; next.Clear();

            // The loop stops early once a level finds no matches. After each level the lists are
            // swapped and the old frontier is cleared for reuse.
            for (int level = 0; level < targets.Count && frontier.Count > 0; level++)
            {
                string target = targets[level];
                bool finalLevel = level == targets.Count - 1;

                _deepQueue.Clear();
                // Frontier nodes are themselves queued, so a node whose name contains both the
                // current and the next token also matches at the next level.
                for (int i = 0; i < frontier.Count; i++) _deepQueue.Enqueue(frontier[i]);
                while (_deepQueue.Count > 0)
                {
                    Transform current = _deepQueue.Dequeue();
                    if (current.name.IndexOf(target, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (finalLevel) { if (!NameExcluded(current.name, rule)) ApplyToTarget(current.gameObject, rule); }
                        else next.Add(current); // match: descend into the next joined token
                        // Because the children of a match are skipped, a matching name nested
                        // inside another match is never reached at the same level.
                        continue;
                    }
                    for (int i = 0; i < current.childCount; i++) _deepQueue.Enqueue(current.GetChild(i));
                }
                (frontier, next) = (next, frontier); next.Clear();
            }
        }

        /// <summary>
        /// Checks parts from last to first while walking up from t. Each part must appear, ignoring
        /// case, in the name of t or of an ancestor above the node that matched the previous part.
        /// Example: parts UI, Button with OkButton under Panel under UI_Root match OkButton for
        /// Button, skip Panel, and match UI_Root for UI. Null or empty parts match everything.
        /// </summary>
        internal static bool MatchesPath(Transform t, string[] parts)
        {
            if (parts == null || parts.Length == 0) return true;
            Transform current = t;
            for (int i = parts.Length - 1; i >= 0; i--)
            {
                bool found = false;
                while (current != null)
                {
                    if (current.name.IndexOf(parts[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        found = true;
                        current = current.parent;
                        break;
                    }
                    current = current.parent;
                }
                if (!found) return false;
            }
            return true;
        }

        // Component type matching: case-insensitive substring, with a per-(type, rule) memo so the
        // IndexOf isn't re-run on every spawn for the same types.
        private bool IsComponentTypeMatch(Type compType, string ruleTargetType)
        {
            // An empty rule type matches every component. The test is a substring of the simple
            // type name, so "Image" matches both Image and RawImage.
            if (string.IsNullOrEmpty(ruleTargetType)) return true;
            if (!_typeMatchCache.TryGetValue(compType, out var byRule))
            {
                byRule = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                _typeMatchCache[compType] = byRule;
            }
            if (!byRule.TryGetValue(ruleTargetType, out bool matches))
            {
                matches = compType.Name.IndexOf(ruleTargetType, StringComparison.OrdinalIgnoreCase) >= 0;
                byRule[ruleTargetType] = matches;
            }
            return matches;
        }

        /// <summary>
        /// Takes each component on go whose type name matches the rule, skips those already cached
        /// for this rule, and routes the rest through the handlers in order. The first handler that
        /// succeeds wins. Matching components that no handler patches are not cached, so a later
        /// call tries them again. If no component matches and the rule allows it, a component is
        /// added and patched by reflection.
        /// </summary>
        private void ApplyToTarget(GameObject go, TargetRule rule)
        {
            // Shallow GetComponents into a reused list.
            go.GetComponents<Component>(_sharedCompList);
            // A type match alone sets this, even if no handler succeeds, so AddComponent never
            // adds a second component beside one that merely failed to patch.
            bool targetExists = false;
            for (int i = 0; i < _sharedCompList.Count; i++)
            {
                Component comp = _sharedCompList[i];
                if (comp == null) continue;

                if (!IsComponentTypeMatch(comp.GetType(), rule.ComponentType)) continue;
                targetExists = true;

                var key = new CacheKey { InstanceID = comp.GetInstanceID(), Rule = rule, PropertyName = rule.PropertyName, MaterialIndex = rule.MaterialIndex };
                // Already-cached components still count toward targetExists, which was set just
                // above.
                if (_cache.ContainsKey(key)) continue;

                bool typeHandled = false;
                object originalValue = null;
                Action<Component, TargetRule, object> revertAction = null;

                // 1. Explicit Enabled / Disabled handling
                // Only a bare "enabled" leaf; nested paths go through reflection.
                if (rule.NormalizedLeafName == "enabled" && !rule.PropertyName.Contains("."))
                {
                    // A non-bool value, or a component that is not a Behaviour, drops through to
                    // the handlers below.
                    if (comp is Behaviour behaviour && rule.ParsedValue is bool bEnabled)
                    {
                        originalValue = behaviour.enabled;
                        behaviour.enabled = bEnabled;
                        typeHandled = true;
                        revertAction = RevertBehaviour;
                    }
                }

                // 2. UI Graphic (Image / RawImage)
                if (!typeHandled && comp is Graphic graphic && TryPatchGraphic(graphic, rule, out originalValue))
                {
                    // A Graphic is never a Renderer, so this stage and the renderer stage never
                    // compete for the same component.
                    typeHandled = true;
                    revertAction = RevertGraphic;
                }

                // 3. Particle Systems
                if (!typeHandled && comp is ParticleSystem ps && TryPatchParticleSystem(ps, rule))
                {
                    // No revert action is recorded for particle patches, so RevertAll passes over
                    // them.
                    typeHandled = true;
                }

                // 4. Generic Renderer Materials / Textures / Colors
                if (!typeHandled && comp is Renderer renderer && TryPatchRendererMaterial(renderer, rule))
                {
                    // The renderer revert needs no original, because it clears property blocks
                    // instead of restoring values.
                    typeHandled = true;
                    revertAction = RevertRenderer;
                }

                // 5. Trail / LineRenderer width / color / gradient
                if (!typeHandled && (comp is LineRenderer || comp is TrailRenderer))
                {
                    // Trail and line patches likewise get no revert action.
                    if (TryPatchTrailColors(comp, rule))
                        typeHandled = true;
                }
                // 6a. Spawn-time property already applied in the HandleSpawn prefix.
                if (!typeHandled && ConsumeSpawnApplied(comp, rule))
                {
                    // A pair marked earlier counts as handled without any write, and the mark is
                    // consumed. originalValue stays null here.
                    typeHandled = true;
                    revertAction = RevertReflection;
                }
                // 6. Reflection fallback for ALL other properties
                if (!typeHandled)
                {
                    if (TryPatchViaReflection(comp, rule, out var reflOriginal))
                    {
                        originalValue = reflOriginal;
                        typeHandled = true;
                        revertAction = RevertReflection;
                    }
                }

                if (typeHandled)
                {
                    Plugin.Log.LogInfo($"Rule applied: {rule.PropertyName} on {comp.GetType().Name} ({go.name})");

                    // Resolve the member chain once here so enforcement replays a cached chain
                    // instead of re-resolving it every tick.
                    var chain = ResolveChain(comp.GetType(), rule.PropertyName);

                    // The chain is resolved whichever handler succeeded, so EnforceActiveRules can
                    // replay a graphic or trail write through members when the property name is
                    // also a member path. A null chain is stored when it is not.
                    _cache[key] = new CachedState
                    {
                        Target = comp,
                        Rule = rule,
                        OriginalValue = originalValue,
                        RevertAction = revertAction,
                        Chain = chain,
                        FinalMemberType = ChainValueType(chain)
                    };
                }
            }

            // Clearing drops the component references from the static list once the loop is done.
            _sharedCompList.Clear();

            // AddComponent rules create the component when no matching one exists on the object,
            // then apply the rule's property to the new component.
            if (!targetExists && rule.AddComponent && !string.IsNullOrEmpty(rule.ComponentType))
            {
                // The rule holds a type name as a string, and the resolved type must be a
                // Component subtype before AddComponent is called.
                Type addType = FindTypeByName(rule.ComponentType);
                if (addType == null || !typeof(Component).IsAssignableFrom(addType))
                {
                    Plugin.Log.LogWarning("AddComponent: type '" + rule.ComponentType
                        + "' not found or not a Component (" + go.name + ").");
                    return;
                }
                try
                {
                    // Exceptions from adding the component or patching it are logged by the catch
                    // below, and the call ends.
                    Component added = go.AddComponent(addType);
                    Plugin.Log.LogInfo("AddComponent: created " + addType.Name + " on " + go.name);
                    // Without a PropertyName the new component is left unpatched and uncached. On
                    // the next call it counts as a type match, so it is not added again.
                    if (string.IsNullOrEmpty(rule.PropertyName)) return;
                    var addKey = new CacheKey { InstanceID = added.GetInstanceID(), Rule = rule,
                                                PropertyName = rule.PropertyName,
                                                MaterialIndex = rule.MaterialIndex };
                    // The chain is resolved before patching; TryPatchViaReflection resolves the
                    // same (type, property) pair and gets it from _reflectionCache.
                    var addChain = ResolveChain(addType, rule.PropertyName);
                    if (TryPatchViaReflection(added, rule, out var addOrig))
                        _cache[addKey] = new CachedState { Target = added, Rule = rule,
                            OriginalValue = addOrig, RevertAction = RevertReflection,
                            Chain = addChain, FinalMemberType = ChainValueType(addChain) };
                    else
                        Plugin.Log.LogWarning("AddComponent: '" + rule.PropertyName + "' did not apply on new " + addType.Name + " (" + go.name + ") — check the member names.");
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("AddComponent failed (" + rule.ComponentType + " on " + go.name + "): " + e.Message);
                }
            }
        }

        // Fully-qualified type by simple name across all loaded assemblies (so editors don't have
        // to quote namespace-qualified names like "UnityEngine.PointEffector2D" by hand) — memoized.
        private static Type FindTypeByName(string name)
        {
            // Tries the exact full name in each assembly first, then any type whose simple Name
            // equals the string. The first assembly in GetAssemblies order to return a type wins.
            // An assembly whose lookup throws, for instance when GetTypes hits a type that fails
            // to load, is skipped by the empty catch.
            if (_typeByName.TryGetValue(name, out Type t)) return t;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    Type found = asm.GetType(name);
                    if (found == null)
                    {
                        // Fallback: match the simple type name, which also finds nested types.
                        found = System.Linq.Enumerable.FirstOrDefault(asm.GetTypes(), x => x.Name == name);
                    }
                    if (found != null) { _typeByName[name] = found; return found; }
                }
                catch { }
            }
            return null;
        }

        // --- REVERT ROUTING ---

        private static void RevertBehaviour(Component comp, TargetRule rule, object orig)
        {
            // Restores only when the stored original is a bool; any other value leaves enabled
            // unchanged.
            if (comp is Behaviour b && orig is bool origBool) b.enabled = origBool;
        }

        /// <summary>
        /// Records the current value into orig, then writes only if the new value differs. It still
        /// returns true when they are equal, so the rule is cached. Three cases are handled: a
        /// color rule with a Color value, an Image sprite, and a RawImage texture under the texture
        /// or maintex leaf.
        /// </summary>
        private static bool TryPatchGraphic(Graphic g, TargetRule rule, out object orig)
        {
            orig = null;
            if (rule.ParsedValue == null) return false;

            bool isColorRule = rule.IsColorRule;

            if (isColorRule && rule.ParsedValue is Color c)
            {
                orig = g.color;
                if (g.color != c) g.color = c;
                return true;
            }

            if (g is Image img && rule.NormalizedLeafName == "sprite" && rule.ParsedValue is Sprite sprite)
            {
                orig = img.sprite;
                if (img.sprite != sprite) img.sprite = sprite;
                return true;
            }

            if (g is RawImage rawImg && (rule.NormalizedLeafName == "texture" || rule.NormalizedLeafName == "maintex") && rule.ParsedValue is Texture2D tex)
            {
                orig = rawImg.texture;
                if (rawImg.texture != tex) rawImg.texture = tex;
                return true;
            }

            return false;
        }

        private static void RevertGraphic(Component comp, TargetRule rule, object orig)
        {
            // The runtime type of the stored original picks which property is restored; a null
            // original restores nothing.
            if (comp is Graphic g && orig != null)
            {
                if (orig is Color c) { if (g.color != c) g.color = c; }
                else if (g is Image img && orig is Sprite s) img.sprite = s;
                else if (g is RawImage rawImg && orig is Texture2D t) rawImg.texture = t;
            }
        }

        /// <summary>
        /// Handles two independent parts and returns true if either succeeds. A color leaf with a
        /// Color value sets the start color and, when trails are enabled, both trail gradients to
        /// BakedColor; exceptions from that step are swallowed. Separately, any Color value is
        /// written into the renderer's per-material property blocks.
        /// </summary>
        private static bool TryPatchParticleSystem(ParticleSystem ps, TargetRule rule)
        {
            bool handled = false;
            if (rule.NormalizedLeafName.Contains("color") && rule.ParsedValue is Color)
            {
                try
                {
                    // Start color goes through the main module; enabled trails get the color over
                    // lifetime and over trail.
                    if (InstantProcessor.SetParticleStartColor(ps, rule.BakedColor)) handled = true;

                    // Particle module structs write through to their system, so setting fields on
                    // this local copy changes the particle system.
                    var trails = ps.trails;
                    if (trails.enabled)
                    {
                        trails.colorOverLifetime = new ParticleSystem.MinMaxGradient(rule.BakedColor);
                        trails.colorOverTrail = new ParticleSystem.MinMaxGradient(rule.BakedColor);
                    }
                }
                catch { }
            }

            if (ps.TryGetComponent(out ParticleSystemRenderer r))
            {
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    // A negative MaterialIndex means every material slot.
                    if (rule.MaterialIndex >= 0 && rule.MaterialIndex != i) continue;
                    Material mat = mats[i];
                    if (mat == null) continue;

                    r.GetPropertyBlock(_mpb, i);
                    bool matHandled = false;

                    if (rule.ParsedValue is Color)
                    {
                        string pName = rule.NormalizedLeafName;
                        // The rule's own PropertyName is tried as a shader property first, so a
                        // verbatim name such as _BaseColor works alongside the name-based guesses
                        // below.
                        if (mat.HasProperty(rule.PropertyName)) { _mpb.SetColor(rule.PropertyName, rule.BakedColor); matHandled = true; }

                        // The leaf name decides the extra targets: "emissioncolor" sets
                        // _EmissionColor, "tintcolor" sets _TintColor, and anything else, such as
                        // "color", sets both _TintColor and _Color where the material has them.
                        if (pName.Contains("emission") || pName.Contains("emis"))
                        {
                            if (mat.HasProperty("_EmissionColor")) { _mpb.SetColor("_EmissionColor", rule.BakedColor); matHandled = true; }
                        }
                        else if (pName.Contains("tint"))
                        {
                            if (mat.HasProperty("_TintColor")) { _mpb.SetColor("_TintColor", rule.BakedColor); matHandled = true; }
                        }
                        else
                        {
                            if (mat.HasProperty("_TintColor")) { _mpb.SetColor("_TintColor", rule.BakedColor); matHandled = true; }
                            if (mat.HasProperty("_Color")) { _mpb.SetColor("_Color", rule.BakedColor); matHandled = true; }
                        }
                    }

                    // The block is written back only when some property was set, so slots without
                    // a matching property keep their existing block.
                    if (matHandled)
                    {
                        r.SetPropertyBlock(_mpb, i);
                        handled = true;
                    }
                }
            }
            return handled;
        }

        private static bool TryPatchRendererMaterial(Renderer r, TargetRule rule)
        {
            // Skip ParticleSystemRenderer — handled by TryPatchParticleSystem
            if (r is ParticleSystemRenderer) return false;
            // Each selected slot must expose the property. The name is tried as given, then with a
            // leading underscore, and MainTex or _MainTex is accepted without a check. Example:
            // "Color" on a material with _Color resolves to "_Color".
            var mats = r.sharedMaterials;
            if (mats == null || mats.Length == 0) return false;

            bool handled = false;
            string propName = rule.PropertyName;

            for (int i = 0; i < mats.Length; i++)
            {
                if (rule.MaterialIndex >= 0 && rule.MaterialIndex != i) continue;
                Material mat = mats[i];
                if (mat == null) continue;

                string finalPropName = propName;
                bool matchesMaterial = false;

                if (mat.HasProperty(propName)) matchesMaterial = true;
                else if (mat.HasProperty("_" + propName)) { finalPropName = "_" + propName; matchesMaterial = true; }
                else if (propName == "MainTex" || propName == "_MainTex") { finalPropName = "_MainTex"; matchesMaterial = true; }

                if (!matchesMaterial) continue;

                r.GetPropertyBlock(_mpb, i);

                // Texture2D, Color and numeric values go into the block. Any other value type
                // skips the slot without setting handled, so the rule can fall through to the
                // trail and reflection stages.
                if (rule.ParsedValue is Texture2D tex) _mpb.SetTexture(finalPropName, tex);
                else if (rule.ParsedValue is Color) _mpb.SetColor(finalPropName, rule.BakedColor);
                else if (rule.ParsedValue is float || rule.ParsedValue is int) _mpb.SetFloat(finalPropName, rule.BakedFloat);
                else continue;

                r.SetPropertyBlock(_mpb, i);
                handled = true;
            }
            return handled;
        }

        private static void RevertRenderer(Component comp, TargetRule rule, object orig)
        {
            if (comp is Renderer r && !(r is ParticleSystemRenderer))
            {
                // An in-range MaterialIndex clears only that slot's block; otherwise the
                // renderer-wide block is cleared. Passing null removes the whole block, including
                // overrides other rules set on it.
                if (rule.MaterialIndex >= 0 && rule.MaterialIndex < r.sharedMaterials.Length)
                    r.SetPropertyBlock(null, rule.MaterialIndex);
                else
                    r.SetPropertyBlock(null);
            }
        }

        private static bool TryPatchTrailColors(Component comp, TargetRule rule)
        {
            // Example: leaf "startwidth" sets both startWidth and endWidth to BakedFloat, while
            // "widthmultiplier" or "multiplier" sets only widthMultiplier. A color leaf with a
            // non-Color value returns false and falls through to reflection.
            string leaf = rule.NormalizedLeafName;
            // Only color and width leaves are handled here; anything else returns false and
            // falls through to reflection.
            if (leaf != "color" && leaf != "startcolor" && leaf != "endcolor" && leaf != "tintcolor"
                && leaf != "width" && leaf != "startwidth" && leaf != "endwidth"
                && leaf != "widthmultiplier" && leaf != "multiplier") return false;

            if (leaf.Contains("width") || leaf.Contains("multiplier"))
            {
                if (comp is LineRenderer lr)
                {
                    if (leaf.Contains("multiplier")) lr.widthMultiplier = rule.BakedFloat;
                    else { lr.startWidth = rule.BakedFloat; lr.endWidth = rule.BakedFloat; }
                    return true;
                }
                else if (comp is TrailRenderer tr)
                {
                    if (leaf.Contains("multiplier")) tr.widthMultiplier = rule.BakedFloat;
                    else { tr.startWidth = rule.BakedFloat; tr.endWidth = rule.BakedFloat; }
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
                else if (comp is TrailRenderer tr)
                {
                    tr.colorGradient = rule.BakedGradient;
                    tr.startColor = rule.BakedColor;
                    tr.endColor = rule.BakedColor;
                    return true;
                }
            }
            return false;
        }

        // Field-or-property lookup (property first) that climbs the base-type chain.
        private static MemberInfo FindMemberRobust(Type type, string name)
        {
            // IgnoreCase lets "Color" find "color". A lookup on a derived type does not return
            // private members declared in base types, so each base type up to object is tried in
            // turn, property before field. An ambiguous case-insensitive name throws, and
            // ResolveChain's catch turns that into a null chain.
            const BindingFlags bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase;
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                MemberInfo mi = t.GetProperty(name, bf) ?? (MemberInfo)t.GetField(name, bf);
                if (mi != null) return mi;
            }
            return null;
        }

        private static Type ElementType(Type t)
        {
            // An array gives its element type, and a generic type with one argument gives that
            // argument. Otherwise an IEnumerable<T> interface supplies T. Example:
            // Dictionary<string,int> has two arguments and yields KeyValuePair<string,int>; a
            // non-generic, non-enumerable type yields null.
            if (t == null) return null;
            if (t.IsArray) return t.GetElementType();
            if (t.IsGenericType)
            {
                var a = t.GetGenericArguments();
                if (a.Length == 1) return a[0];
            }
            foreach (var i in t.GetInterfaces())
                if (i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                    return i.GetGenericArguments()[0];
            return null;
        }

        // The type a resolved chain writes: the last member's type, or its element type for an
        // indexed or [*] last step. Null for no chain.
        private static Type ChainValueType(List<MemberStep> chain)
        {
            if (chain == null) return null;
            // A non-null chain always has at least one step, because ResolveChain returns null for
            // an empty one. Example: "positions[2]" on a Vector3[] member yields Vector3, while a
            // [+] or [-] last step yields the container type itself.
            var last = chain[chain.Count - 1];
            Type t = (last.Member is PropertyInfo pi) ? pi.PropertyType : ((FieldInfo)last.Member).FieldType;
            return last.Index >= 0 || last.All ? ElementType(t) ?? t : t;
        }

        /// <summary>
        /// Splits the path on dots and resolves each segment against the type the previous one
        /// produced, stepping into the element type after any bracket. Example: "items[2].name"
        /// takes index 2 of member items and then resolves name on the element type. "[-]" removes
        /// the last element and "[-3]" removes index 3; an unparseable bracket body such as "[x]"
        /// makes the whole chain null.
        /// </summary>
        private static List<MemberStep> ResolveChain(Type type, string propertyName)
        {
            if (_reflectionCache.TryGetValue((type, propertyName), out var cached)) return cached;
            List<MemberStep> chain = null;
            try
            {
                var steps = new List<MemberStep>();
                Type t = type;
                bool ok = true;
                foreach (string seg in propertyName.Split('.'))
                {
                    string name = seg;
                    int index = -1;
                    bool all = false;
                    bool append = false;
                    bool remove = false;
                    int bi = seg.IndexOf('[');
                    if (bi >= 0 && seg.EndsWith("]"))
                    {
                        string body = seg.Substring(bi + 1, seg.Length - bi - 2);
                        if (body == "*") all = true;
                        else if (body == "+") append = true;
                        else if (body.StartsWith("-"))
                        {
                            remove = true;
                            if (body.Length > 1 && !int.TryParse(body.Substring(1), out index)) { ok = false; break; }
                        }
                        else if (!int.TryParse(body, out index)) { ok = false; break; }
                        name = seg.Substring(0, bi);
                    }

                    // A Behavior or Behaviour segment is skipped without changing the current
                    // type, so "Behaviour.enabled" resolves the same as "enabled".
                    if (name.Equals("Behavior", StringComparison.OrdinalIgnoreCase) || name.Equals("Behaviour", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    MemberInfo mi = FindMemberRobust(t, name);
                    // When the type has no member named mesh, sharedMesh is used instead.
                    if (mi == null && name.Equals("mesh", StringComparison.OrdinalIgnoreCase))
                        mi = FindMemberRobust(t, "sharedMesh");
                    if (mi == null) { ok = false; break; }
                    steps.Add(new MemberStep { Member = mi, Index = index, All = all, Append = append, Remove = remove });

                    Type mt = (mi is PropertyInfo pi) ? pi.PropertyType : ((FieldInfo)mi).FieldType;
                    if (index >= 0 || all || append || remove)
                    {
                        mt = ElementType(mt);
                        if (mt == null) { ok = false; break; }
                    }
                    t = mt;
                }
                // A path made only of skipped segments leaves no steps and yields null.
                chain = (ok && steps.Count > 0) ? steps : null;
            }
            catch { chain = null; }
            // The result is stored even on failure, keyed by the component type and the exact path
            // string.
            _reflectionCache[(type, propertyName)] = chain;
            return chain;
        }

        private static object GetMemberValue(object holder, MemberInfo m)
            => (m is PropertyInfo pi) ? pi.GetValue(holder, null) : ((FieldInfo)m).GetValue(holder);

        /// <summary>
        /// Read-only properties and readonly fields return false instead of being written, and
        /// WalkAndSet treats that as a failed write.
        /// </summary>
        private static bool SetMemberValue(object holder, MemberInfo m, object value)
        {
            if (m is PropertyInfo pi) { if (!pi.CanWrite) return false; pi.SetValue(holder, value, null); return true; }
            var fi = (FieldInfo)m; if (fi.IsInitOnly) return false; fi.SetValue(holder, value); return true;
        }

        // Walks the chain; valueFn yields a fresh mutation value for the final member's type.
        // Returns true if at least one leaf assignment succeeded.
        private static bool WalkAndSet(object currentObj, List<MemberStep> chain, int i, Func<Type, object> valueFn, Func<Type, List<object>> valuesFn, List<object> originals)
        {
            // Walks the intermediate steps down from currentObj; i is the step to resume from,
            // which [*] uses to recurse into each element. Leaf originals are appended in the same
            // depth-first order that RestoreLeaves later consumes them, so both walks must visit
            // elements identically.
            for (; i < chain.Count - 1; i++)
            {
                var step = chain[i];
                // Only the final step may append or remove, so such a bracket earlier in the path
                // makes the walk fail.
                if (step.Append || step.Remove) return false; // appending/removing targets the final member only
                object member = GetMemberValue(currentObj, step.Member);
                if (member == null)
                {
                    // A null intermediate member is created (an empty array or a default instance)
                    // so the rule can still apply. Abstract, interface and string members are
                    // never created.
                    Type ft = (step.Member is PropertyInfo pif) ? pif.PropertyType : ((FieldInfo)step.Member).FieldType;
                    if (ft.IsAbstract || ft.IsInterface || ft == typeof(string)) return false;
                    // Arrays are created empty and other types through their parameterless
                    // constructor. A creation failure or an unwritable member ends the walk with
                    // false.
                    try { member = ft.IsArray ? Array.CreateInstance(ElementType(ft) ?? typeof(object), 0) : Activator.CreateInstance(ft); } catch { return false; }
                    if (!SetMemberValue(currentObj, step.Member, member)) return false;
                }
                // [*] fans out over every non-null element and succeeds if the rest of the path
                // succeeds for any element. Elements where the walk fails are left as they are.
                if (step.All)
                {
                    var list = member as System.Collections.IList; if (list == null) return false;
                    bool any = false;
                    for (int k = 0; k < list.Count; k++)
                        if (list[k] != null && WalkAndSet(list[k], chain, i + 1, valueFn, valuesFn, originals)) any = true;
                    return any;
                }
                if (step.Index >= 0)
                {
                    var list = member as System.Collections.IList;
                    // An index beyond the collection fails instead of growing it.
                    if (list == null || step.Index >= list.Count) return false;
                    currentObj = list[step.Index];
                }
                else currentObj = member;
                if (currentObj == null) return false;
            }

            var last = chain[chain.Count - 1];
            // Scalar/leaf write (the common case): plain final member with no append/remove.
            if (last.Index < 0 && !last.All && !last.Append && !last.Remove)
            {
                MemberInfo m = last.Member;
                Type t = (m is PropertyInfo pi) ? pi.PropertyType : ((FieldInfo)m).FieldType;
                // valueFn receives the member's declared type so the value can be coerced to it. A
                // null value counts as failure and writes nothing.
                object value = valueFn(t);
                if (value == null) return false;
                object prev = GetMemberValue(currentObj, m);
                if (!SetMemberValue(currentObj, m, value)) return false;
                // The previous value is recorded only after a successful write, so a failed write
                // leaves nothing to restore.
                originals?.Add(prev);
                return true;
            }

            {
                MemberInfo m = last.Member;
                PropertyInfo pi = m as PropertyInfo;
                Type memberType = (pi != null) ? pi.PropertyType : ((FieldInfo)m).FieldType;
                Type elemType = ElementType(memberType) ?? typeof(object);

                // [-] / [-n] — remove one element (default last). A member that is not a
                // collection, or an empty one, is a no-op (false). Arrays are rebuilt without the
                // element; lists remove in place. The Revert snapshot is the whole container
                // (see RestoreLeaves).
                if (last.Remove)
                {
                    // EnforceActiveRules passes a null valuesFn, so removals here and appends
                    // below happen once, when the rule is applied, and are never repeated each
                    // tick.
                    if (valuesFn == null) return false;
                    object cur = GetMemberValue(currentObj, m);
                    var curList = cur as System.Collections.IList;
                    if (curList == null || curList.Count == 0) return false;
                    // Example: for [a, b, c], [-] removes index 2 and [-0] removes index 0; an
                    // index past the end fails.
                    int ri = last.Index >= 0 ? last.Index : curList.Count - 1;
                    if (ri < 0 || ri >= curList.Count) return false;
                    // Arrays cannot shrink, so a new array of Count - 1 elements is filled without
                    // the removed element and assigned back. The old array object itself becomes
                    // the revert snapshot.
                    if (memberType.IsArray)
                    {
                        var narr = Array.CreateInstance(elemType, curList.Count - 1);
                        for (int k = 0, w = 0; k < curList.Count; k++) { if (k == ri) continue; narr.SetValue(curList[k], w++); }
                        originals?.Add(cur);
                        if (!SetMemberValue(currentObj, m, narr)) return false;
                    }
                    else
                    {
                        // Lists change in place, so their elements are copied before the removal
                        // to serve as the snapshot.
                        if (curList.IsReadOnly) return false; // no Revert snapshot for these members
                        // Snapshot a same-type copy for Revert, falling back to a plain object list.
                        System.Collections.IList copy = null;
                        if (originals != null)
                        {
                            try { copy = (System.Collections.IList)Activator.CreateInstance(memberType); }
                            catch { copy = new List<object>(); }
                            for (int k = 0; k < curList.Count; k++) copy.Add(curList[k]);
                        }
                        originals?.Add(copy);
                        curList.RemoveAt(ri);
                    }
                    return true;
                }

                // [+] — append candidate values to the container, ordered by the element's `time`
                // member when it has one. The pre-change container is snapshotted into the Revert
                // list so Revert restores the original container.
                if (last.Append)
                {
                    if (valuesFn == null) return false;
                    // Candidates come from BuildAppendValues. Each is inserted before the first
                    // existing element with a strictly greater time. Example: times 0, 0.5, 1 plus
                    // a new 0.7 give 0, 0.5, 0.7, 1, and a new 0.5 goes after the existing 0.5.
                    // Without a time member, candidates are appended in order.
                    var vals = valuesFn(elemType);
                    if (vals == null || vals.Count == 0) return false;
                    object cur = GetMemberValue(currentObj, m);
                    var curList = cur as System.Collections.IList;
                    var timeFn = TimeAccessor(elemType);
                    // An array member is rebuilt from a merged list, which also works when the
                    // current array is null. The previous array object becomes the snapshot.
                    if (memberType.IsArray)
                    {
                        var merged = new List<object>((curList != null ? curList.Count : 0) + vals.Count);
                        if (curList != null) for (int k = 0; k < curList.Count; k++) merged.Add(curList[k]);
                        for (int k = 0; k < vals.Count; k++)
                        {
                            if (timeFn == null) { merged.Add(vals[k]); continue; }
                            float tv = timeFn(vals[k]); int at = merged.Count;
                            for (int j = 0; j < merged.Count; j++) if (timeFn(merged[j]) > tv) { at = j; break; }
                            merged.Insert(at, vals[k]);
                        }
                        var narr = Array.CreateInstance(elemType, merged.Count);
                        for (int k = 0; k < merged.Count; k++) narr.SetValue(merged[k], k);
                        originals?.Add(cur);
                        if (!SetMemberValue(currentObj, m, narr)) return false;
                    }
                    else
                    {
                        // A list member must already exist and be writable; the candidates are
                        // then inserted into it in place.
                        if (curList == null || curList.IsReadOnly) return false; // no Revert snapshot for these members
                        // Element-copy snapshot like the remove path, falling back to a plain
                        // object list when a same-type copy can't be built.
                        System.Collections.IList copy = null;
                        if (originals != null)
                        {
                            try { copy = (System.Collections.IList)Activator.CreateInstance(memberType); } catch { copy = new List<object>(); }
                            for (int k = 0; k < curList.Count; k++) copy.Add(curList[k]);
                        }
                        originals?.Add(copy);
                        for (int k = 0; k < vals.Count; k++)
                        {
                            if (timeFn == null) { curList.Add(vals[k]); continue; }
                            float tv = timeFn(vals[k]); int at = curList.Count;
                            for (int j = 0; j < curList.Count; j++) if (timeFn(curList[j]) > tv) { at = j; break; }
                            curList.Insert(at, vals[k]);
                        }
                    }
                    return true;
                }

                // The remaining cases are [n] and [*] on the final member, and both write into the
                // existing collection without changing its size.
                object container = GetMemberValue(currentObj, m);
                var list = container as System.Collections.IList;
                if (list == null) return false;

                // One value is built for the element type and, under [*], assigned to every
                // element, so a reference-type value ends up shared by all of them.
                object value = valueFn(elemType);
                if (value == null) return false;

                if (last.All)
                {
                    // An empty collection reports false even though nothing failed.
                    for (int k = 0; k < list.Count; k++) { originals?.Add(list[k]); list[k] = value; }
                    return list.Count > 0;
                }

                // Index is non-negative here, since the minus sign is parsed only for Remove steps
                // and a step without brackets took the leaf path above.
                if (last.Index >= list.Count) return false;
                originals?.Add(list[last.Index]);
                list[last.Index] = value;
                return true;
            }
        }

        /// <summary>
        /// Mirrors the WalkAndSet traversal and consumes vals in the same order to put originals
        /// back. Unlike WalkAndSet, it never creates missing intermediates: a null member or an
        /// out-of-range index stops that branch.
        /// </summary>
        private static void RestoreLeaves(object currentObj, List<MemberStep> chain, int i, IEnumerator<object> vals)
        {
            for (; i < chain.Count - 1; i++)
            {
                var step = chain[i];
                object member = GetMemberValue(currentObj, step.Member);
                if (member == null) return;
                if (step.All)
                {
                    var list = member as System.Collections.IList; if (list == null) return;
                    for (int k = 0; k < list.Count; k++) if (list[k] != null) RestoreLeaves(list[k], chain, i + 1, vals);
                    return;
                }
                if (step.Index >= 0)
                {
                    var list = member as System.Collections.IList;
                    if (list == null || step.Index >= list.Count) return;
                    currentObj = list[step.Index];
                }
                else currentObj = member;
                if (currentObj == null) return;
            }

            var last = chain[chain.Count - 1];
            // [+] AND [-]: the stored original replaces the whole container.
            if (last.Append || last.Remove) { if (vals.MoveNext()) SetMemberValue(currentObj, last.Member, vals.Current); return; }
            if (last.Index >= 0 || last.All)
            {
                var list = GetMemberValue(currentObj, last.Member) as System.Collections.IList;
                if (list == null) return;
                if (last.All)
                {
                    // Under [*], elements are restored pairwise until either the list or the
                    // originals run out.
                    for (int k = 0; k < list.Count && vals.MoveNext(); k++) list[k] = vals.Current;
                }
                else if (last.Index < list.Count && vals.MoveNext()) list[last.Index] = vals.Current;
            }
            else
            {
                // A plain leaf takes the next original; below a [*] fan-out, that original belongs
                // to the element currently visited.
                if (!vals.MoveNext()) return;
                SetMemberValue(currentObj, last.Member, vals.Current);
            }
        }

        /// <summary>
        /// Resolves the chain for the component's type and walks it. Each leaf value is coerced
        /// through ParseValueDynamic, and append candidates are built through BuildAppendValues.
        /// The replaced values become originalValue only when at least one was recorded, as a
        /// List&lt;object&gt; that RevertReflection replays.
        /// </summary>
        internal static bool TryPatchViaReflection(Component comp, TargetRule rule, out object originalValue)
        {
            originalValue = null;
            var chain = ResolveChain(comp.GetType(), rule.PropertyName);
            if (chain == null) return false;
            var origs = new List<object>(4);
            bool ok = WalkAndSet(comp, chain, 0,
                t => ParseValueDynamic(rule, t),
                t => BuildAppendValues(rule, t),
                origs);
            if (ok && origs.Count > 0) originalValue = origs;
            return ok;
        }

        /// <summary>
        /// Coerces the rule value to targetType, trying in order: a Sprite or Mesh fetched by
        /// BakedString through ResourceManager; an enum by name; ParsedValue unchanged for string,
        /// object, Color and Texture2D; JSON conversion for array or object values; and finally
        /// Convert.ChangeType. Example: a string ParsedValue "true" for a bool member converts
        /// through ChangeType to true.
        /// </summary>
        private static object ParseValueDynamic(TargetRule rule, Type targetType)
        {
            if (rule.ParsedValue == null) return null;

            if (targetType == typeof(Sprite) && !string.IsNullOrEmpty(rule.BakedString))
                return ResourceManager.GetSprite(rule.BakedString);
            if (targetType == typeof(Mesh) && !string.IsNullOrEmpty(rule.BakedString))
                return ResourceManager.GetMesh(rule.BakedString);

            // Enum coercion by name, case-insensitive; an unparseable name falls through to the
            // generic paths below.
            if (targetType.IsEnum && !string.IsNullOrEmpty(rule.BakedString))
            {
                try { return Enum.Parse(targetType, rule.BakedString, ignoreCase: true); }
                catch { /* fall through to the generic paths below */ }
            }

            if (targetType == typeof(string) || targetType == typeof(object)
                || targetType == typeof(Color)
                || targetType == typeof(Texture2D))
                return rule.ParsedValue;

            // Example: Value [1, 2, 3] for a float member picks one element at random on each
            // call, while the same array for a float[] or List<float> member converts whole.
            if (rule.Value != null && (rule.Value.Type == JTokenType.Array || rule.Value.Type == JTokenType.Object))
            {
                var jToken = rule.Value;
                // Multi-variant target: a source container holding several candidates must not
                // overwhelm every item — pick one value (re-rolled per member apply / new spawn).
                if (jToken is JArray jArr && !targetType.IsArray && !typeof(System.Collections.IList).IsAssignableFrom(targetType))
                    jToken = jArr.Count > 0 ? jArr[_rng.Next(jArr.Count)] : null;
                // An empty array leaves jToken null, so the call returns null and nothing is
                // written.
                if (jToken == null) return null;
                try { return jToken.ToObject(targetType); } catch { return null; }
            }

            // Convert.ChangeType covers numeric and string conversions, such as a double written
            // to an int member. When it throws, the value is still used if it is already an
            // instance of the target type.
            try { return Convert.ChangeType(rule.ParsedValue, targetType); }
            catch { return targetType.IsInstanceOfType(rule.ParsedValue) ? rule.ParsedValue : null; }
        }

        // Per-element-type accessor for the element's `time` key, cached so the reflection lookup
        // runs once per type.
        private static readonly Dictionary<Type, Func<object, float>> _timeAccessors = new Dictionary<Type, Func<object, float>>();
        /// <summary>
        /// Looks for an instance field named time or Time of any visibility, then a public property
        /// with either name. A type with neither maps to null, and that null is cached too.
        /// Example: GradientColorKey exposes a public float field time, so appended color keys are
        /// ordered by it.
        /// </summary>
        private static Func<object, float> TimeAccessor(Type elemType)
        {
            if (_timeAccessors.TryGetValue(elemType, out var cached)) return cached;
            var fi = elemType.GetField("time", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ?? elemType.GetField("Time", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var pi = fi == null ? (elemType.GetProperty("time") ?? elemType.GetProperty("Time")) : null;
            Func<object, float> fn = null;
            if (fi != null) fn = o => Convert.ToSingle(fi.GetValue(o));
            else if (pi != null && pi.CanRead) fn = o => Convert.ToSingle(pi.GetValue(o, null));
            _timeAccessors[elemType] = fn;
            return fn;
        }

        // One or more candidate values for an appending target: a source array contributes every
        // element, anything else contributes itself.
        private static List<object> BuildAppendValues(TargetRule rule, Type elemType)
        {
            // Each JSON array element becomes one candidate converted to elemType. A failure on
            // any element returns null, which cancels the whole append.
            if (rule.Value == null) return null;
            var vals = new List<object>();
            try
            {
                if (rule.Value is JArray jArr)
                    foreach (var tok in jArr) vals.Add(tok.ToObject(elemType));
                else vals.Add(rule.Value.ToObject(elemType));
            }
            catch { return null; }
            return vals;
        }

        /// <summary>
        /// List originals from TryPatchViaReflection are replayed through the member chain. Any
        /// other non-null original is serialized to a JToken and wrapped in a temporary rule for
        /// the same property, which is then applied through the reflection path; if serialization
        /// fails, the token stays null.
        /// </summary>
        private void RevertReflection(Component comp, TargetRule rule, object origVal)
        {
            if (origVal == null) return;

            // Reflection patches store their originals as a list; replay them through the
            // member chain in order.
            if (origVal is List<object> origList && origList.Count > 0)
            {
                var chain = ResolveChain(comp.GetType(), rule.PropertyName);
                if (chain == null) return;   // member unresolvable → restore impossible
                RestoreLeaves(comp, chain, 0, origList.GetEnumerator());
                return;
            }

            JToken origToken = null;
            try { origToken = origVal as JToken ?? JToken.FromObject(origVal); } catch { }
            var revertRule = new TargetRule { PropertyName = rule.PropertyName, Value = origToken };
            revertRule.Init();
            TryPatchViaReflection(comp, revertRule, out _);
        }

        /// <summary>
        /// Each entry with a revert action and a live target is reverted inside its own try block,
        /// so a failing revert is logged and the rest still run. Because _spawnApplied is static,
        /// clearing it here affects every RuleProcessor.
        /// </summary>
        public void RevertAll()
        {
            foreach (var state in _cache.Values)
            {
                // Unity's overloaded equality makes a destroyed component compare equal to null,
                // so destroyed targets are skipped.
                if (state.RevertAction == null || state.Target == null) continue;
                try
                {
                    state.RevertAction(state.Target, state.Rule, state.OriginalValue);
                }
                catch (Exception e) { Plugin.Log.LogDebug("Revert skipped: " + e.Message); }
            }
            _cache.Clear();
            _spawnApplied.Clear();
        }

        /// <summary>
        /// Rewrites every cached patch on each call, overwriting any change made to those members
        /// since the last call. Destroyed targets are collected and removed after the loop. Writes
        /// pass null originals, so nothing new is recorded, and a null valuesFn, so appends and
        /// removals are not repeated.
        /// </summary>
        public void EnforceActiveRules()
        {
            _deadKeys.Clear();
            foreach (var kvp in _cache)
            {
                CachedState state = kvp.Value;
                if (state.Target == null) { _deadKeys.Add(kvp.Key); continue; }

                // A bare "enabled" rule on a Behaviour is re-applied directly.
                if (state.Rule.NormalizedLeafName == "enabled"
                    && (state.Chain == null || state.Chain.Count == 1)
                    && state.Target is Behaviour beh && state.Rule.ParsedValue is bool en)
                {
                    // This path also covers entries whose chain is null, as long as the rule's
                    // value is a bool.
                    beh.enabled = en;
                    continue;
                }

                // Entries without a resolvable chain are not enforced, for example a renderer rule
                // whose property name exists only as a shader property.
                if (state.Chain == null) continue;

                object value;
                if (state.EnforceValueCached) value = state.EnforceValue;
                else
                {
                    // The value is parsed once against FinalMemberType and kept for the entry's
                    // lifetime. For a JSON array on a single member, the random pick made here is
                    // reused on every later call. A null parse is not cached and is retried on the
                    // next call.
                    value = ParseValueDynamic(state.Rule, state.FinalMemberType);
                    if (value == null) continue;
                    state.EnforceValue = value;
                    state.EnforceValueCached = true;
                    // One pre-built target closure for the whole rule life: no per-tick
                    // rule-parse + closure allocation per cached entry.
                    state.EnforceFn = _ => state.EnforceValue;
                }
                // Null intermediate members are created again on each call if something cleared
                // them, just as on the first apply.
                WalkAndSet(state.Target, state.Chain, 0, state.EnforceFn, null, null);
            }
            for (int d = 0; d < _deadKeys.Count; d++) _cache.Remove(_deadKeys[d]);
        }
    }
}
