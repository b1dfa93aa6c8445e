// Stand-in for System.Speech's grammar building (System.Speech exists only on Windows): the
// builders VoiceCapture uses, the compiled form SrgsGrammarCompiler writes and Grammar reads
// back, the JSGF grammar pocketsphinx listens with, and the matching of heard words that gives
// the semantics.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Speech.Recognition.SrgsGrammar;
using System.Text;

namespace System.Speech.Recognition {
    /// <summary>A sequence of words, choices and semantics, each appended with how often it
    /// may be said.</summary>
    public class GrammarBuilder {
        private readonly List<GrammarNode> items = new List<GrammarNode>();

        public GrammarBuilder(Choices alternateChoices) {
            items.Add(alternateChoices.Node());
        }

        public GrammarBuilder(SemanticResultValue semanticResultValue) {
            items.Add(semanticResultValue.Node);
        }

        public GrammarBuilder(SemanticResultKey semanticResultKey) {
            items.Add(semanticResultKey.Node);
        }

        public CultureInfo Culture { get; set; }

        public void Append(GrammarBuilder builder, int minRepeat, int maxRepeat) {
            GrammarNode repeat = new GrammarNode(NodeKind.Repeat, builder.Node());
            repeat.Min = minRepeat;
            repeat.Max = maxRepeat;
            items.Add(repeat);
        }

        /// <summary>What the builder holds now; later appends do not change it.</summary>
        internal GrammarNode Node() {
            return new GrammarNode(NodeKind.Sequence, items.ToArray());
        }
    }

    /// <summary>One of several alternatives.</summary>
    public class Choices {
        private readonly List<GrammarNode> alternatives = new List<GrammarNode>();

        public Choices() {
        }

        public Choices(params string[] phrases) {
            Add(phrases);
        }

        public void Add(params string[] phrases) {
            foreach (string phrase in phrases) alternatives.Add(GrammarNode.Words(phrase));
        }

        public void Add(params GrammarBuilder[] alternateChoices) {
            foreach (GrammarBuilder builder in alternateChoices) alternatives.Add(builder.Node());
        }

        internal GrammarNode Node() {
            return new GrammarNode(NodeKind.Choice, alternatives.ToArray());
        }
    }

    /// <summary>A phrase whose value becomes the value of the key around it.</summary>
    public class SemanticResultValue {
        internal readonly GrammarNode Node;

        public SemanticResultValue(string phrase, object value) {
            Node = new GrammarNode(NodeKind.Value, GrammarNode.Words(phrase));
            Node.Value = value;
        }
    }

    /// <summary>Names what the builders match in the result's Semantics.</summary>
    public class SemanticResultKey {
        internal readonly GrammarNode Node;

        public SemanticResultKey(string semanticResultKey, params GrammarBuilder[] builders) {
            GrammarNode[] sequence = new GrammarNode[builders.Length];
            for (int i = 0; i < builders.Length; i++) sequence[i] = builders[i].Node();
            Node = new GrammarNode(NodeKind.Key, new GrammarNode(NodeKind.Sequence, sequence));
            Node.Text = semanticResultKey;
        }
    }

    internal enum NodeKind : byte { Words = 1, Sequence, Choice, Repeat, Value, Key }

    /// <summary>One piece of a grammar: words said in order, a sequence, a choice, a repeat,
    /// or a semantic value or key over what it holds.</summary>
    internal sealed class GrammarNode {
        /// <summary>The first line of a compiled grammar.</summary>
        private const string Header = "System.Speech stand-in grammar 1";
        internal readonly NodeKind Kind;
        internal readonly GrammarNode[] Children;
        /// <summary>The words of a Words node, the key's name of a Key node.</summary>
        internal string Text;
        internal object Value;
        internal int Min;
        internal int Max;

        internal GrammarNode(NodeKind kind, params GrammarNode[] children) {
            Kind = kind;
            Children = children;
        }

        internal static GrammarNode Words(string phrase) {
            GrammarNode node = new GrammarNode(NodeKind.Words);
            node.Text = phrase;
            return node;
        }

