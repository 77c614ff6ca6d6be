/*
 * Entry point for the BepInEx plugin that sets up the config, rule processor and Harmony patches,
 * then feeds objects through a deduplicated queue that Update drains under a 5 ms per-frame
 * budget. Scene loads, config reloads and the asset hotkey all call ReapplyAll, which reverts
 * every rule and starts a 0.5 s burst. During the burst, queueing and queue draining pause, and
 * once it ends a full scene scan runs instead. A coroutine reapplies active rules at the
 * configured interval, and other threads hand work to the main thread through EnqueueAction.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UniversalReplacer
{
    [BepInPlugin("com.examplemodder.universalreplacer", "Omni Replacer", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log { get; private set; }
        /// <summary>
        /// Set in Awake and read by HarmonyPatcher to reach the live plugin.
        /// </summary>
        public static Plugin Instance { get; private set; }

        private Harmony _harmony;
        private ConfigManager _config;
        private RuleProcessor _processor;

        /// <summary>
        /// The queue keeps arrival order and the set mirrors it for duplicate checks, so every
        /// enqueue and dequeue must touch both.
        /// </summary>
        private readonly Queue<GameObject> _scanQueue = new Queue<GameObject>();
        private readonly HashSet<GameObject> _queuedSet = new HashSet<GameObject>();

        public bool IsBursting = false;
        /// <summary>
        /// Seconds left before the burst ends and the full scan runs.
        /// </summary>
        private float _burstCooldown = 0f;
        private float _addCompSweep = 0f;
        private Coroutine _enforcer; // stopped in OnDisable: disabling does not stop coroutines, and OnEnable starts a new one
        /// <summary>
        /// Static so EnqueueAction can add to it from any thread; Update empties it each frame.
        /// </summary>
        private static readonly ConcurrentQueue<Action> _mainThreadQueue = new ConcurrentQueue<Action>();
        private static readonly Stopwatch _scanBudget = new Stopwatch();

        // ==========================================
        // INITIALIZATION
        // ==========================================

        private void Awake()
        {
            Log = Logger;
            Instance = this;

            // A failure here is only logged, which leaves later fields null; many callers
            // therefore null-check _config and _processor.
            try
            {
                ResourceManager.Init();
                _config = new ConfigManager(Path.Combine(Paths.ConfigPath, "ColorizedInk.json"));
                _processor = new RuleProcessor(_config);
                _harmony = new Harmony(Info.Metadata.GUID);
                _harmony.PatchAll(typeof(HarmonyPatcher));
                Log.LogInfo("Omni Replacer loaded!");
                StartCoroutine(ResourceManager.PreloadAudioClips());
            }
            catch (Exception e) { Log.LogError("Awake error: " + e); }
        }

        private void OnEnable()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
            if (_config != null)
            {
                _config.EnableWatcher(true);
                _config.OnConfigReloaded += OnConfigReloaded;
            }

            _enforcer = StartCoroutine(EnforcerLoop());

            // sceneLoaded does not fire again for a scene that is already loaded, so re-enabling
            // mid-scene applies settings and rules directly.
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

        private void OnConfigReloaded()
        {
            StartCoroutine(ResourceManager.ReloadAudioClips());
            if (_config != null && _config.SceneSettings != null) SceneSettingsApplier.ApplyAll(_config.SceneSettings);
            ReapplyAll();
        }

        // ==========================================
        // TIME-SLICED MAIN THREAD PROCESSING
        // ==========================================

        private void Update()
        {
            // 1. Thread-safe execution of Harmony catches
            while (_mainThreadQueue.TryDequeue(out Action action)) action?.Invoke();

            // 2. Config hot-reload and epoch tracking
            _config?.Tick();

            // 3. Periodic AddComponent cleanup
            _addCompSweep += Time.deltaTime;
            // The accumulator resets to zero instead of subtracting 0.1, so a 0.13 s frame drops
            // the extra 0.03 s and sweeps run at most once per frame.
            if (_addCompSweep >= 0.1f)
            {
                _addCompSweep = 0f;
                _processor?.AddComponentSweep();
            }

            if (IsBursting)
            {
                _burstCooldown -= Time.deltaTime;
                // Example: ReapplyAll sets 0.5, so at 60 fps the full scan runs about 30 frames
                // later; the return also skips the queue and hotkeys until then.
                if (_burstCooldown <= 0f)
                {
                    IsBursting = false;
                    _processor?.ScanFullScene();
                }
                return;
            }

            // 4. Time-sliced queue
            if (_scanQueue.Count > 0)
            {
                _scanBudget.Restart();
                // The budget is checked before each object, so at least one object is processed
                // per frame and one slow object can push past 5 ms.
                while (_scanQueue.Count > 0 && _scanBudget.Elapsed.TotalMilliseconds < 5)
                {
                    GameObject go = _scanQueue.Dequeue();
                    // Leaving the set first lets the same object be queued again later.
                    _queuedSet.Remove(go);
                    // Destroyed Unity objects compare equal to null.
                    if (go == null) continue;

                    InstantProcessor.ApplyInstant(go, _config.Rules);
                    _processor?.ProcessObject(go);
                }
                _scanBudget.Stop();
            }

            // 5. Hotkeys
            if (Input.GetKeyDown(_config?.ReloadConfigKey ?? KeyCode.F6)) _config?.ReloadConfig(true);
            if (Input.GetKeyDown(_config?.ReloadAssetsKey ?? KeyCode.F7))
            {
                ResourceManager.RefreshChangedTextures();
                StartCoroutine(ResourceManager.ReloadAudioClips());
                _config?.RebakeRules();
                ReapplyAll();
            }
        }

        /// <summary>Called by Harmony on new objects</summary>
        public void HandleNewObjectInstant(GameObject go)
        {
            if (go == null || _config == null) return;
            if (IsBursting) return; // The full scan after the burst cooldown will pick it up.

            // Parent guard: an ancestor already queued covers this object.
            for (Transform parent = go.transform.parent; parent != null; parent = parent.parent)
            {
                if (_queuedSet.Contains(parent.gameObject)) return;
            }

            // Add returns false for an object already waiting, so duplicates are skipped.
            if (_queuedSet.Add(go))
                _scanQueue.Enqueue(go);
        }

        /// <summary>
        /// Pending entries are dropped because the full scan after the 0.5 s burst covers the whole
        /// scene again.
        /// </summary>
        private void ReapplyAll()
        {
            _processor?.RevertAll();
            ResourceManager.ClearCaches();
            _scanQueue.Clear();
            _queuedSet.Clear();
            IsBursting = true;
            _burstCooldown = 0.5f;
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            Log.LogInfo($"Scene loaded: name=\"{scene.name}\" buildIndex={scene.buildIndex} path=\"{scene.path}\"");
            if (_config != null && _config.SceneSettings != null)
                SceneSettingsApplier.ApplyAll(_config.SceneSettings);
            ReapplyAll();
        }

        private IEnumerator EnforcerLoop()
        {
            // Starting at -1 makes the first positive interval build a WaitForSeconds; a new one
            // is built only when the configured value changes.
            float interval = -1f;
            WaitForSeconds wait = null;
            while (true)
            {
                float want = _config != null ? _config.EnforceIntervalSeconds : 1f;
                if (want != interval)
                {
                    interval = want;
                    wait = want > 0f ? new WaitForSeconds(want) : null;
                }
                // An interval of zero or less turns enforcement off but keeps polling every frame
                // for a new value.
                if (wait == null) { yield return null; continue; }
                yield return wait;
                // Enforcement is skipped during a burst, since the coming full scan reapplies
                // everything.
                if (!IsBursting) _processor?.EnforceActiveRules();
            }
        }

        /// <summary>
        /// Callable from any thread; null actions are discarded.
        /// </summary>
        public static void EnqueueAction(Action a) { if (a != null) _mainThreadQueue.Enqueue(a); }
    }
}
