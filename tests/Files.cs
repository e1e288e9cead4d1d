using System;
using System.IO;
using System.Reflection;
using HmmoConverter;
using Xunit;

// Conversions change the process's working directory, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HmmoConverter.Tests {
    internal static class Files {
        public const string HiddenSwitch = "-fuckyoushamelesspirate";

        public static string NewFolder() {
            string folder = Path.Combine(Path.GetTempPath(), "hmmo-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "tex"));
            return folder;
        }

        public static string Write(string folder, string name, params string[] lines) {
            string path = Path.Combine(folder, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>
        /// Runs the program's entry point and returns what it printed.
        /// </summary>
        public static string Main(params string[] args) {
            TextWriter output = Console.Out;
            StringWriter printed = new StringWriter();
            Console.SetOut(printed);
            Console.SetIn(new StringReader(""));
            try {
                typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
            } finally {
                Console.SetOut(output);
            }
            return printed.ToString();
        }

        /// <summary>
        /// Turns a .hmmo back into CSV through the hidden switch and returns that CSV, every block read in step.
        /// </summary>
        public static string ReadBack(string hmmo) {
            Assert.DoesNotContain("Unsupported", Main(HiddenSwitch, hmmo));
            return File.ReadAllText(hmmo + ".csv");
        }
    }
}
