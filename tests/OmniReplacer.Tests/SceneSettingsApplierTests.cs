/*
 * Checks how scene settings reach RenderSettings. The tests cover blocks gated by scene index,
 * name, path suffix or contains, and colours, enums and unknown keys within a block. They also
 * cover skybox materials built from a panoramic image, and the fallback to the config's inline
 * SceneSettings key when SceneSettings.json holds no blocks.
 */
using System.IO;
using BepInEx;
using Host;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Xunit;
using static OmniReplacer.Tests.TestGame;

namespace OmniReplacer.Tests
{
    public class SceneSettingsApplierTests
    {
        [Fact]
        public void ApplyAll_GatesEachBlockByIndexNamePathSuffixOrContains()
        {
            using var game = new TestGame(scene: "Night", buildIndex: 7).Start();
            // -1 marks any setting that no block touched.
            RenderSettings.fogStartDistance = RenderSettings.fogEndDistance = RenderSettings.fogDensity = RenderSettings.haloStrength = RenderSettings.ambientIntensity = -1f;
            // The scene is Night at index 7. The block 7 matches the build index, night matches
            // the name with case ignored, Scenes/Night.unity matches the path suffix and IGH
            // matches as a case-blind contains. Day fails even though its SceneContains would
            // match, 3 fails, and the string entry is passed over without stopping the rest.
            SceneSettingsApplier.ApplyAll(JToken.Parse("""
                [ { "Scene": "7", "fogStartDistance": 1 },
                  { "Scene": "night", "fogEndDistance": 2 },
                  { "Scene": "Scenes/Night.unity", "fogDensity": 3 },
                  { "SceneContains": "IGH", "haloStrength": 4 },
                  { "Scene": "Day", "SceneContains": "Night", "ambientIntensity": 5 },
                  { "Scene": "3", "ambientIntensity": 6 },
                  "not a block" ]
                """));
            // ambientIntensity keeps -1, so neither the Day block nor the 3 block applied.
            Assert.Equal((1f, 2f, 3f, 4f, -1f), (RenderSettings.fogStartDistance, RenderSettings.fogEndDistance, RenderSettings.fogDensity, RenderSettings.haloStrength, RenderSettings.ambientIntensity));
        }

        [Fact]
        public void Apply_ReadsColoursEnumsAndWarnsAboutWhatItDoesNotKnow()
        {
            using var game = new TestGame().Start();
            RenderSettings.fogColor = RenderSettings.ambientGroundColor = Color.black;
            // nope, Sideways and sparkle are meant to fail, and _note to be skipped silently.
            SceneSettingsApplier.Apply(JObject.Parse("""
                { "ambientMode": "Trilight", "ambientLight": { "r": 0, "g": 0, "b": 1 }, "fogColor": "#00FF00",
                  "ambientEquatorColor": { "x": 1, "y": 0.5 }, "ambientGroundColor": "nope", "_note": "ignored",
                  "fogMode": "Sideways", "sparkle": 1 }
                """));
            // The mode ends at Flat rather than the Trilight given, with ambientLight's blue as
            // the sky colour.
            Assert.Equal(AmbientMode.Flat, RenderSettings.ambientMode);
            Assert.Equal(Blue, RenderSettings.ambientSkyColor);
            Assert.Equal(Green, RenderSettings.fogColor);
            // x and y fill red and green, a missing blue reads 0 and a missing alpha reads 1.
            Assert.Equal(new Color(1, 0.5f, 0, 1), RenderSettings.ambientEquatorColor);
            // An unreadable colour leaves the old value.
            Assert.Equal(Color.black, RenderSettings.ambientGroundColor);
            Assert.Contains("unknown fogMode 'Sideways'", game.Log);
            Assert.Contains("unknown key 'sparkle'", game.Log);
            // A key starting with an underscore draws no warning.
            Assert.DoesNotContain("'_note'", game.Log);
        }

        [Fact]
        public void SkyboxImage_BuildsAPanoramicMaterialThatTintExposureAndRotationEdit()
        {
            using var game = new TestGame().Start();
            File.WriteAllBytes(Asset("Textures", "ss-pano.png"), Png(8, 4));
            RenderSettings.skybox = null;
            SceneSettingsApplier.Apply(JObject.Parse("""
                { "skyboxExposure": 9, "skyboxImage": "ss-pano.png", "skyboxTint": "#00FF00", "skyboxRotation": 90 }
                """));
            var sky = RenderSettings.skybox;
            Assert.Equal("OmniSkybox:ss-pano.png", sky.name);
            Assert.Equal(8, sky.GetTexture("_MainTex").width);
            Assert.Equal(Green, sky.GetColor("_Tint"));
            // Exposure reads 0, not the 9 given before skyboxImage in the same block, while tint
            // and rotation, given after it, are kept.
            Assert.Equal((0f, 90f), (sky.GetFloat("_Exposure"), sky.GetFloat("_Rotation")));

            SceneSettingsApplier.Apply(JObject.Parse("""{ "skyboxImage": "ss-missing.png", "skybox": "ss-none.bundle" }"""));
            // A missing image and a missing bundle both leave the current skybox in place, and
            // each miss is logged.
            Assert.Same(sky, RenderSettings.skybox);
            Assert.Contains("skyboxImage 'ss-missing.png' not found", game.Log);
            Assert.Contains("skybox material 'ss-none.bundle' not found", game.Log);
        }

        [Fact]
        public void InlineKey_IsUsedWhenSceneSettingsJsonHoldsNoBlocks()
        {
            using var game = new TestGame(Config("\"SceneSettings\": { \"haloStrength\": 0.3 }"));
            // A file holding null has no blocks, so the config's inline key is used and a warning
            // is logged.
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "SceneSettings.json"), "null");
            RenderSettings.haloStrength = 1f;
            game.Start().Settle();
            // The inline settings apply when this scene loads.
            SceneManager.LoadScene("Inline", 2, DemoScene.Build);
            Assert.Equal(0.3f, RenderSettings.haloStrength);
            Assert.Contains("SceneSettings.json: expected an object or array", game.Log);
        }
    }
}
