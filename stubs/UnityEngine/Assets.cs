/*
 * Stand-in for the Unity engine's assets: textures (LoadImage reads the size from a PNG or JPEG
 * header and refuses other bytes), sprites, audio clips, meshes, shaders with their named
 * properties, materials, property blocks, and asset bundles. An asset bundle here is a plain text
 * file, one asset a line as "<Type> <name>" with Type Mesh, Material or GameObject ('#' starts a
 * comment); LoadFromFile makes blank assets of those types from it and gives null for any other file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public static class ImageConversion
    {
        /// <summary>Takes the image size from a PNG or JPEG header; other data leaves the texture as it
        /// was and returns false.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (data == null || data.Length < 24) return false;
            if (data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G' && data[12] == 'I' && data[13] == 'H')
            {
                tex.width = BigEndian(data, 16, 4);
                tex.height = BigEndian(data, 20, 4);
                return true;
            }
            if (data[0] != 0xFF || data[1] != 0xD8) return false;
            for (int i = 2; i + 9 < data.Length;)
            {
                if (data[i] != 0xFF) return false;
                byte marker = data[i + 1];
                bool startOfFrame = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                if (startOfFrame)
                {
                    tex.height = BigEndian(data, i + 5, 2);
                    tex.width = BigEndian(data, i + 7, 2);
                    return true;
                }
                i += 2 + BigEndian(data, i + 2, 2);
            }
            return false;
        }

        private static int BigEndian(byte[] d, int at, int count)
        {
            int v = 0;
            for (int k = 0; k < count; k++) v = (v << 8) | d[at + k];
            return v;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    public class AudioClip : Object
    {
        internal AudioClip() { }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public UnityEngine.Rendering.IndexFormat indexFormat { get; set; }

        /// <summary>Per-vertex normals from the faces that share each vertex.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                var face = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
                n[a] += face; n[b] += face; n[c] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }

        /// <summary>This stand-in keeps no bounds.</summary>
        public void RecalculateBounds() { }
    }

    public class Shader : Object
    {
        internal string[] properties = new string[0];

        private static readonly Dictionary<string, string[]> Known = new Dictionary<string, string[]>
        {
            ["Standard"] = new[] { "_Color", "_MainTex", "_EmissionColor", "_Glossiness", "_Metallic" },
            ["Sprites/Default"] = new[] { "_Color", "_MainTex" },
            ["Particles/Standard Unlit"] = new[] { "_Color", "_MainTex", "_EmissionColor" },
            ["Legacy Shaders/Particles/Additive"] = new[] { "_TintColor", "_MainTex" },
            ["Skybox/Panoramic"] = new[] { "_Tint", "_Exposure", "_Rotation", "_MainTex", "_Mapping", "_ImageType", "_MirrorOnBack", "_Layout" },
        };

        /// <summary>The shaders this stand-in knows, by name; null for any other.</summary>
        public static Shader Find(string name)
            => Known.TryGetValue(name, out var props) ? new Shader { name = name, properties = props } : null;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public Shader shader { get; private set; }

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; name = source.name; foreach (var kv in source._values) _values[kv.Key] = kv.Value; }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public bool HasProperty(string name) => shader != null && Array.IndexOf(shader.properties, name) >= 0;
        public void SetColor(string name, Color value) => _values[name] = value;
        public void SetFloat(string name, float value) => _values[name] = value;
        public void SetTexture(string name, Texture value) => _values[name] = value;
        /// <summary>
        /// An unset colour reads back as white for "_Color" and as Color.clear for any other name,
        /// and GetFloat gives 0 for an unset float, whatever the shader. In Unity a material starts
        /// with its shader's default value for each property.
        /// </summary>
        public Color GetColor(string name) => _values.TryGetValue(name, out var v) && v is Color c ? c : name == "_Color" ? Color.white : Color.clear;
        public float GetFloat(string name) => _values.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public Texture GetTexture(string name) => _values.TryGetValue(name, out var v) ? v as Texture : null;
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public bool isEmpty => values.Count == 0;
        public void Clear() => values.Clear();
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public Color GetColor(string name) => values.TryGetValue(name, out var v) && v is Color c ? c : Color.clear;
        public float GetFloat(string name) => values.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public Texture GetTexture(string name) => values.TryGetValue(name, out var v) ? v as Texture : null;
        /// <summary>
        /// Unity's MaterialPropertyBlock has no way to list its properties. This stub adds names,
        /// and Dump reads it.
        /// </summary>
        public IEnumerable<string> names => values.Keys;
    }

    public class AssetBundle : Object
    {
        private readonly List<Object> _assets = new List<Object>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                int sp = line.IndexOf(' ');
                string type = sp > 0 ? line.Substring(0, sp) : line;
                string assetName = sp > 0 ? line.Substring(sp + 1).Trim() : "";
                if (assetName.Length == 0) return null;
                switch (type)
                {
                    case "Mesh": bundle._assets.Add(new Mesh { name = assetName }); break;
                    // Bundle materials get no shader here, so HasProperty is false for every name.
                    // A Unity material always has a shader.
                    case "Material": bundle._assets.Add(new Material((Shader)null) { name = assetName }); break;
                    case "GameObject": bundle._assets.Add(new GameObject(assetName, (SceneManagement.SceneData)null)); break;
                    default: return null;
                }
            }
            return bundle._assets.Count > 0 ? bundle : null;
        }

        public T[] LoadAllAssets<T>() where T : Object => destroyed ? new T[0] : _assets.OfType<T>().ToArray();
        public T LoadAsset<T>(string name) where T : Object => destroyed ? null : _assets.OfType<T>().FirstOrDefault(a => a.name == name);

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (var a in _assets) a.destroyed = true;
            destroyed = true;
        }
    }
}
