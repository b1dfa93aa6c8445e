using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Speech.Recognition;
using System.Speech.Recognition.SrgsGrammar;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace ObtaRa {
    /// <summary>
    /// The cashier's microphone for voice product search. It listens with the Windows
    /// speech engine installed for the shop's language and answers once with a small
    /// JSON line on standard output.
    ///   VoiceCapture.exe probe
    ///   VoiceCapture.exe listen &lt;language tag&gt; [--phrases &lt;file&gt;] [--wave &lt;file.wav&gt;]
    ///   VoiceCapture.exe compile &lt;language tag&gt; --phrases &lt;file&gt;
    ///   VoiceCapture.exe number &lt;words&gt;...   (English number words to digits)
    /// While listening, "cancel" on standard input stops it with an "aborted" answer.
    /// </summary>
    internal static class VoiceCapture {
        /// <summary>How long the engine waits for speech to begin, and how much quiet
        /// ends a phrase (more when the phrase could still go on).</summary>
        private static readonly TimeSpan NothingSaid = TimeSpan.FromSeconds(6);
        private static readonly TimeSpan EndPause = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan EndPauseAmbiguous = TimeSpan.FromSeconds(1.5);
        /// <summary>The longest a capture may run, counted from the process start.</summary>
        private const int MaxCaptureMs = 12000;
        /// <summary>Below this it is noise.</summary>
        private const float MinConfidence = 0.3F;
        private const string ConsentStore =
            @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";
        private static readonly string[] NumberWords = {
            "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten",
            "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen",
            "eighteen", "nineteen"
        };
        private static readonly string[] TensWords = {
            "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety"
        };
        /// <summary>The most product names read from one phrase file.</summary>
        private const int MaxPhrases = 50000;
        /// <summary>The display name of each phrase in the loaded grammar, indexed by
        /// the phrase's number in the semantic result. Read by the recognition callback
        /// while the loop is waiting for its answer.</summary>
        private static List<string> phraseTexts = new List<string>();
        /// <summary>Standard error in plain ASCII, one line per message.</summary>
        private static StreamWriter diagnostics;
        /// <summary>
        /// Gate guards outcome and heardSpeech. WriteGate is separate, so writing a diagnostic
        /// never holds up an answer.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly object WriteGate = new object();
        private static readonly ManualResetEvent Done = new ManualResetEvent(false);
        /// <summary>
        /// Started during type initialization, so elapsed times are close to time since process
        /// start.
        /// </summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        /// <summary>How many waveIn devices Windows has.</summary>
        [DllImport("winmm.dll")]
        private static extern uint waveInGetNumDevs();
        private static string outcome;
        private static bool heardSpeech;
        private static bool fromFile;
        private static SpeechRecognitionEngine engine;
        private static Timer quiet;

        private static int Main(string[] args) {
            // Formatting and parsing do not depend on the language the PC runs in.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
            // No BOM, so the JSON line starts with its first brace.
            StreamWriter output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
            output.AutoFlush = true;
            diagnostics = new StreamWriter(Console.OpenStandardError(), Encoding.ASCII);
            diagnostics.AutoFlush = true;
            // The command is case-insensitive and trimmed. The language tag and option names are
            // not.
            string command = args.Length > 0 ? args[0].Trim().ToLowerInvariant() : "";
            if (command == "number") {
                output.WriteLine(Numbers(args));
                return 0;
            }
            if (command != "probe" && command != "listen" && command != "compile") {
                Diagnose("Usage: VoiceCapture.exe probe | listen <language tag> [--phrases <file>]" +
                    " | compile <language tag> --phrases <file> | number <words>...");
                return 2;
            }
            string line;
            string wave = null;
            string phrases = null;
            // Options are read as pairs after the language tag. A trailing flag with no value is
            // ignored, and a repeated flag keeps its last value.
            for (int i = 2; i + 1 < args.Length; i++) {
                if (args[i] == "--wave") wave = args[i + 1];
                else if (args[i] == "--phrases") phrases = args[i + 1];
            }
            try {
                string language = args.Length > 1 ? args[1] : "";
                line = command == "probe" ? Probe() : command == "compile" ? Compile(language, phrases) : Listen(language, wave, phrases);
            } catch (Exception exception) {
                Diagnose(exception);
                // A missing or unloadable speech assembly surfaces here, because Probe, Listen and
                // Compile keep the speech types out of Main.
                bool missing = exception is FileNotFoundException || exception is FileLoadException
                    || exception is TypeLoadException;
                // A failed probe still reports the microphone count.
                line = command == "probe"
                    ? "{\"available\":false,\"cultures\":[],\"microphones\":" + Number(Microphones()) + "}"
                    : Error(missing ? "unavailable" : "unknown");
            }
            output.WriteLine(line);
            output.Flush();
            // Once the answer is written the process ends at once, whatever the
            // engine still has running.
            Environment.Exit(0);
            return 0;
        }

        /// <summary>The installed recognizers and the microphones Windows knows about.
        /// NoInlining keeps the speech types in a method of their own, so a missing
        /// speech library is caught by the caller.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string Probe() {
            List<string> cultures = new List<string>();
            foreach (RecognizerInfo info in SpeechRecognitionEngine.InstalledRecognizers()) {
                string culture = info.Culture == null ? "" : info.Culture.Name;
                // Several recognizers can share a culture, and each culture is listed once.
                if (culture.Length > 0 && !cultures.Contains(culture)) cultures.Add(culture);
            }
            StringBuilder json = new StringBuilder();
            json.Append("{\"available\":").Append(cultures.Count > 0 ? "true" : "false").Append(",\"cultures\":[");
            for (int i = 0; i < cultures.Count; i++) {
                if (i > 0) json.Append(',');
                json.Append(Quote(cultures[i]));
            }
            return json.Append("],\"microphones\":").Append(Number(Microphones())).Append('}').ToString();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string Listen(string languageTag, string wave, string phrases) {
            fromFile = wave != null;
            // Before listening, only the machine-wide setting and the desktop-app setting stop the
            // capture. The per-user setting is consulted only in MaybeDenied to explain a failure.
            if (wave == null && (IsDenied(RegistryHive.LocalMachine, ConsentStore)
                || IsDenied(RegistryHive.CurrentUser, ConsentStore + @"\NonPackaged"))) {
                Diagnose("Windows privacy settings keep desktop apps off the microphone.");
                return Error("permission_denied");
            }
            // Only a count of exactly 0 stops here. -1 (winmm could not be asked) goes on to try
            // the device.
            if (wave == null && Microphones() == 0) {
                Diagnose("No microphone (waveIn device) on this PC.");
                // A microphone switched off in the privacy settings can also leave no
                // device, so that is reported as a denial.
                return Error(MaybeDenied() ? "permission_denied" : "unavailable");
            }
            RecognizerInfo info = Pick(languageTag);
            if (info == null) {
                Diagnose("No speech recognizer is installed.");
                return Error("unavailable");
            }
            Thread watcher = new Thread(WatchInput);
            watcher.IsBackground = true;
            watcher.Start();

            // The whole wait is bounded, not only the part with speech in it, so the
            // run ends inside a defined time whatever stands between.
            long left = Math.Max(1L, MaxCaptureMs - Clock.ElapsedMilliseconds);
            using (Timer stop = new Timer(delegate(object unused) { Finish(TimeIsUp()); }, null, left, Timeout.Infinite)) {
                try {
                    engine = new SpeechRecognitionEngine(info);
                    // The products are loaded before recognition starts.
                    if (phrases != null && !IsDone()) LoadProductNames(phrases, info.Culture);
                    // Dictation is always loaded, so speech that matches no product name still
                    // gets an answer.
                    DictationGrammar grammar = new DictationGrammar();
                    grammar.Name = "dictation";
                    engine.LoadGrammar(grammar);
                    if (wave == null) engine.SetInputToDefaultAudioDevice();
                    else engine.SetInputToWaveFile(wave);
                    engine.InitialSilenceTimeout = NothingSaid;
                    engine.BabbleTimeout = NothingSaid;
                    engine.EndSilenceTimeout = EndPause;
                    engine.EndSilenceTimeoutAmbiguous = EndPauseAmbiguous;
                    engine.SpeechDetected += OnSpeechDetected;
                    engine.RecognizeCompleted += OnCompleted;
                    // Recognition is not started when an answer already exists. Done is set in
                    // that case, so the wait below returns at once.
                    if (!IsDone()) {
                        engine.RecognizeAsync(RecognizeMode.Single);
                        Diagnose("Listening (" + (info.Culture == null ? "?" : info.Culture.Name) + ", asked for " + Printable(languageTag)
                            + (wave == null ? "" : ", from a file") + ") after " + Number(Clock.ElapsedMilliseconds) + " ms.");
                        if (wave == null) {
                            // For the microphone only, a backup 6000 + 500 = 6500 ms after start.
                            // It answers no_speech even if the engine's own initial-silence
                            // timeout never reports.
                            quiet = new Timer(delegate(object unused) { NothingSaidYet(); },
                                null, (long)NothingSaid.TotalMilliseconds + 500, Timeout.Infinite);
                        }
                    }
                } catch (Exception exception) {
                    Diagnose(exception);
                    Finish(Error(Classify(exception, "unavailable")));
                }
                // Returns on whichever answers first: the overall timer, the backup timer,
                // standard input, recognition completing or a start-up failure.
                Done.WaitOne();
                // The overall timer is disposed by its using block. The backup timer is disposed
                // here.
                if (quiet != null) quiet.Dispose();
                lock (Gate) {
                    return outcome;
                }
            }
        }

        /// <summary>The first installed recognizer for the exact language tag, else one
        /// for the same language whatever the country, else whatever Windows lists
        /// first.</summary>
        private static RecognizerInfo Pick(string languageTag) {
            ReadOnlyCollection<RecognizerInfo> all = SpeechRecognitionEngine.InstalledRecognizers();
            if (all.Count == 0) return null;
            // "en_IN" is accepted as "en-IN". A tag starting with a dash is matched as a language
            // whole.
            string wanted = (languageTag ?? "").Trim().Replace('_', '-');
            int dash = wanted.IndexOf('-');
            string language = dash > 0 ? wanted.Substring(0, dash) : wanted;
            foreach (RecognizerInfo info in all) {
                if (wanted.Length > 0 && info.Culture != null
                        && string.Equals(info.Culture.Name, wanted, StringComparison.OrdinalIgnoreCase)) return info;
            }
            foreach (RecognizerInfo info in all) {
                if (language.Length > 0 && info.Culture != null && string.Equals(
                        info.Culture.TwoLetterISOLanguageName, language, StringComparison.OrdinalIgnoreCase)) return info;
            }
            // This may be another language entirely. The diagnostic line reports which one was
            // used.
            return all[0];
        }

        /// <summary>Waits on standard input for the word "cancel" or the end of input,
        /// then answers "aborted" unless an answer was already given.</summary>
        private static void WatchInput() {
            try {
                StreamReader reader = new StreamReader(Console.OpenStandardInput(), Encoding.ASCII);
                string line;
                // Closed input ends the loop just like "cancel". The parent must keep standard
                // input open for the whole listen, or the capture aborts at once.
                while ((line = reader.ReadLine()) != null) {
                    if (string.Equals(line.Trim(), "cancel", StringComparison.OrdinalIgnoreCase)) break;
                }
            } catch (Exception) {
                // A broken input pipe ends the wait like a cancel.
            }
            // Finish ignores this when an answer was already given.
            Finish(Error("aborted"));
        }

        private static void OnSpeechDetected(object sender, SpeechDetectedEventArgs e) {
            bool first;
            lock (Gate) {
                first = !heardSpeech;
                heardSpeech = true;
            }
            if (first) Diagnose("Speech-like sound after " + Number(Clock.ElapsedMilliseconds) + " ms.");
        }

        /// <summary>Turns the way recognition ended into the answer: the product's text
        /// when a product name matched, else the dictated words, else the reason.</summary>
        private static void OnCompleted(object sender, RecognizeCompletedEventArgs e) {
            // The order matters. An engine error outranks cancellation, and the silence timeouts
            // are checked before any result, so a timeout never turns into an empty answer.
            if (e.Error != null) {
                Diagnose(e.Error);
                Finish(Error(Classify(e.Error, "unknown")));
            } else if (e.Cancelled) {
                Finish(Error("aborted"));
            } else if (e.InitialSilenceTimeout || e.BabbleTimeout) {
                Finish(Error(MicrophoneMaybeDenied() ? "permission_denied" : "no_speech"));
            } else if (e.Result != null) {
                // "products" is the name LoadProductNames gives the compiled grammar. Any other
                // grammar counts as dictation.
                bool product = e.Result.Grammar != null && e.Result.Grammar.Name == "products";
                string text = product ? ProductText(e.Result) : (e.Result.Text == null ? "" : e.Result.Text.Trim());
                Diagnose("Recognized by " + (product
                    ? "the product names" + (text.IndexOf(" MRP ", StringComparison.Ordinal) >= 0 ? " with an MRP" : "")
                    : "dictation") + ", " + Number(e.Result.Words.Count) + " word(s), confidence "
                    + e.Result.Confidence.ToString("0.00", CultureInfo.InvariantCulture)
                    + ", after " + Number(Clock.ElapsedMilliseconds) + " ms.");
                // An empty product answer means the index did not resolve, so it is no_match.
                // Empty dictation means nothing was said, so it is no_speech. Confidence below 0.3
                // is no_match even with text.
                Finish(text.Length == 0 ? Error(product ? "no_match" : "no_speech")
                    : e.Result.Confidence < MinConfidence ? Error("no_match")
                    : Result(text));
            } else if (e.InputStreamEnded) {
                Diagnose("The microphone stopped sending sound.");
                Finish(Error("unavailable"));
            } else {
                Finish(Error("no_match"));
            }
        }

        /// <summary>Builds the shop's product grammar for one language: a choice of the
        /// spoken names, each a semantic value, followed by an optional MRP phrase.
        /// The compiled grammar is kept beside the phrase file, named for its content
        /// and the language, so it is only built again when either changes.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string Compile(string languageTag, string file) {
            if (file == null) {
                Diagnose("Usage: VoiceCapture.exe compile <language tag> --phrases <file>");
                return Error("unknown");
            }
            RecognizerInfo info = Pick(languageTag);
            if (info == null) return Error("unavailable");
            byte[] bytes = File.ReadAllBytes(file);
            List<string> spoken;
            List<string> texts;
            ReadPhrases(bytes, out spoken, out texts);
            string compiled = CompiledPath(file, bytes, info.Culture);
            // With no usable names, every compiled grammar of this file is removed, so a later
            // listen falls back to dictation.
            if (spoken.Count == 0) {
                RemoveCompiled(file, null);
                return "{\"compiled\":false,\"phrases\":0}";
            }
            // A cached grammar is reused only if it still loads. One that fails to load is deleted
            // and built again.
            if (File.Exists(compiled)) {
                if (Loads(compiled)) {
                    RemoveCompiled(file, compiled);
                    return "{\"compiled\":true,\"phrases\":" + Number(spoken.Count) + ",\"cached\":true}";
                }
                // Deleted before compiling, so a failed compile leaves no unloadable grammar
                // behind.
                File.Delete(compiled);
            }
            long started = Clock.ElapsedMilliseconds;
            SrgsDocument document = new SrgsDocument(ProductPhrase(spoken, info.Culture));
            // The grammar is written under a temporary name and then moved into place, so a
            // half-written grammar is never seen under the name LoadProductNames checks for. The
            // "-*.cfg*" sweep also removes a leftover ".tmp".
            string temporary = compiled + ".tmp";
            using (FileStream output = File.Create(temporary)) {
                SrgsGrammarCompiler.Compile(document, output);
                // The data reaches the disk before the rename makes it visible.
                output.Flush(true);
            }
            // File.Move throws when the target exists, so an earlier grammar is deleted first.
            if (File.Exists(compiled)) File.Delete(compiled);
            File.Move(temporary, compiled);
            RemoveCompiled(file, compiled);
            Diagnose("Compiled " + Number(spoken.Count) + " product names (" + info.Culture.Name + ") in "
                + Number(Clock.ElapsedMilliseconds - started) + " ms.");
            return "{\"compiled\":true,\"phrases\":" + Number(spoken.Count) + "}";
        }

        /// <summary>Loads the compiled product grammar for the phrase file, if there is
        /// one. With no names, no compiled grammar or any failure, dictation is used
        /// on its own.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void LoadProductNames(string file, CultureInfo culture) {
            long started = Clock.ElapsedMilliseconds;
            try {
                byte[] bytes = File.ReadAllBytes(file);
                List<string> spoken;
                List<string> texts;
                ReadPhrases(bytes, out spoken, out texts);
                if (spoken.Count == 0) {
                    Diagnose("No product names: dictation only.");
                    return;
                }
                // This must be the same path Compile wrote. That holds only when the file bytes
                // are unchanged and both runs pick a recognizer of the same culture. Otherwise the
                // names are treated as not compiled yet.
                string compiled = CompiledPath(file, bytes, culture);
                if (!File.Exists(compiled)) {
                    Diagnose("Product names not compiled yet: dictation only.");
                    return;
                }
                Grammar products = new Grammar(compiled);
                products.Name = "products";
                // Product names are preferred over dictation.
                products.Priority = 127;
                engine.LoadGrammar(products);
                // Set only after the grammar has loaded, so a semantic index always refers to this
                // list. It is built by the same ReadPhrases pass as the names Compile turned into
                // the grammar, so the indexes line up.
                phraseTexts = texts;
                Diagnose("Product names: " + Number(spoken.Count) + " phrases ready in "
                    + Number(Clock.ElapsedMilliseconds - started) + " ms, after "
                    + Number(Clock.ElapsedMilliseconds) + " ms.");
            } catch (Exception exception) {
                Diagnose("Product names left out (dictation only): " + exception.GetType().Name + ": " + exception.Message);
            }
        }

        /// <summary>Each line holds the spoken phrase, a TAB and the text to answer with.
        /// Lines without both, or whose phrase cannot be said, are skipped.</summary>
        private static void ReadPhrases(byte[] bytes, out List<string> spoken, out List<string> texts) {
            spoken = new List<string>();
            texts = new List<string>();
            string text = new UTF8Encoding(false).GetString(bytes);
            foreach (string line in text.Split('\n')) {
                int tab = line.IndexOf('\t');
                // A line with no TAB, or one that starts with a TAB (empty phrase), is skipped. A
                // "\r" left from CRLF endings goes with Trim.
                if (tab <= 0) continue;
                string phrase = line.Substring(0, tab).Trim();
                string name = line.Substring(tab + 1).Trim();
                if (name.Length > 0 && IsSayable(phrase)) {
                    spoken.Add(phrase);
                    texts.Add(name);
                }
                // The cap counts accepted phrases only. Lines after the 50000th are never read.
                if (spoken.Count >= MaxPhrases) break;
            }
        }

        /// <summary>One alternative per name, the number of the name riding along as its
        /// semantic value, then an optional MRP phrase.</summary>
        private static GrammarBuilder ProductPhrase(List<string> spoken, CultureInfo culture) {
            Choices names = new Choices();
            // Each name's semantic value is its index, which ProductText maps back to phraseTexts.
            for (int i = 0; i < spoken.Count; i++) names.Add(new GrammarBuilder(new SemanticResultValue(spoken[i], i)));
            GrammarBuilder phrase = new GrammarBuilder(new SemanticResultKey("product", new GrammarBuilder(names)));
            phrase.Append(MrpPhrase(), 0, 1);
            // The grammar is compiled for the recognizer's culture. A grammar built for another
            // culture may not load in that engine.
            phrase.Culture = culture;
            return phrase;
        }

        /// <summary>Keyed to the phrase file's content and the language, beside the
        /// phrase file.</summary>
        private static string CompiledPath(string file, byte[] bytes, CultureInfo culture) {
            using (SHA256 hash = SHA256.Create()) {
                // The culture name goes after the file bytes with a newline between them, so the
                // same file compiled for two languages gets two tags. Only the first 8 hash bytes
                // are kept, giving 16 hex digits, as in "products-<16 hex>.cfg" beside
                // "products.txt".
                byte[] language = Encoding.UTF8.GetBytes("\n" + culture.Name);
                hash.TransformBlock(bytes, 0, bytes.Length, null, 0);
                hash.TransformFinalBlock(language, 0, language.Length);
                // BitConverter separates bytes with dashes. These are removed and the rest
                // lowercased.
                string tag = BitConverter.ToString(hash.Hash, 0, 8).Replace("-", "").ToLowerInvariant();
                string full = Path.GetFullPath(file);
                return Path.Combine(Path.GetDirectoryName(full), Path.GetFileNameWithoutExtension(full) + "-" + tag + ".cfg");
            }
        }

        /// <summary>Whether a compiled grammar already there can still be loaded.</summary>
        private static bool Loads(string compiled) {
            try {
                new Grammar(compiled);
                return true;
            } catch (Exception exception) {
                Diagnose("The compiled product names did not load (compiling them again): " + exception.GetType().Name + ".");
                return false;
            }
        }

        /// <summary>Every other compiled grammar of this phrase file: a renamed or
        /// changed set leaves one behind a different tag, and only this round's is used.</summary>
        private static void RemoveCompiled(string file, string keep) {
            string full = Path.GetFullPath(file);
            string[] stale = Directory.GetFiles(Path.GetDirectoryName(full),
                Path.GetFileNameWithoutExtension(full) + "-*.cfg*");
            foreach (string path in stale) {
                if (keep != null && string.Equals(Path.GetFullPath(path), Path.GetFullPath(keep),
                    StringComparison.OrdinalIgnoreCase)) continue;
                try {
                    File.Delete(path);
                } catch (Exception) {
                    // One left locked is only disk, reclaimed on a later run.
                }
            }
        }

        /// <summary>Lowercase letters and single spaces, nothing else, between two and
        /// two hundred characters, with no space at either end.</summary>
        private static bool IsSayable(string phrase) {
            if (phrase.Length < 2 || phrase.Length > 200 || phrase[0] == ' '
                    || phrase[phrase.Length - 1] == ' ') return false;
            for (int i = 0; i < phrase.Length; i++) {
                char letter = phrase[i];
                // phrase[i - 1] is never read at i = 0, because a leading space was already
                // rejected. Only a-z and single spaces pass, so "Tata Salt" and "salt 1kg" are
                // skipped.
                if ((letter < 'a' || letter > 'z') && (letter != ' ' || phrase[i - 1] == ' ')) return false;
            }
            return true;
        }

        /// <summary>"m r p" or "maximum retail price", an optional "is" or "of", one to
        /// eight number words and an optional "rupees".</summary>
        private static GrammarBuilder MrpPhrase() {
            GrammarBuilder phrase = new GrammarBuilder(new Choices("m r p", "maximum retail price"));
            phrase.Append(new GrammarBuilder(new Choices("is", "of")), 0, 1);
            Choices number = new Choices(NumberWords);
            number.Add(TensWords);
            number.Add("hundred", "thousand", "and", "point");
            phrase.Append(new GrammarBuilder(number), 1, 8);
            phrase.Append(new GrammarBuilder(new Choices("rupees", "rupee")), 0, 1);
            return phrase;
        }

        /// <summary>The matched product's text, with " MRP " and the price in digits
        /// appended when one was said.</summary>
        private static string ProductText(RecognitionResult result) {
            if (result.Semantics == null || !result.Semantics.ContainsKey("product")) return "";
            int index;
            object value = result.Semantics["product"].Value;
            // The value goes through its string form, so the index parses whatever numeric type
            // the engine hands back. An index outside phraseTexts answers "", which is reported as
            // no_match.
            if (value == null || !int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out index) || index < 0 || index >= phraseTexts.Count) return "";
            List<string> words = new List<string>();
            foreach (RecognizedWordUnit unit in result.Words) {
                // LexicalForm is preferred and lowercased, so the spoken "m r p" and number words
                // compare against the lowercase words MrpOf expects.
                words.Add((unit.LexicalForm ?? unit.Text ?? "").Trim().ToLowerInvariant());
            }
            string mrp = MrpOf(words);
            // Example: "Salt 1kg MRP 899.50". OnCompleted looks for " MRP " in this text.
            return mrp == null ? phraseTexts[index] : phraseTexts[index] + " MRP " + mrp;
        }

        /// <summary>The digits each given transcript is read as, one JSON line.</summary>
        private static string Numbers(string[] args) {
            StringBuilder json = new StringBuilder("[");
            for (int i = 1; i < args.Length; i++) {
                // Each argument is one transcript split on spaces. For example "eight hundred
                // ninety nine" gives {"words":...,"number":"899"}.
                List<string> words = new List<string>(args[i].ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                string value = NumberOf(words);
                if (i > 1) json.Append(',');
                json.Append("{\"words\":").Append(Quote(args[i])).Append(",\"number\":")
                    .Append(value == null ? "null" : Quote(value)).Append('}');
            }
            return json.Append(']').ToString();
        }

        /// <summary>The number after the last "mrp" or "maximum retail price" in the
        /// transcript, read in the words a number is said in; or null.</summary>
        private static string MrpOf(List<string> words) {
            int start = -1;
            // Scans backward from the last spot where three words still fit, so the last MRP
            // mention wins and the loop stops at the first match found.
            for (int i = words.Count - 3; i >= 0 && start < 0; i--) {
                if ((words[i] == "m" && words[i + 1] == "r" && words[i + 2] == "p")
                    || (words[i] == "maximum" && words[i + 1] == "retail" && words[i + 2] == "price")) {
                    start = i + 3;
                }
            }
            if (start < 0) return null;
            List<string> rest = new List<string>();
            for (int i = start; i < words.Count; i++) {
                // One leading "is" or "of" is skipped, and only before any number word. The first
                // "rupee" or "rupees" ends the number, and later words are ignored.
                if (rest.Count == 0 && (words[i] == "is" || words[i] == "of")) continue;
                if (words[i] == "rupees" || words[i] == "rupee") break;
                rest.Add(words[i]);
            }
            return NumberOf(rest);
        }

        /// <summary>English number words as digits, such as "899", "899.5" and "899.50",
        /// or null for words that are not a number said plainly.</summary>
        internal static string NumberOf(List<string> words) {
            // Worked examples of the rules below: "eight nine nine" gives 899 digit by digit,
            // "eight ninety nine" gives 890 then 899, "nineteen ninety nine" gives 1990 then 1999,
            // "eight hundred ninety nine" gives 800, 890, 899, and "two thousand five hundred"
            // gives 2000 plus 500, so 2500.
            long thousands = 0;
            long current = 0;
            string last = null;
            // Set once a hundred or thousand has been said and never cleared. From then on, digits
            // and pairs are only added, never run together, so "one hundred five five" is refused
            // rather than read as 1055.
            bool scaled = false;
            List<string> decimals = null;
            foreach (string word in words) {
                // "and" carries no value, so it is dropped wherever it stands, even after the
                // point.
                if (word == "and") continue;
                // Everything after "point" belongs to the fraction, which DecimalsOf reads or
                // refuses as a whole.
                if (decimals != null) {
                    decimals.Add(word);
                    continue;
                }
                if (word == "point") {
                    // A number needs a whole part before its point.
                    if (last == null) return null;
                    decimals = new List<string>();
                    continue;
                }
                int small = Array.IndexOf(NumberWords, word);
                int tens = Array.IndexOf(TensWords, word);
                if (small >= 0 && small <= 9) {
                    // A digit after a digit or a teen extends the number by one place, as in a
                    // price read digit by digit. Once the number reaches three digits, another
                    // digit is refused.
                    if (last == "unit" || last == "teen") {
                        if (scaled || current >= 100) return null;
                        current = current * 10 + small;
                    }
                    else current += small;
                    last = "unit";
                }
                else if (small >= 10 || tens >= 0) {
                    long value = small >= 10 ? small : (tens + 2) * 10;
                    // A teen or tens word after a digit, teen or tens pairs up by hundreds:
                    // "nineteen ninety" is 19 * 100 + 90 = 1990. This is refused past two digits
                    // or after a hundred or thousand.
                    if (last == "unit" || last == "teen" || last == "tens") {
                        if (scaled || current >= 100) return null;
                        current = current * 100 + value;
                    }
                    else current += value;
                    last = small >= 10 ? "teen" : "tens";
                }
                else if (word == "hundred") {
                    // A second "hundred" in a row, or one after the number already has three
                    // digits, makes the words no plain number. A bare "hundred" counts as 100.
                    if (last == "hundred" || current >= 100) return null;
                    current = (current == 0 ? 1 : current) * 100;
                    scaled = true;
                    last = "hundred";
                }
                else if (word == "thousand") {
                    // Only one "thousand" is allowed. The largest reachable whole is 9999
                    // thousands plus 999 = 9999999, which still fits the seven-digit limit below.
                    if (thousands > 0) return null;
                    thousands = (current == 0 ? 1 : current) * 1000;
                    current = 0;
                    scaled = true;
                    last = "thousand";
                } else {
                    return null;
                }
            }
            string fraction = decimals == null ? "" : DecimalsOf(decimals);
            long whole = thousands + current;
            // No number word, a fraction that cannot be read, more than seven digits
            // or a bare zero is not taken for a price.
            if (last == null || fraction == null || whole > 9999999 || (whole == 0 && fraction.Length == 0)) return null;
            return Number(whole) + (fraction.Length == 0 ? "" : "." + fraction);
        }

        /// <summary>One or two words after the point: a tens word with an optional
        /// digit, a single teen, or one or two digits.</summary>
        private static string DecimalsOf(List<string> words) {
            // Examples: "five" gives "5", "five zero" gives "50", "fifty" gives "50", "fifty five"
            // gives "55", "fifteen" gives "15". "fifty zero" is refused, and so is "fifteen five".
            if (words.Count == 0 || words.Count > 2) return null;
            int small = Array.IndexOf(NumberWords, words[0]);
            int tens = Array.IndexOf(TensWords, words[0]);
            int second = words.Count == 2 ? Array.IndexOf(NumberWords, words[1]) : -1;
            if (tens >= 0) {
                if (words.Count == 1) return Number((tens + 2) * 10);
                if (second < 1 || second > 9) return null;
                return Number((tens + 2) * 10 + second);
            }
            if (small >= 10) {
                if (words.Count != 1) return null;
                return Number(small);
            }
            if (small >= 0 && (words.Count == 1 || (second >= 0 && second <= 9))) {
                return Number(small) + (words.Count == 2 ? Number(second) : "");
            }
            return null;
        }

        private static void NothingSaidYet() {
            lock (Gate) {
                // Once speech has been detected, the backup stays quiet and the overall timer
                // decides.
                if (heardSpeech) return;
            }
            Diagnose("Nothing that sounds like speech by " + Number(Clock.ElapsedMilliseconds) + " ms.");
            Finish(Error(MicrophoneMaybeDenied() ? "permission_denied" : "no_speech"));
        }

        /// <summary>The answer once the whole capture time has run out: no_match when
        /// speech was heard, no_speech otherwise.</summary>
        private static string TimeIsUp() {
            bool spoke;
            lock (Gate) {
                spoke = heardSpeech;
            }
            Diagnose("Nothing finished within " + Number(MaxCaptureMs) + " ms"
                + (spoke ? " (speech-like sound all along)." : "."));
            return Error(spoke ? "no_match" : "no_speech");
        }

        /// <summary>The first answer wins; the callbacks can all race for it.</summary>
        private static void Finish(string line) {
            lock (Gate) {
                if (outcome != null) return;
                outcome = line;
            }
            Done.Set();
        }

        private static bool IsDone() {
            lock (Gate) {
                return outcome != null;
            }
        }

        /// <summary>An access denial anywhere in the exception chain, or privacy
        /// settings that deny the microphone, is permission_denied; a missing or
        /// unusable component is unavailable; anything else is the fallback.</summary>
        private static string Classify(Exception exception, string fallback) {
            for (Exception current = exception; current != null; current = current.InnerException) {
                COMException com = current as COMException;
                if (current is UnauthorizedAccessException
                    || (com != null && com.ErrorCode == unchecked((int)0x80070005))) return "permission_denied";
            }
            if (MicrophoneMaybeDenied()) return "permission_denied";
            // For unavailable, only the outermost exception's type counts.
            return exception is InvalidOperationException || exception is FileNotFoundException
                || exception is FileLoadException || exception is TypeLoadException ? "unavailable" : fallback;
        }

        /// <summary>How many microphones Windows reports through winmm.dll, or -1 when
        /// it cannot be asked.</summary>
        private static int Microphones() {
            try {
                return (int)waveInGetNumDevs();
            } catch (Exception) {
                return -1;
            }
        }

        /// <summary>Whether the privacy settings deny the microphone on this PC, to this
        /// user or to desktop apps.</summary>
        private static bool MaybeDenied() {
            return IsDenied(RegistryHive.LocalMachine, ConsentStore)
                || IsDenied(RegistryHive.CurrentUser, ConsentStore)
                || IsDenied(RegistryHive.CurrentUser, ConsentStore + @"\NonPackaged");
        }

        private static bool MicrophoneMaybeDenied() {
            // A wave file never blames the microphone privacy settings.
            return !fromFile && MaybeDenied();
        }

        private static bool IsDenied(RegistryHive hive, string path) {
            try {
                // The 64-bit view makes a 32-bit process read the same keys as 64-bit Windows. A
                // missing key or any failure counts as not denied.
                using (RegistryKey root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                using (RegistryKey key = root.OpenSubKey(path)) {
                    object value = key == null ? null : key.GetValue("Value");
                    return value != null && string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture),
                        "Deny", StringComparison.OrdinalIgnoreCase);
                }
            } catch (Exception) {
                return false;
            }
        }

        private static string Result(string text) {
            return "{\"result\":" + Quote(text) + "}";
        }

        private static string Error(string reason) {
            return "{\"error\":" + Quote(reason) + "}";
        }

        private static string Number(long value) {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>A JSON string, with anything outside printable ASCII escaped as one
        /// \uNNNN per character.</summary>
        private static string Quote(string text) {
            StringBuilder json = new StringBuilder(text.Length + 2);
            json.Append('"');
            foreach (char letter in text) {
                switch (letter) {
                    case '"': json.Append("\\\""); break;
                    case '\\': json.Append("\\\\"); break;
                    case '\n': json.Append("\\n"); break;
                    case '\r': json.Append("\\r"); break;
                    case '\t': json.Append("\\t"); break;
                    default:
                        // Each UTF-16 unit is escaped on its own, so a surrogate pair becomes two
                        // escapes. This is valid JSON and keeps the answer pure ASCII.
                        if (letter < 0x20 || letter > 0x7E) json.Append("\\u").Append(((int)letter).ToString("x4", CultureInfo.InvariantCulture));
                        else json.Append(letter);
                        break;
                }
            }
            return json.Append('"').ToString();
        }

        private static void Diagnose(Exception exception) {
            COMException com = exception as COMException;
            // COM errors carry their code as eight hex digits.
            Diagnose(exception.GetType().Name + (com != null
                ? " 0x" + com.ErrorCode.ToString("x8", CultureInfo.InvariantCulture) : "") + ": " + exception.Message);
        }

        /// <summary>Writes one printable line to standard error, under one lock so the
        /// lines of different threads do not mix.</summary>
        private static void Diagnose(string message) {
            try {
                lock (WriteGate) {
                    diagnostics.WriteLine(Printable(message));
                }
            } catch (Exception) {
                // A diagnostic must never turn into answering nothing.
            }
        }

        private static string Printable(string text) {
            StringBuilder line = new StringBuilder();
            foreach (char letter in text ?? "") {
                // Standard error is ASCII, so other characters become spaces instead of the
                // encoder's '?'. Lines stop at 300 characters.
                line.Append(letter < 0x20 || letter > 0x7E ? ' ' : letter);
                if (line.Length >= 300) break;
            }
            return line.ToString();
        }
    }
}
