// Stand-in for the OpenBveApi library: the vector and colour types that HmmoConverter calls.
namespace OpenBveApi.Math {
    /// <summary>
    /// Offers only equality and hashing, while the OpenBveApi Vector3 also has arithmetic operators
    /// and vector helpers.
    /// </summary>
    public struct Vector3 {
        public double X;
        public double Y;
        public double Z;

        public Vector3(double x, double y, double z) {
            X = x;
            Y = y;
            Z = z;
        }

        public static bool operator ==(Vector3 a, Vector3 b) {
            return a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        }

        public static bool operator !=(Vector3 a, Vector3 b) {
            return !(a == b);
        }

        public override bool Equals(object obj) {
            return obj is Vector3 other && this == other;
        }

        public override int GetHashCode() {
            return (X, Y, Z).GetHashCode();
        }
    }

    public struct Vector2 {
        public double X;
        public double Y;

        public Vector2(double x, double y) {
            X = x;
            Y = y;
        }
    }
}

namespace OpenBveApi.Colors {
    public struct Color24 {
        public byte R;
        public byte G;
        public byte B;

        public static readonly Color24 Black = new Color24(0, 0, 0);

        public Color24(byte r, byte g, byte b) {
            R = r;
            G = g;
            B = b;
        }
    }

    public struct Color32 {
        public byte R;
        public byte G;
        public byte B;
        public byte A;

        public static readonly Color32 White = new Color32(255, 255, 255, 255);

        public Color32(byte r, byte g, byte b, byte a) {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public static explicit operator Color32(Color24 color) {
            return new Color32(color.R, color.G, color.B, 255);
        }
    }
}
