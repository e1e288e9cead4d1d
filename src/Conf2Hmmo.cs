/*
 * Converts a sectioned config file into a binary file that starts with the tag "HmmObj10".
 * Parse.File turns the config into a list of sections. A "config" section sets hack and
 * optimization flags on UniformReader and HmmoWriter. Each "mesh" or "object" section with a name
 * gets its own head, an optional keyframe table and its models, written through
 * Uniform2Hmmo.Convert. Sections without a name have their models joined into one shared
 * StaticObject, which is written once at the end. Keyframe text goes through ParseKFL for each
 * channel and then MergeKFL, and ParseKFL shares lastKeyFrames across sections.
 */
using Confused;
using OpenBveApi.Math;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OpenBveApi.Objects;

namespace HmmoConverter
{
    static class Conf2Hmmo
    {
        /// <summary>
        /// One slot for each of the nine keyframe channels, indexed like the key0 to key8 names.
        /// Each slot holds the last non-empty parse of that channel, so a later section can use
        /// "duplicate".
        /// </summary>
        static double[][] lastKeyFrames = new double[9][];

        public static void Convert(string inputFile, string outputFile)
        {
            System.Console.WriteLine(inputFile);
            // Cleared on each call, so "duplicate" can only reach sections of the current file.
            lastKeyFrames = new double[9][];
            string fullpath = Path.GetFullPath(inputFile);
            // Paired with PopCWD after the output file is closed.
            CWDManager.PushCWD(fullpath);
            UniformReader.ResetConfig();
            HmmoWriter.ResetConfig();
            using (FileStream fs = new FileStream(outputFile, FileMode.OpenOrCreate, FileAccess.Write))
            {
                using (BinaryWriter binaryWriter = new BinaryWriter(fs))
                {
                    // OpenOrCreate does not truncate, so without this an older, longer file would
                    // keep its trailing bytes.
                    fs.SetLength(0);
                    binaryWriter.Write("HmmObj10".ToCharArray());
                    KeyValueStore armature = Parse.File(fullpath);
                    int mcnt = 0, ccnt = 0;
                    // Gathers every unnamed mesh so they can be written as a single object after
                    // the loop.
                    StaticObject collectedObj = new StaticObject(UniformReader.CurrentHost);
                    foreach (var dict in armature)
                    {
                        if (dict.Key == "config")
                        {
                            // Flags are found by substring, so "legacy cylinder" turns on both. A
                            // missing key gives "", which turns all of them off.
                            string conf_hack = TryDict(dict, "hack", "").ToLowerInvariant();
                            UniformReader.SetHacks(conf_hack.Contains("legacy"), conf_hack.Contains("cylinder"), conf_hack.Contains("extension"));
                            string conf_optimize = TryDict(dict, "dontoptimize", "").ToLowerInvariant();
                            // Optimization stays on unless the dontoptimize text names it.
                            HmmoWriter.OptimizeObject = !conf_optimize.Contains("object");
                            HmmoWriter.OptimizeMaterial = !conf_optimize.Contains("material");
                            string hmmsimfunc = TryDict(dict, "hmmsimfunc", "").ToLowerInvariant();
                            HmmoWriter.AutoLightMap = hmmsimfunc.Contains("autolightmap");
                        }
                        else if (dict.Key == "mesh" || dict.Key == "object")
                        {
                            mcnt++;
                            string objName = TryDict(dict, "name", "");
                            Vector3 displacement = new Vector3();
                            // For example "1, 2.5, 0" gives (1, 2.5, 0). "1,2" or any non-number
                            // warns and falls back to the zero vector. A missing key leaves the
                            // zero vector with no warning.
                            string[] pos = TryDict(dict, "position", "").Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries)?.Select(p => p.Trim())?.ToArray();
                            if (pos?.Length > 0)
                            {
                                if (pos.Length != 3 || !pos[0].TPDouble(out displacement.X) || !pos[1].TPDouble(out displacement.Y) || !pos[2].TPDouble(out displacement.Z))
                                {
                                    "Invalid Position Statement.".Warning();
                                    displacement = new Vector3();
                                }
                            }
                            // Both lists are joined with a comma, and empty entries are dropped,
                            // so either key may be absent.
                            string models = TryDict(dict, "model", "") + "," + TryDict(dict, "states", "");
                            string[] objs = models.Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries)?.Select(p => p.Trim())?.ToArray();
                            // An empty name sends the models into collectedObj instead of writing
                            // a separate head.
                            if (objName == "")
                            {
                                ccnt++;
                                foreach (string path in objs)
                                {
                                    StaticObject newobj = UniformReader.LoadObject(path, displacement);
                                    // Models that fail to load are skipped, so the merged object
                                    // holds only those that loaded.
                                    if (newobj == null) continue;
                                    collectedObj.JoinObjects(newobj);
                                }
                            }
                            else
                            {
                                double[] local = null;
                                string[] localstr = TryDict(dict, "local", "").Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries)?.Select(p => p.Trim())?.ToArray();
                                // The matrix needs exactly 12 numbers. One non-number drops the
                                // whole matrix back to null, and any other count except zero only
                                // warns.
                                if (localstr.Length == 12)
                                {
                                    local = new double[12];
                                    for (int i = 0; i < 12; i++)
                                        if (!localstr[i].TPDouble(out local[i]))
                                        {
                                            local = null;
                                            "Non-number in Local Matrix Config".Warning();
                                            break;
                                        }
                                }
                                else if (localstr.Length != 0)
                                {
                                    "Invalid Local Matrix Config".Warning();
                                }
                                // The head goes into the stream before the optional KeyFrames
                                // block and the mesh data.
                                HmmoWriter.WriteHead(binaryWriter, objName, local, false);
                                // Each channel accepts its numeric key or its letter alias, and
                                // the numeric one wins. Channels 6 to 8 are scale, so their empty
                                // default is 1, not 0.
                                double[,] keyframes = MergeKFL(new List<double>[] {
                                    ParseKFL(0,TryDict2(dict,"key0","keytx","")),
                                    ParseKFL(1,TryDict2(dict,"key1","keyty","")),
                                    ParseKFL(2,TryDict2(dict,"key2","keytz","")),
                                    ParseKFL(3,TryDict2(dict,"key3","keyrx","")),
                                    ParseKFL(4,TryDict2(dict,"key4","keyry","")),
                                    ParseKFL(5,TryDict2(dict,"key5","keyrz","")),
                                    ParseKFL(6,TryDict2(dict,"key6","keysx",""),true),
                                    ParseKFL(7,TryDict2(dict,"key7","keysy",""),true),
                                    ParseKFL(8,TryDict2(dict,"key8","keysz",""),true)});
                                // The block is skipped only for a single row that is exactly the
                                // identity: zero translation and rotation, unit scale.
                                if (keyframes.GetLength(0) > 1 || !IsDefault(keyframes))
                                {
                                    binaryWriter.WriteSizedString("KeyFrames");
                                    // A row count, then rows times 9 values in row order, each
                                    // double narrowed to a float.
                                    binaryWriter.Write(keyframes.GetLength(0));
                                    System.Console.WriteLine("KeyFrames for Mesh#{0,-4} {1}:", mcnt.ToString(), objName);
                                    for (int i = 0; i < keyframes.GetLength(0); i++)
                                    {
                                        System.Console.Write("{0,8}:", i.ToString());
                                        for (int j = 0; j < keyframes.GetLength(1); j++)
                                        {
                                            // For the console only. For example 1.23456 prints as
                                            // "1.2346".
                                            System.Console.Write("{0,9}", keyframes[i, j].ToString("###0.####"));
                                            binaryWriter.Write((float)keyframes[i, j]);
                                        }
                                        System.Console.WriteLine();
                                    }
                                }
                                Uniform2Hmmo.Convert(objs, outputFile, binaryWriter, displacement);
                            }
                        }
                    }
                    // Unnamed meshes are written last, under a head carrying the author info and
                    // no local matrix.
                    if (ccnt > 0)
                    {
                        HmmoWriter.WriteHead(binaryWriter, Extension.GetAuthorInfo(), null, false);
                        HmmoWriter.WriteObject(collectedObj, outputFile, binaryWriter);
                    }
                }
            }
            CWDManager.PopCWD();
        }

        /// <summary>
        /// Reads space-separated tokens. A number becomes a frame. A token like "linear*3" or
        /// "3*linear" inserts that many eased frames between the numbers on either side. A token
        /// without '*' inserts one frame.
        /// </summary>
        private static List<double> ParseKFL(int index, string KFL, bool isScale = false)
        {
            // When there is nothing to copy, it warns and goes on to parse the same text normally.
            if (KFL.Trim().ToLowerInvariant() == "duplicate")
            {
                if (lastKeyFrames[index] != null && lastKeyFrames[index].Length > 0)
                {
                    // A copy is returned because MergeKFL appends padding to the list, which must
                    // not change the stored array.
                    return new List<double>(lastKeyFrames[index]);
                }
                else
                {
                    "Cannot duplicate frames： no previous source!".Warning();
                }
            }
            string[] strs = KFL.Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries)?.Select(p => p.Trim().ToLowerInvariant())?.ToArray();
            List<double> frames = new List<double>();

            for (int i = 0; i < strs.Length; i++)
            {
                if (strs[i].TPDouble(out double result))
                {
                    frames.Add(result);
                    continue;
                }
                string[] easingstrs = strs[i].Split('*')?.Select(p => p.Trim().ToLowerInvariant())?.ToArray();
                string easingstr;
                int times;
                if (easingstrs.Length < 2)
                {
                    easingstr = easingstrs[0];
                    times = 1;
                }
                else if (easingstrs[0].TPInt(out times))
                {
                    easingstr = easingstrs[1];
                }
                else if (easingstrs[1].TPInt(out times))
                {
                    easingstr = easingstrs[0];
                }
                else
                {
                    "Invalid Notation at {0}".Warning(KFL);
                    continue;
                }
                if (!System.Enum.TryParse(easingstr, true, out Easings.Functions easing))
                {
                    "Invalid Easing Type {0} at {1}".Warning(easingstr, KFL);
                    continue;
                }
                // At either end of the list the missing neighbour is the channel default: 1 for
                // scale, 0 otherwise.
                double lastkey = isScale ? 1 : 0;
                double nextkey = isScale ? 1 : 0;
                if (i > 0) strs[i - 1].TPDouble(out lastkey);
                if (i < strs.Length - 1) strs[i + 1].TPDouble(out nextkey);
                for (int j = 0; j < times; j++)
                {
                    // Points are spaced evenly and never hit 0 or 1. For times = 3, k is 0.25, 0.5
                    // and 0.75, so the neighbouring numbers are not repeated.
                    double k = (j + 1) * 1.0 / (times + 1);
                    frames.Add(lastkey + Easings.Interpolate(k, easing) * (nextkey - lastkey));
                }
            }
            // An empty result gets one default frame, and the stored frames are left unchanged, so
            // "duplicate" still refers to the last real list.
            if (frames.Count < 1)
            {
                frames.Add(isScale ? 1 : 0);
            }
            else
            {
                lastKeyFrames[index] = frames.ToArray();
            }
            return frames;
        }

        /// <summary>
        /// Pads every channel to the longest by repeating its last value. The result has one row
        /// per frame and one column per channel. For example, channel lengths 3 and 1 make the
        /// second channel repeat its value three times. The caller's lists are changed in place.
        /// ParseKFL never returns an empty list, so Last() has a value.
        /// </summary>
        private static double[,] MergeKFL(List<double>[] sources)
        {
            int rowcount = 0;
            foreach (var s in sources)
            {
                if (s.Count > rowcount) rowcount = s.Count;
            }
            foreach (var s in sources)
            {
                while (s.Count < rowcount)
                {
                    s.Add(s.Last());
                }
            }
            double[,] result = new double[rowcount, sources.Length];
            for (int row = 0; row < rowcount; row++)
                for (int col = 0; col < sources.Length; col++)
                    result[row, col] = sources[col][row];
            return result;
        }

        /// <summary>
        /// True only for a 1x9 table with zero translation and rotation and a scale of 1, 1, 1.
        /// </summary>
        private static bool IsDefault(double[,] src)
        {
            return src.GetLength(0) == 1 && src.GetLength(1) == 9 &&
                src[0, 0] == 0 && src[0, 1] == 0 && src[0, 2] == 0 &&
                src[0, 3] == 0 && src[0, 4] == 0 && src[0, 5] == 0 &&
                src[0, 6] == 1 && src[0, 7] == 1 && src[0, 8] == 1;
        }

        /// <summary>
        /// The parser lowercases keys, so key must be given in lowercase to match.
        /// </summary>
        private static string TryDict(KeyValuePair<string, KeyValue> dict, string key, string fallback = "")
        {
            if (dict.Value.ContainsKey(key))
                return dict.Value[key];
            return fallback;
        }

        /// <summary>
        /// key1 is tried first, and key2 is used only when key1 is missing.
        /// </summary>
        private static string TryDict2(KeyValuePair<string, KeyValue> dict, string key1, string key2, string fallback = "")
        {
            if (dict.Value.ContainsKey(key1))
                return dict.Value[key1];
            else if (dict.Value.ContainsKey(key2))
                return dict.Value[key2];
            return fallback;
        }
    }
}