        private string[] SplitWords() {
            return Text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        internal static void Write(Stream stream, GrammarNode root, CultureInfo culture) {
            BinaryWriter writer = new BinaryWriter(stream, new UTF8Encoding(false));
            writer.Write(Header);
            writer.Write(culture == null ? "" : culture.Name);
            root.Write(writer);
            writer.Flush();
        }

        private void Write(BinaryWriter writer) {
            writer.Write((byte)Kind);
            if (Kind == NodeKind.Words || Kind == NodeKind.Key) writer.Write(Text);
            if (Kind == NodeKind.Repeat) {
                writer.Write(Min);
                writer.Write(Max);
            }
            if (Kind == NodeKind.Value) {
                // Numbers come back as numbers, anything else as its text.
                writer.Write(Value is int);
                if (Value is int) writer.Write((int)Value);
                else writer.Write(Convert.ToString(Value, CultureInfo.InvariantCulture));
            }
            writer.Write(Children.Length);
            foreach (GrammarNode child in Children) child.Write(writer);
        }

        /// <summary>Reads what Write wrote, and throws FormatException for anything else.</summary>
        internal static GrammarNode Read(string path) {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path), new UTF8Encoding(false))) {
                try {
                    if (reader.ReadString() != Header) throw new FormatException(path + " is no compiled grammar.");
                    // The culture it was built for, as an SRGS document names its language.
                    reader.ReadString();
                    GrammarNode root = Read(reader);
                    if (reader.BaseStream.Position != reader.BaseStream.Length) throw new FormatException(path + " goes on after its grammar.");
                    return root;
                } catch (EndOfStreamException) {
                    throw new FormatException(path + " ends inside its grammar.");
                }
            }
        }

        private static GrammarNode Read(BinaryReader reader) {
            NodeKind kind = (NodeKind)reader.ReadByte();
            if (kind < NodeKind.Words || kind > NodeKind.Key) throw new FormatException("Unknown grammar element " + (int)kind + ".");
            string text = kind == NodeKind.Words || kind == NodeKind.Key ? reader.ReadString() : null;
            int min = kind == NodeKind.Repeat ? reader.ReadInt32() : 0;
            int max = kind == NodeKind.Repeat ? reader.ReadInt32() : 0;
            object value = null;
            if (kind == NodeKind.Value) value = reader.ReadBoolean() ? (object)reader.ReadInt32() : reader.ReadString();
            int count = reader.ReadInt32();
            if (count < 0 || count > reader.BaseStream.Length) throw new FormatException("Bad grammar element count " + count + ".");
            GrammarNode[] children = new GrammarNode[count];
            for (int i = 0; i < count; i++) children[i] = Read(reader);
            GrammarNode node = new GrammarNode(kind, children);
            node.Text = text;
            node.Min = min;
            node.Max = max;
            node.Value = value;
            return node;
        }

        /// <summary>The JSGF expansion for pocketsphinx, or null when it cannot be said: an
        /// alternative with a word the pronunciation dictionary lacks is left out.</summary>
        internal string Jsgf(HashSet<string> dictionary) {
            switch (Kind) {
                case NodeKind.Words:
                    string[] words = SplitWords();
                    foreach (string word in words) {
                        if (!dictionary.Contains(word.ToLowerInvariant())) return null;
                    }
                    return words.Length == 0 ? "<NULL>" : string.Join(" ", words).ToLowerInvariant();
                case NodeKind.Choice:
                    List<string> sayable = new List<string>();
                    foreach (GrammarNode child in Children) {
                        string expansion = child.Jsgf(dictionary);
                        if (expansion != null) sayable.Add(expansion);
                    }
                    return sayable.Count == 0 ? null : "( " + string.Join(" | ", sayable) + " )";
                case NodeKind.Repeat:
                    string once = Children[0].Jsgf(dictionary);
                    if (once == null) return Min == 0 ? "<NULL>" : null;
                    // Said Min times, then up to Max - Min more, each optional after the one before.
                    StringBuilder repeat = new StringBuilder();
                    for (int i = 0; i < Min; i++) repeat.Append(once).Append(' ');
                    for (int i = Min; i < Max; i++) repeat.Append("[ ").Append(once).Append(' ');
                    for (int i = Min; i < Max; i++) repeat.Append("] ");
                    return repeat.Length == 0 ? "<NULL>" : "( " + repeat + ")";
                default:
                    StringBuilder sequence = new StringBuilder("(");
                    foreach (GrammarNode child in Children) {
                        string expansion = child.Jsgf(dictionary);
                        if (expansion == null) return null;
                        sequence.Append(' ').Append(expansion);
                    }
                    return Children.Length == 0 ? "<NULL>" : sequence.Append(" )").ToString();
            }
        }

        /// <summary>Every way this node can match the words from the state's position on.</summary>
        internal IEnumerable<MatchState> Match(string[] words, MatchState state) {
            switch (Kind) {
                case NodeKind.Words:
                    string[] mine = SplitWords();
                    if (state.Position + mine.Length > words.Length) yield break;
                    for (int i = 0; i < mine.Length; i++) {
                        if (!string.Equals(mine[i], words[state.Position + i], StringComparison.OrdinalIgnoreCase)) yield break;
                    }
                    yield return state.MovedTo(state.Position + mine.Length);
                    break;
                case NodeKind.Choice:
                    foreach (GrammarNode child in Children) {
                        foreach (MatchState next in child.Match(words, state)) yield return next;
                    }
                    break;
                case NodeKind.Repeat:
                    foreach (MatchState next in Repeat(words, state, 0)) yield return next;
                    break;
                case NodeKind.Value:
                    foreach (MatchState next in Children[0].Match(words, state)) yield return next.WithValue(Value);
                    break;
                case NodeKind.Key:
                    // The key takes the value said inside it, or else the words it matched.
                    foreach (MatchState next in Children[0].Match(words, state.WithValue(null))) {
                        object value = next.Value ?? string.Join(" ", words, state.Position, next.Position - state.Position);
                        yield return next.WithKey(Text, value).WithValue(state.Value);
                    }
                    break;
                default:
                    foreach (MatchState next in Sequence(words, state, 0)) yield return next;
                    break;
            }
        }

        private IEnumerable<MatchState> Sequence(string[] words, MatchState state, int index) {
            if (index == Children.Length) {
                yield return state;
                yield break;
            }
            foreach (MatchState next in Children[index].Match(words, state)) {
                foreach (MatchState end in Sequence(words, next, index + 1)) yield return end;
            }
        }

        private IEnumerable<MatchState> Repeat(string[] words, MatchState state, int count) {
            if (count < Max) {
                foreach (MatchState next in Children[0].Match(words, state)) {
                    if (next.Position == state.Position) continue;
                    foreach (MatchState end in Repeat(words, next, count + 1)) yield return end;
                }
            }
            if (count >= Min) yield return state;
        }

        /// <summary>The semantics of the first way the grammar matches all the words, or none.</summary>
        internal static SemanticValue Semantics(GrammarNode root, string[] words) {
            foreach (MatchState end in root.Match(words, new MatchState(0, null, new Dictionary<string, SemanticValue>()))) {
                if (end.Position == words.Length) return new SemanticValue(end.Value, end.Keys);
            }
            return new SemanticValue(null, new Dictionary<string, SemanticValue>());
        }
    }

    /// <summary>How far a match has come, and the semantics set on the way; never changed,
    /// so each way of matching keeps its own.</summary>
    internal sealed class MatchState {
        internal readonly int Position;
        internal readonly object Value;
        internal readonly Dictionary<string, SemanticValue> Keys;

        internal MatchState(int position, object value, Dictionary<string, SemanticValue> keys) {
            Position = position;
            Value = value;
            Keys = keys;
        }

        internal MatchState MovedTo(int position) {
            return new MatchState(position, Value, Keys);
        }

        internal MatchState WithValue(object value) {
            return new MatchState(Position, value, Keys);
        }

        internal MatchState WithKey(string key, object value) {
            Dictionary<string, SemanticValue> keys = new Dictionary<string, SemanticValue>(Keys);
            keys[key] = new SemanticValue(value, new Dictionary<string, SemanticValue>());
            return new MatchState(Position, Value, keys);
        }
    }
}

namespace System.Speech.Recognition.SrgsGrammar {
    /// <summary>A grammar held for compiling.</summary>
    public class SrgsDocument {
        internal readonly GrammarNode Root;
        internal readonly CultureInfo Culture;

        public SrgsDocument(GrammarBuilder builder) {
            Root = builder.Node();
            Culture = builder.Culture;
        }
    }

    public static class SrgsGrammarCompiler {
        /// <summary>Writes the grammar in the form that new Grammar(path) reads back.</summary>
        public static void Compile(SrgsDocument srgsGrammar, Stream outputStream) {
            GrammarNode.Write(outputStream, srgsGrammar.Root, srgsGrammar.Culture);
        }
    }
}
