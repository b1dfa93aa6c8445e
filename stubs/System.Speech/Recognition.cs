// Stand-in for System.Speech.Recognition (System.Speech exists only on Windows): the types and
// members VoiceCapture uses. The listening is handed on to Debian's pocketsphinx.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Threading;

namespace System.Speech.Recognition {
    /// <summary>One installed pocketsphinx model: its language and its files.</summary>
    public class RecognizerInfo {
        internal readonly string AcousticModel;
        internal readonly string LanguageModel;
        internal readonly string Dictionary;

        internal RecognizerInfo(CultureInfo culture, string acousticModel, string languageModel, string dictionary) {
            Culture = culture;
            AcousticModel = acousticModel;
            LanguageModel = languageModel;
            Dictionary = dictionary;
        }

        public CultureInfo Culture { get; private set; }
    }

    public enum RecognizeMode { Single, Multiple }

    /// <summary>A grammar read back from what SrgsGrammarCompiler wrote.</summary>
    public class Grammar {
        /// <summary>Null for dictation.</summary>
        internal readonly GrammarNode Root;

        protected Grammar() {
        }

        public Grammar(string path) {
            Root = GrammarNode.Read(path);
        }

        public string Name { get; set; }

        public int Priority { get; set; }
    }

    /// <summary>Free speech, heard with pocketsphinx's own language model.</summary>
    public class DictationGrammar : Grammar {
    }

    public class SpeechDetectedEventArgs : EventArgs {
        internal SpeechDetectedEventArgs() {
        }
    }

    public class RecognizeCompletedEventArgs : AsyncCompletedEventArgs {
        internal RecognizeCompletedEventArgs(RecognitionResult result, bool initialSilenceTimeout, bool inputStreamEnded, Exception error)
            : base(error, false, null) {
            Result = result;
            InitialSilenceTimeout = initialSilenceTimeout;
            InputStreamEnded = inputStreamEnded;
        }

        public RecognitionResult Result { get; private set; }

        public bool InitialSilenceTimeout { get; private set; }

        /// <summary>Never set: pocketsphinx tells no noise from speech.</summary>
        public bool BabbleTimeout {
            get { return false; }
        }

        public bool InputStreamEnded { get; private set; }
    }

    public class RecognizedWordUnit {
        internal RecognizedWordUnit(string word) {
            Text = word;
            LexicalForm = word;
        }

        public string Text { get; private set; }

        public string LexicalForm { get; private set; }
    }

    /// <summary>A value, and the values named by keys under it.</summary>
    public sealed class SemanticValue {
        private readonly Dictionary<string, SemanticValue> keys;

        internal SemanticValue(object value, Dictionary<string, SemanticValue> keys) {
            Value = value;
            this.keys = keys;
        }

        public object Value { get; private set; }

        public SemanticValue this[string key] {
            get { return keys[key]; }
        }

        public bool ContainsKey(string key) {
            return keys.ContainsKey(key);
        }
    }

    public class RecognitionResult {
        internal RecognitionResult(Grammar grammar, Utterance heard) {
            Grammar = grammar;
            List<RecognizedWordUnit> words = new List<RecognizedWordUnit>();
            foreach (string word in heard.Words) words.Add(new RecognizedWordUnit(word));
            Words = words.AsReadOnly();
            Text = string.Join(" ", heard.Words);
            Confidence = heard.Confidence();
            Semantics = grammar.Root == null ? new SemanticValue(null, new Dictionary<string, SemanticValue>())
                : GrammarNode.Semantics(grammar.Root, heard.Words.ToArray());
        }

        public Grammar Grammar { get; private set; }

        public string Text { get; private set; }

        public ReadOnlyCollection<RecognizedWordUnit> Words { get; private set; }

        public float Confidence { get; private set; }

        public SemanticValue Semantics { get; private set; }
    }

    /// <summary>Listens with pocketsphinx to a wave file or to the default PulseAudio source.
    /// The loaded grammars are tried in Priority order on the first thing said.</summary>
    public class SpeechRecognitionEngine {
        /// <summary>Where Debian's pocketsphinx models are installed, one folder a language.</summary>
        private const string Models = "/usr/share/pocketsphinx/model";
        private readonly RecognizerInfo recognizer;
        private readonly List<Grammar> grammars = new List<Grammar>();
        private string wave;
        private bool microphone;
        private string work;

        public SpeechRecognitionEngine(RecognizerInfo recognizerInfo) {
            recognizer = recognizerInfo;
            EndSilenceTimeout = TimeSpan.FromSeconds(0.5);
        }

        public event EventHandler<SpeechDetectedEventArgs> SpeechDetected;

        public event EventHandler<RecognizeCompletedEventArgs> RecognizeCompleted;

