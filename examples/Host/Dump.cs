/*
 * The host's "dump" command: every object of the active scene by path, with the state that rules
 * change, and the scene's RenderSettings.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Host
{
    public static class Dump
    {
        /// <summary>
        /// Writes a header with the scene's name and build index. It then walks every root
        /// hierarchy depth first through Visit, and ends with one line of the global RenderSettings
        /// values, where a missing skybox prints as "-".
        /// </summary>
        public static void Write(TextWriter w)
        {
            var scene = SceneManager.GetActiveScene();
            w.WriteLine($"scene {scene.name} ({scene.buildIndex})");
            foreach (var root in scene.GetRootGameObjects()) Visit(w, root.transform, root.name);
            w.WriteLine($"RenderSettings fog={RenderSettings.fog} fogColor={RenderSettings.fogColor} fogMode={RenderSettings.fogMode} fogDensity={RenderSettings.fogDensity} ambientMode={RenderSettings.ambientMode} ambientIntensity={RenderSettings.ambientIntensity} haloStrength={RenderSettings.haloStrength} skybox={Name(RenderSettings.skybox)}");
        }

        /// <summary>
        /// The path grows by "/" and each child's name, so a cube reads as "Level1/Props/Cubes/Cube
        /// 3", and objects that share a name also share a path. Components for which Describe gives
        /// null are left out, and an object with none left prints its path alone.
        /// </summary>
        private static void Visit(TextWriter w, Transform t, string path)
        {
            var parts = new List<string>();
            var comps = new List<Component>();
            t.gameObject.GetComponents(comps);
            foreach (var c in comps) { var d = Describe(c); if (d != null) parts.Add(d); }
            w.WriteLine(parts.Count > 0 ? path + "  " + string.Join("  ", parts) : path);
            for (int i = 0; i < t.childCount; i++) Visit(w, t.GetChild(i), path + "/" + t.GetChild(i).name);
        }

        /// <summary>
        /// The cases are tried in order. Each specific renderer must therefore stay above the
        /// general Renderer case, and Light, AudioSource and SubtitledAudioSource must stay above
        /// Behaviour. Moved below, they would print only their type and enabled flag. A component
        /// that matches no case gives null.
        /// </summary>
        private static string Describe(Component c)
        {
            switch (c)
            {
                case Text x: return $"Text[color={x.color} text=\"{x.text}\"]";
                case Image x: return $"Image[color={x.color} sprite={Name(x.sprite)}]";
                case RawImage x: return $"RawImage[color={x.color} texture={Name(x.texture)}]";
                case SpriteRenderer x: return $"SpriteRenderer[color={x.color}]";
                case LineRenderer x: return $"LineRenderer[start={x.startColor} end={x.endColor} width={x.widthMultiplier}]";
                case TrailRenderer x: return $"TrailRenderer[start={x.startColor} end={x.endColor} width={x.widthMultiplier}]";
                case Renderer x: return $"{x.GetType().Name}[{Blocks(x)}]";
                case MeshFilter x: return $"MeshFilter[mesh={Name(x.sharedMesh)}]";
                case Light x: return $"Light[enabled={x.enabled} color={x.color} intensity={x.intensity}]";
                case AudioSource x: return $"AudioSource[enabled={x.enabled} clip={Name(x.clip)} playing={x.isPlaying} volume={x.volume} pitch={x.pitch}]";
                case ParticleSystem x: return $"ParticleSystem[startColor={x.main.startColor.color} emission={x.emission.enabled}]";
                case SubtitledAudioSource x: return $"SubtitledAudioSource[enabled={x.enabled} lines={string.Join(" | ", x.subtitles.lines.Select(l => $"{l.time}:{l.subtitle}"))}]";
                case Behaviour x: return $"{x.GetType().Name}[enabled={x.enabled}]";
                default: return null;
            }
        }

        /// <summary>
        /// Gives one entry per material slot: the material's name, the overrides in that slot's own
        /// property block, and the material's _Color. Only slots 0 and up are read, so the
        /// renderer-wide block is not printed.
        /// </summary>
        private static string Blocks(Renderer r)
        {
            var mats = r.sharedMaterials;
            var block = new MaterialPropertyBlock();
            var slots = new List<string>();
            for (int i = 0; i < mats.Length; i++)
            {
                // GetPropertyBlock replaces the block's contents, so one block can serve every
                // slot without values carrying over.
                r.GetPropertyBlock(block, i);
                // A value prints as a texture name when the entry is a texture. Otherwise it
                // prints as a colour when GetColor gives anything but Color.clear, and failing
                // that as GetFloat's number.
                var values = block.names.Select(n => n + "=" + (block.GetTexture(n) is Texture tex ? Name(tex) : block.GetColor(n) != Color.clear ? block.GetColor(n).ToString() : block.GetFloat(n).ToString()));
                slots.Add($"{Name(mats[i])}{{{string.Join(" ", values)}}} color={mats[i]?.color}");
            }
            return string.Join(" ", slots);
        }

        private static string Name(Object o) => o == null ? "-" : o.name;
    }
}
