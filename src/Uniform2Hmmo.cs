/*
 * Converts CSV, B3D or Wavefront objects into the binary mesh format, either one file per output
 * or several files merged into one mesh. It writes a header and then passes the loaded object to
 * HmmoWriter.
 */
using System;
using System.IO;
using OpenBveApi.Colors;
using OpenBveApi.Math;
using OpenBveApi.Objects;

namespace HmmoConverter {
    internal static class Uniform2Hmmo {
        public static void Convert(string inputFile, string outputFile) {
            using (FileStream fs = new FileStream(outputFile, System.IO.FileMode.OpenOrCreate, FileAccess.Write)) {
                using (BinaryWriter writer = new BinaryWriter(fs)) {
                    fs.SetLength(0);
                    HmmoWriter.WriteHead(writer);
                    StaticObject staticObject = UniformReader.LoadObject(inputFile);
                    // On a failed load the output keeps only the header already written.
                    if (staticObject == null) return;
                    HmmoWriter.WriteObject(staticObject, outputFile, writer);
                }
            }
        }
        
        public static void Convert(string[] inputFiles, string outputFile) {
            using (FileStream fs = new FileStream(outputFile, System.IO.FileMode.OpenOrCreate, FileAccess.Write)) {
                using (BinaryWriter writer = new BinaryWriter(fs)) {
                    fs.SetLength(0);
                    HmmoWriter.WriteHead(writer);
                    Convert(inputFiles, outputFile, writer);
                }
            }
        }
        
        public static void Convert(string[] inputFiles, string outputFile, BinaryWriter writer, Vector3 offset = default) {
            StaticObject staticObject = new StaticObject(UniformReader.CurrentHost);
            foreach (string inputFile in inputFiles) {
                Console.WriteLine(inputFile);
                // The same offset is applied to every file before it is joined.
                StaticObject newObject = UniformReader.LoadObject(inputFile, offset);
                // A failed load of any file ends the call before WriteObject, so none of the files
                // are written to the stream.
                if (newObject == null) return;
                staticObject.JoinObjects(newObject);
            }
            HmmoWriter.WriteObject(staticObject, outputFile, writer);
        }
    }
}
