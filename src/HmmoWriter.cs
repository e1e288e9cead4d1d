/*
 * Serializes a static object into the binary tagged mesh format that Hmmo2Csv reads back.
 * WriteHead emits the magic, the <Mesh> name and a 12-float Local block. WriteObject then writes
 * one [Material] section per material used by the faces, holding color, transparency, textures, an
 * optional lightmap, a compact vertex list, UV layers and triangle indices. The three public flags
 * are read at every WriteObject call, and every string goes through WriteSizedString, whose single
 * length byte caps it at 255 characters.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using OpenBveApi.Objects;
using OpenBveApi.Textures;

namespace HmmoConverter {
    internal static class HmmoWriter {
        private static string Magic10 = "HmmObj10";
        public static bool OptimizeObject = true;
        public static bool OptimizeMaterial = true;
        public static bool AutoLightMap = false;

        /// <summary>
        /// Restores the three flags to the same values their fields start with.
        /// </summary>
        public static void ResetConfig() {
            OptimizeObject = true;
            OptimizeMaterial = true;
            AutoLightMap = false;
        }

        public static void WriteObject(StaticObject staticObject, string outputFile) {
            using (FileStream fs = new FileStream(outputFile, System.IO.FileMode.OpenOrCreate, FileAccess.Write)) {
                using (BinaryWriter writer = new BinaryWriter(fs)) {
                    fs.SetLength(0);
                    // An empty name makes WriteHead fall back to the author info string.
                    WriteHead(writer, "");
                    WriteObject(staticObject, outputFile, writer);
                }
            }
        }

        public static void WriteHead(BinaryWriter writer, string name = "", double[] local = null, bool magic = true) {
            // Magic10 is eight characters, which Hmmo2Csv reads back as its fixed eight-character
            // prefix.
            if (magic) writer.Write(Magic10.ToCharArray());
            if (name == "") name = Extension.GetAuthorInfo();
            writer.WriteSizedString("<Mesh>"); // Tag
            writer.WriteSizedString("Name"); writer.WriteSizedString(name); // Name
            writer.WriteSizedString("Local");
            // A null or wrong-length array gives the default block: the sequence 1, 0, 0, 0
            // written three times.
            if (local == null || local.Length != 12) {
                for (int tc = 0; tc < 3; tc ++) {
                    // Identity Matrix
                    writer.Write((float)1);
                    writer.Write((float)0);
                    writer.Write((float)0);
                    writer.Write((float)0);
                }
            } else {
                foreach (double dValue in local) {
                    writer.Write((float)dValue);
                }
            }
        }

        public static void WriteObject(StaticObject staticObject, string outputFile, BinaryWriter writer) {
            // Both optimizations run on the passed object before its faces are grouped, so the
            // materials and vertices used below are their result.
            if (OptimizeObject) staticObject.OptimizeObject(false, 0, true);
            if (OptimizeMaterial) ObjectUtilty.OptimizeMaterial(ref staticObject.Mesh);

            // Initialization
            Mesh mesh = staticObject.Mesh;

            // Material + TriangleSet Part
            // Dump models by material
            IEnumerable<IGrouping<ushort, MeshFace>> groupedByMaterial = mesh.Faces.GroupBy(f => f.Material);
            foreach (IGrouping<ushort, MeshFace> materialGroup in groupedByMaterial) {
                writer.WriteSizedString("[Material]"); // Tag
                MeshMaterial material = mesh.Materials[materialGroup.Key];

                // Color
                writer.WriteSizedString("Color");
                writer.Write(material.Color.R);
                writer.Write(material.Color.G);
                writer.Write(material.Color.B);
                writer.Write(material.Color.A);

                // Texture + LightMap
                PathOrigin texture = material.DaytimeTexture?.Origin as PathOrigin;
                PathOrigin textureDark = material.NighttimeTexture?.Origin as PathOrigin;
                string lightmap = null;

                if ((material.Flags & MeshMaterialFlags.Transparent) != 0) {
                    writer.WriteSizedString("Transparent");
                    writer.Write(material.TransparentColor.R);
                    writer.Write(material.TransparentColor.G);
                    writer.Write(material.TransparentColor.B);
                }

                // With AutoLightMap on, an emissive color becomes a one-pixel bitmap named after
                // its hex color, e.g. emissive 255, 128, 0 gives lm_ff8000.autogen.bmp, the
                // 21-character form that Hmmo2Csv turns back into SetEmissiveColor.
                if (AutoLightMap && (material.Flags & MeshMaterialFlags.Emissive) != 0) { // Auto lightmap if emissive color is set
                    lightmap = $"lm_{material.EmissiveColor.R:x2}{material.EmissiveColor.G:x2}{material.EmissiveColor.B:x2}.autogen.bmp";
                    string lightmapPath = Path.Combine(Path.GetDirectoryName(outputFile), lightmap);
                    // An existing file of that name is reused, so materials with the same emissive
                    // color share one bitmap.
                    if (!File.Exists(lightmapPath)) {
                        Bitmap lightmapBitmap = new Bitmap(1, 1, PixelFormat.Format32bppArgb);
                        lightmapBitmap.SetPixel(0, 0, Color.FromArgb(material.EmissiveColor.R, material.EmissiveColor.G, material.EmissiveColor.B));
                        lightmapBitmap.Save(lightmapPath, ImageFormat.Bmp);
                        lightmapBitmap.Dispose();
                    }
                }

                // Write day texture with path relative to current file
                string currentDir = Path.GetDirectoryName(Path.GetFullPath(outputFile));
                if (texture != null) {
                    string texture_origin = texture.Path; // Absolute path of texture

                    writer.WriteSizedString("Texture");
                    // Texture paths are stored relative to the output file's folder when possible.
                    string texture_path = (currentDir != "") ? Extension.MakeRelativePath(currentDir, texture_origin) : texture_origin; // Relative path of texture
                    // The limit comes from the single length byte of a sized string.
                    if (texture_path.Length > 255) throw new ArgumentOutOfRangeException("Day texture file name is too long");
                    writer.WriteSizedString(texture_path);

                    // A file beside the day texture with _LM before its extension, e.g.
                    // wall_LM.png for wall.png, replaces any automatic lightmap chosen above.
                    string lightmap_path_auto = Path.Combine(Path.GetDirectoryName(texture_path), Path.GetFileNameWithoutExtension(texture_path) + "_LM" + Path.GetExtension(texture_path));
                    if (File.Exists(Path.Combine(currentDir, lightmap_path_auto))) {
                        if (lightmap_path_auto.Length > 255) throw new ArgumentOutOfRangeException("LightMap texture file name is too long");
                        lightmap = lightmap_path_auto; // Set path of detected LM
                    }
                }

                if (textureDark != null) {
                    string texture_origin = textureDark.Path; // Absolute path of texture

                    writer.WriteSizedString("DarkTexture");
                    string texture_path = (currentDir != "") ? Extension.MakeRelativePath(currentDir, texture_origin) : texture_origin; // Relative path of texture
                    if (texture_path.Length > 255) throw new ArgumentOutOfRangeException("Dark texture file name is too long");
                    writer.WriteSizedString(texture_path);
                }

                // Write LightMap path
                if (lightmap != null) {
                    writer.WriteSizedString("LightMap");
                    writer.WriteSizedString(lightmap);
                }

                // Vertices + UV
                // Select all vertices
                HashSet<ushort> vertices = new HashSet<ushort>();
                foreach (MeshFace face in materialGroup) {
                    foreach (MeshFaceVertex index in face.Vertices) {
                        vertices.Add(index.Index);
                    }
                }

                // Reindex vertices
                ushort[] reindex = vertices.OrderBy(i => i).ToArray();

                // Vertices
                writer.WriteSizedString("Vertices");
                // The vertex count, which the UV layers repeat because they follow the same order.
                writer.Write(reindex.Length);
                foreach (ushort i in reindex) {
                    VertexTemplate vertex = mesh.Vertices[i];
                    writer.Write((float)vertex.Coordinates.X);
                    writer.Write((float)vertex.Coordinates.Y);
                    writer.Write((float)vertex.Coordinates.Z);
                }

                // UV0 is always written; a second layer UV1 with the same coordinates follows only
                // when a lightmap was set.
                for (int texLayer = 0; texLayer <= (lightmap != null ? 1 : 0); texLayer++) {
                    // UV
                    writer.WriteSizedString("UV" + texLayer);
                    writer.Write(reindex.Length);
                    foreach (ushort i in reindex) {
                        VertexTemplate vertex = mesh.Vertices[i];
                        writer.Write((float)vertex.TextureCoordinates.X);
                        writer.Write((float)vertex.TextureCoordinates.Y);
                    }
                }

                // Indices
                writer.WriteSizedString("Indices");

                // Only the first three vertices of each face are written, so every face has to be
                // a triangle after Triangulate.
                MeshFace[] faces = ObjectUtilty.Triangulate(materialGroup.ToArray());
                writer.Write(faces.Length);
                foreach (MeshFace face in faces) {
                    // Array.IndexOf maps each original vertex index to its position in reindex;
                    // e.g. face (9, 3, 7) is written as 2, 0, 1.
                    writer.Write((UInt32)Array.IndexOf(reindex, face.Vertices[0].Index));
                    writer.Write((UInt32)Array.IndexOf(reindex, face.Vertices[1].Index));
                    writer.Write((UInt32)Array.IndexOf(reindex, face.Vertices[2].Index));
                }
            }
        }
    }
}
