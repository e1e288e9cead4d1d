/*
 * End-to-end tests that write model files into a fresh temporary folder and run the program's
 * entry point on them through Files.Main. They check both what the run printed and the written
 * .hmmo, which Files.ReadBack turns back into CSV text. QuadAndCubeCsv and QuadAndCubeB3d state
 * one two-builder model in the two syntaxes, so the same expectations serve both. Failing or
 * refused inputs are mixed with good ones to show that the run reports them and still converts the
 * rest.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace HmmoConverter.Tests {
    public class JobTests {
        /// <summary>
        /// A quad with texture coordinates on vertex 2, a texture and a colour, then a second
        /// builder whose cube Translate lifts by 2 on y and which gets an emissive colour; the cube
        /// corner (0.5, 0.5, -0.5) therefore reads back as 0.5, 2.5, -0.5.
        /// </summary>
        private static readonly string[] QuadAndCubeCsv = {
            "CreateMeshBuilder",
            "AddVertex, 0, 0, 0", "AddVertex, 1, 0, 0", "AddVertex, 1, 1, 0", "AddVertex, 0, 1, 0",
            "AddFace, 0, 1, 2, 3",
            "SetTextureCoordinates, 2, 1, 0.5",
            "LoadTexture, tex/wall.png",
            "SetColor, 200, 100, 50",
            "CreateMeshBuilder ; second",
            "Cube, 0.5, 0.5, 0.5",
            "Translate, 0, 2, 0",
            "SetEmissiveColor, 255, 128, 0"
        };

        /// <summary>
        /// The same model, command for command, in B3D syntax; converting both must give
        /// byte-identical .hmmo files.
        /// </summary>
        private static readonly string[] QuadAndCubeB3d = {
            "[MeshBuilder]",
            "Vertex 0, 0, 0", "Vertex 1, 0, 0", "Vertex 1, 1, 0", "Vertex 0, 1, 0",
            "Face 0, 1, 2, 3",
            "Coordinates 2, 1, 0.5",
            "Load tex/wall.png",
            "Color 200, 100, 50",
            "[MeshBuilder] ; second",
            "Cube 0.5, 0.5, 0.5",
            "Translate 0, 2, 0",
            "EmissiveColor 255, 128, 0"
        };

        [Fact]
        public void CsvConvertsAndOtherFormatsAreRefused() {
            string folder = Files.NewFolder();
            // Empty files are enough, because the texture and its _LM sibling only need to exist;
            // the read-back is expected to name the sibling in a comment line.
            File.WriteAllText(Path.Combine(folder, "tex", "wall.png"), "");
            File.WriteAllText(Path.Combine(folder, "tex", "wall_LM.png"), "");
            string csv = Files.Write(folder, "a.csv", QuadAndCubeCsv.Concat(new[] { "Bogus, 1" }).ToArray());
            // A CSV and a .txt go into one run. The .txt is refused as unsupported, yet the run
            // still reports finishing all models, and the CSV converts despite its bad line.
            string printed = Files.Main(csv, Files.Write(folder, "b.txt", "text"));

            Assert.Contains("Unknown command Bogus at line 14", printed);
            Assert.Contains("Unsupported Format.", printed);
            Assert.Contains("Conversion has been finished for all models.", printed);
            string back = Files.ReadBack(csv + ".hmmo");
            Assert.Contains("AddVertex, 0.5, 2.5, -0.5", back);
            Assert.Contains("SetTextureCoordinates, 2, 1, 0.5", back);
            // The quad's four-corner face comes back as three-corner faces.
            Assert.Contains("AddFace, 0, 1, 2", back);
            Assert.Contains("LoadTexture, tex/wall.png", back);
            Assert.Contains("; tex/wall_LM.png", back);
            // The three-value colour reads back with an alpha of 255.
            Assert.Contains("SetColor, 200, 100, 50, 255", back);
            Assert.False(File.Exists(Path.Combine(folder, "b.txt.hmmo")));
        }

        [Fact]
        public void B3dGivesTheSameModelAsCsv() {
            string folder = Files.NewFolder();
            string csv = Files.Write(folder, "a.csv", QuadAndCubeCsv);
            string b3d = Files.Write(folder, "a.b3d", QuadAndCubeB3d);
            Files.Main(csv, b3d);

            // The size check keeps this from passing when both outputs are empty or nearly so.
            Assert.Equal(File.ReadAllBytes(csv + ".hmmo"), File.ReadAllBytes(b3d + ".hmmo"));
            Assert.True(new FileInfo(b3d + ".hmmo").Length > 300);
        }

        [Fact]
        public void ObjConvertsWithItsMaterials() {
            string folder = Files.NewFolder();
            // Kd and d scale 0 to 1 into bytes: red's d 0.5 gives alpha 128, and wall's Kd 0.5
            // gives 128 per channel.
            Files.Write(folder, "box.mtl", "newmtl red", "Kd 1 0 0", "d 0.5", "newmtl wall", "Kd 0.5 0.5 0.5", "map_Kd tex/wall.png");
            // The 13th line written here, f 1 2 9, names a ninth vertex when only four exist, so
            // it is reported. The last face uses negative indices, with -4 being the first of four
            // vertices. The vt 0 0.25 reads back as 0.75, flipped as 1 - 0.25.
            string obj = Files.Write(folder, "box.obj",
                "mtllib box.mtl", "o Box", "v 0 0 0", "v 1 0 0", "v 1 1 0", "v 0 1 0", "vt 0 0.25", "vt 1 0", "vn 0 0 1",
                "usemtl red", "f 1/1/1 2/2/1 3//1 4//1", "usemtl wall", "f 1 2 9", "f -4/-2 -3/-1 -2/-1");
            string printed = Files.Main(obj);
            string back = Files.ReadBack(obj + ".hmmo");

            Assert.Contains("Face names a missing vertex or has fewer than 3 at line 13", printed);
            Assert.Contains("SetColor, 255, 0, 0, 128", back);
            Assert.Contains("LoadTexture, tex/wall.png", back);
            Assert.Contains("SetColor, 128, 128, 128, 255", back);
            Assert.Contains("SetTextureCoordinates, 0, 0, 0.75", back);
            Assert.Contains("AddFace, 0, 2, 3", back);
        }

        [Fact]
        public void ConfPlacesNamesAndAnimatesItsObjects() {
            string folder = Files.NewFolder();
            Directory.CreateDirectory(Path.Combine(folder, "parts"));
            Files.Write(folder, "parts/part.csv", "Cube, 1, 1, 1", "SetEmissiveColor, 255, 128, 0");
            string conf = Files.Write(folder, "scene.conf",
                "[config]", "hack = legacy", "hmmsimfunc = autolightmap",
                "[object]", "name = Door", "position = 1, 0, 0", "local = 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 2",
                "model = parts/part.csv", "keytx = 0 linear*3 8", "keyry = 0 2*QuadraticEaseInOut 90",
                "[object]", "name = Lamp", "model = parts/part.csv", "keytx = duplicate", "keysx = 1 Nothing 2",
                "[mesh]", "model = parts/missing.csv", "states = parts/part.csv");
            string printed = Files.Main(conf);
            string back = Files.ReadBack(conf + ".hmmo");

            Assert.Contains("Invalid Easing Type nothing", printed);
            Assert.Contains("missing.csv", printed);
            // Each object's name, the twelve local-matrix values and the keyframe rows come back
            // as comment lines.
            Assert.Contains("; Door", back);
            Assert.Contains("; Lamp", back);
            Assert.Contains("; HmmoBuilder", back);
            Assert.Contains("; 1 0 0 0 1 0 0 0 1 0 0 2", back);
            Assert.Contains("; 6 0 0 0 90 0 1 1 1", back);
            Assert.Contains("; 4 0 0 0 0 0 2 1 1", back);
            Assert.Contains("AddVertex, 2, 1, -1", back);
            Assert.Contains("SetEmissiveColor, 255, 128, 0", back);
            // The emissive colour 255, 128, 0 is ff 80 00 in hex, the colour named in the
            // generated bitmap's file name.
            Assert.True(File.Exists(Path.Combine(folder, "lm_ff8000.autogen.bmp")));
            // A config file that does not exist makes the run print FAILED!.
            Assert.Contains("FAILED!", Files.Main(Path.Combine(folder, "none.conf")));
        }

        [Fact]
        public void HmmoIsReadBackOnlyWithTheHiddenSwitch() {
            string folder = Files.NewFolder();
            string csv = Files.Write(folder, "a.csv", QuadAndCubeCsv);
            Files.Main(csv);

            // Without the switch, a .hmmo input is refused and no CSV is written beside it.
            Assert.Contains("Unsupported Format.", Files.Main(csv + ".hmmo"));
            Assert.False(File.Exists(csv + ".hmmo.csv"));
            CultureInfo culture = CultureInfo.CurrentCulture;
            // German culture writes decimals with a comma, so this checks that the read-back still
            // writes 0.5 with a point. The finally block restores the culture for the tests that
            // follow.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            string back;
            try {
                back = Files.ReadBack(csv + ".hmmo");
            } finally {
                CultureInfo.CurrentCulture = culture;
            }
            Assert.Contains("AddVertex, 0.5, 2.5, -0.5", back);
            Assert.Contains("; HmmObj10", back);
            // Splitting yields one more piece than there are matches, so this asserts exactly two
            // builders, one for each builder in the fixture.
            Assert.Equal(2, back.Split(new[] { "CreateMeshBuilder" }, System.StringSplitOptions.None).Length - 1);
        }
    }
}
