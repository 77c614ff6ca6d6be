/*
 * Checks the resource manager against asset files written into a fresh game folder. It covers OBJ
 * meshes that are parsed and then cached by name, texture misses that are remembered until a
 * refresh, and bundles listed as text that give a mesh or a named prefab.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static OmniReplacer.Tests.TestGame;

namespace OmniReplacer.Tests
{
    public class ResourceManagerTests
    {
        [Fact]
        public void Obj_ReadsQuadsNegativeIndexesAndCornerSpecs()
        {
            using var game = new TestGame().Start();
            // The first two faces use negative indexes, which resolve to vertices 1-3 and 4-6. The
            // quad uses v/vt/vn corners on vertices 1, 2, 5 and 4.
            File.WriteAllText(Asset("Meshes", "rm.obj"), string.Join("\n",
                "# two faces written with relative indexes, then a quad with v/vt/vn corners",
                "v 0 0 0", "v 1 0 0", "v 0 1 0", "f -3 -2 -1",
                "v 0 0 1", "v 1 0 1", "v 0 1 1", "f -3 -2 -1",
                "vt 0 0", "vt 1 0", "vt 1 1", "vt 0 1", "vn 0 0 1",
                "f 1/1/1 2/2/1 5/3/1 4/4/1"));
            var mesh = ResourceManager.GetMesh("rm.obj");
            // Each face corner becomes its own vertex, so the triangles run 0-5. The quad's
            // corners 6-9 split into 6,7,8 and 6,8,9.
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 6, 8, 9 }, mesh.triangles);
            // Corner 5 is the second triangle's last vertex, (0,1,1). Corner 8 is the quad's third
            // corner, vertex 5.
            Assert.Equal(new Vector3(0, 1, 1), mesh.vertices[5]);
            Assert.Equal(new Vector3(1, 0, 1), mesh.vertices[8]);
            Assert.Equal(new Vector3(0, 0, 1), mesh.normals[9]);
            // All ten corners get a UV entry, including the corners of the two faces written
            // without vt.
            Assert.Equal(10, mesh.uv.Length);
            // A second lookup by the same name returns the same mesh.
            Assert.Same(mesh, ResourceManager.GetMesh("rm.obj"));

            File.WriteAllText(Asset("Meshes", "bare.obj"), "v 0 0 0\nv 1 0 0\nv 0 1 0\nf 1 2 3\n");
            var bare = ResourceManager.GetMesh("bare.obj");
            // With no vn lines the normal comes from the face: (1,0,0) crossed with (0,1,0) gives
            // (0,0,1).
            Assert.Equal(new Vector3(0, 0, 1), bare.normals[0]);
            Assert.Empty(bare.uv);
            Assert.Equal(UnityEngine.Rendering.IndexFormat.UInt16, bare.indexFormat);

            // Past 65535 corners the mesh needs 32-bit indices.
            var big = new System.Text.StringBuilder();
            for (int i = 0; i < 65538; i++) big.Append("v ").Append(i).Append(" 0 0\n");
            // Faces start at 1, 4, ... 65536, so 21846 triangles give 65538 corners.
            for (int i = 1; i <= 65538; i += 3) big.Append("f ").Append(i).Append(' ').Append(i + 1).Append(' ').Append(i + 2).Append('\n');
            File.WriteAllText(Asset("Meshes", "big.obj"), big.ToString());
            var large = ResourceManager.GetMesh("big.obj");
            Assert.Equal(65538, large.vertices.Length);
            Assert.Equal(UnityEngine.Rendering.IndexFormat.UInt32, large.indexFormat);
        }

        [Fact]
        public void MissingAssets_WarnOnceUntilTheNextRefresh()
        {
            using var game = new TestGame().Start();
            int Warnings() => game.Log.Split('\n').Count(l => l.Contains("tex asset 'rm-late.png' not found"));
            Assert.Null(ResourceManager.GetTexture("rm-late.png"));
            Assert.Null(ResourceManager.GetTexture("rm-late.png"));
            // The second miss adds no warning.
            Assert.Equal(1, Warnings());

            File.WriteAllBytes(Asset("Textures", "rm-late.png"), Png(3, 3));
            // The file now exists, but the remembered miss holds until a refresh.
            Assert.Null(ResourceManager.GetTexture("rm-late.png"));
            ResourceManager.RefreshChangedTextures();
            Assert.Equal(3, ResourceManager.GetTexture("rm-late.png").width);

            File.Delete(Asset("Textures", "rm-late.png"));
            ResourceManager.RefreshChangedTextures();
            Assert.Null(ResourceManager.GetTexture("rm-late.png"));
            // After a refresh, a miss warns again.
            Assert.Equal(2, Warnings());

            File.WriteAllText(Asset("Textures", "rm-text.png"), "not an image at all");
            // A .png whose content is not an image also gives null.
            Assert.Null(ResourceManager.GetTexture("rm-text.png"));
        }

        [Fact]
        public void Bundles_GiveTheirFirstMeshAndTheNamedPrefab()
        {
            using var game = new TestGame().Start();
            File.WriteAllText(Asset("Meshes", "rm.bundle"), "Material Steel\nMesh Hull\nMesh Mast\nGameObject Ship\nGameObject Boat\n");
            // The mesh comes back named after the bundle file, not after its first Mesh entry,
            // Hull.
            Assert.Equal("rm.bundle", ResourceManager.GetMesh("rm.bundle").name);
            Assert.Equal("Boat", ResourceManager.LoadPrefabFromBundle("rm.bundle", "Boat").name);
            // Steel is listed as a Material, so it is not found as a prefab, and the bundle/name
            // pair is logged.
            Assert.Null(ResourceManager.LoadPrefabFromBundle("rm.bundle", "Steel"));
            Assert.Contains("prefab asset 'rm.bundle/Steel' not found", game.Log);
        }
    }
}
