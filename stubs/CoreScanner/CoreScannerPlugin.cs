/*
 * Replacement for the CoreScanner plugin (com.welreto.corescanner), a hard dependency of the Omni
 * Replacer plugin by the same maker that cannot be had: a small working plugin written from the
 * plugin's calls. Each frame it finds the roots of the active scene it holds no data for, skips those
 * a subscriber's root filter refuses (they are asked again on later frames), gathers the subscribed
 * component type in the root's hierarchy (inactive objects included), keeps that as the root's
 * ScanData and calls the subscriber. Clear forgets all data, so every root is delivered again.
 *
 * IsCovered here means the root was already in the scene when the scanner started or was last
 * cleared, so the subscriber's own full pass over the scene after that point covers it; a root that
 * appeared later is not covered and is new to the subscriber.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CoreScanner
{
    public class ScanData
    {
        public Component[] Components;
        public bool IsCovered;
    }

    [BepInPlugin("com.welreto.corescanner", "CoreScanner", "1.0.0")]
    public class CoreScannerPlugin : BaseUnityPlugin
    {
        public static CoreScannerPlugin Instance { get; private set; }

        private class Subscription
        {
            public Action<GameObject, ScanData> OnScanned;
            public Func<string, bool> RootFilter;
            public Type ComponentType;
        }

        private readonly List<Subscription> _subscriptions = new List<Subscription>();
        private readonly Dictionary<int, ScanData> _data = new Dictionary<int, ScanData>();
        private readonly HashSet<int> _coveredRoots = new HashSet<int>();

        private void Awake()
        {
            Instance = this;
            MarkCoveredRoots();
        }

        public void Subscribe(Action<GameObject, ScanData> onScanned, Func<string, bool> rootFilter, Type componentType)
        {
            _subscriptions.Add(new Subscription { OnScanned = onScanned, RootFilter = rootFilter, ComponentType = componentType ?? typeof(Transform) });
        }

        public ScanData GetScanData(GameObject go)
        {
            if (go == null) return null;
            return _data.TryGetValue(go.GetInstanceID(), out var data) ? data : null;
        }

        public void Clear()
        {
            _data.Clear();
            MarkCoveredRoots();
        }

        private void MarkCoveredRoots()
        {
            _coveredRoots.Clear();
            foreach (var root in SceneManager.GetActiveScene().GetRootGameObjects()) _coveredRoots.Add(root.GetInstanceID());
        }

        private void Update()
        {
            if (_subscriptions.Count == 0) return;
            foreach (var root in SceneManager.GetActiveScene().GetRootGameObjects())
            {
                if (root == null || _data.ContainsKey(root.GetInstanceID())) continue;
                foreach (var sub in _subscriptions)
                {
                    if (sub.RootFilter != null && !sub.RootFilter(root.name)) continue;
                    var data = new ScanData
                    {
                        Components = root.GetComponentsInChildren(sub.ComponentType, true),
                        IsCovered = _coveredRoots.Contains(root.GetInstanceID())
                    };
                    _data[root.GetInstanceID()] = data;
                    sub.OnScanned(root, data);
                }
            }
        }
    }
}
