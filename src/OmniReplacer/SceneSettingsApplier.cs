/*
 * Applies scene rendering settings from JSON to Unity's global RenderSettings. ApplyAll accepts
 * one settings object or an array of entries. Array entries are filtered against the active scene
 * by MatchesScene, and each match is passed to Apply. Apply walks the properties in order and maps
 * each lowercased key onto a RenderSettings field. Skybox keys go through LoadMaterial or
 * LoadSkyboxImage, which keep static caches keyed by name case-insensitively. Skybox tint,
 * exposure and rotation act on whatever skybox is current when they are reached, so key order
 * within an object matters.
 */
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;

namespace OmniReplacer
{
    public static class SceneSettingsApplier
    {
        // Apply a "SceneSettings" token. A single settings object is applied unconditionally. In an array,
        // each {Scene|SceneContains, ...} object is applied only if its scene matches the ACTIVE scene.
        public static void ApplyAll(JToken sceneSettings)
        {
            // A JSON null returns early. Strings, numbers and other non-container tokens fall
            // through both branches and are ignored without a warning.
            if (sceneSettings == null || sceneSettings.Type == JTokenType.Null) return;

            if (sceneSettings is JArray arr)
            {
                foreach (var item in arr)
                {
                    // Non-object array items are skipped silently. Only the exact spellings
                    // "Scene"/"scene" and "SceneContains"/"sceneContains" are read, so a key such
                    // as "SCENE" makes the entry match every scene.
                    if (!(item is JObject entry)) continue;
                    string scene = S(entry["Scene"] ?? entry["scene"]);
                    string sceneContains = S(entry["SceneContains"] ?? entry["sceneContains"]);
                    // Entries run in array order, so when several match the active scene, a later
                    // entry overwrites values set by an earlier one.
                    if (MatchesScene(scene, sceneContains)) Apply(entry);
                }
            }
            else if (sceneSettings is JObject single)
            {
                Apply(single);
            }
        }

