/*
 * Applies a list of replacement rules to a scene object and all of its descendant transforms.
 * ApplyInstant first narrows the rules to those that can apply to the root, caching that list per
 * root name and remembering names that match nothing. It then builds a per-transform root-contains
 * memo for each distinct condition signature and copies each candidate's path fields into a flat
 * probe list. Next it tests every transform against every candidate and passes matches to
 * ApplyRuleToGameObject, which dispatches to per-component writers gated by FastMask bits, a
 * prefab spawner and a reflection fallback. All scratch lists, caches and profiler counters are
 * static and shared, so calls must not overlap or re-enter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using static OmniReplacer.TargetRule;

namespace OmniReplacer
{
    public static class InstantProcessor
    {
        /// <summary>
        /// Holds the current root's transforms for one call; a transform's position ti here is also
        /// its index into every memo array, so the buffer must be filled before any memo is built.
        /// </summary>
        private static readonly List<Transform> _transformBuffer = new List<Transform>(256);
        // Per-call structures reused across ApplyInstant calls (non-reentrant).
        // They are kept across calls and cleared, so the hot path avoids
        // per-call allocations.
        private static readonly List<TargetRule> _candidateRules = new List<TargetRule>(32);
        /// <summary>
        /// Parallel to _candidateRules: for candidate i, the memo slot holding its root-contains
        /// results, or -1 when the rule has no root-contains condition.
        /// </summary>
        private static readonly List<int> _candidateMemo = new List<int>(32);
        /// <summary>
        /// Distinct MemoSig strings seen in this call; a key's position is the index of its array
        /// in _memoArrays.
        /// </summary>
        private static readonly List<string> _memoKeys = new List<string>(4);
        /// <summary>
        /// Arrays persist across calls and only grow; only the first _transformBuffer.Count entries
        /// are written in a call, and only those are read.
        /// </summary>
        private static readonly List<bool[]> _memoArrays = new List<bool[]>(4);
        /// <summary>
        /// Snapshot of one candidate's path-filter fields, stored at the same index i as the rule
        /// in _candidateRules.
        /// </summary>
        private struct RuleProbe
        {
            public bool HasPathExact;
            public string PathLeaf;
            public int PathIndex;
            public string[] PathNotContainsValues;
            public bool IsDeepSearch;
            public string CleanDeepTarget;
            public string[][] PathMatchSets;
            public string[] PathContainsClean;
        }
        /// <summary>
        /// Third parallel list alongside _candidateRules and _candidateMemo; all three are rebuilt
        /// together on every call and share the index i.
        /// </summary>
        private static readonly List<RuleProbe> _candidateProbes = new List<RuleProbe>(32);
        /// <summary>
        /// Shared block that GetPropertyBlock refills for each renderer slot, so nothing written
        /// for one slot carries over to the next.
        /// </summary>
        private static readonly MaterialPropertyBlock _mpbScratch = new MaterialPropertyBlock();

        // Per-root-name filtered rule list. Key = root name, value = rules whose
        // RootExact is empty or equals that name and whose scene / group gates
        // pass. Populated lazily; cleared by ClearRuleCache().
        private static readonly Dictionary<string, List<TargetRule>> _filteredRulesByRoot =
            new Dictionary<string, List<TargetRule>>(StringComparer.Ordinal);

        // Root names that were checked and found to match NO candidate rule.
        // Cleared by ClearRuleCache().
        private static readonly HashSet<string> _noMatchRootNames =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Must run whenever the rule list, the scene or the group settings change, because the
        /// filtered lists and non-match names otherwise keep the old results.
        /// </summary>
        public static void ClearRuleCache()
        {
            _filteredRulesByRoot.Clear();
            _noMatchRootNames.Clear();
        }
        /// <summary>
        /// Same check that ApplyInstant performs first, exposed so a caller can skip a root before
        /// collecting its components.
        /// </summary>
        public static bool IsKnownNonMatch(string rootName)
        {
            return _noMatchRootNames.Contains(rootName);
        }

        // ====================================================================
        // Apply-profiler state. When enabled, every per-candidate ApplyRuleToGameObject
        // call is timed and the elapsed milliseconds are accumulated against the
        // rule's profiler key. Roughly every five seconds the rules whose average
        // or total cost reaches the slow threshold are logged and the counters
        // are reset. When disabled, the only cost is a single branch in the
        // inner loop.
        // ====================================================================
        private static bool _profilerEnabled = false;
        /// <summary>
        /// Starting at zero means the first flush happens on the first ApplyInstant call after five
        /// seconds of real time since startup.
        /// </summary>
        private static float _profilerLastFlush = 0f;
        private static readonly Dictionary<string, long> _profilerTotalMs =
            new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, int> _profilerCount =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static float _profilerSlowThresholdMs = 2.0f;

        /// <summary>
        /// Disabling leaves the accumulated counters in place; FlushSlowRules returns early while
        /// disabled, so old samples are reported only after the profiler is enabled again.
        /// </summary>
        public static void SetProfiler(bool enabled, float slowThresholdMs)
        {
            _profilerEnabled = enabled;
            _profilerSlowThresholdMs = slowThresholdMs;
        }

        private static string ProfilerKey(TargetRule rule)
        {
            string id = rule.Id;
            if (!string.IsNullOrEmpty(id)) return id;
            // Fall back to a synthetic key from the rule's key fields so rules
            // without explicit ids still get tracked.
            string c = string.IsNullOrEmpty(rule.ComponentType) ? "?" : rule.ComponentType;
            // Example: ComponentType empty, PropertyName "color", Root "Player" gives the key
            // "?.color@Player"; rules sharing all three fields share one set of counters.
            return c + "." + rule.PropertyName + "@" + rule.Root;
        }

        private static void RecordProfile(TargetRule rule, double elapsedMs)
        {
            if (!_profilerEnabled) return;
            string key = ProfilerKey(rule);
            // The elapsed time is truncated to whole milliseconds before it is summed, so an apply
            // taking 1.7 ms adds 1 to the total.
            long ms = (long)elapsedMs;
            long prev;
            if (_profilerTotalMs.TryGetValue(key, out prev)) _profilerTotalMs[key] = prev + ms;
            else _profilerTotalMs[key] = ms;
            int cnt;
            // Both dictionaries are always written together here, so every key in the totals also
            // has a count.
            _profilerCount[key] = _profilerCount.TryGetValue(key, out cnt) ? cnt + 1 : 1;
        }

        private static void FlushSlowRules()
        {
            if (!_profilerEnabled) return;
            bool anyReported = false;
            foreach (var kv in _profilerTotalMs)
            {
                string key = kv.Key;
                long total = kv.Value;
                int count;
                count = _profilerCount.TryGetValue(key, out count) ? count : 1;
                double avg = count > 0 ? (double)total / count : 0;
                // Filter on avg cost so a high-count cheap rule doesn't crowd out
                // the actually slow ones; a large total also qualifies.
                if (avg >= _profilerSlowThresholdMs || total >= _profilerSlowThresholdMs * 10)
                {
                    Plugin.Log.LogWarning(string.Format(
                        "[Profiler] slow rule '{0}': total {1}ms over {2} applies (avg {3:F1}ms).",
                        key, total, count, avg));
                    anyReported = true;
                }
            }
            if (anyReported) Plugin.Log.LogInfo("[Profiler] slow-rule scan complete.");
            // Counters are cleared whether or not anything was reported, so each scan covers only
            // the samples since the previous flush.
            _profilerTotalMs.Clear();
            _profilerCount.Clear();
        }

        // Build a memo signature for a rule's RootContains+RootNotContains
        // conditions. Two rules with identical signatures produce identical
        // per-transform match results.
        private static string MemoSignature(TargetRule rule)
        {
            // The separator keeps different splits apart: "ab" + "c" and "a" + "bc" produce
            // different signatures.
            return rule.RootContains + "\x01" + rule.RootNotContains;
        }

        /// <summary>
        /// Collects the transforms itself via GetComponentsInChildren.
        /// </summary>
        public static void ApplyInstant(GameObject root, List<TargetRule> rules, ConfigManager config = null)
        {
            ApplyInstant(root, null, rules, config);
        }

        /// <summary>
        /// When components is supplied, only its Transform entries are used and every other
        /// component type is skipped.
        /// </summary>
        public static void ApplyInstant(GameObject root, Component[] components, List<TargetRule> rules, ConfigManager config = null)
        {
            if (root == null || rules == null || rules.Count == 0) return;
            string currentRootName = root.name;

            // Fast-path: this root name was checked against the rule set before
            // and found to match nothing.
            if (_noMatchRootNames.Contains(currentRootName)) return;

            // Collect the candidate transforms. When the caller has already
            // fetched the array, filter it instead of re-calling
            // GetComponentsInChildren.
            _transformBuffer.Clear();
            if (components != null)
            {
                for (int i = 0; i < components.Length; i++)
                {
                    var t = components[i] as Transform;
                    if (t != null) _transformBuffer.Add(t);
                }
            }
            else
            {
                // Includes inactive descendants and the root's own Transform, so rules can also
                // match the root object.
                root.GetComponentsInChildren<Transform>(true, _transformBuffer);
            }

            // ----------------------------------------------------------------
            // Pre-filter pass: narrow rules to those that can match this root.
            //   1. RootExact (by name)              -> cached per root name.
            //   2. MatchesScene()                   -> cached per root name.
            //   3. IsGroupEnabled()                 -> cached per root name.
            //   3b. RootIndex         (sibling)     -> per-rule at root level
            // After this pass the inner transform loop touches only rules
            // that have survived all of these guards.
            // ----------------------------------------------------------------
            _candidateRules.Clear();
            List<TargetRule> filtered;
            // Scene and group results are frozen into this list on the first miss for a name;
            // later scene changes or group toggles take effect only after ClearRuleCache.
            if (!_filteredRulesByRoot.TryGetValue(currentRootName, out filtered))
            {
                // Cold miss: only rules whose RootExact equals the current
                // root name (or that have no RootExact) AND whose scene /
                // group gates pass are eligible.
                filtered = new List<TargetRule>(32);
                for (int i = 0; i < rules.Count; i++)
                {
                    var rr = rules[i];
                    if (!string.IsNullOrEmpty(rr.RootExact)
                        && currentRootName != rr.RootExact)
                        continue;
                    if (!rr.MatchesScene()) continue;
                    if (config != null && !config.IsGroupEnabled(rr)) continue;
                    filtered.Add(rr);
                }
                // The list is stored even when empty, so later calls for this name skip the
                // per-rule gate checks.
                _filteredRulesByRoot[currentRootName] = filtered;
            }

            // Stays false when no candidate has root-contains part sets; in that case no memo is
            // built and every candidate gets memo slot -1.
            bool hasAnyCond = false;
            for (int i = 0; i < filtered.Count; i++)
            {
                var rr = filtered[i];
                // The sibling-index check depends on this particular root's position, so it runs
                // on every call rather than being cached with the name.
                if (rr.RootIndex >= 0 && !MatchesSiblingIndex(root.transform, rr.RootIndex)) continue;
                _candidateRules.Add(rr);
                if (rr.RootContainsPartSets != null) hasAnyCond = true;
            }
            if (_candidateRules.Count == 0)
            {
                // A name is recorded only when no rule can match it, not when this root's sibling
                // index alone ruled the rules out. Once recorded, every later call for a root with
                // this name returns at the top until ClearRuleCache runs.
                if (filtered.Count == 0) _noMatchRootNames.Add(currentRootName);
                return;
            }

            // Build a memo array per unique root-contains signature, drawn from
            // the survivors of the candidate-level pre-filter above.
            _memoKeys.Clear();
            if (hasAnyCond)
            {
                for (int i = 0; i < _candidateRules.Count; i++)
                {
                    var r = _candidateRules[i];
                    if (r.RootContainsPartSets == null) continue;
                    // The de-duplication is a linear scan over a handful of keys; candidates whose
                    // signatures are equal share one memo array.
                    string sig = r.MemoSig;
                    bool seen = false;
                    for (int j = 0; j < _memoKeys.Count; j++)
                        if (string.Equals(_memoKeys[j], sig, StringComparison.Ordinal)) { seen = true; break; }
                    if (!seen)
                    {
                        _memoKeys.Add(sig);
                        // The new key's position becomes its memo slot, so slots are assigned in
                        // order starting at 0.
                        BuildMemo(r, _memoKeys.Count - 1);
                    }
                }
            }

            // Resolve each candidate's memo slot once (before the transform
            // loop) so the inner body needs no string-compare scan.
            _candidateMemo.Clear();
            // A signature lookup here always succeeds for rules with part sets, because the loop
            // above registered every such signature.
            for (int i = 0; i < _candidateRules.Count; i++)
            {
                var r = _candidateRules[i];
                int memoIdx = -1;
                if (r.RootContainsPartSets != null)
                {
                    string sig = r.MemoSig;
                    for (int j = 0; j < _memoKeys.Count; j++)
                    {
                        if (string.Equals(_memoKeys[j], sig, StringComparison.Ordinal))
                        {
                            memoIdx = j;
                            break;
                        }
                    }
                }
                _candidateMemo.Add(memoIdx);
            }
            // When false, the memo check in the hot loop is skipped entirely.
            bool hasMemo = _memoKeys.Count > 0;

            // Cache the hot rule fields into a flat list of structs before the
            // transform loop so the loop body does not dereference TargetRule
            // objects on every iteration.
            _candidateProbes.Clear();
            for (int i = 0; i < _candidateRules.Count; i++)
            {
                var r = _candidateRules[i];
                _candidateProbes.Add(new RuleProbe
                {
                    HasPathExact = !string.IsNullOrEmpty(r.PathExact),
                    PathLeaf = r.PathLeaf,
                    PathIndex = r.PathIndex,
                    PathNotContainsValues = r.PathNotContainsValues,
                    IsDeepSearch = r.IsDeepSearch,
                    CleanDeepTarget = r.CleanDeepTarget,
                    PathMatchSets = r.PathMatchSets,
                    PathContainsClean = r.PathContainsClean
                });
            }

            // ----------------------------------------------------------------
            // Hot loop: transforms x rules, all filters pre-computed.
            // ----------------------------------------------------------------
            for (int ti = 0; ti < _transformBuffer.Count; ti++)
            {
                // The outer loop runs over transforms, so ti stays aligned with the memo arrays
                // that BuildMemo filled in the same order.
                Transform t = _transformBuffer[ti];
                string childName = t.name; // memoize for the rest of this iteration
                // Per candidate, the checks run cheapest first: memo bit, then PathExact
                // (case-sensitive equality of childName with PathLeaf plus the sibling-index
                // test), then PathNotContains, then either deep search or PathContains; any
                // failure continues with the next rule.
                for (int i = 0; i < _candidateRules.Count; i++)
                {
                    if (hasMemo)
                    {
                        int mi = _candidateMemo[i];
                        // A false memo bit means this transform failed the rule's RootContains or
                        // RootNotContains conditions.
                        if (mi >= 0 && !_memoArrays[mi][ti]) continue;
                    }
                    // From here on, read only the cached candidate-probe struct.
                    RuleProbe pr = _candidateProbes[i];
                    // ---- PathExact (flat probe, no method call) ----
                    if (!pr.HasPathExact
                        || (childName == pr.PathLeaf && MatchesSiblingIndex(t, pr.PathIndex)))
                    {
                        // PathNotContains
                        if (pr.PathNotContainsValues != null)
                        {
                            // Any excluded value found in the name, compared case-insensitively,
                            // rejects the transform; for example, "clone" rejects "Enemy(Clone)".
                            bool bad = false;
                            for (int pi = 0; pi < pr.PathNotContainsValues.Length; pi++)
                                if (childName.IndexOf(pr.PathNotContainsValues[pi], StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    bad = true;
                                    break;
                                }
                            if (bad) continue;
                        }
                        if (pr.IsDeepSearch)
                        {
                            // An empty or "*" deep target skips the name test, leaving only the
                            // part-set match.
                            if (!string.IsNullOrEmpty(pr.CleanDeepTarget) && pr.CleanDeepTarget != "*")
                                if (childName.IndexOf(pr.CleanDeepTarget, StringComparison.OrdinalIgnoreCase) < 0) continue;
                            // MatchAnyPartSet returns false for null or empty sets, so a
                            // deep-search rule applies only when it has at least one path match
                            // set.
                            if (!MatchAnyPartSet(t, pr.PathMatchSets)) continue;
                        }
                        else if (pr.PathContainsClean != null)
                        {
                            // At least one listed substring must appear in the name; a null list
                            // places no name constraint on non-deep rules.
                            bool anyHit = false;
                            for (int pi = 0; pi < pr.PathContainsClean.Length; pi++)
                                if (childName.IndexOf(pr.PathContainsClean[pi], StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    anyHit = true;
                                    break;
                                }
                            if (!anyHit) continue;
                        }
                        // The profiler flag is read once per matched candidate.
                        if (_profilerEnabled)
                        {
                            // Profiled path: only taken when the profiler is on,
                            // so the Stopwatch cost is skipped otherwise.
                            var sw = System.Diagnostics.Stopwatch.StartNew();
                            ApplyRuleToGameObject(t.gameObject, _candidateRules[i]);
                            sw.Stop();
                            // The time covers the whole apply call, including calls where
                            // ShouldApply makes it return at once.
                            RecordProfile(_candidateRules[i], sw.Elapsed.TotalMilliseconds);
                        }
                        else
                        {
                            ApplyRuleToGameObject(t.gameObject, _candidateRules[i]);
                        }
                    }
                }
            }

            // Periodic flush of slow-rule samples, once per ~5 seconds of
            // real time.
            if (_profilerEnabled && Time.realtimeSinceStartup - _profilerLastFlush > 5.0f)
            {
                // Reporting happens at the end of an ApplyInstant call, so with no calls no flush
                // occurs.
                FlushSlowRules();
                _profilerLastFlush = Time.realtimeSinceStartup;
            }
        }

        // ---- Helper: does the transform's path match any of the part sets? ----
        internal static bool MatchAnyPartSet(Transform t, string[][] sets)
        {
            // Null or empty part sets count as no match.
            if (sets == null || sets.Length == 0) return false;
            for (int s = 0; s < sets.Length; s++)
            {
                // The sets are OR-ed: the first set whose path matches decides the result.
                if (RuleProcessor.MatchesPath(t, sets[s])) return true;
            }
            return false;
        }

        // Build an array of booleans that, for this memo's root-contains /
        // root-notcontains constraints, say whether each found transform is
        // a "parent match". The inner loop then checks this array instead of
        // re-evaluating the constraints per rule.
        private static void BuildMemo(TargetRule rule, int memoIndex)
        {
            // Grow the arrays lazily when the transform buffer outgrows them.
            if (_memoArrays.Count <= memoIndex) _memoArrays.Add(new bool[64]);
            // Memo slots are created in order 0, 1, 2 …, so one Add always suffices to reach
            // memoIndex.
            var arr = _memoArrays[memoIndex];
            if (arr.Length < _transformBuffer.Count)
            {
                // Example: with a 64-entry array and 300 transforms, the new array gets
                // Math.Max(300, 128) = 300 entries; doubling keeps later growth rare.
                arr = new bool[Math.Max(_transformBuffer.Count, arr.Length * 2)];
                _memoArrays[memoIndex] = arr;
            }

            for (int i = 0; i < _transformBuffer.Count; i++)
            {
                Transform t = _transformBuffer[i];
                // A transform counts as a parent match when it matches at least one RootContains
                // set.
                bool matched = MatchAnyPartSet(t, rule.RootContainsPartSets);
                if (matched && rule.RootNotContainsPartSets != null)
                    if (MatchAnyPartSet(t, rule.RootNotContainsPartSets)) matched = false;
                arr[i] = matched;
            }
        }

        // ---- Component patcher ----

        private static readonly List<Component> _compScratch = new List<Component>(32);

        // Each component kind is gated by a bit in rule.FastMask. With an empty
        // ComponentType every component of that kind is patched; otherwise the
        // component's type name must contain ComponentType.
        internal static void ApplyRuleToGameObject(GameObject go, TargetRule rule)
        {
            // When ShouldApply is false, nothing below runs for this object, including the prefab
            // and reflection paths.
            if (!rule.ShouldApply()) return;

            // The type-name test is a case-insensitive substring match, so "Renderer" selects
            // TrailRenderer, LineRenderer and SpriteRenderer alike.
            bool hasComponentType = !string.IsNullOrEmpty(rule.ComponentType);

            // 1. UI Components
            Graphic uiG;
            // FastGraphic selects UI Graphics. TryGetComponent returns a single component, so only
            // one component of each kind per object is patched.
            if ((rule.FastMask & FastGraphic) != 0 && go.TryGetComponent<Graphic>(out uiG))
            {
                if (!hasComponentType || uiG.GetType().Name.IndexOf(rule.ComponentType, StringComparison.OrdinalIgnoreCase) >= 0)
                    ApplyToGraphic(uiG, rule);
            }

            // 2. Renderers (covers TrailRenderer/LineRenderer via inheritance)
            Renderer rend;
            // FastRenderer selects renderers, including the ParticleSystemRenderer of a particle
            // object.
            if ((rule.FastMask & FastRenderer) != 0 && go.TryGetComponent<Renderer>(out rend))
            {
                if (!hasComponentType || rend.GetType().Name.IndexOf(rule.ComponentType, StringComparison.OrdinalIgnoreCase) >= 0)
                    ApplyToRenderer(rend, rule);
            }
            Light lightComp;
            // FastLight selects lights.
            if ((rule.FastMask & FastLight) != 0 && go.TryGetComponent<Light>(out lightComp))
            {
                if (!hasComponentType || lightComp.GetType().Name.IndexOf(rule.ComponentType, StringComparison.OrdinalIgnoreCase) >= 0)
                    ApplyToLight(lightComp, rule);
            }
            ParticleSystem psComp;
            // FastParticle selects particle systems; ApplyToParticle also runs ApplyToRenderer on
            // the particle renderer without a type-name test, so with FastRenderer also set that
            // renderer is processed twice.
            if ((rule.FastMask & FastParticle) != 0 && go.TryGetComponent<ParticleSystem>(out psComp))
            {
                if (!hasComponentType || psComp.GetType().Name.IndexOf(rule.ComponentType, StringComparison.OrdinalIgnoreCase) >= 0)
                    ApplyToParticle(psComp, rule);
            }
            AudioSource audioComp;
            // FastAudio selects audio sources.
            if ((rule.FastMask & FastAudio) != 0 && go.TryGetComponent<AudioSource>(out audioComp))
            {
                if (!hasComponentType || audioComp.GetType().Name.IndexOf(rule.ComponentType, StringComparison.OrdinalIgnoreCase) >= 0)
                    ApplyToAudio(audioComp, rule);
            }

            // PREFAB / BUNDLE REPLACEMENT
            if (rule.NormalizedLeafName == "prefab")
            {
                // The prefab path runs only when the parsed value is a JSON object; any other
                // value type skips it.
                var bundleSpec = rule.ParsedValue as JObject;
                if (bundleSpec != null)
                    ApplyPrefabReplacement(go, rule, bundleSpec);
            }

            // 3. Custom Scripts — only when the pack supplies a ComponentType, because
            //    reflection patching is too slow to run on every Transform in every scene.
            if (!string.IsNullOrEmpty(rule.ComponentType) && !string.IsNullOrEmpty(rule.PropertyName))
            {
                // This runs in addition to the typed branches above, so a component already
                // patched there can also be patched by reflection here.
                go.GetComponents<Component>(_compScratch);
                // The finally block empties the shared scratch list even if an exception escapes,
                // so it never holds component references between calls.
                try
                {
                    for (int i = 0; i < _compScratch.Count; i++)
                    {
                        Component c = _compScratch[i];
                        if (c == null) continue;
                        if (!string.IsNullOrEmpty(rule.ComponentType)
                            && c.GetType().Name.IndexOf(rule.ComponentType, StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                        // Exceptions from a single component are swallowed so the remaining
                        // components are still attempted; the apply is marked only when the patch
                        // reports success.
                        try
                        {
                            if (RuleProcessor.TryPatchViaReflection(c, rule, out _))
                                RuleProcessor.MarkSpawnApplied(c, rule);
                        }
                        catch { }
                    }
                }
                finally
                {
                    _compScratch.Clear();
                }
            }
        }

        private static void ApplyPrefabReplacement(GameObject go, TargetRule rule, JObject bundleSpec)
        {
            // Any type other than "assetbundle", including a missing one, leaves the object
            // untouched.
            string t = bundleSpec["type"]?.Value<string>() ?? "";
            if (!string.Equals(t, "assetbundle", StringComparison.OrdinalIgnoreCase))
                return;

            string bundle = bundleSpec["bundle"]?.Value<string>() ?? "";
            string asset = bundleSpec["asset"]?.Value<string>() ?? "";
            // Any value other than "root", compared case-insensitively, spawns the prefab as a
            // child of the target.
            string instantiateAt = bundleSpec["instantiate_at"]?.Value<string>() ?? "target"; // "target" or "root"
            bool destroyOriginal = bundleSpec["destroy_original"]?.Value<bool>() ?? false;

            // Nothing is spawned or destroyed when the prefab cannot be loaded.
            var prefab = ResourceManager.LoadPrefabFromBundle(bundle, asset);
            if (prefab != null)
            {
                if (string.Equals(instantiateAt, "root", StringComparison.OrdinalIgnoreCase))
                {
                    // Root mode copies the target's world position and rotation, but the clone has
                    // no parent and keeps the prefab's own scale.
                    GameObject.Instantiate(prefab, go.transform.position, go.transform.rotation);
                }
                else
                {
                    // Target mode parents the clone to the target and resets its local position,
                    // rotation and scale, so it takes on the target's transform exactly. When the
                    // target is destroyed, the clone takes its place under the target's parent with
                    // the target's local transform instead, so it is not destroyed with it.
                    GameObject spawned = GameObject.Instantiate(prefab, destroyOriginal ? go.transform.parent : go.transform);
                    spawned.transform.localPosition = destroyOriginal ? go.transform.localPosition : Vector3.zero;
                    spawned.transform.localRotation = destroyOriginal ? go.transform.localRotation : Quaternion.identity;
                    spawned.transform.localScale = destroyOriginal ? go.transform.localScale : Vector3.one;
                }
                if (destroyOriginal)
                {
                    // Unity defers Destroy to the end of the frame, so later rules in the same
                    // pass still reach this object.
                    GameObject.Destroy(go);
                }
            }
        }

        // ------- Per-component type safe closures -------

        private static void ApplyToGraphic(Graphic g, TargetRule rule)
        {
            // Nothing on a Graphic is written without a parsed value.
            if (rule.ParsedValue == null) return;
            if (rule.IsColorRule && rule.ParsedValue is Color c)
            {
                // Each write happens only when the value differs, so repeated applies with the
                // same value leave the UI unchanged.
                if (g.color != c) g.color = c;
            }

            // Text and sprite replacements are selected by the normalized leaf name, and the
            // parsed value must have the matching type.
            if (g is Text txt && rule.NormalizedLeafName == "text")
            {
                if (rule.ParsedValue is string s && txt.text != s) txt.text = s;
            }

            if (g is Image img && rule.NormalizedLeafName == "sprite")
            {
                if (rule.ParsedValue is Sprite s && img.sprite != s) img.sprite = s;
            }
            else if (g is RawImage raw)
            {
                // A RawImage accepts either "texture" or "maintex" as the leaf name.
                if (rule.NormalizedLeafName == "texture" || rule.NormalizedLeafName == "maintex")
                {
                    if (rule.ParsedValue is Texture2D t && raw.texture != t) raw.texture = t;
                }
            }
        }

        private static void ApplyToRenderer(Renderer r, TargetRule rule)
        {
            // Nothing is written without a parsed value, including width changes.
            if (rule.ParsedValue == null) return;

            // Only take the material-property path for value types that have a matching
            // shader-property type (Color / Texture2D).
            if (rule.IsColorRule && rule.ParsedValue is Color)
            {
                // Trail and line renderers get the baked gradient plus matching start and end
                // colours; a SpriteRenderer gets the plain colour only when it differs.
                if (r is TrailRenderer tr) { tr.colorGradient = rule.BakedGradient; tr.startColor = rule.BakedColor; tr.endColor = rule.BakedColor; }
                else if (r is LineRenderer lr) { lr.colorGradient = rule.BakedGradient; lr.startColor = rule.BakedColor; lr.endColor = rule.BakedColor; }
                else if (r is SpriteRenderer sr) { if (sr.color != rule.BakedColor) sr.color = rule.BakedColor; }
            }
            else
            {
                string leaf = rule.NormalizedLeafName;
                // For a non-colour rule, a leaf containing "width" or "multiplier" sets
                // widthMultiplier on trails and lines; other renderers ignore it.
                if (leaf.Contains("width") || leaf.Contains("multiplier"))
                {
                    if (r is TrailRenderer tr) tr.widthMultiplier = rule.BakedFloat;
                    else if (r is LineRenderer lr) lr.widthMultiplier = rule.BakedFloat;
                }
            }

            // Only Color and Texture2D values have a matching shader property type, so every other
            // value stops before the material loop.
            if (!(rule.ParsedValue is Color) && !(rule.ParsedValue is Texture2D)) return;

            // Enumerate sharedMaterials so MaterialIndex (if set) indexes the
            // renderer's material array.
            Material[] mats = r.sharedMaterials;
            // Property overrides go through MaterialPropertyBlocks, so the shared materials
            // themselves are never modified.
            for (int i = 0; i < mats.Length; i++)
            {
                // A negative MaterialIndex targets every slot; for example, with three materials
                // and MaterialIndex 1, only slot 1 is written.
                if (rule.MaterialIndex >= 0 && rule.MaterialIndex != i) continue;
                Material mat = mats[i];
                if (mat == null) continue;

                // MPB read only happens for the target material slot.
                r.GetPropertyBlock(_mpbScratch, i);
                bool mpbDirty = false;

                if (rule.ParsedValue is Color)
                {
                    string leaf = rule.NormalizedLeafName;
                    // Explicit shader property name is the authoritative target.
                    if (mat.HasProperty(rule.PropertyName))
                    {
                        // The same colour may be written again by an alias below, such as
                        // PropertyName "_Color" with a plain colour leaf; both writes carry the
                        // same value.
                        _mpbScratch.SetColor(rule.PropertyName, rule.BakedColor);
                        mpbDirty = true;
                    }
                    // Alias properties: emission leaves also write _EmissionColor,
                    // tint leaves also write _TintColor, and any other colour leaf
                    // also writes _Color and _TintColor.
                    if (leaf.Contains("emission") || leaf.Contains("emis"))
                    {
                        if (mat.HasProperty("_EmissionColor"))
                        {
                            _mpbScratch.SetColor("_EmissionColor", rule.BakedColor);
                            mpbDirty = true;
                        }
                    }
                    else if (leaf.Contains("tint"))
                    {
                        if (mat.HasProperty("_TintColor"))
                        {
                            _mpbScratch.SetColor("_TintColor", rule.BakedColor);
                            mpbDirty = true;
                        }
                    }
                    else
                    {
                        // Default colour leaf aliases the canonical main
                        // colour slots.
                        if (mat.HasProperty("_Color"))
                        {
                            // Example: leaf "color" on a material that has both _Color and
                            // _TintColor sets both to the baked colour.
                            _mpbScratch.SetColor("_Color", rule.BakedColor);
                            mpbDirty = true;
                        }
                        if (mat.HasProperty("_TintColor"))
                        {
                            _mpbScratch.SetColor("_TintColor", rule.BakedColor);
                            mpbDirty = true;
                        }
                    }
                }
                else if (rule.ParsedValue is Texture2D tex)
                {
                    string leaf = rule.NormalizedLeafName;
                    // Explicit shader property name is the authoritative target.
                    if (mat.HasProperty(rule.PropertyName))
                    {
                        // The texture branches form a chain: a later branch runs only when the
                        // earlier ones found no property.
                        _mpbScratch.SetTexture(rule.PropertyName, tex);
                        mpbDirty = true;
                    }
                    // Fall back to the underscore-prefixed property name.
                    else if (!leaf.StartsWith("_") && mat.HasProperty("_" + rule.PropertyName))
                    {
                        // Example: PropertyName "MainTex" on a material with _MainTex but no
                        // MainTex writes _MainTex.
                        _mpbScratch.SetTexture("_" + rule.PropertyName, tex);
                        mpbDirty = true;
                    }
                    // Common base-texture aliases bind to _MainTex and _BaseMap.
                    else if (leaf == "maintex" || leaf == "maintexture" ||
                             leaf == "albedo" || leaf == "basemap")
                    {
                        // A material may have both _MainTex and _BaseMap; both are set when
                        // present.
                        if (mat.HasProperty("_MainTex"))
                        {
                            _mpbScratch.SetTexture("_MainTex", tex);
                            mpbDirty = true;
                        }
                        if (mat.HasProperty("_BaseMap"))
                        {
                            _mpbScratch.SetTexture("_BaseMap", tex);
                            mpbDirty = true;
                        }
                    }
                }

                // A slot is written back only when some property matched, so slots without a
                // matching property keep their existing block.
                if (mpbDirty)
                    r.SetPropertyBlock(_mpbScratch, i);
            }
        }

        private static void ApplyToLight(Light l, TargetRule rule)
        {
            if (rule.IsColorRule && rule.ParsedValue is Color)
            {
                // The light colour is written unconditionally on every apply, with no equality
                // check.
                l.color = rule.BakedColor;
            }
            if (rule.NormalizedLeafName == "intensity")
            {
                // Intensity is chosen by the leaf name alone, whatever type the parsed value has.
                l.intensity = rule.BakedFloat;
            }
        }

        private static void ApplyToParticle(ParticleSystem ps, TargetRule rule)
        {
            // A particle system's visible colour comes from both main.startColor
            // (and the trail colour) and the renderer's material, so both are
            // updated: the start colour here, the material via ApplyToRenderer.
            if (rule.IsColorRule && rule.ParsedValue is Color)
            {
                // The start colour changes only if it differs, which also limits the emission
                // pause to real changes.
                SetParticleStartColor(ps, rule.BakedColor);
                var trails = ps.trails;
                // Trail colour is written only while trails are enabled; disabled trails keep
                // their gradient.
                if (trails.enabled)
                {
                    trails.colorOverLifetime = new ParticleSystem.MinMaxGradient(rule.BakedColor);
                }
            }

            // Also push the rule through the particle renderer's materials.
            if (ps.TryGetComponent<ParticleSystemRenderer>(out var psRend))
            {
                // This renderer pass is not gated by FastRenderer or by ComponentType.
                ApplyToRenderer(psRend, rule);
            }
        }

        internal static bool SetParticleStartColor(ParticleSystem ps, Color c)
        {
            var main = ps.main;
            var current = main.startColor;
            // Returns false without touching emission when the start colour is already a single
            // constant colour equal to c; any gradient or random mode counts as different.
            if (current.mode == ParticleSystemGradientMode.Color && current.color == c) return false;

            main.startColor = new ParticleSystem.MinMaxGradient(c);
            
            // Pause emission for one frame so subsequent particles spawn
            // with the new color.
            if (Plugin.Instance != null)
            {
                var emission = ps.emission;
                // Only an emitting system is paused; one with emission already off stays off, and
                // without Plugin.Instance the colour changes with no pause.
                if (emission.enabled)
                {
                    emission.enabled = false;
                    Plugin.Instance.StartCoroutine(ReenableNextFrame(ps));
                }
            }
            // True means the start colour was changed.
            return true;
        }

        private static IEnumerator ReenableNextFrame(ParticleSystem ps)
        {
            // Yielding null resumes on the next frame.
            yield return null;
            // Unity's overloaded null check skips a system destroyed during that frame.
            if (ps != null)
            {
                var emission = ps.emission;
                emission.enabled = true;
            }
        }

        private static void ApplyToAudio(AudioSource a, TargetRule rule)
        {
            if (rule.NormalizedLeafName == "clip" && rule.ParsedValue is AudioClip clip)
            {
                if (a.clip != clip)
                {
                    // Playback is restarted with the new clip only if the source was playing
                    // before the swap; a stopped source stays stopped.
                    bool wasPlaying = a.isPlaying;
                    a.clip = clip;
                    if (wasPlaying) a.Play();
                }
            }
            else if (rule.NormalizedLeafName == "volume")
            {
                // Volume and pitch are written on every apply without an equality check.
                a.volume = rule.BakedFloat;
            }
            else if (rule.NormalizedLeafName == "pitch")
            {
                a.pitch = rule.BakedFloat;
            }
        }
    }
}
