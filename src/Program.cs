/*
 * Console entry point that converts each file named on the command line, or picked in a file
 * dialog when none are given. It chooses a converter by extension and writes the result next to
 * the input with a second extension appended. One particular first argument is removed from the
 * list and enables the binary-to-CSV direction. The console waits for Enter before exiting.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace HmmoConverter
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            bool HiddenSwitch = false;
            if (args.Length != 0 && args[0].ToLowerInvariant() == "-fuckyoushamelesspirate") {
                HiddenSwitch = true;
                args = args.Skip(1).ToArray();
            }
            if (Console.WindowWidth > 0) Console.WriteLine(new string('-', Console.WindowWidth - 1));
            Console.WriteLine(Extension.GetAuthorInfo(true));
            if (Console.WindowWidth > 0)  Console.WriteLine(new string('-', Console.WindowWidth - 1));
            Console.WriteLine();
            // Records the starting directory before any converter pushes one, so that popping all
            // entries returns here.
            CWDManager.InitCWD();
            // The parsers report problems through this host, so it must be set before any file is
            // loaded.
            UniformReader.CurrentHost = new ConverterHostInterface();
            
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = "Select File";
            dialog.Multiselect = true;
            if (HiddenSwitch) {
                dialog.Filter = "All Supported|*.conf;*.csv;*.b3d;*.hmmo|Convert Configuration|*.conf|CSV/B3D Object|*.csv;*.b3d|Hmmsim Object|*.hmmo";
            } else {
                dialog.Filter = "All Supported|*.conf;*.csv;*.b3d|Convert Configuration|*.conf|CSV/B3D Object|*.csv;*.b3d";
            }

            string[] files;
            if (args.Length != 0) {
                // Command-line files take precedence, and the dialog is not shown.
                files = args;
            } else if (dialog.ShowDialog() == DialogResult.OK) {
                files = dialog.FileNames;
            } else {
                return;
            }

            try {
                foreach (string file in files) {
                    Console.ResetColor();
                    switch (Path.GetExtension(file).ToLowerInvariant()) {
                        case ".hmmo":
                            if (HiddenSwitch) {
                                // The output name is the input plus .csv, e.g. model.hmmo becomes
                                // model.hmmo.csv.
                                Hmmo2Csv.Convert(file, file + ".csv");
                            } else {
                                Console.WriteLine("Unsupported Format.");
                            }

                            break;
                        case ".csv":
                        case ".b3d":
                        // .obj is accepted here even though the dialog filters do not list it.
                        case ".obj":
                            Uniform2Hmmo.Convert(file, file + ".hmmo");
                            break;
                        case ".conf":
                            {
                                Conf2Hmmo.Convert(file, file + ".hmmo");
                            }
                            break;
                        default:
                            Console.WriteLine("Unsupported Format.");
                            break;
                    }

                    Console.ForegroundColor = ConsoleColor.Blue;
                    Console.WriteLine("Completed.");
                    Console.WriteLine();
                }

                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine("Conversion has been finished for all models.");
            }catch (Exception exception) {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine();
                Console.WriteLine("Error During Conversion:");
                Console.WriteLine(exception.GetType().FullName);
                Console.WriteLine(exception.ToString());
                Console.WriteLine();
                Console.WriteLine("FAILED!");
            }

            // Keeps the window open until Enter is pressed.
            Console.ReadLine();
        }
    }
}
