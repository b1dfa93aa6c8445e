/*
 * Helpers that locate the built test programs, start them under mono in a chosen working folder
 * and collect what they print. Root is found once, when the type is first used, by walking up from
 * the test binaries to the folder holding ObtaRa.slnx. Exe builds a path under that root,
 * NewFolder gives each test its own scratch folder, and Run feeds standard input and returns
 * standard output with the exit code.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace ObtaRa.Tests {
    /// <summary>Starts a built program under mono, as its callers do.</summary>
    internal static class Programs {
        internal static readonly string Root = FindRoot();

        /// <summary>
        /// Builds the path from the project name and file name, for example Exe("RawPrint",
        /// "RawPrint.exe") gives Root/RawPrint/bin/Debug/net48/RawPrint.exe.
        /// </summary>
        internal static string Exe(string project, string name) {
            return Path.Combine(Root, project, "bin", "Debug", "net48", name);
        }

        /// <summary>Writes the input, closes it when asked (else only once the program has ended),
        /// and answers standard output and the exit code.</summary>
        internal static (string Output, int ExitCode) Run(string exe, string workFolder, string input, bool endInput,
                IDictionary<string, string> environment, params string[] args) {
            ProcessStartInfo start = new ProcessStartInfo("mono") {
                WorkingDirectory = workFolder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // ArgumentList passes each entry as one argument, so a spoken phrase with spaces such
            // as "eight nine nine" reaches the program whole.
            start.ArgumentList.Add(exe);
            foreach (string arg in args) start.ArgumentList.Add(arg);
            if (environment != null) {
                // These entries are added to or replace the inherited environment for the child
                // process only.
                foreach (KeyValuePair<string, string> pair in environment) start.Environment[pair.Key] = pair.Value;
            }
            using (Process process = Process.Start(start)) {
                process.StandardInput.Write(input);
                process.StandardInput.Flush();
                // When the input is left open, it is closed only when the using block disposes the
                // process, so the program must end by itself, for example on a quit line or its
                // own time limit.
                if (endInput) process.StandardInput.Close();
                process.ErrorDataReceived += delegate { };
                // Standard error is drained in the background and thrown away, so a full error
                // pipe cannot stall the program while standard output is read to its end.
                process.BeginErrorReadLine();
                string output = process.StandardOutput.ReadToEnd();
                // ReadToEnd returns once the program closes its output, and WaitForExit then makes
                // sure ExitCode can be read.
                process.WaitForExit();
                return (output, process.ExitCode);
            }
        }

        internal static string NewFolder() {
            string folder = Path.Combine(Path.GetTempPath(), "obtara-" + Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Climbs one parent at a time; if no ancestor holds the solution file, GetDirectoryName
        /// returns null at the top and Path.Combine throws.
        /// </summary>
        private static string FindRoot() {
            string folder = System.AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "ObtaRa.slnx"))) folder = Path.GetDirectoryName(folder);
            return folder;
        }
    }
}
