using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace UniversalReplacer
{
    public static class InstantProcessor
    {
        // scratch buffers — reused every pass so we don't allocate per spawned tree
        private static readonly List<Transform> _transformBuffer = new List<Transform>(256);
        private static readonly List<TargetRule> _candidateRules = new List<TargetRule>(32);
        private static readonly List<int> _candidateMemo = new List<int>(32);

        // keyed by (RootContains, RootNotContains) — the one expensive invariant — for this pass
        private static readonly List<string> _memoKeys = new List<string>(4);
        private static readonly List<bool[]> _memoArrays = new List<bool[]>(4);
        private static readonly List<Component> _compScratch = new List<Component>(32);

        // reused for every property-block write
        private static readonly MaterialPropertyBlock _mpb = new MaterialPropertyBlock();

        /// <summary>One pass over the root and all its descendants, applying every matching rule.</summary>
        public static void ApplyInstant(GameObject root, List<TargetRule> rules)
        {
            if (root == null || rules == null || rules.Count == 0) return;

            _transformBuffer.Clear();
            // self + all descendants, parents before children (depth-first preorder)
            root.GetComponentsInChildren(true, _transformBuffer);
            string rootName = root.name;

            // ---- candidate rules for this tree (root/scene matched once, not per transform) ----
            _candidateRules.Clear();
            bool anyRootPartConstraint = false;
            for (int r = 0; r < rules.Count; r++)
            {
                TargetRule rule = rules[r];
                if (!string.IsNullOrEmpty(rule.RootExact) && rootName != rule.RootExact) continue;
                // indexed root part — resolved once per pass, not per transform
                if (rule.RootIndex >= 0 && !TargetRule.MatchesSiblingIndex(root.transform, rule.RootIndex)) continue;
                if (!rule.MatchesScene()) continue;
                _candidateRules.Add(rule);
                if (rule.RootContainsPartSets != null) anyRootPartConstraint = true;
            }
            if (_candidateRules.Count == 0) return;

            // Root-part memo. Built only when some rule actually carries a root part constraint.
            // Keyed by the rule's (RootContains, RootNotContains), so rules with identical root
            // constraints share one bool[].
            _memoKeys.Clear();
            if (anyRootPartConstraint)
            {
                for (int r = 0; r < _candidateRules.Count; r++)
                {
                    TargetRule rule = _candidateRules[r];
                    if (rule.RootContainsPartSets == null) continue;
                    string key = MemoSignature(rule);
                    bool exists = false;
                    for (int m = 0; m < _memoKeys.Count; m++)
                        if (string.Equals(_memoKeys[m], key, StringComparison.Ordinal)) { exists = true; break; }
                    if (!exists) { _memoKeys.Add(key); BuildMemo(rule, _memoKeys.Count - 1); }
                }
            }
            // Per-candidate memo index — resolved ONCE per pass through the same signature, not per
            // transform in the hot inner loop. -1 = the rule has no root part constraint at all.
            _candidateMemo.Clear();
            for (int r = 0; r < _candidateRules.Count; r++)
            {
                TargetRule rule = _candidateRules[r];
                int idx = -1;
                if (rule.RootContainsPartSets != null)
                {
                    string sig = MemoSignature(rule);
                    for (int m = 0; m < _memoKeys.Count; m++)
                        if (string.Equals(_memoKeys[m], sig, StringComparison.Ordinal)) { idx = m; break; }
                }
                _candidateMemo.Add(idx);
            }
            int memoCount = _memoKeys.Count;

            for (int i = 0; i < _transformBuffer.Count; i++)
            {
                Transform t = _transformBuffer[i];
                string name = t.name;

                for (int rInd = 0; rInd < _candidateRules.Count; rInd++)
                {
                    // invariant per tree — one indexing op per transform; consulted BEFORE any MatchesPath parse
                    if (memoCount > 0)
                    {
                        int mi = _candidateMemo[rInd];
                        if (mi >= 0 && !_memoArrays[mi][i]) continue;
                    }
                    TargetRule rule = _candidateRules[rInd];

                    if (!string.IsNullOrEmpty(rule.PathExact) &&
                        (name != rule.PathLeaf || !TargetRule.MatchesSiblingIndex(t, rule.PathIndex))) continue;
                    if (rule.PathNotContainsValues != null)
                    {
                        bool skip = false;
                        for (int k = 0; k < rule.PathNotContainsValues.Length; k++)
                            if (name.IndexOf(rule.PathNotContainsValues[k], StringComparison.OrdinalIgnoreCase) >= 0) { skip = true; break; }
                        if (skip) continue;
                    }

                    // ---- unit match — same string semantics, zero allocation ----
                    if (rule.IsDeepSearch)
                    {
                        // this transform's leaf contains the cleaned target AND the path tokens
                        // match THIS transform's root-to-here ancestry
                        if (string.IsNullOrEmpty(rule.CleanDeepTarget) ||
                            name.IndexOf(rule.CleanDeepTarget, StringComparison.OrdinalIgnoreCase) < 0) continue;
                        if (!MatchAnyPartSet(t, rule.PathMatchSets)) continue;
                    }
                    else if (rule.PathContainsClean != null)
                    {
                        bool any = false;
                        for (int k = 0; k < rule.PathContainsClean.Length; k++)
                            if (name.IndexOf(rule.PathContainsClean[k], StringComparison.OrdinalIgnoreCase) >= 0) { any = true; break; }
                        if (!any) continue;
                    }

                    ApplyRuleToGameObject(t.gameObject, rule);
                }
            }
        }

        // Identity key for the per-pass root-part memo: two rules with the same (contains, notcontains)
        // strings share one memo array.
        private static string MemoSignature(TargetRule rule) =>
            rule.RootContains + "\u0001" + rule.RootNotContains;

        // Pre-compute the root-part result for every transform in one pass, so the hot per-transform
        // loop does one indexing operation instead of two MatchesPath parses per (rule × transform).
        // Buffer grows monotonically and is reused — no per-pass allocation.
        private static void BuildMemo(TargetRule rule, int memoIndex)
        {
            if (_memoArrays.Count <= memoIndex) _memoArrays.Add(new bool[64]);
            bool[] arr = _memoArrays[memoIndex];
            if (arr.Length < _transformBuffer.Count)
            {
                arr = new bool[Math.Max(_transformBuffer.Count, arr.Length * 2)];
                _memoArrays[memoIndex] = arr;
            }
            int tCount = _transformBuffer.Count;
            for (int t = 0; t < tCount; t++)
            {
                Transform tr = _transformBuffer[t];
                arr[t] = MatchAnyPartSet(tr, rule.RootContainsPartSets) && !MatchAnyPartSet(tr, rule.RootNotContainsPartSets);
            }
        }

        internal static bool MatchAnyPartSet(Transform t, string[][] sets)
        {
            if (sets == null || sets.Length == 0) return false;
            for (int i = 0; i < sets.Length; i++)
                if (RuleProcessor.MatchesPath(t, sets[i])) return true;
            return false;
        }

        // The fast-mask bits limit the lookups to the component kinds the rule can touch. Typed rules
        // with a property name also go through the generic reflection path on every matching component.
        private static void ApplyRuleToGameObject(GameObject go, TargetRule rule)
        {
            bool typed = !string.IsNullOrEmpty(rule.ComponentType);
            if ((rule.FastMask & TargetRule.FastGraphic) != 0 && go.TryGetComponent<Graphic>(out var g))
                if (!typed || g.GetType().Name.IndexOf(rule.ComponentType, StringComparison.OrdinalIgnoreCase) >= 0)
                    ApplyToGraphic(g, rule);

            if ((rule.FastMask & TargetRule.FastRenderer) != 0 && go.TryGetComponent<Renderer>(out var r))
                if (!typed || r.GetType().Name.IndexOf(rule.ComponentType, StringComparison.OrdinalIgnoreCase) >= 0)
                    ApplyToRenderer(r, rule);

            if ((rule.FastMask & TargetRule.FastLight) != 0 && go.TryGetComponent<Light>(out var l))
                if (!typed || l.GetType().Name.IndexOf(rule.ComponentType, StringComparison.OrdinalIgnoreCase) >= 0)
                    ApplyToLight(l, rule);

            if ((rule.FastMask & TargetRule.FastParticle) != 0 && go.TryGetComponent<ParticleSystem>(out var p))
                if (!typed || p.GetType().Name.IndexOf(rule.ComponentType, StringComparison.OrdinalIgnoreCase) >= 0)
                    ApplyToParticle(p, rule);

            if ((rule.FastMask & TargetRule.FastAudio) != 0 && go.TryGetComponent<AudioSource>(out var a))
                if (!typed || a.GetType().Name.IndexOf(rule.ComponentType, StringComparison.OrdinalIgnoreCase) >= 0)
                    ApplyToAudio(a, rule);

            if (typed && !string.IsNullOrEmpty(rule.PropertyName))
            {
                go.GetComponents(_compScratch);
                for (int i = 0; i < _compScratch.Count; i++)
                {
                    var c = _compScratch[i];
                    if (c == null) continue;
                    if (typed && c.GetType().Name.IndexOf(rule.ComponentType, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    try
                    {
                        if (RuleProcessor.TryPatchViaReflection(c, rule, out _))
                            RuleProcessor.MarkSpawnApplied(c, rule);
                    }
                    catch { }
                }
                _compScratch.Clear();
            }
        }

        private static void ApplyToGraphic(Graphic g, TargetRule rule)
        {
            if (rule.ParsedValue == null) return;
            if (rule.IsColorRule && rule.ParsedValue is Color c)
            {
                // only write when it differs, so the graphic isn't dirtied for nothing
                if (g.color != c) g.color = c;
                return;
            }
            if (g is Image img && rule.NormalizedLeafName == "sprite" && rule.ParsedValue is Sprite s)
            {
                if (img.sprite != s) img.sprite = s;
                return;
            }
            if (g is RawImage ri && (rule.NormalizedLeafName == "texture" || rule.NormalizedLeafName == "maintex") && rule.ParsedValue is Texture2D t)
            {
                if (ri.texture != t) ri.texture = t;
            }
        }

        private static void ApplyToRenderer(Renderer r, TargetRule rule)
        {
            if (rule.ParsedValue == null) return;

            if (rule.IsColorRule && rule.ParsedValue is Color)
            {
                // trails/lines need the renderer's own colour properties set, not just their materials
                if (r is TrailRenderer tr) { tr.colorGradient = rule.BakedGradient; tr.startColor = rule.BakedColor; tr.endColor = rule.BakedColor; }
                else if (r is LineRenderer lr) { lr.colorGradient = rule.BakedGradient; lr.startColor = rule.BakedColor; lr.endColor = rule.BakedColor; }
                else if (r is SpriteRenderer sr && sr.color != rule.BakedColor) sr.color = rule.BakedColor;
            }
            else if (rule.NormalizedLeafName.Contains("width") || rule.NormalizedLeafName.Contains("multiplier"))
            {
                if (r is TrailRenderer tw) tw.widthMultiplier = rule.BakedFloat;
                else if (r is LineRenderer lw) lw.widthMultiplier = rule.BakedFloat;
            }

            // materials — ONE sharedMaterials fetch (an array allocation each) for all typed writes;
            // one _mpb instance reused across slots (SetPropertyBlock copies the block, it doesn't retain it)
            if (!(rule.ParsedValue is Color) && !(rule.ParsedValue is Texture2D)) return;
            Material[] mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                if (rule.MaterialIndex >= 0 && rule.MaterialIndex != i) continue;
                Material m = mats[i];
                if (m == null) continue;
                r.GetPropertyBlock(_mpb, i);
                bool wrote = false;

                // write only the shader properties the material actually has
                if (rule.ParsedValue is Color)
                {
                    string leaf = rule.NormalizedLeafName;
                    if (m.HasProperty(rule.PropertyName)) { _mpb.SetColor(rule.PropertyName, rule.BakedColor); wrote = true; }
                    if (leaf.Contains("emission") || leaf.Contains("emis"))
                    {
                        if (m.HasProperty("_EmissionColor")) { _mpb.SetColor("_EmissionColor", rule.BakedColor); wrote = true; }
                    }
                    else if (leaf.Contains("tint"))
                    {
                        if (m.HasProperty("_TintColor")) { _mpb.SetColor("_TintColor", rule.BakedColor); wrote = true; }
                    }
                    else
                    {
                        // any other colour rule sets both the main colour and the tint
                        if (m.HasProperty("_Color")) { _mpb.SetColor("_Color", rule.BakedColor); wrote = true; }
                        if (m.HasProperty("_TintColor")) { _mpb.SetColor("_TintColor", rule.BakedColor); wrote = true; }
                    }
                }
                else if (rule.ParsedValue is Texture2D ft)
                {
                    string leaf = rule.NormalizedLeafName;
                    if (m.HasProperty(rule.PropertyName)) { _mpb.SetTexture(rule.PropertyName, ft); wrote = true; }
                    else if (!leaf.StartsWith("_") && m.HasProperty("_" + rule.PropertyName)) { _mpb.SetTexture("_" + rule.PropertyName, ft); wrote = true; }
                    else if (leaf == "maintex" || leaf == "maintexture" || leaf == "albedo" || leaf == "basemap")
                    {
                        if (m.HasProperty("_MainTex")) { _mpb.SetTexture("_MainTex", ft); wrote = true; }
                        if (m.HasProperty("_BaseMap")) { _mpb.SetTexture("_BaseMap", ft); wrote = true; }
                    }
                }

                if (wrote) r.SetPropertyBlock(_mpb, i);
            }
        }

        private static void ApplyToLight(Light l, TargetRule rule)
        {
            if (rule.IsColorRule && rule.ParsedValue is Color)
                l.color = rule.BakedColor;
            if (rule.NormalizedLeafName == "intensity")
                l.intensity = rule.BakedFloat;
        }

        private static void ApplyToParticle(ParticleSystem ps, TargetRule rule)
        {
            if (rule.IsColorRule && rule.ParsedValue is Color)
            {
                SetParticleStartColor(ps, rule.BakedColor);
                var trails = ps.trails;
                if (trails.enabled) trails.colorOverLifetime = new ParticleSystem.MinMaxGradient(rule.BakedColor);
            }
            if (ps.TryGetComponent<ParticleSystemRenderer>(out var pr))
                ApplyToRenderer(pr, rule);
        }

        // Sets the start colour. If emission is on, it is switched off and back on the next frame.
        // Returns whether the color actually changed.
        internal static bool SetParticleStartColor(ParticleSystem ps, Color c)
        {
            var main = ps.main;
            var sgc = main.startColor;
            if (sgc.mode == ParticleSystemGradientMode.Color && sgc.color == c) return false;
            main.startColor = new ParticleSystem.MinMaxGradient(c);
            if (Plugin.Instance != null)
            {
                var em = ps.emission;
                if (em.enabled)
                {
                    em.enabled = false;
                    Plugin.Instance.StartCoroutine(ReenableNextFrame(ps));
                }
            }
            return true;
        }

        private static IEnumerator ReenableNextFrame(ParticleSystem ps)
        {
            yield return null;
            if (ps != null) { var em = ps.emission; em.enabled = true; }
        }

        private static void ApplyToAudio(AudioSource a, TargetRule rule)
        {
            if (rule.NormalizedLeafName == "clip" && rule.ParsedValue is AudioClip newClip && a.clip != newClip)
            {
                bool wasPlaying = a.isPlaying;
                a.clip = newClip;
                if (wasPlaying) a.Play();
            }
            else if (rule.NormalizedLeafName == "volume") a.volume = rule.BakedFloat;
            else if (rule.NormalizedLeafName == "pitch") a.pitch = rule.BakedFloat;
        }
    }
}