        /// <summary>No speech for this long ends listening; zero waits for ever.</summary>
        public TimeSpan InitialSilenceTimeout { get; set; }

        /// <summary>Kept only: pocketsphinx tells no noise from speech.</summary>
        public TimeSpan BabbleTimeout { get; set; }

        /// <summary>How much quiet ends what is said.</summary>
        public TimeSpan EndSilenceTimeout { get; set; }

        /// <summary>Kept only: pocketsphinx ends a phrase after the same quiet either way.</summary>
        public TimeSpan EndSilenceTimeoutAmbiguous { get; set; }

        /// <summary>One recognizer for each pocketsphinx model installed with a dictionary and a
        /// language model, named by its folder's language tag.</summary>
        public static ReadOnlyCollection<RecognizerInfo> InstalledRecognizers() {
            List<RecognizerInfo> all = new List<RecognizerInfo>();
            string[] folders = Directory.Exists(Models) ? Directory.GetDirectories(Models) : new string[0];
            Array.Sort(folders, StringComparer.Ordinal);
            foreach (string folder in folders) {
                string name = Path.GetFileName(folder);
                string acoustic = Path.Combine(folder, name);
                string language = Path.Combine(folder, name + ".lm.bin");
                string[] dictionaries = Directory.GetFiles(folder, "*.dict");
                if (!File.Exists(Path.Combine(acoustic, "mdef")) || !File.Exists(language) || dictionaries.Length == 0) continue;
                try {
                    all.Add(new RecognizerInfo(CultureInfo.GetCultureInfo(name), acoustic, language, dictionaries[0]));
                } catch (CultureNotFoundException) {
                    // A folder that names no language is no recognizer.
                }
            }
            return all.AsReadOnly();
        }

        public void LoadGrammar(Grammar grammar) {
            grammars.Add(grammar);
        }

        /// <summary>Throws FileNotFoundException for a missing file. One that is not 16 kHz
        /// 16-bit mono PCM is converted with sox first.</summary>
        public void SetInputToWaveFile(string path) {
            byte[] header = new byte[36];
            int read;
            using (FileStream file = File.OpenRead(path)) {
                read = file.Read(header, 0, header.Length);
            }
            if (read == header.Length && Ascii(header, 0) == "RIFF" && Ascii(header, 8) == "WAVE" && Ascii(header, 12) == "fmt "
                    && BitConverter.ToInt16(header, 20) == 1 && BitConverter.ToInt16(header, 22) == 1
                    && BitConverter.ToInt32(header, 24) == 16000 && BitConverter.ToInt16(header, 34) == 16) {
                wave = path;
            } else {
                wave = Path.Combine(WorkFolder(), "input.wav");
                Pocketsphinx.Run("sox", new[] { path, "-r", "16000", "-c", "1", "-b", "16", "-e", "signed-integer", wave });
            }
            microphone = false;
        }

        public void SetInputToDefaultAudioDevice() {
            wave = null;
            microphone = true;
        }

        /// <summary>Only Single is done: the first thing said is recognized, and
        /// RecognizeCompleted is raised once.</summary>
        public void RecognizeAsync(RecognizeMode mode) {
            if (mode != RecognizeMode.Single) throw new NotSupportedException("Only a single recognition is done here.");
            if (wave == null && !microphone) throw new InvalidOperationException("No input is set.");
            Thread listening = new Thread(Recognize);
            listening.IsBackground = true;
            listening.Start();
        }

        private void Recognize() {
            RecognizeCompletedEventArgs done;
            try {
                done = microphone ? FromMicrophone() : FromWave();
            } catch (Exception exception) {
                done = new RecognizeCompletedEventArgs(null, false, false, exception);
            }
            try {
                if (work != null) Directory.Delete(work, true);
                work = null;
            } catch (IOException) {
                // Only a temporary folder is left.
            }
            EventHandler<RecognizeCompletedEventArgs> completed = RecognizeCompleted;
            if (completed != null) completed(this, done);
        }

        private RecognizeCompletedEventArgs FromWave() {
            RecognitionResult result = Decode(wave);
            if (result != null) {
                OnSpeechDetected();
                return new RecognizeCompletedEventArgs(result, false, false, null);
            }
            // Nothing said: a file at least as long as the initial silence timeout timed out,
            // a shorter one simply ended. 16-bit mono at 16 kHz is 32000 bytes a second.
            double seconds = (new FileInfo(wave).Length - 44) / 32000.0;
            bool silence = InitialSilenceTimeout > TimeSpan.Zero && seconds >= InitialSilenceTimeout.TotalSeconds;
            return new RecognizeCompletedEventArgs(null, silence, !silence, null);
        }

