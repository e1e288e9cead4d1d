using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OpenBveApi.Objects;
using OpenBveApi.Textures;

namespace HmmoConverter {
    internal static class ObjectUtilty {
        /// <summary>
        /// Fans each face from its first vertex. A two-sided face also gives every triangle
        /// reversed, since the output holds one-sided triangles only.
        /// </summary>
        public static MeshFace[] Triangulate(MeshFace[] faces) {
            List<MeshFace> triangles = new List<MeshFace>();
            foreach (MeshFace face in faces) {
                for (int i = 2; i < face.Vertices.Length; i++) {
                    MeshFaceVertex[] corners = { face.Vertices[0], face.Vertices[i - 1], face.Vertices[i] };
                    triangles.Add(new MeshFace(corners, face.Material, false));
                    if (face.TwoSided) triangles.Add(new MeshFace(corners.Reverse().ToArray(), face.Material, false));
                }
            }
            return triangles.ToArray();
        }

        /// <summary>
        /// Faces of materials that would be written alike are pointed at the first of them.
        /// </summary>
        public static void OptimizeMaterial(ref Mesh mesh) {
            var first = new Dictionary<object, ushort>();
            ushort[] target = new ushort[mesh.Materials.Length];
            for (int i = 0; i < mesh.Materials.Length; i++) {
                MeshMaterial m = mesh.Materials[i];
                var key = (m.Color, m.Flags, m.TransparentColor, m.EmissiveColor, TexturePath(m.DaytimeTexture), TexturePath(m.NighttimeTexture));
                if (!first.TryGetValue(key, out target[i])) {
                    target[i] = (ushort)i;
                    first.Add(key, target[i]);
                }
            }
            foreach (MeshFace face in mesh.Faces) {
                face.Material = target[face.Material];
            }
        }

        /// <summary>
        /// Points each missing texture at a file of the same name with another extension in the
        /// same folder, as objects often name a texture that was later converted.
        /// </summary>
        public static void HackExtension(ref Mesh mesh) {
            foreach (MeshMaterial material in mesh.Materials) {
                material.DaytimeTexture = FindByName(material.DaytimeTexture);
                material.NighttimeTexture = FindByName(material.NighttimeTexture);
            }
        }

        private static Texture FindByName(Texture texture) {
            string path = TexturePath(texture);
            if (path == null || File.Exists(path) || !Directory.Exists(Path.GetDirectoryName(path))) return texture;
            string name = Path.GetFileNameWithoutExtension(path);
            string found = Directory.GetFiles(Path.GetDirectoryName(path), name + ".*").OrderBy(f => f, StringComparer.Ordinal)
                .FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase));
            if (found == null) return texture;
            UniformReader.CurrentHost.RegisterTexture(found, null, out Texture replacement);
            return replacement;
        }

        private static string TexturePath(Texture texture) {
            return (texture?.Origin as PathOrigin)?.Path;
        }
    }
}
