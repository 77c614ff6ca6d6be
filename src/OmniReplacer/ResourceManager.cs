using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.Networking;

namespace OmniReplacer
{
    public static class ResourceManager
    {
        // ── cached resources (name -> Unity object) ──
        struct SpriteEntry { public Sprite Sprite; public Texture2D Source; }
        class TexEntry { public Texture2D Tex; public DateTime Stamp; }  // Stamp = last write time of file (UTC)
        static readonly Dictionary<string, TexEntry> _textures = new Dictionary<string, TexEntry>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, SpriteEntry> _sprites = new Dictionary<string, SpriteEntry>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, AudioClip> _audios = new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, Mesh> _meshes = new Dictionary<string, Mesh>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, AssetBundle> _meshBundles = new Dictionary<string, AssetBundle>(StringComparer.OrdinalIgnoreCase); // keep bundles alive as long as their meshes are cached
        static readonly Dictionary<string, DateTime> _audioStamps = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase); // file name -> last write
        static readonly Dictionary<string, DateTime> _meshStamps = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        // Scratch list reused by ReloadAudioClips() to hold the audio file names found on disk, so a reload
        // doesn't allocate a fresh list each time.
        static readonly List<string> _scratch = new List<string>(32);

        // Dedupe repeated "missing asset" warnings (one per kind per name, reset on reload so a late-placed file
        // gets picked up on the next reload). Without this, a typo'd texture/sound name can spam the log.
        static readonly HashSet<string> _reportedMissing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        static void WarnOnce(string kind, string name)
        {
            if (_reportedMissing.Add(kind + ":" + name))
                Plugin.Log.LogWarning(kind + " asset '" + name + "' not found (looked in '" + (kind == "tex" ? _texturesDir : kind == "mesh" || kind == "prefab" ? _meshesDir : _audioDir) + "') — rules using it are skipped.");
        }

        // ── folders (created on Init; files dropped in here are picked up automatically) ──
        static string _basePath, _texturesDir, _audioDir, _meshesDir;  // _basePath == the ColorizedInk folder in the BepInEx config folder; Textures/, Audio/, Meshes/ are subfolders under it

        /// <summary>Create the asset folders (call once at plugin load).</summary>
        public static void Init()
        {
            _basePath = Path.Combine(Paths.ConfigPath, "ColorizedInk");
            _texturesDir = Path.Combine(_basePath, "Textures");
            _audioDir = Path.Combine(_basePath, "Audio");
            _meshesDir = Path.Combine(_basePath, "Meshes");
            try { Directory.CreateDirectory(_texturesDir); Directory.CreateDirectory(_audioDir); Directory.CreateDirectory(_meshesDir); WriteReadmeOnce(); }
            catch (Exception ex) { Plugin.Log.LogError("ResourceManager: could not create asset folders: " + ex.Message); }
        }

        static void WriteReadmeOnce()
        {
            string readme = Path.Combine(_basePath, "README.txt");
            if (File.Exists(readme)) return;
            File.WriteAllText(readme,
                "ColorizedInk / Universal Replacer assets\r\n" +
                "======================================\r\n" +
                "Textures/  -> .png / .jpg referenced by rules as e.g. \"mypic.png\"\r\n" +
                "Audio/     -> .wav / .mp3 / .ogg referenced by rules as e.g. \"hit.wav\"\r\n" +
                "Meshes/    -> .obj (static) or .bundle (full Unity mesh, skinned included)\r\n" +
                "            referenced by rules as PropertyName \"mesh\", Value e.g. \"sword.obj\"\r\n" +
                "Rules live in BepInEx\\config\\ColorizedInk.json.\r\n" +
                "Hotkeys (rebindable in the json Hotkeys block):\r\n" +
                "  F6 = reload config + textures + audio\r\n" +
                "  F7 = reload textures + audio only (no config re-parse)\r\n");
        }

