using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;

namespace Confused
{

    /// <summary>
    /// A list rather than a dictionary, so repeated sections such as several [mesh] keep their
    /// order.
    /// </summary>
    public class KeyValueStore : List<KeyValuePair<string, KeyValue>>
    {
    }

    public class KeyValue : Dictionary<string, string>
    {
    }

    /// <summary>
    /// How stuff get parsed.
    /// </summary>
    public static class Parse
    {
        public static KeyValueStore String(string conf)
        {
            KeyValueStore kvs = new KeyValueStore();

            using (StringReader sr = new StringReader(conf))
            {
                string line;
                KeyValue kv = null;
                while ((line = sr.ReadLine()) != null)
                {
                    // '#' anywhere starts a comment, so values cannot contain it.
                    line = line.Split('#')[0].Trim(); //Remove comments
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        // Section names and keys are lowercased, while values keep their case.
                        string section = line.TrimStart('[').TrimEnd(']').ToLowerInvariant();
                        kv = new KeyValue();
                        kvs.Add(new KeyValuePair<string, KeyValue>(section, kv));
                    }
                    else if (!string.IsNullOrEmpty(line))
                    {
                        if (!line.Contains("="))//Obviously invaild
                            continue;

                        // Only the text before a second '=' is kept as the value.
                        string[] keyvalue = line.Split(new[] { '=' });
                        // Lines before the first section header are dropped. A repeated key in one
                        // section throws, since Dictionary.Add rejects duplicates.
                        kv?.Add(keyvalue[0].Trim().ToLowerInvariant(), keyvalue[1].Trim());
                    }
                }
            }

            return kvs;
        }
        /// <summary>
        /// Load the Confile.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static KeyValueStore File(string path)
        {
            return String(System.IO.File.ReadAllText(path));
        }/// <summary>
         /// Converts a string into another object.
         /// </summary>
         /// <typeparam name="T">Type needed.</typeparam>
         /// <param name="value">Raw value.</param>
         /// <returns>Type converted.</returns>
        public static T Value<T>(string value)
        {
            // Uses the current culture, so decimal separators depend on the machine.
            return (T)Convert.ChangeType(value, typeof(T));
        }
        /// <summary>
        /// Converts an array of string into another object.
        /// </summary>
        /// <typeparam name="T">Type needed</typeparam>
        /// <param name="value">Array of raw value, seperated with ",". The space before and after "," will be trimmed.</param>
        /// <returns></returns>
        public static T[] Array<T>(string value)
        {
            // Empty entries are kept, so "1,,2" passes an empty string to Value.
            var values = value.Split(',');
            List<T> list = new List<T>();
            values.ToList().ForEach(x => list.Add(Value<T>(x.Trim())));
            return list.ToArray();
        }
    }
}
