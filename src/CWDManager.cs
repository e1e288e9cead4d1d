/*
 * Keeps a stack of working directories so that relative paths inside a file being read resolve
 * against that file's folder. Each push switches the process directory to the new top. Each pop
 * returns to the entry below, or to the directory recorded by InitCWD once the stack is empty or
 * its top is an empty string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace HmmoConverter {
    internal static class CWDManager {
        private static string InitialCWD = "";
        private static Stack<string> CWDStack = new Stack<string>();

        public static void PushCWD(string file) {
            CWDStack.Push(Path.GetDirectoryName(file));
            ApplyCWD();
        }

        public static void InitCWD() {
            InitialCWD = Environment.CurrentDirectory;
        }

        public static void PopCWD() {
            if (CWDStack.Count > 0) CWDStack.Pop();
            ApplyCWD();
        }

        public static string FirstCWD() {
            // Stack enumeration runs from top to bottom, so Last gives the earliest pushed
            // directory.
            return CWDStack.Last();
        }

        private static void ApplyCWD() {
            if (CWDStack.Count > 0) {
                string peek = CWDStack.Peek();
                if (peek != "") {
                    Environment.CurrentDirectory = peek;
                } else {
                    Environment.CurrentDirectory = InitialCWD;
                }
            }
            else {
                Environment.CurrentDirectory = InitialCWD;
            }
        }
    }
}
