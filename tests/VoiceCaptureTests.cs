/*
 * Runs VoiceCapture with its number, compile, listen and probe commands and compares its one-line
 * JSON answers with expected text. Each test works in its own scratch folder, which is the
 * program's working folder, so relative paths such as said.wav resolve there. Listen tests first
 * create a wave file with flite and, when needed, compile a phrases grammar before listening. Most
 * runs point PULSE_SERVER at a socket path that the test expects not to exist, and leave standard
 * input open with nothing written to it.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace ObtaRa.Tests {
    /// <summary>One class, so the listens run one after another, each inside the program's own
    /// 12 seconds.</summary>
    public class VoiceCaptureTests {
        private static readonly string VoiceCapture = Programs.Exe("VoiceCapture", "VoiceCapture.exe");
        /// <summary>
        /// Given to the child process only, through Run.
        /// </summary>
        private static readonly Dictionary<string, string> NoSoundServer = new Dictionary<string, string> {
            { "PULSE_SERVER", "unix:/nonexistent/pulse" }
        };

        private static string Answer(string folder, params string[] args) {
            // Nothing is written and input is not closed, so the program must end on its own;
            // surrounding whitespace is trimmed before comparing.
            return Programs.Run(VoiceCapture, folder, "", false, NoSoundServer, args).Output.Trim();
        }

        /// <summary>Speech made with flite, which pocketsphinx hears well.</summary>
        private static void Say(string folder, string words) {
            // Writes said.wav into the test folder, which the listen runs name relative to their
            // working folder.
            using (Process flite = Process.Start("flite", new[] { "-voice", "awb", "-t", words, "-o", Path.Combine(folder, "said.wav") })) {
                flite.WaitForExit();
                Assert.Equal(0, flite.ExitCode);
            }
        }

        [Fact]
        public void NumberReadsSpokenPricesAndRefusesTheRest() {
            // Each phrase is paired by index with the expected number below; for example "eight
            // ninety nine" and "eight hundred ninety nine" both give "899", while "one hundred
            // five five", "point five", "zero", "one point fifty zero" and "ten rupees" are
            // expected to give null.
            string[] said = {
                "eight nine nine", "eight ninety nine", "nineteen ninety nine", "eight hundred ninety nine",
                "two thousand five hundred", "eight point five zero", "one point fifty five",
                "one hundred five five", "point five", "zero", "one point fifty zero", "ten rupees"
            };
            // Accepted numbers are quoted JSON strings, while refusals are the bare JSON null.
            string[] numbers = { "\"899\"", "\"899\"", "\"1999\"", "\"899\"", "\"2500\"", "\"8.50\"", "\"1.55\"", "null", "null", "null", "null", "null" };
            List<string> args = new List<string> { "number" };
            args.AddRange(said);
            List<string> expected = new List<string>();
            // Builds the expected array of {"words","number"} objects in the same order as the
            // arguments.
            for (int i = 0; i < said.Length; i++) expected.Add("{\"words\":\"" + said[i] + "\",\"number\":" + numbers[i] + "}");
            Assert.Equal("[" + string.Join(",", expected) + "]", Answer(Programs.NewFolder(), args.ToArray()));
        }

        [Fact]
        public void AnythingElseShowsTheUsage() {
            // An unknown command such as "speak" is expected to print nothing and exit with code
            // 2.
            var run = Programs.Run(VoiceCapture, Programs.NewFolder(), "", true, null, "speak");
            Assert.Equal("", run.Output);
            Assert.Equal(2, run.ExitCode);
        }

        [Fact]
        public void CompileWritesReusesAndRemovesTheGrammar() {
            string folder = Programs.NewFolder();
            string phrases = Path.Combine(folder, "products.txt");
            // Each line holds a spoken phrase, a tab and the text to report; the capitalised
            // fourth line is expected to be left out, so the count is 3.
            File.WriteAllText(phrases, "tata salt\tTata Salt 1kg\namul butter\tAmul Butter 500g\nparle g\tParle-G\nTata Salt\tnot sayable\n");
            Assert.Equal("{\"compiled\":true,\"phrases\":3}", Answer(folder, "compile", "en-IN", "--phrases", phrases));
            string[] compiled = Directory.GetFiles(folder, "*.cfg");
            Assert.Single(compiled);
            // The grammar file name is the phrases file name followed by 16 lowercase hex digits.
            Assert.Matches(new Regex("products-[0-9a-f]{16}\\.cfg$"), compiled[0]);
            // The same phrases a second time reuse the compiled file and report cached.
            Assert.Equal("{\"compiled\":true,\"phrases\":3,\"cached\":true}", Answer(folder, "compile", "en-IN", "--phrases", phrases));
            File.WriteAllText(phrases, "Tata Salt\tnot sayable\n");
            // With no usable phrase left, nothing is compiled and the earlier .cfg is removed.
            Assert.Equal("{\"compiled\":false,\"phrases\":0}", Answer(folder, "compile", "en-IN", "--phrases", phrases));
            Assert.Empty(Directory.GetFiles(folder, "*.cfg"));
            // Without --phrases, compile answers with the "unknown" error.
            Assert.Equal("{\"error\":\"unknown\"}", Answer(folder, "compile", "en-IN"));
        }

        [Fact]
        public void ListenHearsAProductAndItsMrp() {
            string folder = Programs.NewFolder();
            string phrases = Path.Combine(folder, "products.txt");
            File.WriteAllText(phrases, "tata salt\tTata Salt 1kg\namul butter\tAmul Butter 500g\n");
            // The grammar has to exist before listen, which reads the same phrases file.
            Answer(folder, "compile", "en-IN", "--phrases", phrases);
            Say(folder, "tata salt m r p eight hundred ninety nine rupees");
            // The heard phrase is replaced by its display text and the spoken price is appended
            // after MRP as 899.
            Assert.Equal("{\"result\":\"Tata Salt 1kg MRP 899\"}", Answer(folder, "listen", "en-IN", "--phrases", phrases, "--wave", "said.wav"));
        }

        [Fact]
        public void ListenDictatesWithoutCompiledNames() {
            string folder = Programs.NewFolder();
            string phrases = Path.Combine(folder, "products.txt");
            File.WriteAllText(phrases, "tata salt\tTata Salt 1kg\n");
            Say(folder, "i need two packets of rice");
            // No compile runs here, so no grammar file exists and the spoken words are expected
            // back as they were heard.
            Assert.Equal("{\"result\":\"i need two packets of rice\"}", Answer(folder, "listen", "en-IN", "--phrases", phrases, "--wave", "said.wav"));
        }

        [Fact]
        public void ListenCancelledOnStandardInputAborts() {
            string folder = Programs.NewFolder();
            Say(folder, "i need two packets of rice");
            Assert.Equal("{\"error\":\"aborted\"}",
                Programs.Run(VoiceCapture, folder, "cancel\n", false, null, "listen", "en-IN", "--wave", "said.wav").Output.Trim());
        }

        [Fact]
        public void ProbeCountsNoMicrophoneAndListenWithNoSoundIsUnavailable() {
            string folder = Programs.NewFolder();
            // With no reachable sound server, probe still reports available with en-US only and
            // zero microphones.
            Assert.Equal("{\"available\":true,\"cultures\":[\"en-US\"],\"microphones\":0}", Answer(folder, "probe"));
            Assert.Equal("{\"error\":\"unavailable\"}", Answer(folder, "listen", "en-IN"));
            // Listening without a wave file, or naming one that does not exist, both answer
            // "unavailable".
            Assert.Equal("{\"error\":\"unavailable\"}", Answer(folder, "listen", "en-IN", "--wave", "missing.wav"));
        }
    }
}
