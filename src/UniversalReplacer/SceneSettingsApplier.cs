/*
 * Applies JSON-described overrides to Unity's global RenderSettings (fog, ambient lighting and
 * skybox) for the active scene. ApplyAll takes either one object, which is applied as is, or an
 * array whose entries are each filtered through MatchesScene before going to Apply. Apply walks an
 * object's keys without regard to case and sends each one to a RenderSettings write, logging any
 * key it does not know. Skybox keys go through LoadMaterial, which reads asset bundles from the
 * config folder, or LoadSkyboxImage, which wraps a texture in a panoramic material. Both keep
 * static caches keyed by name, so repeated applications reuse what was loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using BepInEx;

namespace UniversalReplacer
{
    /// <summary>
    /// Scene setting overrides given as JSON, e.g.
    ///   { "Scene": "ArenaLevel", "Fog": true, "FogColor": {"r":..,"g":..,"b":..,"a":..},
    ///     "AmbientMode": "Flat", "AmbientLight": "#RRGGBB", "Skybox": "MyMat.bundle", ... }
    /// Skybox bundles are read from BepInEx/config/ColorizedInk/Meshes/, skybox images come from
    /// the texture resources. Only RenderSettings state is changed.
    /// </summary>
    public static class SceneSettingsApplier
    {
        /// <summary>
        /// Loaded bundles by file name, ignoring case, kept for the life of the process so each
        /// bundle file is loaded once and then reused.
        /// </summary>
        private static readonly Dictionary<string, AssetBundle> _matBundles = new Dictionary<string, AssetBundle>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Materials built by LoadSkyboxImage, keyed by image name, so each name produces one
        /// material that later applications share.
        /// </summary>
        private static readonly Dictionary<string, Material> _skyboxImages = new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Accepts one object or an array of per-scene objects; each array entry may carry a Scene or
        /// SceneContains key, and applies only when it matches the active scene.
        /// A single object applies unconditionally.
        /// </summary>
        public static void ApplyAll(JToken sceneSettings)
        {
            if (sceneSettings == null || sceneSettings.Type == JTokenType.Null) return;
            if (sceneSettings is JArray arr)
            {
                foreach (var el in arr)
                {
                    // Non-object array entries are skipped without a warning.
                    if (!(el is JObject o)) continue;
                    // Both spellings of each key are accepted; if both are present, the
                    // capitalised one wins through the ?? operator.
                    string scene = S(o["Scene"] ?? o["scene"]);
                    string contains = S(o["SceneContains"] ?? o["sceneContains"]);
                    if (!MatchesScene(scene, contains)) continue;
                    Apply(o);
                }
            }
            else if (sceneSettings is JObject single)
            {
                Apply(single);
            }
        }

        private static bool MatchesScene(string scene, string sceneContains)
        {
            // An entry with neither Scene nor SceneContains matches every scene.
            if (string.IsNullOrEmpty(scene) && string.IsNullOrEmpty(sceneContains)) return true;
            Scene active = SceneManager.GetActiveScene();
            if (!string.IsNullOrEmpty(scene))
            {
                // A purely numeric Scene is treated only as a build index, so "3" matches
                // buildIndex 3 and never a scene named "3".
                if (int.TryParse(scene, out int buildIdx)) return active.buildIndex == buildIdx;
                if (string.Equals(active.name, scene, StringComparison.OrdinalIgnoreCase)) return true;
                // Otherwise a path suffix also matches, so "Arena.unity" matches
                // "Assets/Scenes/Arena.unity"; when Scene is set, SceneContains is ignored.
                if (!string.IsNullOrEmpty(active.path) && active.path.EndsWith(scene, StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
            // Reached only when Scene is empty, so sceneContains is non-empty here.
            return active.name.IndexOf(sceneContains, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Missing keys and JSON nulls both become null, which the IsNullOrEmpty checks in
        /// MatchesScene treat as absent.
        /// </summary>
        private static string S(JToken t) => t == null || t.Type == JTokenType.Null ? null : t.ToString();

        /// <summary>Apply a single scene-settings object (caller is responsible for matching).</summary>
        public static void Apply(JObject settings)
        {
            if (settings == null) return;
            // A single try wraps the loop, so an exception on one key stops the remaining keys of
            // this object, while earlier writes stay in place.
            try
            {
                foreach (var prop in settings)
                {
                    // Lowercasing lets "FogColor", "fogColor" and "fogcolor" reach the same case
                    // label.
                    string key = prop.Key.ToLowerInvariant();
                    JToken v = prop.Value;
                    if (v == null || v.Type == JTokenType.Null) continue;
                    // "instructions" and any key starting with an underscore are skipped, so the
                    // JSON can carry notes.
                    if (key == "instructions" || key.StartsWith("_")) continue;

                    switch (key)
                    {
                        // ---- fog ----
                        case "fog": RenderSettings.fog = B(v); break;
                        // A colour that fails to parse leaves the setting untouched.
                        case "fogcolor": if (Clr(v, out var fc)) RenderSettings.fogColor = fc; break;
                        case "fogmode": if (Enum.TryParse<FogMode>(N(v), true, out var fm)) RenderSettings.fogMode = fm;
                                        else Plugin.Log.LogWarning($"SceneSettings: unknown fogMode '{N(v)}' (Linear/Exponential/ExponentialSquared)."); break;
                        // F returns 0 on a bad value, so a malformed number writes 0 here rather
                        // than being skipped.
                        case "fogdensity": RenderSettings.fogDensity = F(v); break;
                        case "fogstartdistance": RenderSettings.fogStartDistance = F(v); break;
                        case "fogenddistance": RenderSettings.fogEndDistance = F(v); break;
                        // ---- ambient ----
                        case "ambientmode": if (Enum.TryParse<AmbientMode>(N(v), true, out var am)) RenderSettings.ambientMode = am;
                                            else Plugin.Log.LogWarning($"SceneSettings: unknown ambientMode '{N(v)}' (Skybox/Trilight/Flat/Custom)."); break;
                        case "ambientintensity": RenderSettings.ambientIntensity = F(v); break;
                        // Setting ambientLight also forces Flat mode, overriding an earlier
                        // AmbientMode key; a later AmbientMode key overrides it back, because keys
                        // apply in document order.
                        case "ambientlight": if (Clr(v, out var al)) { RenderSettings.ambientMode = AmbientMode.Flat; RenderSettings.ambientLight = al; } break;
                        case "ambientskycolor": if (Clr(v, out var sk)) RenderSettings.ambientSkyColor = sk; break;
                        case "ambientequatorcolor": if (Clr(v, out var eq)) RenderSettings.ambientEquatorColor = eq; break;
                        case "ambientgroundcolor": if (Clr(v, out var gr)) RenderSettings.ambientGroundColor = gr; break;
                        case "subtractiveshadowcolor": if (Clr(v, out var sh)) RenderSettings.subtractiveShadowColor = sh; break;
                        case "halostrength": RenderSettings.haloStrength = F(v); break;
                        // ---- skybox (bundled material or image) ----
                        case "skybox":
                        {
                            string bundle = N(v);
                            Material m = LoadMaterial(bundle);
                            if (m != null) RenderSettings.skybox = m;
                            else Plugin.Log.LogWarning($"SceneSettings: skybox material '{bundle}' not found in Meshes/ (expected a .bundle containing a Material).");
                            break;
                        }
                        case "skyboximage":
                        {
                            // the image is wrapped in a 'Skybox/Panoramic' material, once per name
                            Material m = LoadSkyboxImage(N(v));
                            if (m != null) RenderSettings.skybox = m;
                            break;
                        }
                        // These three keys act on whatever skybox is current at this point, so a
                        // Skybox or SkyboxImage key must come earlier in the same object for them
                        // to affect the new material; the write goes to the material itself,
                        // cached ones included.
                        case "skyboxtint": if (Clr(v, out var st) && RenderSettings.skybox != null && RenderSettings.skybox.HasProperty("_Tint")) RenderSettings.skybox.SetColor("_Tint", st); break;
                        case "skyboxexposure": if (RenderSettings.skybox != null && RenderSettings.skybox.HasProperty("_Exposure")) RenderSettings.skybox.SetFloat("_Exposure", F(v)); break;
                        case "skyboxrotation": if (RenderSettings.skybox != null && RenderSettings.skybox.HasProperty("_Rotation")) RenderSettings.skybox.SetFloat("_Rotation", F(v)); break;
                        // ---- routing keys consumed by the caller ----
                        case "scene":
                        // These keys are consumed by ApplyAll and are listed only so that they do
                        // not reach the unknown-key warning.
                        case "scenecontains":
                            break;
                        default:
                            Plugin.Log.LogWarning($"SceneSettings: unknown key '{prop.Key}' — ignored.");
                            break;
                    }
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"SceneSettings apply failed: {ex.Message}"); }
        }

        private static Material LoadMaterial(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string path = Path.Combine(Paths.ConfigPath, "ColorizedInk", "Meshes", name);
            // A missing file returns null, and Apply logs its own not-found warning.
            if (!File.Exists(path)) return null;
            try
            {
                // A cached entry is reused unless it compares equal to null, as a destroyed Unity
                // object does.
                if (!_matBundles.TryGetValue(name, out AssetBundle ab) || ab == null)
                {
                    ab = AssetBundle.LoadFromFile(path);
                    if (ab == null) return null;
                    _matBundles[name] = ab;
                }
                // Every call loads all Material assets and returns the first one; a bundle with no
                // material yields null.
                Material[] mats = ab.LoadAllAssets<Material>();
                return mats.Length > 0 ? mats[0] : null;
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Failed to load material bundle '{name}': {ex.Message}"); return null; }
        }

        private static Material LoadSkyboxImage(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // A cached material is returned only while it still exists, and otherwise it is
            // rebuilt.
            if (_skyboxImages.TryGetValue(name, out Material existing) && existing != null) return existing;
            Texture2D tex = ResourceManager.GetTexture(name);
            if (tex == null) { Plugin.Log.LogWarning($"SceneSettings: skyboxImage '{name}' not found in Textures/ (png/jpg)."); return null; }
            // Shader.Find returns null when the shader is not included in the build.
            Shader skyShader = Shader.Find("Skybox/Panoramic");
            if (skyShader == null) { Plugin.Log.LogWarning("SceneSettings: 'Skybox/Panoramic' shader not in this build — skyboxImage can't be used."); return null; }
            var m = new Material(skyShader) { name = "OmniSkybox:" + name };
            m.SetTexture("_MainTex", tex);
            // Each panoramic option is set only if the shader defines that property.
            if (m.HasProperty("_Mapping")) m.SetFloat("_Mapping", 1f); // Latitude Longitude Layout (0 is 6 Frames)
            if (m.HasProperty("_ImageType")) m.SetFloat("_ImageType", 0f); // 360 Degrees
            if (m.HasProperty("_MirrorOnBack")) m.SetFloat("_MirrorOnBack", 0f);
            if (m.HasProperty("_Layout")) m.SetFloat("_Layout", 0f);
            // HideAndDontSave keeps the material out of saved scenes and out of unused-asset
            // unloading, which the cache relies on.
            m.hideFlags = HideFlags.HideAndDontSave; // cached; never saved with the scene
            _skyboxImages[name] = m;
            return m;
        }

        /// <summary>
        /// String tokens give their raw text, and any other token gives its JSON text.
        /// </summary>
        private static string N(JToken t) => t.Type == JTokenType.String ? (string)t : t.ToString();
        /// <summary>
        /// Conversion failures fall back to false here and to 0 in F, instead of throwing.
        /// </summary>
        private static bool B(JToken t) { try { return t.Value<bool>(); } catch { return false; } }
        private static float F(JToken t) { try { return t.Value<float>(); } catch { return 0f; } }
        private static bool Clr(JToken t, out Color c)
        {
            // White is only a placeholder, because callers ignore c whenever the method returns
            // false.
            c = Color.white;
            try
            {
                if (t is JObject o)
                {
                    float Channel(string k, float d)
                    {
                        JToken x = o[k];
                        return x == null || x.Type == JTokenType.Null ? d : x.Value<float>();
                    }
                    // r, g and b fall back to x, y and z and then 0, and alpha falls back to w and
                    // then 1; for example, {"x":1,"y":0.5} gives (1, 0.5, 0, 1).
                    c = new Color(Channel("r", Channel("x", 0f)), Channel("g", Channel("y", 0f)), Channel("b", Channel("z", 0f)),
                                  Channel("a", Channel("w", 1f)));
                    return true;
                }
                if (t.Type == JTokenType.String)
                {
                    // Strings go through Unity's HTML colour parser, so forms such as "#RRGGBB" or
                    // "#RRGGBBAA" are accepted.
                    if (ColorUtility.TryParseHtmlString((string)t, out Color hc)) { c = hc; return true; }
                }
            }
            catch { }
            // Numbers, arrays, unparsable strings and conversion exceptions all end up here and
            // report failure.
            return false;
        }
    }
}
