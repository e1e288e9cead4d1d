/*
 * Parser tests that write a few lines to a file in a fresh folder and load it with WavefrontParser
 * for .obj names or CsvB3dParser otherwise. Each then checks the mesh's vertices and faces. The
 * compatibility hacks are static settings on CsvB3dParser, so each test that sets them turns them
 * back off in a finally block, leaving later loads unaffected.
 */
using System.Linq;
using System.Text;
using OpenBveApi.Objects;
using Xunit;

namespace HmmoConverter.Tests {
    public class ParserTests {
        private static Mesh Load(string name, params string[] lines) {
            UniformReader.CurrentHost = new ConverterHostInterface();
            string file = Files.Write(Files.NewFolder(), name, lines);
            bool loaded = name.EndsWith(".obj") ? WavefrontParser.LoadObject(file, Encoding.UTF8, out UnifiedObject obj) : CsvB3dParser.LoadObject(file, Encoding.UTF8, out obj);
            Assert.True(loaded);
            return ((StaticObject)obj).Mesh;
        }

        private static double[] Xs(Mesh mesh) {
            return mesh.Vertices.Select(v => v.Coordinates.X).ToArray();
        }

        [Fact]
        public void TransformsReachTheCurrentBuilderOrWithAllEveryVertex() {
            // The first vertex comes before CreateMeshBuilder, so Translate moves only the second
            // (1 to 3). ScaleAll reaches both: 1 × 10 = 10 and 3 × 10 = 30.
            Mesh mesh = Load("t.csv", "AddVertex, 1, 0, 0", "CreateMeshBuilder", "AddVertex, 1, 0, 0", "Translate, 2, 0, 0", "ScaleAll, 10, 1, 1");

            Assert.Equal(new double[] { 10, 30 }, Xs(mesh));
        }

        [Fact]
        public void MirroringAnOddNumberOfAxesReversesWinding() {
            // Three vertices and one triangle. Mirroring x turns 1, 2, 2 into -1, -2, -2 and
            // reverses the face to 2 1 0, while mirroring x and y flips it twice and keeps 0 1 2.
            string[] quad = { "AddVertex, 1, 0, 0", "AddVertex, 2, 0, 0", "AddVertex, 2, 1, 0", "AddFace, 0, 1, 2" };
            Mesh once = Load("m.csv", quad.Concat(new[] { "Mirror, 1, 0, 0" }).ToArray());
            Mesh twice = Load("m.csv", quad.Concat(new[] { "Mirror, 1, 1, 0" }).ToArray());

            Assert.Equal(new double[] { -1, -2, -2 }, Xs(once));
            Assert.Equal(new[] { 2, 1, 0 }, once.Faces[0].Vertices.Select(v => (int)v.Index));
            Assert.Equal(new[] { 0, 1, 2 }, twice.Faces[0].Vertices.Select(v => (int)v.Index));
        }

        [Fact]
        public void NegativeCylinderRadiusDropsItsCapUnlessTheHackIsOn() {
            try {
                CsvB3dParser.SetCompatibilityHacks(false, false);
                // Eight sides give eight side faces. The negative radius drops one cap, leaving 9
                // faces whose last is an eight-corner cap, while the hack keeps both caps for 10.
                // Every vertex stays at x² + z² = 1.
                Mesh open = Load("c.csv", "Cylinder, 8, -1, 1, 2");
                CsvB3dParser.SetCompatibilityHacks(false, true);
                Mesh capped = Load("c.csv", "Cylinder, 8, -1, 1, 2");

                Assert.Equal(9, open.Faces.Length);
                Assert.Equal(8, open.Faces.Last().Vertices.Length);
                Assert.Equal(10, capped.Faces.Length);
                Assert.All(capped.Vertices, v => Assert.Equal(1, v.Coordinates.X * v.Coordinates.X + v.Coordinates.Z * v.Coordinates.Z, 9));
            } finally {
                CsvB3dParser.SetCompatibilityHacks(false, false);
            }
        }

        [Fact]
        public void LegacyNumbersKeepTheLeadingNumber() {
            try {
                CsvB3dParser.SetCompatibilityHacks(false, false);
                // In strict mode, 1.5m and x are not numbers, so the first AddVertex is skipped.
                // Legacy mode keeps the leading 1.5 and reads x, which has no leading number, as
                // 0.
                Mesh strict = Load("l.csv", "AddVertex, 1.5m, x, 2", "AddVertex, 1, 1, 1");
                CsvB3dParser.SetCompatibilityHacks(true, false);
                Mesh legacy = Load("l.csv", "AddVertex, 1.5m, x, 2", "AddVertex, 1, 1, 1");

                Assert.Single(strict.Vertices);
                Assert.Equal(new double[] { 1.5, 0, 2 }, new[] { legacy.Vertices[0].Coordinates.X, legacy.Vertices[0].Coordinates.Y, legacy.Vertices[0].Coordinates.Z });
            } finally {
                CsvB3dParser.SetCompatibilityHacks(false, false);
            }
        }

        [Fact]
        public void ObjCornersInEveryFormAndNegativeIndices() {
            // Corners appear as v, v/vt, v/vt/vn and v//vn, and negative indices count back from
            // the end: with three vertices, -2 is the second and -1 the third. Both faces pair the
            // same vertices with the same texture coordinates, so they share one set of three
            // vertices.
            Mesh mesh = Load("f.obj", "v 0 0 0", "v 1 0 0", "v 1 1 0", "vt 0 0", "vt 1 1",
                "f 1 2/1 3/2/1", "f 1//1 -2/-2 -1/-1/-1");

            Assert.Equal(new[] { 0, 1, 2 }, mesh.Faces[0].Vertices.Select(v => (int)v.Index));
            Assert.Equal(new[] { 0, 1, 2 }, mesh.Faces[1].Vertices.Select(v => (int)v.Index));
            Assert.Equal(new double[] { 0, 1, 1 }, Xs(mesh));
            // Texture y is flipped as 1 - v: vt 0 0 gives 1 and vt 1 1 gives 0, while the first
            // vertex, given no vt, has 0.
            Assert.Equal(new double[] { 0, 1, 0 }, mesh.Vertices.Select(v => v.TextureCoordinates.Y));
        }
    }
}
