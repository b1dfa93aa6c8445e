/*
 * Runs RawPrint, which reads one JSON request per line, answers each with one JSON line and writes
 * the decoded data to printers/<printer>/<id>-<doc> under its working folder. One test checks
 * exact byte output and file names, and the other checks the refusals and that reading stops at
 * "quit".
 */
using System;
using System.IO;
using Xunit;

namespace ObtaRa.Tests {
    public class RawPrintTests {
        private static readonly string RawPrint = Programs.Exe("RawPrint", "RawPrint.exe");

        [Fact]
        public void PrintsExactlyTheBytesSent() {
            string folder = Programs.NewFolder();
            // Only this printer folder exists, so any other printer name is refused.
            Directory.CreateDirectory(Path.Combine(folder, "printers", "Receipt"));
            // Includes zero and control bytes, so the file comparison shows the data is written
            // unchanged.
            byte[] receipt = { 0x1B, 0x40, (byte)'T', 0x00, (byte)'\n', 0x1D, 0x56, 0x00 };
            byte[] second = { (byte)'O', (byte)'K' };
            // The first request names its document "Sale 17" and the second names none; the
            // assertions below expect the file names "1-Sale 17" and "2-ObtaRa".
            var run = Programs.Run(RawPrint, folder,
                "{\"id\":1,\"printer\":\"Receipt\",\"data\":\"" + Convert.ToBase64String(receipt) + "\",\"doc\":\"Sale 17\"}\n"
                + "{\"id\":2,\"printer\":\"Receipt\",\"data\":\"" + Convert.ToBase64String(second) + "\"}\n", true, null);
            Assert.Equal("{\"id\":1,\"ok\":true}\n{\"id\":2,\"ok\":true}\n", run.Output);
            Assert.Equal(0, run.ExitCode);
            Assert.Equal(receipt, File.ReadAllBytes(Path.Combine(folder, "printers", "Receipt", "1-Sale 17")));
            Assert.Equal(second, File.ReadAllBytes(Path.Combine(folder, "printers", "Receipt", "2-ObtaRa")));
        }

        [Fact]
        public void RefusesBadRequestsAndGoesOnUntilQuit() {
            string folder = Programs.NewFolder();
            Directory.CreateDirectory(Path.Combine(folder, "printers", "Receipt"));
            // Input stays open, so only the "quit" line can end the program; request 5 comes after
            // it and must get no answer.
            var run = Programs.Run(RawPrint, folder,
                "{\"id\":1,\"printer\":\"Receipt\"}\n"
                + "{\"id\":2,\"printer\":\"Nope\",\"data\":\"QQ==\"}\n"
                + "not json\n"
                + "{\"id\":3,\"printer\":\"Receipt\",\"data\":\"%%\"}\n"
                + "{\"id\":4,\"printer\":\"Receipt\",\"data\":\"QQ==\"}\n"
                + "quit\n"
                + "{\"id\":5,\"printer\":\"Receipt\",\"data\":\"QQ==\"}\n", false, null);
            // Trimming the last newline before splitting leaves one entry per answer; the six
            // lines before quit give five answers because request 4 is the only good one after
            // four refusals plus the quit line itself.
            string[] answers = run.Output.TrimEnd('\n').Split('\n');
            Assert.Equal(5, answers.Length);
            Assert.Equal("{\"id\":1,\"ok\":false,\"error\":\"Missing printer or data.\"}", answers[0]);
            Assert.Equal("{\"id\":2,\"ok\":false,\"error\":\"Cannot open printer \\\"Nope\\\" (Windows error 1801).\"}", answers[1]);
            // A line that is not JSON has no id to echo, so its answer carries a null id.
            Assert.StartsWith("{\"id\":null,\"ok\":false,\"error\":", answers[2]);
            Assert.StartsWith("{\"id\":3,\"ok\":false,\"error\":", answers[3]);
            Assert.Equal("{\"id\":4,\"ok\":true}", answers[4]);
            Assert.Equal(0, run.ExitCode);
            // A single file shows that refused requests and the request after quit wrote nothing.
            Assert.Single(Directory.GetFiles(Path.Combine(folder, "printers", "Receipt")));
        }
    }
}
