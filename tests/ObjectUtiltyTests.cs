/*
 * Unit tests on the ObjectUtilty mesh helpers and on Easings; each builds a small mesh or input by
 * hand and checks the result directly.
 */
using System;
using System.IO;
using System.Linq;
using OpenBveApi.Colors;
using OpenBveApi.Objects;
using OpenBveApi.Textures;
using Xunit;

namespace HmmoConverter.Tests {
    public class ObjectUtiltyTests {
        /// <summary>
        /// Every face gets material 1, so tests can see that the material survives processing.
        /// </summary>
        private static MeshFace Face(bool twoSided, params int[] corners) {
            return new MeshFace(corners.Select(i => new MeshFaceVertex(i)).ToArray(), 1, twoSided);
        }

        private static string TexturePath(Texture texture) {
            return ((PathOrigin)texture.Origin).Path;
        }

        [Fact]
        public void TriangulateFansKeepsBothSidesAndDropsLines() {
            // The five-corner face fans out from corner 0 into three triangles. The two-sided
            // triangle gains a reversed copy, 7 6 5, and the two-corner face is dropped.
            MeshFace[] triangles = ObjectUtilty.Triangulate(new[] { Face(false, 0, 1, 2, 3, 4), Face(true, 5, 6, 7), Face(false, 8, 9) });

            Assert.Equal(new[] { "0 1 2", "0 2 3", "0 3 4", "5 6 7", "7 6 5" }, triangles.Select(f => string.Join(" ", f.Vertices.Select(v => v.Index))));
            Assert.All(triangles, f => Assert.Equal(1, f.Material));
        }

        [Fact]
        public void OptimizeMaterialPointsFacesAtTheFirstEqualMaterial() {
            // The textures below are built with this shared static host, so it must be set first.
            UniformReader.CurrentHost = new ConverterHostInterface();
            Func<string, MeshMaterial> material = file => new MeshMaterial { Color = new Color32(1, 2, 3, 4), DaytimeTexture = new Texture(file, null, UniformReader.CurrentHost) };
            // Materials 0 and 2 match in colour and texture, so the face using 2 moves to 0. The
            // face using 1 keeps it, because b.png differs.
            Mesh mesh = new Mesh {
                Materials = new[] { material("a.png"), material("b.png"), material("a.png") },
                Faces = new[] { new MeshFace(new MeshFaceVertex[0], 2, false), new MeshFace(new MeshFaceVertex[0], 1, false) }
            };
            ObjectUtilty.OptimizeMaterial(ref mesh);

            Assert.Equal(new[] { 0, 1 }, mesh.Faces.Select(f => (int)f.Material));
        }

        [Fact]
        public void HackExtensionFindsTheTextureUnderAnotherExtension() {
            UniformReader.CurrentHost = new ConverterHostInterface();
            string folder = Files.NewFolder();
            File.WriteAllText(Path.Combine(folder, "wall.png"), "");
            // wall.bmp is absent but wall.png exists, so that path switches to the .png. gone.bmp
            // exists under no extension and stays as given.
            string missing = Path.Combine(folder, "wall.bmp"), lost = Path.Combine(folder, "gone.bmp");
            Mesh mesh = new Mesh { Materials = new[] { new MeshMaterial {
                DaytimeTexture = new Texture(missing, null, UniformReader.CurrentHost),
                NighttimeTexture = new Texture(lost, null, UniformReader.CurrentHost)
            } } };
            ObjectUtilty.HackExtension(ref mesh);

            Assert.Equal(Path.Combine(folder, "wall.png"), TexturePath(mesh.Materials[0].DaytimeTexture));
            Assert.Equal(lost, TexturePath(mesh.Materials[0].NighttimeTexture));
        }

        [Fact]
        public void EveryEasingRunsFromZeroToOne() {
            foreach (Easings.Functions f in Enum.GetValues(typeof(Easings.Functions))) {
                Assert.Equal(0, Easings.Interpolate(0, f), 9);
                Assert.Equal(1, Easings.Interpolate(1, f), 9);
            }
            // QuadraticEaseOut at 0.5 is 1 - (1 - 0.5)² = 0.75, and the in-out curve passes
            // through 0.5 at its midpoint.
            Assert.Equal(0.5, Easings.Interpolate(0.5, Easings.Functions.QuadraticEaseInOut), 9);
            Assert.Equal(0.75, Easings.Interpolate(0.5, Easings.Functions.QuadraticEaseOut), 9);
        }
    }
}
