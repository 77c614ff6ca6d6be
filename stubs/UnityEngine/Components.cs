/*
 * Stand-in for the Unity engine's built-in components: renderers with shared materials and per-slot
 * MaterialPropertyBlocks, sprite, line and trail renderers, mesh filters, lights, audio sources,
 * particle systems (whose module structs write through to their system) and RenderSettings.
 */
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private readonly Dictionary<int, MaterialPropertyBlock> _blocks = new Dictionary<int, MaterialPropertyBlock>();
        private bool _materialInstanced;

        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])(value ?? new Material[0]).Clone(); }
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set { if (_materials.Length == 0) _materials = new Material[1]; _materials[0] = value; } }

        /// <summary>The renderer's own copy of its first material, made on first use, as in Unity.</summary>
        public Material material
        {
            get
            {
                if (!_materialInstanced && sharedMaterial != null) { sharedMaterial = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" }; _materialInstanced = true; }
                return sharedMaterial;
            }
            set { sharedMaterial = value; _materialInstanced = true; }
        }

        /// <summary>Slot -1 holds the block of the whole renderer.</summary>
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            properties.Clear();
            if (_blocks.TryGetValue(materialIndex, out var b)) foreach (var kv in b.values) properties.values[kv.Key] = kv.Value;
        }

        /// <summary>A null block clears the renderer's overrides, those of every slot included.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) _blocks.Clear();
            else SetPropertyBlock(properties, -1);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) { _blocks.Remove(materialIndex); return; }
            var copy = new MaterialPropertyBlock();
            foreach (var kv in properties.values) copy.values[kv.Key] = kv.Value;
            _blocks[materialIndex] = copy;
        }

        public bool HasPropertyBlock() => _blocks.Count > 0;
    }

    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public class SpriteRenderer : Renderer
    {
        public Color color { get; set; } = Color.white;
    }

    public class LineRenderer : Renderer
    {
        /// <summary>
        /// colorGradient, startColor and endColor are stored apart here, so setting one leaves the
        /// others as they were. In Unity, startColor and endColor read and write the ends of
        /// colorGradient.
        /// </summary>
        public Gradient colorGradient { get; set; } = new Gradient();
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
    }

    public class TrailRenderer : Renderer
    {
        /// <summary>
        /// As with LineRenderer, these colours are separate fields here, whereas Unity ties
        /// startColor and endColor to the gradient's ends.
        /// </summary>
        public Gradient colorGradient { get; set; } = new Gradient();
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// mesh here is the shared mesh itself. In Unity the getter gives the filter its own copy
        /// of the shared mesh on first use, so edits made through it no longer reach other filters.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool isPlaying { get; private set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public void Play() => isPlaying = clip != null;
    }

    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public class ParticleSystem : Component
    {
        private MinMaxGradient _startColor = new MinMaxGradient(Color.white);
        private bool _trailsEnabled, _emissionEnabled = true;
        private MinMaxGradient _trailLifetime = new MinMaxGradient(Color.white), _trailColor = new MinMaxGradient(Color.white);

        public MainModule main => new MainModule(this);
        public TrailModule trails => new TrailModule(this);
        public EmissionModule emission => new EmissionModule(this);

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get; set; }
            public MinMaxGradient(Color color) { mode = ParticleSystemGradientMode.Color; this.color = color; }
        }

        public struct MainModule
        {
            private readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }
            public MinMaxGradient startColor { get => _ps._startColor; set => _ps._startColor = value; }
        }

        public struct TrailModule
        {
            private readonly ParticleSystem _ps;
            internal TrailModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps._trailsEnabled; set => _ps._trailsEnabled = value; }
            public MinMaxGradient colorOverLifetime { get => _ps._trailLifetime; set => _ps._trailLifetime = value; }
            public MinMaxGradient colorOverTrail { get => _ps._trailColor; set => _ps._trailColor = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps._emissionEnabled; set => _ps._emissionEnabled = value; }
        }
    }

    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static Rendering.AmbientMode ambientMode { get; set; } = Rendering.AmbientMode.Skybox;
        public static float ambientIntensity { get; set; } = 1f;
        /// <summary>The same colour as ambientSkyColor, as in Unity.</summary>
        public static Color ambientLight { get => ambientSkyColor; set => ambientSkyColor = value; }
        public static Color ambientSkyColor { get; set; } = new Color(0.21f, 0.23f, 0.26f, 1f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.11f, 0.13f, 0.13f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.05f, 0.04f, 0.03f, 1f);
        public static Color subtractiveShadowColor { get; set; } = new Color(0.42f, 0.48f, 0.63f, 1f);
        public static float haloStrength { get; set; } = 0.5f;
        public static Material skybox { get; set; }
    }
}
