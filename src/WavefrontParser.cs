/*
 * Parses a Wavefront OBJ file, with the MTL files it names, into the static mesh form CsvB3dParser
 * builds. Positions and texture coordinates fill their own lists. Each face corner becomes a mesh
 * vertex through the corners map, shared only by corners with the same position and texture pair.
 * mtllib fills the name-to-material library, and usemtl picks from it and adds the material to the
 * mesh's list on first use; later faces take that index. Reading, number parsing, reports, texture
 * registration and the final object come from CsvB3dParser.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using OpenBveApi.Colors;
using OpenBveApi.Math;
using OpenBveApi.Objects;

namespace HmmoConverter {
    /// <summary>
    /// Reads Wavefront OBJ objects and their MTL material files.
    /// </summary>
    internal static class WavefrontParser {
        /// <summary>
        /// Set only through SetCompatibilityHacks and passed to ReadNumber for every number read
        /// here and in MTL files.
        /// </summary>
        private static bool LegacyNumbers = false;

        /// <summary>
        /// OBJ has no cylinders, so the cylinder hack is accepted and has no effect.
        /// </summary>
        public static void SetCompatibilityHacks(bool legacy, bool cylinder) {
            LegacyNumbers = legacy;
        }

        public static bool LoadObject(string fileName, Encoding encoding, out UnifiedObject obj) {
            obj = null;
            string[] lines = CsvB3dParser.ReadLines(fileName, encoding);
            if (lines == null) return false;
            string folder = Path.GetDirectoryName(fileName);
            List<Vector3> positions = new List<Vector3>();
            List<Vector2> textureCoordinates = new List<Vector2>();
            List<VertexTemplate> vertices = new List<VertexTemplate>();
            List<MeshFace> faces = new List<MeshFace>();
            // Faces before any usemtl, or naming a missing material, take the plain white one.
            List<MeshMaterial> materials = new List<MeshMaterial> { new MeshMaterial() };
            Dictionary<string, MeshMaterial> library = new Dictionary<string, MeshMaterial>();
            // Each distinct pair of position and texture coordinate that faces use is one vertex.
            Dictionary<(int, int), int> corners = new Dictionary<(int, int), int>();
            int material = 0;

            for (int n = 0; n < lines.Length; n++) {
                // Text after '#' is dropped, and runs of spaces or tabs separate words.
                string[] words = lines[n].Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                double[] numbers;
                switch (words[0].ToLowerInvariant()) {
                    case "v":
                        if ((numbers = ReadNumbers(fileName, n, words, 3)) != null) positions.Add(new Vector3(numbers[0], numbers[1], numbers[2]));
                        break;
                    case "vt":
                        // OBJ counts v from the bottom, the object formats from the top.
                        if ((numbers = ReadNumbers(fileName, n, words, 2)) != null) textureCoordinates.Add(new Vector2(numbers[0], 1 - numbers[1]));
                        break;
                    case "f":
                        List<int> face = new List<int>();
                        foreach (string word in words.Skip(1)) {
                            string[] parts = word.Split('/');
                            int position = Resolve(parts[0], positions.Count);
                            // Normals after a second slash are ignored. 'f 1//3' has an empty
                            // texture part, so the corner is untextured and keyed with -1.
                            bool textured = parts.Length > 1 && parts[1] != "";
                            int texture = textured ? Resolve(parts[1], textureCoordinates.Count) : -1;
                            if (position < 0 || (textured && texture < 0)) {
                                face = null;
                                break;
                            }
                            // A repeated pair reuses its vertex: two faces using '2/5' share one,
                            // while '2/6' makes another at the same position.
                            if (!corners.TryGetValue((position, texture), out int index)) {
                                index = vertices.Count;
                                corners.Add((position, texture), index);
                                vertices.Add(new VertexTemplate(positions[position], texture < 0 ? new Vector2() : textureCoordinates[texture]));
                            }
                            face.Add(index);
                        }
                        // An invalid corner or fewer than three corners drops the face, but any
                        // vertices it already added stay in the list.
                        if (face == null || face.Count < 3) {
                            CsvB3dParser.ReportInvalid(fileName, n, "Face names a missing vertex or has fewer than 3");
                            continue;
                        }
                        faces.Add(new MeshFace(face.Select(i => new MeshFaceVertex(i)).ToArray(), (ushort)material, false));
                        break;
                    case "mtllib":
                        // Several files may follow, each resolved against the OBJ's folder, and a
                        // later definition replaces an earlier one of the same name.
                        foreach (string file in words.Skip(1)) LoadMaterials(Path.Combine(folder, file), encoding, library);
                        break;
                    case "usemtl":
                        string name = string.Join(" ", words.Skip(1));
                        if (!library.TryGetValue(name, out MeshMaterial found)) {
                            CsvB3dParser.ReportInvalid(fileName, n, "Unknown material " + name);
                            // An unknown name returns later faces to material 0.
                            material = 0;
                            break;
                        }
                        // A material is added on its first use only, so reusing a name reuses its
                        // index. Materials defined but never used stay out of the mesh.
                        if (!materials.Contains(found)) materials.Add(found);
                        material = materials.IndexOf(found);
                        break;
                }
            }
            obj = CsvB3dParser.CreateObject(vertices, faces, materials);
            return true;
        }

        private static void LoadMaterials(string fileName, Encoding encoding, Dictionary<string, MeshMaterial> library) {
            string[] lines = CsvB3dParser.ReadLines(fileName, encoding);
            if (lines == null) return;
            MeshMaterial material = null;
            for (int n = 0; n < lines.Length; n++) {
                string[] words = lines[n].Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                string keyword = words[0].ToLowerInvariant();
                if (keyword == "newmtl") {
                    material = new MeshMaterial();
                    // Material names may hold spaces; the words are rejoined with single spaces.
                    library[string.Join(" ", words.Skip(1))] = material;
                    continue;
                }
                // Lines before the first newmtl have no material to change.
                if (material == null) continue;
                double[] numbers;
                switch (keyword) {
                    case "kd":
                        if ((numbers = ReadNumbers(fileName, n, words, 3)) != null) {
                            // Kd fractions become channel bytes and the alpha is kept, so the
                            // order of Kd and d doesn't matter.
                            material.Color = new Color32(Channel(numbers[0]), Channel(numbers[1]), Channel(numbers[2]), material.Color.A);
                        }
                        break;
                    case "d":
                    case "tr":
                        if ((numbers = ReadNumbers(fileName, n, words, 1)) != null) {
                            // Tr is the complement of d: Tr 0.25 gives alpha from 0.75, which
                            // Channel turns into 191.
                            material.Color.A = Channel(keyword == "d" ? numbers[0] : 1 - numbers[0]);
                        }
                        break;
                    case "ke":
                        if ((numbers = ReadNumbers(fileName, n, words, 3)) != null) {
                            material.EmissiveColor = new Color24(Channel(numbers[0]), Channel(numbers[1]), Channel(numbers[2]));
                            // Only a non-black Ke turns on the Emissive flag.
                            if (!material.EmissiveColor.Equals(Color24.Black)) material.Flags |= MeshMaterialFlags.Emissive;
                        }
                        break;
                    case "map_kd":
                        // The texture path is resolved against the MTL file's folder, not the
                        // OBJ's.
                        material.DaytimeTexture = CsvB3dParser.RegisterTexture(Path.GetDirectoryName(fileName), string.Join(" ", words.Skip(1)));
                        break;
                }
            }
        }

        /// <summary>
        /// The first count numbers after the keyword, or null with the line reported.
        /// </summary>
        private static double[] ReadNumbers(string fileName, int line, string[] words, int count) {
            double[] numbers = new double[count];
            for (int i = 0; i < count; i++) {
                // Word 0 is the keyword, so number i is word i + 1. A short line or an unreadable
                // word fails the whole line, and extra words are ignored.
                if (i + 1 >= words.Length || !CsvB3dParser.ReadNumber(words[i + 1], LegacyNumbers, out numbers[i])) {
                    CsvB3dParser.ReportInvalid(fileName, line, "Expected " + count + " numbers after " + words[0]);
                    return null;
                }
            }
            return numbers;
        }

        private static byte Channel(double fraction) {
            // Scales a 0...1 fraction to a byte: 0.5 gives 128, and 1.2 clamps to 255.
            return CsvB3dParser.ToByte(fraction * 255);
        }

        /// <summary>
        /// A 1-based index, or a negative one counting back from the last read, made 0-based; -1
        /// where it names nothing read so far.
        /// </summary>
        private static int Resolve(string text, int count) {
            if (!text.TPInt(out int index)) return -1;
            // With 5 positions read, '3' gives 2 and '-1' gives 4, the last. '0' gives -1, and so
            // does anything past the end.
            index = index < 0 ? count + index : index - 1;
            return index >= 0 && index < count ? index : -1;
        }
    }
}