        // ── audio preload (coroutine, runs once at startup) ──

        internal static bool AudioPreloadDone; // flag other code can poll before resolving a sound

        /// <summary>Load every audio file into the cache. Run once via StartCoroutine(PreloadAudioClips()).</summary>
        public static IEnumerator PreloadAudioClips()
        {
            if (!Directory.Exists(_audioDir)) { AudioPreloadDone = true; yield break; }
            foreach (string file in Directory.GetFiles(_audioDir)) yield return LoadAudioFile(file);
            AudioPreloadDone = true;
        }

        // Refresh of audio only — re-scan Audio/ so a file added/changed on disk while the game is running
        // gets (re)loaded. Reloads anything new/missing or whose file changed on disk since it was cached, so an
        // unchanged file isn't re-decoded, and drops cached clips whose backing file was deleted.
        public static IEnumerator ReloadAudioClips()
        {
            if (!Directory.Exists(_audioDir)) { AudioPreloadDone = true; yield break; }
            // 1. gather which named clips to (re-)load: new/missing or changed on disk
            _scratch.Clear();
            foreach (string file in Directory.GetFiles(_audioDir))
            {
                string fileName = Path.GetFileName(file);
                _scratch.Add(fileName);
                DateTime stamp;
                try { stamp = File.GetLastWriteTimeUtc(file); } catch { stamp = DateTime.MinValue; }
                if (_audios.ContainsKey(fileName) && _audioStamps.TryGetValue(fileName, out var prev) && prev == stamp) continue;
                yield return LoadAudioFile(file);
            }
            // 2. drop cached clips whose file no longer exists on disk
            List<string> stale = null;
            foreach (string k in _audios.Keys) if (!_scratch.Contains(k)) { if (stale == null) stale = new List<string>(); stale.Add(k); }
            if (stale != null)
                foreach (string k in stale) { _audios.Remove(k); _audioStamps.Remove(k); }
            _scratch.Clear();
            AudioPreloadDone = true;
        }

