using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace HmmoConverter {
    static class Extension {
        public static void Warning(this string text, params object[] par) {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine(text, par);
            Console.ResetColor();
        }
        
        public static string GetAuthorInfo(bool display = false) {
            string date = "May 2020";
            System.Version ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            if (display) {
                return $"    HmmoBuilder {ver.Major}.{ver.Minor}\n    By Galvelio Soldalix (renlatec), {date}\n    Contact me at contact@builder.example\n    Visit my website at www.builder.example";
            } else {
                return "HmmoBuilder GalvelioSoldalix contact@builder.example";
            }
        }

        public static IEnumerable<string> Chunk(this string str, int chunkSize)
        {
            // A trailing remainder shorter than chunkSize is dropped. For example, "abcde" with
            // size 2 yields "ab" and "cd".
            return Enumerable.Range(0, str.Length / chunkSize).Select(i => str.Substring(i * chunkSize, chunkSize));
        }

        public static string MakeRelativePath(string workingDirectory, string fullPath) {
            string result = string.Empty;
            int offset;

            // this is the easy case.  The file is inside of the working directory.
            if(fullPath.StartsWith(workingDirectory + Path.DirectorySeparatorChar)) {
                // The +1 skips the separator. For example, "C:\a" and "C:\a\t.png" give "t.png".
                return fullPath.Substring(workingDirectory.Length+1);
            }

            // the hard case has to back out of the working directory
            string[] baseDirs = workingDirectory.Split(new [] { ':', '\\', '/' });
            string[] fileDirs = fullPath.Split(new [] { ':', '\\', '/' });

            // if we failed to split (empty strings?) or the drive letter does not match
            if(baseDirs.Length <= 0 || fileDirs.Length <= 0 || baseDirs[0] != fileDirs[0]) {
                // can't create a relative path between separate harddrives/partitions.
                return fullPath;
            }

            // skip all leading directories that match
            for(offset = 1; offset < baseDirs.Length; offset++) {
                if(baseDirs[offset] != fileDirs[offset]) {
                    break;
                }
            }

            // back out of the working directory
            for(int i = 0; i < (baseDirs.Length - offset); i++) {
                // Adds one "..\" for each working-directory level that does not match the target
                // path.
                result += "..\\";
            }

            // step into the file path
            for(int i = offset; i < fileDirs.Length-1; i++) {
                result += fileDirs[i] + "\\";
            }

            // append the file
            result += fileDirs[fileDirs.Length-1];

            return result;
        }
        
        
        public static string ReadSizedString(this BinaryReader reader) {
            byte length = reader.ReadByte();
            string buffer = new string(reader.ReadChars(length));
            return buffer;
        }

        /// <summary>
        /// The length prefix is the char count cast to a byte, so it only round-trips for strings
        /// of up to 255 chars.
        /// </summary>
        public static void WriteSizedString(this BinaryWriter writer, string src) {
            writer.Write((byte)src.Length);
            writer.Write(src.ToCharArray());
        }
        
        public static void Comment(this StreamWriter writer, string info) {
            writer.WriteLine("; " + info);
        }

        // TryParse Double
        public static bool TPDouble(this string src, out double result) {
            // Invariant culture makes "1.5" parse the same way regardless of the system locale.
            return double.TryParse(src, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }

        // TryParse Int
        public static bool TPInt(this string src, out int result) {
            return int.TryParse(src, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
        }
    }
}
