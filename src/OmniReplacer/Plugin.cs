/*
 * Drives the add-on's replacement work from Unity's frame loop. On load it builds the settings and
 * rule processor, preloads textures and audio, and registers a callback and a root filter with the
 * scanner plugin, so scanned objects arrive at OnObjectScanned. Objects with up to 50 components
 * get rules at once, and larger ones are queued and handled in Update under a 5 ms budget. Every
 * reload, scene load and group toggle goes through ReapplyAll, which reverts and clears state and
 * then starts a half-second burst that ends with one full scene scan. A coroutine re-enforces
 * active rules at the configured interval.
 */
using BepInEx;
using CoreScanner;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace OmniReplacer
{
    [BepInPlugin("com.welreto.universalreplacer", "Omni Replacer", "1.0.0")]
    [BepInDependency("com.welreto.corescanner", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        internal static BepInEx.Logging.ManualLogSource Log { get; private set; }
        public static Plugin Instance { get; private set; }
        /// <summary>
        /// Actions enqueued from any thread wait here until the next Update runs them on the main
        /// thread.
        /// </summary>
        private static readonly ConcurrentQueue<Action> _mainThreadQueue = new ConcurrentQueue<Action>();
        private ConfigManager _config;
        private RuleProcessor _processor;
        private float _addCompSweep;
        /// <summary>
        /// When the scan data holds more components than this, the root is deferred instead of
        /// being processed inside the scan callback.
        /// </summary>
        private const int LargeRootTransformThreshold = 50;
        /// <summary>
        /// The budget is checked only before each dequeue, so one root that has started always
        /// finishes even if it runs past the limit.
        /// </summary>
        private const float DeferredLargeRootBudgetMs = 5f;
        private static readonly Queue<GameObject> _deferredLargeRoots = new Queue<GameObject>();
        /// <summary>
        /// ReapplyAll sets this flag. While it is set, scan callbacks, hotkeys and enforcement do
        /// nothing.
        /// </summary>
        public bool IsBursting;
        private float _burstCooldown;
        private float _groupToggleCooldown;
        /// <summary>
        /// The enforcer loop, stopped in OnDisable, since disabling a behaviour does not stop its
        /// coroutines and OnEnable starts a new one.
        /// </summary>
        private Coroutine _enforcer;

        private void Awake()
        {
            // Only the first instance stays active. A duplicate destroys itself before it can
            // overwrite the static Log or Instance.
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }
            Log = Logger;
            Instance = this;
            try
            {
                ResourceManager.Init();
                _config = new ConfigManager(System.IO.Path.Combine(Paths.ConfigPath, "ColorizedInk.json"));
                _processor = new RuleProcessor(_config);
                _processor.PreloadTextures();
                InstantProcessor.SetProfiler(_config.ProfilerEnabled, _config.ProfilerSlowThresholdMs);
                // Subscription happens only after the config and processor exist, so the callback
                // and ShouldScanRoot can rely on _config.
                CoreScannerPlugin.Instance?.Subscribe(OnObjectScanned, ShouldScanRoot, typeof(Transform));
                Log.LogInfo("Omni Replacer loaded!");
                StartCoroutine(RebakeAfterAudio(ResourceManager.PreloadAudioClips()));
            }
            catch (Exception ex) { Log.LogError($"Awake error: {ex}"); }
        }
        /// <summary>
        /// Rules get the clips once the start-up preload or a reload has loaded them. During a
        /// burst nothing is applied yet and the scan that ends it uses the new values, so only a
        /// load that ends after the burst reapplies.
        /// </summary>
        private IEnumerator RebakeAfterAudio(IEnumerator loadAudio)
        {
            yield return loadAudio;
            _config?.RebakeRules();
            if (!IsBursting) ReapplyAll();
        }
        /// <summary>
        /// The active-scene check covers a scene that loaded before sceneLoaded was hooked, because
        /// that scene would otherwise never get rules.
        /// </summary>
        private void OnEnable()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
            if (_config != null)
            {
                _config.EnableWatcher(true);
                _config.OnConfigReloaded += OnConfigReloaded;
            }
            _enforcer = StartCoroutine(EnforcerLoop());
            if (SceneManager.GetActiveScene().isLoaded)
            {
                if (_config != null && _config.SceneSettings != null)
                    SceneSettingsApplier.ApplyAll(_config.SceneSettings);
                ReapplyAll();
            }
        }
        private void OnDisable()
        {
            if (_enforcer != null) StopCoroutine(_enforcer);
            SceneManager.sceneLoaded -= OnSceneLoaded;
            if (_config != null)
            {
                _config.OnConfigReloaded -= OnConfigReloaded;
                _config.EnableWatcher(false);
            }
        }

        /// <summary>
        /// Scene and profiler settings are applied again and textures are rebuilt before
        /// ReapplyAll, so the new pass uses the reloaded config; audio files added since are
        /// loaded after it, and the rules are baked again once they are in.
        /// </summary>
        private void OnConfigReloaded()
        {
            if (_config != null && _config.SceneSettings != null)
                SceneSettingsApplier.ApplyAll(_config.SceneSettings);
            if (_config != null) InstantProcessor.SetProfiler(_config.ProfilerEnabled, _config.ProfilerSlowThresholdMs);
            _processor?.PreloadTextures();
            ReapplyAll();
            StartCoroutine(RebakeAfterAudio(ResourceManager.ReloadAudioClips()));
        }

        public static void EnqueueAction(Action a)
        {
            if (a != null)
                _mainThreadQueue.Enqueue(a);
        }
        private void Update()
        {
            while (_mainThreadQueue.TryDequeue(out var action)) { action?.Invoke(); }
            _config?.Tick();

            // The full sweep runs once every 0.1 s, while the chunked sweep runs every frame to
            // spread out the work.
            _addCompSweep += Time.deltaTime;
            if (_addCompSweep >= 0.1f) { _addCompSweep = 0f; _processor?.AddComponentSweep(); }
            _processor?.AddComponentSweepChunk();

            var budgetWatch = Stopwatch.StartNew();
            // Example: two queued roots taking 4 ms each both run in one frame. The second starts
            // at about 4 ms elapsed, which is still under 5, so the frame spends about 8 ms.
            while (_deferredLargeRoots.Count > 0 && budgetWatch.Elapsed.TotalMilliseconds < DeferredLargeRootBudgetMs)
            {
                var go = _deferredLargeRoots.Dequeue();
                if (go == null) continue;
                var data = CoreScannerPlugin.Instance?.GetScanData(go);
                // Roots that were destroyed, or that the scanner no longer has data for, are
                // dropped.
                if (data == null) continue;
                InstantProcessor.ApplyInstant(go, data.Components, _config.Rules, _config);
                _processor?.ProcessObject(go);
            }

            // ReapplyAll sets 0.5 s, which is about 30 frames at 60 fps, and then one full scene
            // scan runs. The early return also ignores hotkeys and group toggles during a burst.
            if (IsBursting)
            {
                _burstCooldown -= Time.deltaTime;
                if (_burstCooldown <= 0f)
                {
                    IsBursting = false;
                    _processor?.ScanFullScene();
                }
                return;
            }

            _processor?.ScanFullSceneChunk();
            // Matches the scan deferred past its 3 ms budget are drained after the scan has ended
            // too.
            _processor?.DrainDeferred();

            // When the config failed to load, the keys fall back to F6, F8 and F7.
            if (Input.GetKeyDown(_config != null ? _config.ReloadConfigKey : KeyCode.F6))
            {
                _config?.ReloadConfig(true);
                if (SceneManager.GetActiveScene().isLoaded)
                    _config?.LoadSceneRules(SceneManager.GetActiveScene().name, SceneManager.GetActiveScene().buildIndex);
                _processor?.PreloadTextures();
            }
            // The new per-scene file is loaded right away, and ReapplyAll makes objects that are
            // already present pick up its rules.
            if (Input.GetKeyDown(_config != null ? _config.CreateSceneJsonKey : KeyCode.F8))
            {
                var scene = SceneManager.GetActiveScene();
                _config?.CreateSceneJson(scene.name, scene.buildIndex);
                _config?.LoadSceneRules(scene.name, scene.buildIndex);
                _processor?.PreloadTextures();
                ReapplyAll();
            }
            // Textures, audio and baked rules are refreshed without rereading the settings file;
            // the rules are baked again once the audio has loaded.
            if (Input.GetKeyDown(_config != null ? _config.ReloadAssetsKey : KeyCode.F7))
            {
                ResourceManager.RefreshChangedTextures();
                ReapplyAll();
                StartCoroutine(RebakeAfterAudio(ResourceManager.ReloadAudioClips()));
            }

            // For 0.25 s after any toggle, every toggle key is ignored. Several keys pressed in
            // the same frame each toggle their group but trigger only one ReapplyAll.
            _groupToggleCooldown -= Time.deltaTime;
            if (_groupToggleCooldown <= 0f && _config != null && _config.GroupToggles.Count > 0)
            {
                bool any = false;
                foreach (var kv in _config.GroupToggles)
                {
                    if (Input.GetKeyDown(kv.Key))
                    {
                        bool enabled = _config.ToggleGroup(kv.Value);
                        Log.LogInfo("Rule group '" + kv.Value + "' " + (enabled ? "enabled" : "disabled") + ".");
                        any = true;
                    }
                }
                if (any) { _groupToggleCooldown = 0.25f; ReapplyAll(); }
            }
        }
        private void OnObjectScanned(GameObject go, ScanData data)
        {
            // Objects skipped during a burst are caught by the full scene scan when the burst
            // ends.
            if (go == null || _config == null || IsBursting) return;
            if (_config.Rules.Count == 0) return;

            // Names already cached as non-matching return early, which avoids any rule work.
            if (InstantProcessor.IsKnownNonMatch(go.name)) return;

            if (data.Components != null && data.Components.Length > LargeRootTransformThreshold)
            {
                _deferredLargeRoots.Enqueue(go);
                Log.LogWarning($"Deferred large root: {go.name} ({data.Components.Length} transforms) — processing over multiple frames");
                return;
            }

            var sw = Stopwatch.StartNew();
            // Covered objects skip the instant pass. Other objects get the instant pass first and
            // ProcessObject second.
            if (data.IsCovered)
            {
                _processor?.ProcessObject(go);
            }
            else
            {
                InstantProcessor.ApplyInstant(go, data.Components, _config.Rules, _config);
                _processor?.ProcessObject(go);
            }
            sw.Stop();
            if (sw.Elapsed.TotalMilliseconds > 1.0)
                Log.LogWarning($"Slow rule application: {go.name} took {sw.Elapsed.TotalMilliseconds:F1}ms ({data.Components?.Length ?? 0} transforms)");
        }

        /// <summary>
        /// Clears the scanner data and the deferred queue together with the caches, so roots queued
        /// before the reset are never processed against the new rules.
        /// </summary>
        private void ReapplyAll()
        {
            _processor?.RevertAll();
            ResourceManager.ClearCaches();
            InstantProcessor.ClearRuleCache();
            CoreScannerPlugin.Instance?.Clear();
            _deferredLargeRoots.Clear();
            IsBursting = true;
            _burstCooldown = 0.5f;
        }

        /// <summary>
        /// A null or empty set list matches every name. Otherwise the name must contain,
        /// case-insensitively, any entry of any set; for example "Player_INK" matches [["ink"]].
        /// </summary>
        private static bool NameMatchesAny(string name, string[][] sets)
        {
            if (sets == null || sets.Length == 0) return true;
            for (int s = 0; s < sets.Length; s++)
            {
                var set = sets[s];
                for (int i = 0; i < set.Length; i++)
                    if (name.IndexOf(set[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Global or path-contains rules make every root eligible. Otherwise the root name must
        /// equal a by-root key, or contain an entry of a RootContains bucket ignoring case; for
        /// example "EnemyBoss" matches "boss".
        /// </summary>
        public bool ShouldScanRoot(string rootName)
        {
            if (_config.RulesGlobal.Count > 0) return true;
            if (_config.RulesByPathContains.Count > 0) return true;
            if (_config.RulesByRoot.ContainsKey(rootName)) return true;
            if (_config.RulesByRootContains != null)
            {
                foreach (var kv in _config.RulesByRootContains)
                {
                    if (string.IsNullOrEmpty(kv.Key)) continue;
                    // The key also holds "\x01" and the RootNotContains text, so the bucket's part
                    // sets are what the name is checked against.
                    if (kv.Value.Count > 0 && NameMatchesAny(rootName, kv.Value[0].RootContainsPartSets)) return true;
                }
            }
            return false;
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            Log.LogInfo($"Scene loaded: name=\"{scene.name}\" buildIndex={scene.buildIndex} path=\"{scene.path}\"");
            if (_config != null && _config.SceneSettings != null)
                SceneSettingsApplier.ApplyAll(_config.SceneSettings);
            // Scene rules are loaded before texture preloading and ReapplyAll, so both of them see
            // the new scene's rules.
            _config?.LoadSceneRules(scene.name, scene.buildIndex);
            _processor?.PreloadTextures();
            ReapplyAll();
            // The file matching the scene's build index is applied after the general scene
            // settings, so its values take effect last. A read or parse failure is only logged.
            if (_config != null && !string.IsNullOrEmpty(_config.ConfigDir))
            {
                var p = System.IO.Path.Combine(_config.ConfigDir, $"SceneSettings_{scene.buildIndex}.json");
                if (System.IO.File.Exists(p))
                {
                    try { SceneSettingsApplier.ApplyAll(Newtonsoft.Json.Linq.JToken.Parse(System.IO.File.ReadAllText(p))); }
                    catch (Exception e) { Log.LogWarning($"Scene pack '{p}': {e.Message}"); }
                }
            }
        }
        /// <summary>
        /// The interval is read again on every pass, and a new WaitForSeconds is made only when the
        /// interval changes. A value of zero or less pauses enforcement and polls every frame until
        /// it turns positive. When there is no config, the interval is 1 s.
        /// </summary>
        private IEnumerator EnforcerLoop()
        {
            float interval = -1f;
            WaitForSeconds wait = null;
            while (true)
            {
                float cfgInterval = _config != null ? _config.EnforceIntervalSeconds : 1f;
                if (cfgInterval != interval)
                {
                    interval = cfgInterval;
                    wait = interval > 0f ? new WaitForSeconds(interval) : null;
                }
                if (wait == null) { yield return null; continue; }
                yield return wait;
                // Enforcement is skipped during a burst, because the full scan that follows the
                // burst applies the rules again anyway.
                if (IsBursting) continue;
                _processor?.EnforceActiveRules();
            }
        }
    }
}
