/*
 * Harmony postfixes on five listed Instantiate overloads and on GameObject.SetActive send each new
 * or newly activated object to Plugin.Instance.HandleNewObjectInstant, which queues it for rule
 * processing. TryProcess turns whatever Instantiate returned into its GameObject before
 * forwarding.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace UniversalReplacer
{
    /// <summary>
    /// Detours Instantiate to apply rules to new objects.
    /// </summary>
    internal static class HarmonyPatcher
    {
        /// <summary>
        /// Each overload is matched by its exact parameter-type array, so only Instantiate forms
        /// whose parameters appear in one of these five arrays are patched.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(UnityEngine.Object), nameof(UnityEngine.Object.Instantiate), new Type[] { typeof(UnityEngine.Object) })]
        private static void Postfix_Instantiate1(UnityEngine.Object __result) => TryProcess(__result);

        [HarmonyPostfix]
        [HarmonyPatch(typeof(UnityEngine.Object), nameof(UnityEngine.Object.Instantiate), new Type[] { typeof(UnityEngine.Object), typeof(Transform) })]
        private static void Postfix_Instantiate2(UnityEngine.Object __result) => TryProcess(__result);

        [HarmonyPostfix]
        [HarmonyPatch(typeof(UnityEngine.Object), nameof(UnityEngine.Object.Instantiate), new Type[] { typeof(UnityEngine.Object), typeof(Transform), typeof(bool) })]
        private static void Postfix_Instantiate3(UnityEngine.Object __result) => TryProcess(__result);

        [HarmonyPostfix]
        [HarmonyPatch(typeof(UnityEngine.Object), nameof(UnityEngine.Object.Instantiate), new Type[] { typeof(UnityEngine.Object), typeof(Vector3), typeof(Quaternion) })]
        private static void Postfix_Instantiate4(UnityEngine.Object __result) => TryProcess(__result);

        [HarmonyPostfix]
        [HarmonyPatch(typeof(UnityEngine.Object), nameof(UnityEngine.Object.Instantiate), new Type[] { typeof(UnityEngine.Object), typeof(Vector3), typeof(Quaternion), typeof(Transform) })]
        private static void Postfix_Instantiate5(UnityEngine.Object __result) => TryProcess(__result);

        /// <summary>
        /// Activation also counts as new: an object created inactive gets processed when it is
        /// first switched on.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameObject), nameof(GameObject.SetActive))]
        private static void Postfix_SetActive(GameObject __instance, bool value)
        {
            // Deactivation (value false) is ignored.
            if (value) TryProcess(__instance);
        }

        private static void TryProcess(UnityEngine.Object result)
        {
            // A component cloned through its reference returns the component; its object is new too.
            GameObject go = result is Component c ? c.gameObject : result as GameObject;
            // Instance is null until Plugin.Awake runs, and results that are neither a Component
            // nor a GameObject leave go null, so both are dropped.
            if (go != null && Plugin.Instance != null)
                Plugin.Instance.HandleNewObjectInstant(go);
        }
    }
}