        static IEnumerator LoadAudioFile(string file)
        {
            AudioType type = GetAudioType(Path.GetExtension(file));
            if (type == AudioType.UNKNOWN) yield break; // unsupported extension — skip quietly
            using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(new Uri(file).AbsoluteUri, type))
            {
                yield return req.SendWebRequest();
                if (string.IsNullOrEmpty(req.error))
                {
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                    if (clip != null)
                    {
                        string fileName = Path.GetFileName(file);
                        clip.name = fileName;                    // clip.name == the file name, e.g. footstep.wav
                        _audios[fileName] = clip;
                        try { _audioStamps[fileName] = File.GetLastWriteTimeUtc(file); } catch { }
                    }
                }
                else Plugin.Log.LogWarning("Failed to load audio '" + file + "': " + req.error);
            }
            yield return null; // wait a frame before the next file
        }
        public static AudioClip GetAudio(string name)
        {
            if (_audios.TryGetValue(name, out var c)) return c;
            if (AudioPreloadDone) WarnOnce("audio", name); // only warn once preload is done (null is normal while still preloading)
            return null;
        }

        // ── textures / sprites ──

        /// <summary>Load a texture from Textures/ by file name. Lazy + cached.</summary>
        public static Texture2D GetTexture(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (_textures.TryGetValue(name, out var entry) && entry.Tex != null) return entry.Tex;
            if (_reportedMissing.Contains("tex:" + name)) return null;
            Texture2D tex = LoadTextureFromDisk(name);
            if (tex == null) { WarnOnce("tex", name); return null; }
            _textures[name] = new TexEntry { Tex = tex, Stamp = StampOf(name) };
            return tex;
        }

        /// <summary>A full-size, centered Sprite wrapping the cached texture of the same name.</summary>
        public static Sprite GetSprite(string name)
        {
            if (_sprites.TryGetValue(name, out var cached) && cached.Sprite != null)
            {
                // only reuse it while it still wraps the currently cached texture
                if (!_textures.TryGetValue(name, out var texEntry) || texEntry.Tex == cached.Source) return cached.Sprite;
            }
            Texture2D tex = GetTexture(name);
            if (tex == null) return null;
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = name;
            _sprites[name] = new SpriteEntry { Sprite = sprite, Source = tex };
            return sprite;
        }

        // Re-read textures from disk. Entries are tagged with the file's last-write time so only files that
        // actually changed get decoded again; untouched textures keep their already-uploaded GPU object.
        internal static void RefreshChangedTextures()
        {
            // Pass 1: find whatever's gone/changed — we mutate `_textures` afterwards and can't do that inside a
            // foreach over it.
            List<string> changed = null;
            List<string> removed = null;
            foreach (var kv in _textures)
            {
                DateTime stamp;
                try { stamp = File.GetLastWriteTimeUtc(Path.Combine(_texturesDir, kv.Key)); }
                catch { (removed ?? (removed = new List<string>())).Add(kv.Key); continue; }
                if (stamp != kv.Value.Stamp) (changed ?? (changed = new List<string>())).Add(kv.Key);
            }
            if (removed != null) foreach (string k in removed) _textures.Remove(k);
            if (changed != null)
                foreach (string k in changed)
                {
                    Texture2D tex = LoadTextureFromDisk(k);
                    if (tex != null) _textures[k] = new TexEntry { Tex = tex, Stamp = StampOf(k) };
                    else _textures.Remove(k);
                }

            // Meshes: same per-file timestamp logic; a changed or unreadable mesh is dropped from the cache (and its
            // bundle unloaded) so the next GetMesh(k) reloads it fresh and re-stamps it.
            List<string> changedMeshes = null;
            foreach (string k in _meshes.Keys)
            {
                DateTime stamp;
                try { stamp = File.GetLastWriteTimeUtc(Path.Combine(_meshesDir, k)); }
                catch { (changedMeshes ?? (changedMeshes = new List<string>())).Add(k); continue; }
                if (!_meshStamps.TryGetValue(k, out var prev) || prev != stamp) (changedMeshes ?? (changedMeshes = new List<string>())).Add(k);
            }
            if (changedMeshes != null)
                foreach (string k in changedMeshes)
                {
                    _meshes.Remove(k); _meshStamps.Remove(k);
                    if (_meshBundles.TryGetValue(k, out var oldBundle)) { try { oldBundle.Unload(true); } catch { } _meshBundles.Remove(k); }
                }

            _reportedMissing.Clear(); // a previously-missing asset gets another chance after a reload (file may have since been added)
        }
        // Drop cached sprites that no longer wrap the currently cached texture of the same name, and forget
        // which assets were reported missing.
        public static void ClearCaches()
        {
            List<string> stale = null;
            foreach (var kv in _sprites)
            {
                if (!_textures.TryGetValue(kv.Key, out var texEntry) || texEntry.Tex != kv.Value.Source) (stale ?? (stale = new List<string>())).Add(kv.Key);
            }
            if (stale != null) foreach (string k in stale) _sprites.Remove(k);
            _reportedMissing.Clear();
        }

        static Texture2D LoadTextureFromDisk(string name)
        {
            string path = Path.Combine(_texturesDir, name);
            if (!File.Exists(path)) return null; // miss — not cached, so a later-created file is picked up after a reload
            try
            {
                Texture2D tex = new Texture2D(2, 2);
                if (tex.LoadImage(File.ReadAllBytes(path))) { tex.name = name; return tex; }
                UnityEngine.Object.Destroy(tex); return null;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Failed to load texture '" + name + "': " + ex.Message); return null; }
        }

        static DateTime StampOf(string name)
        {
            try { return File.GetLastWriteTimeUtc(Path.Combine(_texturesDir, name)); }
            catch { return DateTime.MinValue; }
        }

        static AudioType GetAudioType(string ext)
        {
            switch (ext.ToLowerInvariant())
            {
                case ".wav": return AudioType.WAV;
                case ".ogg": return AudioType.OGGVORBIS;
                case ".mp3": return AudioType.MPEG;
                default: return AudioType.UNKNOWN;
            }
        }

        // ── meshes (OBJ files + Unity asset bundles) — swap the game's own 3D geometry ──

        /// <summary>Load a mesh from the Meshes/ subfolder by file name, e.g.
        /// "sword.obj" or "axe.bundle". Lazy + cached. Two formats:
        ///
        /// ── .obj (static mesh) ──
        ///   Wavefront: lines starting with v / vt / vn / f. f supports
        ///   triangles and quads (fan-triangulated).
        ///
        /// ── .bundle / .ab (Unity asset bundle) ──
        ///   The first Mesh asset in the bundle is used; the bundle stays loaded
        ///   while the mesh is cached.</summary>
        public static Mesh GetMesh(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (_meshes.TryGetValue(name, out var m) && m != null) return m;
            if (_reportedMissing.Contains("mesh:" + name)) return null;
            Mesh loaded = LoadMeshFromDisk(name);
            if (loaded == null) { WarnOnce("mesh", name); return null; }
            _meshes[name] = loaded;
            try { _meshStamps[name] = File.GetLastWriteTimeUtc(Path.Combine(_meshesDir, name)); } catch { }
            return loaded;
        }

        static Mesh LoadMeshFromDisk(string name)
        {
            string path = Path.Combine(_meshesDir, name);
            if (!File.Exists(path)) return null;
            string ext = Path.GetExtension(name).ToLowerInvariant();
            try
            {
                if (ext == ".obj") return ParseObj(path, name);
                if (ext == ".bundle" || ext == ".ab")
                {
                    AssetBundle bundle = AssetBundle.LoadFromFile(path);
                    if (bundle == null) { Plugin.Log.LogWarning("Failed to load bundle '" + name + "'"); return null; }
                    _meshBundles[name] = bundle; // keep the bundle referenced so its meshes stay valid while cached
                    Mesh mesh = bundle.LoadAllAssets<Mesh>().Length > 0 ? bundle.LoadAllAssets<Mesh>()[0] : null;
                    // a bundle with no mesh is not cached, so it is unloaded here rather than by a refresh
                    if (mesh == null) { Plugin.Log.LogWarning("Bundle '" + name + "' contains no Mesh asset."); bundle.Unload(true); _meshBundles.Remove(name); }
                    else mesh.name = name;
                    return mesh;
                }
                Plugin.Log.LogWarning("Unsupported mesh file '" + name + "' — use .obj or .bundle.");
                return null;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Failed to load mesh '" + name + "': " + ex.Message); return null; }
        }

        // ── prefabs (GameObject assets of the same .bundle files in Meshes/) ──

        /// <summary>The GameObject asset named <paramref name="asset"/> in the bundle file
        /// <paramref name="bundle"/> in Meshes/. The bundle is loaded once and stays loaded while
        /// cached (the same cache GetMesh keeps its bundles in); a missing bundle or asset is warned
        /// once and gives null.</summary>
        public static GameObject LoadPrefabFromBundle(string bundle, string asset)
        {
            if (string.IsNullOrEmpty(bundle) || string.IsNullOrEmpty(asset)) return null;
            string key = bundle + "/" + asset;
            if (_reportedMissing.Contains("prefab:" + key)) return null;
            try
            {
                if (!_meshBundles.TryGetValue(bundle, out var ab) || ab == null)
                {
                    string path = Path.Combine(_meshesDir, bundle);
                    ab = File.Exists(path) ? AssetBundle.LoadFromFile(path) : null;
                    if (ab != null) _meshBundles[bundle] = ab;
                }
                GameObject prefab = ab != null ? ab.LoadAsset<GameObject>(asset) : null;
                if (prefab == null) WarnOnce("prefab", key);
                return prefab;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Failed to load prefab '" + key + "': " + ex.Message); return null; }
        }

        // Wavefront OBJ parser. Handles v / vt / vn / f (tri + quad, fan-
        // triangulated), negative indices (OBJ-relative), and v/vt/vn corner
        // specs. Vertices are duplicated per unique (pos,uv,normal) corner so
        // UVs and normals survive (GPU needs a matched set). No materials/groups.
        static Mesh ParseObj(string path, string name)
        {
            var verts = new List<Vector3>();
            var texs = new List<Vector2>();
            var norms = new List<Vector3>();
            var tris = new List<int>();
            bool hasUV = false, hasN = false;
            var remap = new Dictionary<string, int>();
            var outV = new List<Vector3>();
            var outUV = new List<Vector2>();
            var outN = new List<Vector3>();
            foreach (string raw in File.ReadLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                string[] p = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 0) continue;
                switch (p[0])
                {
                    default: continue;
                    case "v": if (p.Length >= 4) verts.Add(new Vector3(F(p[1]), F(p[2]), F(p[3]))); continue;
                    case "vt": if (p.Length >= 3) { texs.Add(new Vector2(F(p[1]), F(p[2]))); hasUV = true; } continue;
                    case "vn": if (p.Length >= 4) { norms.Add(new Vector3(F(p[1]), F(p[2]), F(p[3]))); hasN = true; } continue;
                    case "f":
                        var face = new List<int>(p.Length - 1);
                        for (int i = 1; i < p.Length; i++)
                        {
                            int idx = MapCorner(p[i], verts, texs, norms, remap, outV, outUV, outN);
                            if (idx >= 0) face.Add(idx);
                        }
                        for (int i = 2; i < face.Count; i++) // fan-triangulate
                        {
                            tris.Add(face[0]); tris.Add(face[i - 1]); tris.Add(face[i]);
                        }
                        continue;
                }
            }
            if (outV.Count == 0 || tris.Count == 0) return null;
            var mesh = new Mesh { name = name };
            if (outV.Count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32; // 16-bit indices reach 65535 corners at most
            mesh.vertices = outV.ToArray();
            mesh.triangles = tris.ToArray();
            if (hasUV && outUV.Count == outV.Count) mesh.uv = outUV.ToArray();
            if (hasN && outN.Count == outV.Count) mesh.normals = outN.ToArray(); else mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        static int MapCorner(string spec, List<Vector3> verts, List<Vector2> uvs, List<Vector3> norms,
            Dictionary<string, int> remap, List<Vector3> outV, List<Vector2> outUV, List<Vector3> outN)
        {
            string[] ids = spec.Split('/');
            int vi = ObjIdx(ids.Length > 0 ? ids[0] : null, verts.Count);
            int ti = ids.Length > 1 ? ObjIdx(ids[1], uvs.Count) : -1;
            int ni = ids.Length > 2 ? ObjIdx(ids[2], norms.Count) : -1;
            if (vi < 0) return -1;
            // keyed by the resolved indices: a negative (relative) spec names another vertex once more are read
            string key = vi + "/" + ti + "/" + ni;
            if (remap.TryGetValue(key, out int existing)) return existing;
            outV.Add(verts[vi]);
            outUV.Add(ti >= 0 ? uvs[ti] : Vector2.zero);
            outN.Add(ni >= 0 ? norms[ni] : Vector3.zero);
            existing = outV.Count - 1;
            remap[key] = existing;
            return existing;
        }

        static int ObjIdx(string s, int count)
        {
            if (string.IsNullOrEmpty(s)) return -1;
            if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) return -1;
            if (i < 0) i = count + i + 1; // negative = relative to end
            return (i >= 1 && i <= count) ? i - 1 : -1; // 1-based -> 0-based
        }

        static float F(string s) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : 0f;
    }
}
