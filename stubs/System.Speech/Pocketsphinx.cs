// Part of the System.Speech stand-in: runs Debian's pocketsphinx_continuous (and sox) and reads
// what it heard. No process it starts outlives the program.
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace System.Speech.Recognition {
    /// <summary>What pocketsphinx heard between two pauses: the words, with the posterior
    /// probability it gives each and the time they span, in seconds.</summary>
    internal sealed class Utterance {
        internal readonly List<string> Words = new List<string>();
        internal readonly List<double> Posteriors = new List<double>();
        internal double Start;
        internal double End;

        /// <summary>The mean posterior of the words, at most 1.</summary>
        internal float Confidence() {
            double sum = 0;
            foreach (double posterior in Posteriors) sum += posterior;
            return (float)Math.Min(1.0, sum / Posteriors.Count);
        }

        /// <summary>The first utterance with a word in it, or null.</summary>
        internal static Utterance FirstSaid(List<Utterance> utterances) {
            foreach (Utterance utterance in utterances) {
                if (utterance.Words.Count > 0) return utterance;
            }
            return null;
        }
    }

    internal sealed class Pocketsphinx : IDisposable {
        private const string Program = "pocketsphinx_continuous";
        private static readonly List<Process> Running = new List<Process>();
        private static readonly Dictionary<string, HashSet<string>> Dictionaries = new Dictionary<string, HashSet<string>>();
        private readonly Process process;

        static Pocketsphinx() {
            AppDomain.CurrentDomain.ProcessExit += delegate {
                lock (Running) {
                    foreach (Process running in Running.ToArray()) Kill(running);
                }
            };
        }

        private Pocketsphinx(Process process) {
            this.process = process;
        }

        /// <summary>Starts pocketsphinx to read its log line by line; what it prints is let go.</summary>
        internal static Pocketsphinx Start(List<string> arguments) {
            Process process = Launch(Program, arguments);
            process.OutputDataReceived += delegate { };
            process.BeginOutputReadLine();
            return new Pocketsphinx(process);
        }

        internal string ReadLogLine() {
            return process.StandardError.ReadLine();
        }

        internal void Stop() {
            Kill(process);
        }

        public void Dispose() {
            Kill(process);
            process.WaitForExit();
            lock (Running) {
                Running.Remove(process);
            }
            process.Dispose();
        }

        /// <summary>Runs a program to its end, and throws with its error lines if it fails.</summary>
        internal static string Run(string program, IList<string> arguments) {
            using (Process process = Launch(program, arguments)) {
                StringBuilder errors = new StringBuilder();
                process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) {
                    // pocketsphinx's log and its list of settings are left out.
                    if (e.Data != null && e.Data.Trim().Length > 0 && !e.Data.StartsWith("INFO", StringComparison.Ordinal)
                        && !e.Data.StartsWith("-", StringComparison.Ordinal) && !e.Data.StartsWith("[", StringComparison.Ordinal)
                        && errors.Length < 1000) errors.Append(' ').Append(e.Data.Trim());
                };
                process.BeginErrorReadLine();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                lock (Running) {
                    Running.Remove(process);
                }
                if (process.ExitCode != 0) throw new InvalidOperationException(program + " failed (exit code " + process.ExitCode + "):" + errors);
                return output;
            }
        }

        /// <summary>Hears a 16 kHz 16-bit mono sound file (.wav, or raw samples) with one
        /// grammar. With "-time yes" pocketsphinx prints each utterance's words on one line,
        /// then a line for each word and filler: the word, its start and end, its posterior.</summary>
        internal static List<Utterance> Decode(List<string> search, string sound) {
            List<string> arguments = new List<string>(search);
            arguments.AddRange(new[] { "-infile", sound, "-time", "yes" });
            List<Utterance> utterances = new List<Utterance>();
            Utterance current = null;
            foreach (string line in Run(Program, arguments).Split('\n')) {
                string[] parts = line.Trim().Split(' ');
                double start, end, posterior;
                if (parts.Length == 4 && Number(parts[1], out start) && Number(parts[2], out end) && Number(parts[3], out posterior)) {
                    // Fillers such as <s>, <sil>, [NOISE] and the empty (NULL) are no words; a
                    // variant mark such as "(2)" is dropped.
                    string word = parts[0];
                    if (current == null || word.StartsWith("<", StringComparison.Ordinal) || word.StartsWith("[", StringComparison.Ordinal)
                        || word.StartsWith("(", StringComparison.Ordinal)) continue;
                    int variant = word.IndexOf('(');
                    if (variant > 0) word = word.Substring(0, variant);
                    if (current.Words.Count == 0) current.Start = start;
                    current.Words.Add(word);
                    current.Posteriors.Add(posterior);
                    current.End = end;
                } else {
                    current = new Utterance();
                    utterances.Add(current);
                }
            }
            return utterances;
        }

        /// <summary>The words of a pronunciation dictionary, without variant marks.</summary>
        internal static HashSet<string> Words(string dictionary) {
            lock (Dictionaries) {
                HashSet<string> words;
                if (Dictionaries.TryGetValue(dictionary, out words)) return words;
                words = new HashSet<string>(StringComparer.Ordinal);
                foreach (string line in File.ReadLines(dictionary)) {
                    int end = line.IndexOfAny(new[] { ' ', '\t', '(' });
                    if (end > 0) words.Add(line.Substring(0, end));
                }
                Dictionaries[dictionary] = words;
                return words;
            }
        }

        private static bool Number(string text, out double value) {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        private static Process Launch(string program, IList<string> arguments) {
            StringBuilder line = new StringBuilder();
            foreach (string argument in arguments) {
                line.Append(line.Length == 0 ? "\"" : " \"").Append(argument.Replace("\\", "\\\\").Replace("\"", "\\\"")).Append('"');
            }
            ProcessStartInfo start = new ProcessStartInfo(program, line.ToString());
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            lock (Running) {
                Process process = Process.Start(start);
                Running.Add(process);
                return process;
            }
        }

        private static void Kill(Process process) {
            try {
                if (!process.HasExited) process.Kill();
            } catch (InvalidOperationException) {
                // It has ended already.
            }
        }
    }
}
