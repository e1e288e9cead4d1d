/*
 * Parses a CSV or B3D object into one static mesh. LoadObject reads the lines with ReadLines and
 * turns each command name into its CSV form. It then checks the argument count and numbers and
 * appends vertices, faces and materials to three shared lists. A mesh builder is the span from the
 * last createmeshbuilder onward, marked by firstVertex and firstFace, and the last material in the
 * list is its own. AddShape, Transform and Normalize do the geometry, and CreateObject packs the
 * lists into the result. The static switches set by SetCompatibilityHacks hold for every later
 * load, and WavefrontParser shares several of the helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using OpenBveApi.Colors;
using OpenBveApi.Hosts;
using OpenBveApi.Math;
using OpenBveApi.Objects;
using OpenBveApi.Textures;

namespace HmmoConverter {
    /// <summary>
    /// Reads CSV and B3D objects: one command a line, each mesh builder with its own vertices and
    /// one material.
    /// </summary>
    internal static class CsvB3dParser {
        /// <summary>
        /// When set, ReadNumber keeps a field's leading number, or 0, instead of rejecting the
        /// field.
        /// </summary>
        private static bool LegacyNumbers = false;
        private static bool CylinderCaps = false;

        /// <summary>
        /// Each CSV command name followed by its B3D name. The commands not listed share one name.
        /// </summary>
        private static readonly string[] FormatNames = {
            "createmeshbuilder", "[meshbuilder]", "addvertex", "vertex", "addface", "face", "addface2", "face2",
            "setcolor", "color", "setemissivecolor", "emissivecolor", "setdecaltransparentcolor", "transparent",
            "loadtexture", "load", "settexturecoordinates", "coordinates", "setblendmode", "blendmode", "setwrapmode", "wrapmode"
        };

        /// <summary>
        /// Keyed by the lowercased CSV name, which both formats' names are turned into, so a name
        /// missing here is an unknown command. Each pair is the fewest and most arguments accepted,
        /// with int.MaxValue meaning no limit.
        /// </summary>
        private static readonly Dictionary<string, (int Least, int Most)> ArgumentCounts = new Dictionary<string, (int, int)> {
            { "createmeshbuilder", (0, 0) }, { "addvertex", (3, 6) }, { "addface", (3, int.MaxValue) }, { "addface2", (3, int.MaxValue) },
            { "cube", (3, 3) }, { "cylinder", (4, 4) }, { "translate", (3, 3) }, { "translateall", (3, 3) },
            { "scale", (3, 3) }, { "scaleall", (3, 3) }, { "rotate", (4, 4) }, { "rotateall", (4, 4) },
            { "shear", (7, 7) }, { "shearall", (7, 7) }, { "mirror", (3, 3) }, { "mirrorall", (3, 3) },
            { "setcolor", (3, 4) }, { "setemissivecolor", (3, 3) }, { "setdecaltransparentcolor", (3, 3) },
            { "loadtexture", (1, 2) }, { "settexturecoordinates", (3, 3) },
            { "generatenormals", (0, int.MaxValue) }, { "setblendmode", (0, int.MaxValue) }, { "setwrapmode", (0, int.MaxValue) }
        };

        /// <summary>
        /// Corner signs of a cube centred on the origin. The cube command multiplies them by its
        /// three half-sizes, so Cube,1,2,3 puts corner 0 at (1, 2, -3).
        /// </summary>
        private static readonly int[][] CubeCorners = {
            new[] { 1, 1, -1 }, new[] { 1, -1, -1 }, new[] { -1, -1, -1 }, new[] { -1, 1, -1 },
            new[] { 1, 1, 1 }, new[] { 1, -1, 1 }, new[] { -1, -1, 1 }, new[] { -1, 1, 1 }
        };

        private static readonly int[][] CubeFaces = {
            new[] { 0, 1, 2, 3 }, new[] { 0, 4, 5, 1 }, new[] { 0, 3, 7, 4 },
            new[] { 6, 5, 4, 7 }, new[] { 6, 7, 3, 2 }, new[] { 6, 2, 1, 5 }
        };

        public static void SetCompatibilityHacks(bool legacy, bool cylinder) {
            LegacyNumbers = legacy;
            CylinderCaps = cylinder;
        }

        public static bool LoadObject(string fileName, Encoding encoding, out UnifiedObject obj) {
            obj = null;
            string[] lines = ReadLines(fileName, encoding);
            if (lines == null) return false;
            // Only a .b3d extension, in any letter case, selects B3D syntax; everything else is
            // read as CSV.
            bool b3d = Path.GetExtension(fileName).ToLowerInvariant() == ".b3d";
            string folder = Path.GetDirectoryName(fileName);
            List<VertexTemplate> vertices = new List<VertexTemplate>();
            List<MeshFace> faces = new List<MeshFace>();
            // Material 0 serves faces added before any createmeshbuilder. Each builder appends its
            // own, so the last entry is the current builder's.
            List<MeshMaterial> materials = new List<MeshMaterial> { new MeshMaterial() };
            // Where the current mesh builder's vertices and faces begin.
            int firstVertex = 0, firstFace = 0;

            for (int n = 0; n < lines.Length; n++) {
                string line = lines[n].Split(';')[0].Trim();
                if (line.Length == 0) continue;
                // B3D ends the command at the first space or tab and CSV at the first comma, and
                // both split arguments on commas. So 'Vertex 1,2,3' and 'AddVertex,1,2,3' give the
                // same three arguments.
                int split = b3d ? line.IndexOfAny(new[] { ' ', '\t' }) : line.IndexOf(',');
                string command = split < 0 ? line : line.Substring(0, split).Trim();
                List<string> args = split < 0 ? new List<string>() : line.Substring(split + 1).Split(',').Select(x => x.Trim()).ToList();

                string name = command.ToLowerInvariant();
                // Even entries are CSV names and odd ones B3D names, so in a B3D file 'face',
                // entry 5, becomes 'addface'. Names outside the table, such as cube or translate,
                // pass unchanged in both formats.
                int pair = Array.IndexOf(FormatNames, name);
                // A name of the other format is unknown here.
                if (pair >= 0) name = (pair % 2 == 1) == b3d ? FormatNames[pair - pair % 2] : "";
                if (!ArgumentCounts.TryGetValue(name, out var count)) {
                    ReportInvalid(fileName, n, "Unknown command " + command);
                    continue;
                }
                while (args.Count > count.Most && args[args.Count - 1] == "") args.RemoveAt(args.Count - 1);
                if (args.Count < count.Least || args.Count > count.Most) {
                    ReportInvalid(fileName, n, "Wrong number of arguments for " + command);
                    continue;
                }
                // Empty fields keep a default: 255 for the three commands ending in 'color', so a
                // missing alpha or channel is 255, and 0 for the rest. At least four slots exist,
                // so a[3] is readable whatever the count.
                double[] a = Enumerable.Repeat(name.EndsWith("color") ? 255.0 : 0.0, Math.Max(args.Count, 4)).ToArray();
                // File names aren't numbers, so loadtexture skips parsing. Each nonempty field is
                // parsed into its own slot, and the first one that fails is reported and the line
                // dropped.
                string bad = name == "loadtexture" ? null : args.Where((x, i) => x != "" && !ReadNumber(x, LegacyNumbers, out a[i])).FirstOrDefault();
                if (bad != null) {
                    ReportInvalid(fileName, n, "Invalid number " + bad + " in " + command);
                    continue;
                }

                MeshMaterial material = materials[materials.Count - 1];
                bool all = name.EndsWith("all");
                switch (name) {
                    case "createmeshbuilder":
                        // From here on, face and texture coordinate indices count from
                        // firstVertex, and transforms without 'all' reach only these later
                        // vertices and faces.
                        firstVertex = vertices.Count;
                        firstFace = faces.Count;
                        materials.Add(new MeshMaterial());
                        break;
                    case "addvertex":
                        vertices.Add(new VertexTemplate(new Vector3(a[0], a[1], a[2]), new Vector2()));
                        break;
                    case "addface":
                    case "addface2":
                        // Indices are local to the builder and truncated. With four vertices in
                        // earlier builders, AddFace,0,1,2 names vertices 4, 5 and 6. Take drops
                        // the spare default slots of a.
                        int[] corners = a.Take(args.Count).Select(x => firstVertex + (int)x).ToArray();
                        if (corners.Any(c => c < firstVertex || c >= vertices.Count)) {
                            ReportInvalid(fileName, n, "Vertex index out of range in " + command);
                            continue;
                        }
                        faces.Add(new MeshFace(corners.Select(c => new MeshFaceVertex(c)).ToArray(), (ushort)(materials.Count - 1), name == "addface2"));
                        break;
                    case "cube":
                        AddShape(vertices, faces, materials.Count - 1, CubeCorners.Select(c => new Vector3(c[0] * a[0], c[1] * a[1], c[2] * a[2])), CubeFaces);
                        break;
                    case "cylinder":
                        int sides = (int)a[0];
                        if (sides < 3) {
                            ReportInvalid(fileName, n, "A cylinder needs at least 3 sides");
                            continue;
                        }
                        // Even points are on the upper circle, odd ones on the lower.
                        Vector3[] points = Enumerable.Range(0, 2 * sides).Select(i => {
                            // Point i is at step i / 2 around the circle. Even points use the
                            // upper radius a[1] at y = a[3]/2, and odd points the lower radius
                            // a[2] at y = -a[3]/2. With 4 sides, point 3 is a quarter turn round
                            // at radius |a[2]|.
                            double r = Math.Abs(a[1 + i % 2]), angle = 2 * Math.PI * (i / 2) / sides;
                            return new Vector3(r * Math.Cos(angle), i % 2 == 0 ? a[3] / 2 : -a[3] / 2, r * Math.Sin(angle));
                        }).ToArray();
                        // Each side quad joins a step to the next, wrapping at the end: with 4
                        // sides, quad 3 is {6, 0, 1, 7}.
                        List<int[]> sideFaces = Enumerable.Range(0, sides).Select(i => new[] { 2 * i, 2 * ((i + 1) % sides), 2 * ((i + 1) % sides) + 1, 2 * i + 1 }).ToList();
                        // A negative radius leaves its end open unless the cylinder hack is on.
                        if (a[1] >= 0 || CylinderCaps) sideFaces.Add(Enumerable.Range(0, sides).Select(i => 2 * (sides - 1 - i)).ToArray());
                        // The upper cap runs its even points downward and the lower cap its odd
                        // points upward, so the caps wind in opposite directions: with 4 sides
                        // they are {6, 4, 2, 0} and {1, 3, 5, 7}.
                        if (a[2] >= 0 || CylinderCaps) sideFaces.Add(Enumerable.Range(0, sides).Select(i => 2 * i + 1).ToArray());
                        AddShape(vertices, faces, materials.Count - 1, points, sideFaces);
                        break;
                    case "translate":
                    case "translateall":
                        // With 'all', every vertex from index 0 moves, earlier builders included;
                        // otherwise only the current builder's vertices move.
                        Transform(vertices, all ? 0 : firstVertex, v => new Vector3(v.X + a[0], v.Y + a[1], v.Z + a[2]));
                        break;
                    case "scale":
                    case "scaleall":
                        Transform(vertices, all ? 0 : firstVertex, v => new Vector3(v.X * a[0], v.Y * a[1], v.Z * a[2]));
                        break;
                    case "rotate":
                    case "rotateall":
                        Vector3 k = Normalize(new Vector3(a[0], a[1], a[2]));
                        double cos = Math.Cos(a[3] * Math.PI / 180), sin = Math.Sin(a[3] * Math.PI / 180);
                        // A zero axis names no rotation.
                        if (k == new Vector3()) break;
                        // Rodrigues' formula with the unit axis k: v cos θ + (k × v) sin θ + k (k
                        // · v)(1 - cos θ). Rotating (1, 0, 0) by 90 degrees about (0, 1, 0) gives
                        // (0, 0, -1).
                        Transform(vertices, all ? 0 : firstVertex, v => {
                            double dot = (k.X * v.X + k.Y * v.Y + k.Z * v.Z) * (1 - cos);
                            return new Vector3(
                                v.X * cos + (k.Y * v.Z - k.Z * v.Y) * sin + k.X * dot,
                                v.Y * cos + (k.Z * v.X - k.X * v.Z) * sin + k.Y * dot,
                                v.Z * cos + (k.X * v.Y - k.Y * v.X) * sin + k.Z * dot);
                        });
                        break;
                    case "shear":
                    case "shearall":
                        // Each vertex moves along s by the ratio a[6] times its distance along d.
                        // With d = (1,0,0), s = (0,1,0) and ratio 0.5, (2,0,0) goes to (2,1,0).
                        Vector3 d = Normalize(new Vector3(a[0], a[1], a[2])), s = Normalize(new Vector3(a[3], a[4], a[5]));
                        Transform(vertices, all ? 0 : firstVertex, v => {
                            double t = a[6] * (d.X * v.X + d.Y * v.Y + d.Z * v.Z);
                            return new Vector3(v.X + s.X * t, v.Y + s.Y * t, v.Z + s.Z * t);
                        });
                        break;
                    case "mirror":
                    case "mirrorall":
                        Transform(vertices, all ? 0 : firstVertex, v => new Vector3(a[0] != 0 ? -v.X : v.X, a[1] != 0 ? -v.Y : v.Y, a[2] != 0 ? -v.Z : v.Z));
                        // Mirroring an odd number of axes turns each face inside out.
                        if (a.Take(3).Count(x => x != 0) % 2 == 1) {
                            // Reversing the corner order flips the side each face shows, and
                            // earlier builders' faces are reversed only by mirrorall. Mirror,1,1,0
                            // flips two axes and keeps the order.
                            foreach (MeshFace face in faces.Skip(all ? 0 : firstFace)) Array.Reverse(face.Vertices);
                        }
                        break;
                    case "setcolor":
                        // With three arguments, alpha keeps its default 255.
                        material.Color = new Color32(ToByte(a[0]), ToByte(a[1]), ToByte(a[2]), ToByte(a[3]));
                        break;
                    case "setemissivecolor":
                        material.EmissiveColor = new Color24(ToByte(a[0]), ToByte(a[1]), ToByte(a[2]));
                        material.Flags |= MeshMaterialFlags.Emissive;
                        break;
                    case "setdecaltransparentcolor":
                        material.TransparentColor = new Color24(ToByte(a[0]), ToByte(a[1]), ToByte(a[2]));
                        material.Flags |= MeshMaterialFlags.Transparent;
                        break;
                    case "loadtexture":
                        // An empty first field leaves the daytime texture as it was. Paths are
                        // taken relative to the object's folder.
                        if (args[0] != "") material.DaytimeTexture = RegisterTexture(folder, args[0]);
                        if (args.Count > 1 && args[1] != "") material.NighttimeTexture = RegisterTexture(folder, args[1]);
                        break;
                    case "settexturecoordinates":
                        int index = firstVertex + (int)a[0];
                        if (index < firstVertex || index >= vertices.Count) {
                            ReportInvalid(fileName, n, "Vertex index out of range in " + command);
                            continue;
                        }
                        vertices[index].TextureCoordinates = new Vector2(a[1], a[2]);
                        break;
                }
            }
            obj = CreateObject(vertices, faces, materials);
            return true;
        }

        /// <summary>
        /// The file's lines, or null with a FileNotFound problem reported when it can't be read.
        /// </summary>
        internal static string[] ReadLines(string fileName, Encoding encoding) {
            try {
                return File.ReadAllLines(fileName, encoding);
            } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
                UniformReader.CurrentHost.ReportProblem(ProblemType.FileNotFound, e.Message);
                return null;
            }
        }

        /// <summary>
        /// With legacy on, a field is read as older files were written: its leading number counts and
        /// the rest is dropped, and a field with no leading number is 0.
        /// </summary>
        internal static bool ReadNumber(string text, bool legacy, out double value) {
            // Without legacy, a field TPDouble rejects fails. With legacy, ever shorter leading
            // parts are tried one character at a time and the longest accepted one wins, else the
            // value is 0, so legacy never fails.
            if (text.TPDouble(out value)) return true;
            if (!legacy) return false;
            for (int length = text.Length - 1; length > 0; length--) {
                if (text.Substring(0, length).TPDouble(out value)) return true;
            }
            value = 0;
            return true;
        }

        /// <summary>
        /// A missing texture is reported and registered all the same, so that the extension hack
        /// can still find a file of the same name.
        /// </summary>
        internal static Texture RegisterTexture(string folder, string file) {
            string path = Path.GetFullPath(Path.Combine(folder, file));
            if (!File.Exists(path)) UniformReader.CurrentHost.ReportProblem(ProblemType.FileNotFound, "Texture " + path + " not found.");
            UniformReader.CurrentHost.RegisterTexture(path, null, out Texture texture);
            return texture;
        }

        internal static void ReportInvalid(string fileName, int index, string text) {
            // Line indices are zero-based, so one is added for the report.
            UniformReader.CurrentHost.ReportProblem(ProblemType.InvalidData, $"{text} at line {index + 1} in {fileName}");
        }

        internal static StaticObject CreateObject(List<VertexTemplate> vertices, List<MeshFace> faces, List<MeshMaterial> materials) {
            StaticObject obj = new StaticObject(UniformReader.CurrentHost);
            obj.Mesh.Vertices = vertices.ToArray();
            obj.Mesh.Faces = faces.ToArray();
            obj.Mesh.Materials = materials.ToArray();
            return obj;
        }

        private static void AddShape(List<VertexTemplate> vertices, List<MeshFace> faces, int material, IEnumerable<Vector3> points, IEnumerable<int[]> shapeFaces) {
            // Shape indices count from the shape's first point, and offset moves them to where the
            // points land in the shared list.
            int offset = vertices.Count;
            vertices.AddRange(points.Select(p => new VertexTemplate(p, new Vector2())));
            faces.AddRange(shapeFaces.Select(f => new MeshFace(f.Select(i => new MeshFaceVertex(offset + i)).ToArray(), (ushort)material, false)));
        }

        private static void Transform(List<VertexTemplate> vertices, int first, Func<Vector3, Vector3> transform) {
            for (int i = first; i < vertices.Count; i++) {
                vertices[i].Coordinates = transform(vertices[i].Coordinates);
            }
        }

        private static Vector3 Normalize(Vector3 v) {
            double length = Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);
            return length == 0 ? v : new Vector3(v.X / length, v.Y / length, v.Z / length);
        }

        internal static byte ToByte(double value) {
            // Rounds, then clamps to 0...255: 300 gives 255 and -4 gives 0.
            return (byte)Math.Max(0, Math.Min(255, Math.Round(value)));
        }
    }
}