        // With neither Scene nor SceneContains set, every scene matches. Scene: numeric = build index; otherwise
        // case-insensitive equality with the scene name, or the scene path ending with it.
        // Without Scene, SceneContains is a case-insensitive substring of the scene name.
        private static bool MatchesScene(string scene, string sceneContains)
        {
            if (string.IsNullOrEmpty(scene) && string.IsNullOrEmpty(sceneContains)) return true;
            var active = SceneManager.GetActiveScene();
            // SceneContains is only consulted when Scene is empty; with both set, Scene alone
            // decides.
            if (string.IsNullOrEmpty(scene)) return active.name.IndexOf(sceneContains, StringComparison.OrdinalIgnoreCase) >= 0;
            // Scene "3" matches only build index 3, never a scene literally named "3".
            if (int.TryParse(scene, out int idx)) return active.buildIndex == idx;
            // Scene "Level1.unity" matches the path "Assets/Scenes/Level1.unity" by suffix, even
            // when the name comparison fails.
            return string.Equals(active.name, scene, StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrEmpty(active.path) && active.path.EndsWith(scene, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Missing keys and JSON null both become null; any other token becomes its ToString text.
        /// </summary>
        private static string S(JToken t) => (t == null || t.Type == JTokenType.Null) ? null : t.ToString();

        // Each bundle-backed value is loaded ONCE and stays resident (never unloaded), and is shared by every scene.
        private static readonly Dictionary<string, AssetBundle> _matBundles = new Dictionary<string, AssetBundle>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Material> _skyboxImages = new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);

        public static void Apply(JObject settings)
        {
            if (settings == null) return;
            // The try wraps the whole loop, so one failing key stops the rest of this object,
            // while keys already applied stay applied.
            try
            {
                foreach (var prop in settings)
                {
                    // Lowercasing lets "FogColor" and "fogcolor" reach the same case.
                    string key = prop.Key.ToLowerInvariant();
                    JToken v = prop.Value;
                    if (v == null || v.Type == JTokenType.Null || key == "instructions" || key.StartsWith("_")) continue; // comment hooks
                    switch (key)
                    {
                        case "scene": case "scenecontains": break; // matched separately
                        // B returns false on conversion failure, so an unparsable value turns fog
                        // off rather than being skipped.
                        case "fog": RenderSettings.fog = B(v); break;
                        case "fogcolor": if (Clr(v, out Color fc)) RenderSettings.fogColor = fc; break;
                        // Parsing ignores case, so "exponential" is accepted.
                        case "fogmode": if (Enum.TryParse(N(v), true, out FogMode fm)) RenderSettings.fogMode = fm; else Plugin.Log.LogWarning("SceneSettings: unknown fogMode '" + N(v) + "' (Linear/Exponential/ExponentialSquared)."); break;
                        // F returns 0 on conversion failure, so a bad number writes 0 instead of
                        // keeping the old value.
                        case "fogdensity": RenderSettings.fogDensity = F(v); break;
                        case "fogstartdistance": RenderSettings.fogStartDistance = F(v); break;
                        case "fogenddistance": RenderSettings.fogEndDistance = F(v); break;
                        case "ambientmode": if (Enum.TryParse(N(v), true, out UnityEngine.Rendering.AmbientMode am)) RenderSettings.ambientMode = am; else Plugin.Log.LogWarning("SceneSettings: unknown ambientMode '" + N(v) + "' (Skybox/Trilight/Flat/Custom)."); break;
                        case "ambientintensity": RenderSettings.ambientIntensity = F(v); break;
                        // Setting ambientLight forces Flat mode. A later ambientMode key overrides
                        // this, while an earlier one is overwritten.
                        case "ambientlight": if (Clr(v, out Color al)) { RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat; RenderSettings.ambientLight = al; } break;
                        case "ambientskycolor": if (Clr(v, out Color asc)) RenderSettings.ambientSkyColor = asc; break;
                        case "ambientequatorcolor": if (Clr(v, out Color aqc)) RenderSettings.ambientEquatorColor = aqc; break;
                        case "ambientgroundcolor": if (Clr(v, out Color agc)) RenderSettings.ambientGroundColor = agc; break;
                        case "subtractiveshadowcolor": if (Clr(v, out Color ssc)) RenderSettings.subtractiveShadowColor = ssc; break;
                        case "halostrength": RenderSettings.haloStrength = F(v); break;
                        case "skybox":
                            { Material m = LoadMaterial(N(v));
                              // On failure the current skybox is kept and only a warning is
                              // logged.
                              if (m != null) RenderSettings.skybox = m;
                              else Plugin.Log.LogWarning("SceneSettings: skybox material '" + N(v) + "' not found in Meshes/ (expected a .bundle containing a Material)."); break; }
                        case "skyboximage":
                            { Material m = LoadSkyboxImage(N(v));
                              // LoadSkyboxImage logs its own warnings, so none is added here.
                              if (m != null) RenderSettings.skybox = m; break; }
                        // The tint is written into the cached, shared material, so it also shows
                        // in every other scene that reuses that skybox.
                        case "skyboxtint": if (Clr(v, out Color sbt) && RenderSettings.skybox != null && RenderSettings.skybox.HasProperty("_Tint")) RenderSettings.skybox.SetColor("_Tint", sbt); break;
                        case "skyboxexposure": if (RenderSettings.skybox != null && RenderSettings.skybox.HasProperty("_Exposure")) RenderSettings.skybox.SetFloat("_Exposure", F(v)); break;
                        case "skyboxrotation": if (RenderSettings.skybox != null && RenderSettings.skybox.HasProperty("_Rotation")) RenderSettings.skybox.SetFloat("_Rotation", F(v)); break;
                        // The warning shows the key with its original casing.
                        default: Plugin.Log.LogWarning("SceneSettings: unknown key '" + prop.Key + "' — ignored."); break;
                    }
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("SceneSettings apply failed: " + ex.Message); }
        }

        // An image (png/jpg) used as a skybox: build a Skybox/Panoramic material around the texture,
        // built in-process and kept loaded once, shared by every scene.
        private static Material LoadSkyboxImage(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // The null check uses Unity's destroyed-object comparison, so a destroyed material is
            // rebuilt rather than returned.
            if (_skyboxImages.TryGetValue(name, out Material cached) && cached != null) return cached; // reuse the cached material

            Texture2D tex = ResourceManager.GetTexture(name);
            if (tex == null) { Plugin.Log.LogWarning("SceneSettings: skyboxImage '" + name + "' not found in Textures/ (png/jpg)."); return null; }

            // Shader.Find returns null when the shader isn't included in the build, so the image
            // can't be used.
            Shader shader = Shader.Find("Skybox/Panoramic");
            if (shader == null) { Plugin.Log.LogWarning("SceneSettings: 'Skybox/Panoramic' shader not in this build — skyboxImage can't be used."); return null; }

            Material m = new Material(shader) { name = "OmniSkybox:" + name };
            m.SetTexture("_MainTex", tex);          // the image
            // Each optional property is set only if the shader declares it, so shaders with a
            // different property set still build.
            if (m.HasProperty("_Mapping"))    m.SetFloat("_Mapping", 1f);  // latitude-longitude, not 6 frames
            if (m.HasProperty("_ImageType"))  m.SetFloat("_ImageType", 0f);
            if (m.HasProperty("_MirrorOnBack")) m.SetFloat("_MirrorOnBack", 0f);
            if (m.HasProperty("_Layout"))     m.SetFloat("_Layout", 0f);
            // HideAndDontSave keeps the material alive across scene loads and unused-asset
            // unloading, matching the cache's lifetime.
            m.hideFlags = HideFlags.HideAndDontSave;
            _skyboxImages[name] = m;
            return m;
        }

        // A skybox material is the first Material in an asset bundle in Meshes/; the bundle is loaded once and kept.
        private static Material LoadMaterial(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // The name is used as given, with no extension added, under the BepInEx config folder.
            string path = Path.Combine(Paths.ConfigPath, "ColorizedInk", "Meshes", name);
            // The file check runs before the cache lookup, so a deleted file yields null even when
            // its bundle is still cached.
            if (!File.Exists(path)) return null;
            try
            {
                if (!_matBundles.TryGetValue(name, out AssetBundle bundle) || bundle == null)
                {
                    bundle = AssetBundle.LoadFromFile(path);
                    if (bundle == null) return null;
                    _matBundles[name] = bundle;
                }
                // Assets are queried on every call and the first Material is returned, so a bundle
                // with several materials always yields index 0.
                Material[] mats = bundle.LoadAllAssets<Material>();
                return (mats != null && mats.Length > 0) ? mats[0] : null;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Failed to load material bundle '" + name + "': " + ex.Message); return null; }
        }

        /// <summary>
        /// String tokens come back raw without quotes; other tokens use ToString, so the number 2
        /// becomes "2".
        /// </summary>
        private static string N(JToken t) => t.Type == JTokenType.String ? (string)t : t.ToString();
        private static bool B(JToken t) { try { return t.Value<bool>(); } catch { return false; } }
        private static float F(JToken t) { try { return t.Value<float>(); } catch { return 0f; } }
        private static bool Clr(JToken t, out Color c)
        {
            // The out value defaults to white but is only meaningful when the method returns true.
            c = Color.white;
            try
            {
                if (t is JObject o)
                {
                    float gf(string k, float d) { JToken x = o[k]; return (x == null || x.Type == JTokenType.Null) ? d : x.Value<float>(); }
                    // r/g/b/a take priority over x/y/z/w, and alpha defaults to 1. For example,
                    // {"x":1,"y":0.5} gives (1, 0.5, 0, 1). Values are used as given, not scaled
                    // from 0–255.
                    c = new Color(gf("r", gf("x", 0)), gf("g", gf("y", 0)), gf("b", gf("z", 0)), gf("a", gf("w", 1)));
                    return true;
                }
                // Accepts HTML colour strings such as "#FF8000".
                if (t.Type == JTokenType.String && ColorUtility.TryParseHtmlString((string)t, out Color hc)) { c = hc; return true; }
            }
            catch { }
            // Arrays, numbers and unparsable strings return false, so callers leave the current
            // setting unchanged.
            return false;
        }
    }
}
