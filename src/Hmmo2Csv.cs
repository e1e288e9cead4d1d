/*
 * Turns a binary mesh file into CSV object text. After an 8-character magic, the input is a run of
 * tags, each a length-prefixed name followed by a payload whose layout depends on the name, and
 * every tag name is echoed as a "; " comment. Texture, color and emissive settings read after a
 * [Material] tag are held in local state and written only when the next [Material] tag or the end
 * of file arrives, so they land after that mesh's vertices and faces. The input's folder is pushed
 * as working directory while it is read and popped at the end.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using OpenBveApi.Colors;

namespace HmmoConverter {
    internal static class Hmmo2Csv {
        /// <summary>
        /// Up to six decimals with trailing zeros dropped and at least one integer digit, e.g. 1.5f
        /// prints as 1.5 and 0.25f as 0.25.
        /// </summary>
        const string SFormat = "######0.######";
        
        public static void Convert(string inputFile, string outputFile) {
            using (FileStream fs = new FileStream(outputFile, System.IO.FileMode.OpenOrCreate, FileAccess.Write)) {
                using (StreamWriter writer = new StreamWriter(fs)) {
                    // OpenOrCreate keeps an existing file's bytes, so the length is cut to zero
                    // before writing to leave no old content past the new end.
                    fs.SetLength(0);
                    Convert(inputFile, writer);
                }
            }
        }

        public static void Convert(string inputFile, StreamWriter writer) {
            Console.WriteLine(inputFile);
            // CWD management
            string fullPath = Path.GetFullPath(inputFile);
            // Switches the working directory to the input's folder; PopCWD at the end restores the
            // previous one.
            CWDManager.PushCWD(fullPath);

            using (FileStream fs = new FileStream(fullPath, System.IO.FileMode.Open, FileAccess.Read)) {
                using (BinaryReader reader = new BinaryReader(fs)) {
                    // Global / conveinent variable
                    Color32 currentColor = Color32.White;
                    // Used only once a LightMap tag supplies an encoded color.
                    Color32 emissiveColor = (Color32)Color24.Black;
                    bool hasColor = false;
                    bool hasEColor = false;

                    // Write File Info
                    writer.WriteLine("; HmmoConverter 1.0");
                    writer.WriteLine("; By Galvelio Soldalix (renlatec), May 2020");
                    writer.WriteLine("; Contact me at www.builder.example");
                    writer.WriteLine();
                    // The first eight characters are the file's magic and are copied out as a
                    // comment without being checked.
                    writer.Comment(new string(reader.ReadChars(8)));

                    string texture_day = "";
                    string texture_dark = "";

                    // Reads tags until the stream is exhausted; each case must consume exactly its
                    // payload, or the next name is read from the wrong offset.
                    while (fs.Position < fs.Length) {
                        int count;
                        string keyword = reader.ReadSizedString();
                        writer.Comment(keyword);
                        switch (keyword) {
                            case "<Mesh>":
                                break;
                            case "Name":
                                writer.Comment(reader.ReadSizedString());
                                break;
                            case "Local":
                                writer.Write("; ");
                                // The 12 floats written as the header's Local block are only
                                // recorded as a comment.
                                for (int i = 0; i < 12; i++) {
                                    writer.Write(reader.ReadSingle().ToString(CultureInfo.InvariantCulture) + " ");
                                }
                                writer.WriteLine();
                                break;
                            case "KeyFrames":
                                // Each key frame is nine floats, kept only as a comment line.
                                count = reader.ReadInt32();
                                for (int i = 0; i < count; i ++) {
                                    writer.Write("; ");
                                    writer.Write(reader.ReadSingle().ToString(SFormat, CultureInfo.InvariantCulture) + " ");
                                    writer.Write(reader.ReadSingle().ToString(SFormat, CultureInfo.InvariantCulture) + " ");
                                    writer.Write(reader.ReadSingle().ToString(SFormat, CultureInfo.InvariantCulture) + " ");
                                    writer.Write(reader.ReadSingle().ToString(SFormat, CultureInfo.InvariantCulture) + " ");
                                    writer.Write(reader.ReadSingle().ToString(SFormat, CultureInfo.InvariantCulture) + " ");
                                    writer.Write(reader.ReadSingle().ToString(SFormat, CultureInfo.InvariantCulture) + " ");
                                    writer.Write(reader.ReadSingle().ToString(SFormat, CultureInfo.InvariantCulture) + " ");
                                    writer.Write(reader.ReadSingle().ToString(SFormat, CultureInfo.InvariantCulture) + " ");
                                    writer.Write(reader.ReadSingle().ToString(SFormat, CultureInfo.InvariantCulture) + " ");
                                    writer.WriteLine();
                                }
                                break;
                            case "[Material]":
                                // Write CreateMeshBuilder
                                if (texture_day != "" && texture_dark != "") {
                                    writer.WriteLine("LoadTexture, {0}, {1}", texture_day, texture_dark);
                                } else if (texture_day != "") {
                                    writer.WriteLine("LoadTexture, {0}", texture_day);
                                }
                                if (hasColor) {
                                    writer.WriteLine("SetColor, {0}, {1}, {2}, {3}", currentColor.R, currentColor.G, currentColor.B, currentColor.A);
                                }
                                if (hasEColor) {
                                    writer.WriteLine("SetEmissiveColor, {0}, {1}, {2}", emissiveColor.R, emissiveColor.G, emissiveColor.B);
                                }
                                writer.WriteLine("CreateMeshBuilder");
                                // Reset so that settings never carry over into the next mesh.
                                texture_day = "";
                                texture_dark = "";
                                hasColor = false;
                                hasEColor = false;
                                break;
                            case "Color":
                                // Four bytes in R, G, B, A order, the order HmmoWriter emits them.
                                currentColor = new Color32(reader.ReadByte(), reader.ReadByte() ,reader.ReadByte(), reader.ReadByte());
                                hasColor = true;
                                break;
                            case "Texture":
                                texture_day = reader.ReadSizedString();
                                break;
                            case "Transparent":
                                // Written at once rather than deferred, so it follows the
                                // CreateMeshBuilder of its own material.
                                writer.WriteLine("SetDecalTransparentColor, {0}, {1}, {2}",
                                    reader.ReadBytes(3).Select(x => x.ToString()).ToArray());
                                break;
                            case "DarkTexture":
                                texture_dark = reader.ReadSizedString();
                                break;
                            case "LightMap":
                                string lmtex = reader.ReadSizedString();
                                // Only names of exactly the form lm_ plus six hex digits plus
                                // .autogen.bmp (3 + 6 + 12 = 21 characters) yield an emissive
                                // color; any other lightmap is just noted.
                                if (lmtex.Length == 21 && lmtex.StartsWith("lm_") && lmtex.EndsWith(".autogen.bmp")) {
                                    // Chunk splits the six digits into pairs that are parsed as
                                    // hex, e.g. lm_ff8000.autogen.bmp gives 255, 128, 0.
                                    byte[] arg = lmtex.Substring(3, 6).Chunk(2).Select(h => System.Convert.ToByte(h, 16)).ToArray();
                                    emissiveColor = (Color32)new Color24(arg[0], arg[1], arg[2]);
                                    hasEColor = true;
                                }
                                writer.Comment(lmtex);
                                break;
                            case "Vertices":
                                count = reader.ReadInt32();
                                for (int i = 0; i < count; i++) {
                                    writer.WriteLine("AddVertex, {0}, {1}, {2}",
                                        reader.ReadSingle().ToString(SFormat, CultureInfo.InvariantCulture),
                                        reader.ReadSingle().ToString(SFormat, CultureInfo.InvariantCulture),
                                        reader.ReadSingle().ToString(SFormat, CultureInfo.InvariantCulture));
                                }
                                break;
                            case "UV0":
                                count = reader.ReadInt32();
                                for (int i = 0; i < count; i++) {
                                    // Each coordinate pair's vertex index is its position in the
                                    // list, since UV entries follow the Vertices order one to one.
                                    writer.WriteLine("SetTextureCoordinates, {0}, {1}, {2}", i, reader.ReadSingle().ToString(SFormat, CultureInfo.InvariantCulture), 
                                        reader.ReadSingle().ToString(SFormat, CultureInfo.InvariantCulture));
                                }
                                break;
                            case "UV1":
                                count = reader.ReadInt32();
                                // The entries still have to be read to move past them.
                                writer.Comment("UV1 discarded because CSV does not suppport LightMap.");
                                for (int i = 0; i < count; i++) {
                                    reader.ReadSingle();
                                    reader.ReadSingle();
                                }
                                break;
                            case "Indices":
                                // The count is the number of triangles, each being three 32-bit
                                // indices into this mesh's own vertex list.
                                count = reader.ReadInt32();
                                for (int i = 0; i < count; i++) {
                                    writer.WriteLine("AddFace, {0}, {1}, {2}", reader.ReadUInt32(), reader.ReadUInt32(), reader.ReadUInt32());
                                }
                                break;
                            default:
                                // No payload is consumed for an unknown tag, so reading resumes
                                // directly after its name; the position is printed in hex.
                                Extension.Warning("Unsupported: {0,8:X} {1}", fs.Position, keyword);
                                break;
                        }
                    }
                    // Create last mesh
                                if (texture_day != "" && texture_dark != "") {
                                    writer.WriteLine("LoadTexture, {0}, {1}", texture_day, texture_dark);
                                } else if (texture_day != "") {
                                    writer.WriteLine("LoadTexture, {0}", texture_day);
                                }
                                if (hasColor) {
                                    writer.WriteLine("SetColor, {0}, {1}, {2}, {3}", currentColor.R, currentColor.G, currentColor.B, currentColor.A);
                                }
                                if (hasEColor) {
                                    writer.WriteLine("SetEmissiveColor, {0}, {1}, {2}", emissiveColor.R, emissiveColor.G, emissiveColor.B);
                                }
                }
            }

            // Restores the working directory that was current before this file was read.
            CWDManager.PopCWD();
        }
    }
}
