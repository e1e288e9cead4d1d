// Stand-in for the OpenBveApi library: the object and mesh types that HmmoConverter calls.
using System;
using System.Collections.Generic;
using System.Linq;
using OpenBveApi.Colors;
using OpenBveApi.Hosts;
using OpenBveApi.Math;
using OpenBveApi.Textures;

namespace OpenBveApi.Objects {
    public abstract class UnifiedObject {
    }

    public class StaticObject : UnifiedObject {
        public Mesh Mesh = new Mesh();

        /// <summary>
        /// The host argument is dropped here, while the OpenBveApi StaticObject keeps it for its
        /// later work.
        /// </summary>
        public StaticObject(HostInterface host) {
        }

        public void ApplyTranslation(double x, double y, double z) {
            foreach (VertexTemplate vertex in Mesh.Vertices) {
                vertex.Coordinates.X += x;
                vertex.Coordinates.Y += y;
                vertex.Coordinates.Z += z;
            }
        }

        public void JoinObjects(StaticObject other) {
            int vertexOffset = Mesh.Vertices.Length;
            int materialOffset = Mesh.Materials.Length;
            Mesh.Vertices = Mesh.Vertices.Concat(other.Mesh.Vertices).ToArray();
            Mesh.Materials = Mesh.Materials.Concat(other.Mesh.Materials).ToArray();
            Mesh.Faces = Mesh.Faces.Concat(other.Mesh.Faces.Select(face => new MeshFace(
                face.Vertices.Select(v => new MeshFaceVertex(v.Index + vertexOffset)).ToArray(),
                (ushort)(face.Material + materialOffset), face.TwoSided))).ToArray();
        }

        /// <summary>
        /// Unless preserveVertices is set, vertices that no face uses are dropped and those equal in
        /// position and texture coordinates are merged. Nothing is done above faceLimit faces
        /// (0 for no limit).
        /// </summary>
        public void OptimizeObject(bool preserveVertices, int faceLimit, bool dropDegenerateFaces) {
            if (faceLimit > 0 && Mesh.Faces.Length > faceLimit) return;
            if (!preserveVertices) {
                var merged = new Dictionary<(Vector3, double, double), int>();
                List<VertexTemplate> vertices = new List<VertexTemplate>();
                foreach (MeshFace face in Mesh.Faces) {
                    for (int i = 0; i < face.Vertices.Length; i++) {
                        VertexTemplate vertex = Mesh.Vertices[face.Vertices[i].Index];
                        var key = (vertex.Coordinates, vertex.TextureCoordinates.X, vertex.TextureCoordinates.Y);
                        if (!merged.TryGetValue(key, out int index)) {
                            index = vertices.Count;
                            merged.Add(key, index);
                            vertices.Add(vertex);
                        }
                        face.Vertices[i] = new MeshFaceVertex(index);
                    }
                }
                Mesh.Vertices = vertices.ToArray();
            }
            if (dropDegenerateFaces) {
                Mesh.Faces = Mesh.Faces.Where(face => face.Vertices.Select(v => v.Index).Distinct().Count() >= 3).ToArray();
            }
        }
    }

    public class Mesh {
        public VertexTemplate[] Vertices = new VertexTemplate[0];
        public MeshFace[] Faces = new MeshFace[0];
        public MeshMaterial[] Materials = new MeshMaterial[0];
    }

    public class VertexTemplate {
        public Vector3 Coordinates;
        public Vector2 TextureCoordinates;

        public VertexTemplate(Vector3 coordinates, Vector2 textureCoordinates) {
            Coordinates = coordinates;
            TextureCoordinates = textureCoordinates;
        }
    }

    /// <summary>
    /// Holds only an index, while the OpenBveApi type also carries a vertex normal.
    /// </summary>
    public struct MeshFaceVertex {
        public ushort Index;

        public MeshFaceVertex(int index) {
            Index = (ushort)index;
        }
    }

    public class MeshFace {
        public MeshFaceVertex[] Vertices;
        public ushort Material;
        /// <summary>
        /// Set by the face commands that show both sides of a face.
        /// </summary>
        public bool TwoSided;

        public MeshFace(MeshFaceVertex[] vertices, ushort material, bool twoSided) {
            Vertices = vertices;
            Material = material;
            TwoSided = twoSided;
        }
    }

    [Flags]
    public enum MeshMaterialFlags {
        Transparent = 1,
        Emissive = 2
    }

    public class MeshMaterial {
        public Color32 Color = Color32.White;
        public MeshMaterialFlags Flags;
        public Color24 TransparentColor;
        public Color24 EmissiveColor;
        public Texture DaytimeTexture;
        public Texture NighttimeTexture;
    }
}