        /// <summary>pocketsphinx records from the default PulseAudio source until the first
        /// utterance ends, keeping its sound; that sound is then heard as a wave file is.</summary>
        private RecognizeCompletedEventArgs FromMicrophone() {
            string sound = Path.Combine(WorkFolder(), "sound");
            Directory.CreateDirectory(sound);
            // pocketsphinx needs a grammar to record with; the first that can be said serves.
            List<string> arguments = null;
            foreach (Grammar grammar in grammars) {
                if (arguments == null) arguments = Search(grammar);
            }
            if (arguments == null) throw new InvalidOperationException("No loaded grammar can be said.");
            arguments.AddRange(new[] { "-inmic", "yes", "-rawlogdir", sound });
            bool heard = false;
            bool ended = false;
            bool timedOut = false;
            string failure = null;
            using (Pocketsphinx recorder = Pocketsphinx.Start(arguments))
            using (Timer silence = new Timer(delegate(object unused) {
                    timedOut = true;
                    recorder.Stop();
                }, null, InitialSilenceTimeout > TimeSpan.Zero ? (long)InitialSilenceTimeout.TotalMilliseconds : Timeout.Infinite, Timeout.Infinite)) {
                string line;
                while (!ended && (line = recorder.ReadLogLine()) != null) {
                    if (line.EndsWith("Listening...", StringComparison.Ordinal) && !heard) {
                        heard = true;
                        silence.Change(Timeout.Infinite, Timeout.Infinite);
                        OnSpeechDetected();
                    } else if (line.EndsWith("Ready....", StringComparison.Ordinal) && heard) {
                        ended = true;
                    } else if (line.StartsWith("FATAL", StringComparison.Ordinal) || line.StartsWith("ERROR", StringComparison.Ordinal)) {
                        failure = line;
                    }
                }
            }
            if (timedOut && !heard) return new RecognizeCompletedEventArgs(null, true, false, null);
            if (!ended) {
                throw new InvalidOperationException("pocketsphinx could not record from the default PulseAudio source"
                    + (failure == null ? "." : ": " + failure));
            }
            // The first utterance's sound is the first file pocketsphinx logged.
            RecognitionResult result = Decode(Path.Combine(sound, "000000000.raw"));
            return new RecognizeCompletedEventArgs(result, false, false, null);
        }

        /// <summary>Each grammar in Priority order hears the sound; the first thing said that
        /// one of them recognizes is the result, a higher priority winning the same words.</summary>
        private RecognitionResult Decode(string sound) {
            List<Grammar> ordered = new List<Grammar>(grammars);
            ordered.Sort(delegate(Grammar a, Grammar b) {
                return a.Priority != b.Priority ? b.Priority.CompareTo(a.Priority) : grammars.IndexOf(a).CompareTo(grammars.IndexOf(b));
            });
            Utterance best = null;
            Grammar matched = null;
            foreach (Grammar grammar in ordered) {
                List<string> arguments = Search(grammar);
                if (arguments == null) continue;
                Utterance heard = Utterance.FirstSaid(Pocketsphinx.Decode(arguments, sound));
                if (heard != null && (best == null || heard.End <= best.Start)) {
                    best = heard;
                    matched = grammar;
                }
            }
            return best == null ? null : new RecognitionResult(matched, best);
        }

        /// <summary>The pocketsphinx arguments for one grammar, or null for a grammar with
        /// nothing the dictionary can say.</summary>
        private List<string> Search(Grammar grammar) {
            List<string> arguments = new List<string> {
                "-hmm", recognizer.AcousticModel, "-dict", recognizer.Dictionary,
                // pocketsphinx counts frames of 10 ms.
                "-vad_postspeech", Math.Max(1L, (long)EndSilenceTimeout.TotalMilliseconds / 10).ToString(CultureInfo.InvariantCulture)
            };
            if (grammar.Root == null) {
                arguments.AddRange(new[] { "-lm", recognizer.LanguageModel });
                return arguments;
            }
            string expansion = grammar.Root.Jsgf(Pocketsphinx.Words(recognizer.Dictionary));
            if (expansion == null) return null;
            string path = Path.Combine(WorkFolder(), "grammar" + grammars.IndexOf(grammar) + ".gram");
            File.WriteAllText(path, "#JSGF V1.0;\ngrammar said;\npublic <said> = " + expansion + ";\n");
            arguments.AddRange(new[] { "-jsgf", path });
            return arguments;
        }

        private void OnSpeechDetected() {
            EventHandler<SpeechDetectedEventArgs> detected = SpeechDetected;
            if (detected != null) detected(this, new SpeechDetectedEventArgs());
        }

        private string WorkFolder() {
            if (work == null) {
                work = Path.Combine(Path.GetTempPath(), "pocketsphinx-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(work);
            }
            return work;
        }

        private static string Ascii(byte[] bytes, int start) {
            return System.Text.Encoding.ASCII.GetString(bytes, start, 4);
        }
    }
}
