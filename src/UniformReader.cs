/*
 * Loads a CSV, B3D or Wavefront file into a static object through the OpenBveApi parsers, with the
 * file's folder as working directory during parsing. Compatibility settings are forwarded to both
 * parsers, and an extension workaround is applied to loaded meshes when enabled.
 */
using System.Text;
using OpenBveApi;
using OpenBveApi.Colors;
using OpenBveApi.Hosts;
using OpenBveApi.Math;
using OpenBveApi.Objects;

namespace HmmoConverter {
    public static partial class UniformReader {
        /// <summary>
        /// Set by Program before loading; also used to build the empty object that Uniform2Hmmo
        /// merges files into.
        /// </summary>
        public static HostInterface CurrentHost;
        public static void ResetConfig() {
            ExtensionHack = false;
        }
        
        public static void SetHacks(bool Legacy, bool Cylinder, bool Extension) {
            CsvB3dParser.SetCompatibilityHacks(Legacy, Cylinder);
            WavefrontParser.SetCompatibilityHacks(Legacy, Cylinder);
            ExtensionHack = Extension;
        }
        private static bool ExtensionHack = false;
        
        public static StaticObject LoadObject(string inputFile, Vector3 offset = default) {
            string f = System.IO.Path.GetFullPath(inputFile);
            // Relative paths inside the file, such as textures, resolve against its own folder
            // while it is parsed.
            CWDManager.PushCWD(f);
            // Load CSV/B3D object
            UnifiedObject tempObject;
            bool loaded;
            if (System.IO.Path.GetExtension(inputFile).ToLowerInvariant() == ".obj") {
                loaded = WavefrontParser.LoadObject(f, TextEncoding.GetSystemEncodingFromFile(f, (Encoding)null), out tempObject);
            } else {
                loaded = CsvB3dParser.LoadObject(f, TextEncoding.GetSystemEncodingFromFile(f, (Encoding)null), out tempObject);
            }
            // Popped on every path, so that a failed load leaves the next relative path as it was.
            CWDManager.PopCWD();
            if (!loaded) return null;
            StaticObject staticObject = tempObject as StaticObject;
            // A failed parse, or anything that is not a static object, yields null, which callers
            // treat as a failed load.
            if (staticObject == null) return null;

            // Adjust Object Position
            if (offset != default(Vector3)) {
                staticObject.ApplyTranslation(offset.X, offset.Y, offset.Z);
            }

            // Apply Core Workarounds
            if (ExtensionHack) {
                ObjectUtilty.HackExtension(ref staticObject.Mesh);
            }

            // Return
            return staticObject;
        }
    }
}
