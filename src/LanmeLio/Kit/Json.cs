/*
 * Reads and writes the JSON that callers keep on disk. Parse passes one index by ref through a
 * method for each kind of value, picked by the first non-space character, and builds a tree of
 * Dictionary, List, string, bool, double or null. The member readers take typed values out of that
 * tree and give null, false or an empty list, never an exception, when a member is missing or of
 * another type. Serialize goes the other way, choosing by runtime type: parsed dictionaries and
 * built JsonObjects both become objects, other enumerables become arrays, and output is compact or
 * indented two spaces per level.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LanmeLio.Kit {
    /// <summary>
    /// An object to be written, its members in the order they were added, so a saved file reads in
    /// the order its ToJson wrote it.
    /// </summary>
    internal sealed class JsonObject : IEnumerable<KeyValuePair<string, object>> {
        /// <summary>
        /// Add checks for no key, so the same key can be added twice. Both copies are then written,
        /// and Parse keeps the later one when the text is read back.
        /// </summary>
        private readonly List<KeyValuePair<string, object>> members = new List<KeyValuePair<string, object>>();

        public void Add(string key, object value) { members.Add(new KeyValuePair<string, object>(key, value)); }

        /// <summary>
        /// Enumeration follows the list, so Write puts the members out in the order of the Add
        /// calls.
        /// </summary>
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() { return members.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>
    /// JSON in and out. Parsed objects come back as dictionaries, arrays as lists, numbers as
    /// double. Malformed text throws FormatException, which the callers treat as a damaged file.
    /// </summary>
    internal static class Json {
        /// <summary>
        /// The invariant culture keeps '.' as the decimal point in every number read and written,
        /// whatever the user's regional settings.
        /// </summary>
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;

        // ---- Reading one member ---------------------------------------------

        public static string Str(object o, string key) { return Member(o, key) as string; }

        public static double? Num(object o, string key) {
            object v = Member(o, key);
            // Only numbers count; a number written as text is not taken.
            if (v is double) return (double)v;
            // Parse only ever produces double, so int and long can only come from a dictionary
            // filled in code; they are widened to double.
            if (v is int || v is long) return Convert.ToDouble(v, C);
            return null;
        }

        /// <summary>A missing member or one of another type reads as false.</summary>
        public static bool Bool(object o, string key) { object v = Member(o, key); return v is bool && (bool)v; }

        /// <summary>Never null, so callers can loop over a missing array as over an empty one.</summary>
        public static IList<object> Arr(object o, string key) { return Member(o, key) as IList<object> ?? new List<object>(); }

        /// <summary>
        /// Unlike Arr, a missing member or one that is not an object gives null here, so callers
        /// must check before reading from it.
        /// </summary>
        public static IDictionary<string, object> Obj(object o, string key) { return Member(o, key) as IDictionary<string, object>; }

        /// <summary>
        /// Works only on a string-keyed dictionary, as Parse produces. A JsonObject, a list, null
        /// or a missing key all give null. A member whose JSON value is null also gives null, so
        /// every reader above sees these cases alike.
        /// </summary>
        private static object Member(object o, string key) {
            IDictionary<string, object> d = o as IDictionary<string, object>;
            object v;
            return d != null && d.TryGetValue(key, out v) ? v : null;
        }

        // ---- Parsing ----------------------------------------------------------

        public static object Parse(string text) {
            // A null text fails with the same exception type as malformed text, so callers handle
            // both as a damaged file.
            if (text == null) throw new FormatException("No JSON text.");
            int i = 0;
            object v = Value(text, ref i);
            Space(text, ref i);
            // Anything but whitespace after the first complete value is rejected. For "{} x" the
            // index stops at 3, and the error names character 3.
            if (i != text.Length) throw Bad(i);
            return v;
        }

        /// <summary>
        /// Leaves i just past the value it read. Anything that is not a brace, bracket, quote or
        /// one of the three literals is tried as a number, which throws if not even one number
        /// character is there.
        /// </summary>
        private static object Value(string s, ref int i) {
            Space(s, ref i);
            if (i >= s.Length) throw Bad(i);
            char c = s[i];
            if (c == '{') return ObjectAt(s, ref i);
            if (c == '[') return ArrayAt(s, ref i);
            if (c == '"') return StringAt(s, ref i);
            // The match is exact and case-sensitive, so "True" falls through to NumberAt and
            // fails. "trueX" matches here and fails later, when the caller finds X where a comma,
            // closing bracket or the end of the text must be.
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            return NumberAt(s, ref i);
        }

        /// <summary>
        /// Called with i on the opening brace. Keys compare ordinally, so "Track" and "track" are
        /// two members. A trailing comma, as in {"a":1,}, fails because the loop then wants a quote
        /// and finds the brace.
        /// </summary>
        private static Dictionary<string, object> ObjectAt(string s, ref int i) {
            Dictionary<string, object> d = new Dictionary<string, object>(StringComparer.Ordinal);
            i++;
            Space(s, ref i);
            if (i < s.Length && s[i] == '}') { i++; return d; }
            while (true) {
                Space(s, ref i);
                // Keys must be quoted strings; a bare word is rejected here.
                if (i >= s.Length || s[i] != '"') throw Bad(i);
                string key = StringAt(s, ref i);
                Space(s, ref i);
                if (i >= s.Length || s[i] != ':') throw Bad(i);
                i++;
                // A repeated key keeps its last value, as most readers do.
                d[key] = Value(s, ref i);
                Space(s, ref i);
                if (i < s.Length && s[i] == ',') { i++; continue; }
                if (i < s.Length && s[i] == '}') { i++; return d; }
                throw Bad(i);
            }
        }

        /// <summary>
        /// Called with i on the opening bracket. A trailing comma, as in [1,], fails because the
        /// next Value call reaches ']' and NumberAt finds no number there.
        /// </summary>
        private static List<object> ArrayAt(string s, ref int i) {
            List<object> list = new List<object>();
            i++;
            Space(s, ref i);
            if (i < s.Length && s[i] == ']') { i++; return list; }
            while (true) {
                list.Add(Value(s, ref i));
                Space(s, ref i);
                if (i < s.Length && s[i] == ',') { i++; continue; }
                if (i < s.Length && s[i] == ']') { i++; return list; }
                throw Bad(i);
            }
        }

        /// <summary>
        /// Called with i on the opening quote; returns with i just past the closing one. Text that
        /// ends inside the string, or right after a backslash, leaves the loop and fails at the end
        /// index.
        /// </summary>
        private static string StringAt(string s, ref int i) {
            StringBuilder b = new StringBuilder();
            i++;
            while (i < s.Length) {
                char c = s[i++];
                if (c == '"') return b.ToString();
                if (c != '\\') { b.Append(c); continue; }
                if (i >= s.Length) break;
                char e = s[i++];
                switch (e) {
                    case '"': case '\\': case '/': b.Append(e); break;
                    case 'b': b.Append('\b'); break;
                    case 'f': b.Append('\f'); break;
                    case 'n': b.Append('\n'); break;
                    case 'r': b.Append('\r'); break;
                    case 't': b.Append('\t'); break;
                    case 'u':
                        int code;
                        // Exactly four hex digits must follow; with AllowHexSpecifier alone, a
                        // sign or a space among them fails. Each escape gives one UTF-16 char. So
                        // the two escapes Quote writes for a character outside the Basic
                        // Multilingual Plane join back into the same surrogate pair.
                        if (i + 4 > s.Length || !int.TryParse(s.Substring(i, 4), NumberStyles.AllowHexSpecifier, C, out code)) throw Bad(i);
                        b.Append((char)code);
                        i += 4;
                        break;
                    // Reports the position of the escape letter itself, one before i, which has
                    // already stepped past it.
                    default: throw Bad(i - 1);
                }
            }
            throw Bad(i);
        }

        /// <summary>
        /// Takes the longest run of characters that can appear in a number and leaves judging it to
        /// double.TryParse. For example, "12.5," reads 12.5 and stops at the comma, while "-" alone
        /// fails at the run's start. Forms such as "+1" or ".5" pass because TryParse accepts them.
        /// </summary>
        private static double NumberAt(string s, ref int i) {
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            double v;
            if (i == start || !double.TryParse(s.Substring(start, i - start), NumberStyles.Float, C, out v)) throw Bad(start);
            return v;
        }

        /// <summary>
        /// CompareOrdinal looks at no more than word.Length characters from i. A text that ends
        /// early gives a non-zero result, so "tru" at the end of the text is not taken as true.
        /// </summary>
        private static bool Word(string s, ref int i, string word) {
            if (string.CompareOrdinal(s, i, word, 0, word.Length) != 0) return false;
            i += word.Length;
            return true;
        }

        /// <summary>
        /// char.IsWhiteSpace also counts characters such as the no-break space, so those are
        /// skipped between tokens too.
        /// </summary>
        private static void Space(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

        /// <summary>
        /// The position is the zero-based index into the text being parsed.
        /// </summary>
        private static FormatException Bad(int at) {
            return new FormatException("Malformed JSON at character " + at.ToString(C) + ".");
        }

        // ---- Writing ------------------------------------------------------------

        /// <summary>
        /// Every character outside ASCII is written as \uXXXX, so the text survives a file saved
        /// in ASCII unchanged.
        /// </summary>
        public static string Serialize(object value, bool indented) {
            StringBuilder b = new StringBuilder();
            Write(b, value, indented, 0);
            return b.ToString();
        }

        /// <summary>
        /// The order of the tests matters. String comes before IEnumerable because a string
        /// enumerates its chars. Key-value pairs come before IEnumerable because dictionaries and
        /// JsonObject are enumerable too and would otherwise be written as arrays.
        /// </summary>
        private static void Write(StringBuilder b, object v, bool indented, int depth) {
            if (v == null) { b.Append("null"); return; }
            if (v is string) { Quote(b, (string)v); return; }
            if (v is bool) { b.Append((bool)v ? "true" : "false"); return; }
            // The plan writes its numbers as int, long and double.
            if (v is double) { b.Append(((double)v).ToString("R", C)); return; }
            if (v is int || v is long) { b.Append(Convert.ToString(v, C)); return; }
            // A parsed Dictionary<string, object> matches here as well, so a tree from Parse
            // writes back as objects, with members in the dictionary's enumeration order.
            IEnumerable<KeyValuePair<string, object>> members = v as IEnumerable<KeyValuePair<string, object>>;
            if (members != null) { WriteObject(b, members, indented, depth); return; }
            IEnumerable items = v as IEnumerable;
            if (items != null) { WriteArray(b, items, indented, depth); return; }
            // Anything else is written as its invariant text rather than dropped.
            Quote(b, Convert.ToString(v, C));
        }

        /// <summary>
        /// Indented, {"a":1} at depth 0 comes out as the opening brace, a line holding two spaces
        /// and "a": 1, then the closing brace on its own line. Compact, it stays {"a":1}. An empty
        /// object writes {} with no break, because the closing Break runs only after at least one
        /// member.
        /// </summary>
        private static void WriteObject(StringBuilder b, IEnumerable<KeyValuePair<string, object>> members, bool indented, int depth) {
            b.Append('{');
            bool first = true;
            foreach (KeyValuePair<string, object> kv in members) {
                if (!first) b.Append(',');
                first = false;
                Break(b, indented, depth + 1);
                Quote(b, kv.Key);
                b.Append(indented ? ": " : ":");
                Write(b, kv.Value, indented, depth + 1);
            }
            if (!first) Break(b, indented, depth);
            b.Append('}');
        }

        /// <summary>
        /// Laid out like WriteObject; an empty list writes [] with no break.
        /// </summary>
        private static void WriteArray(StringBuilder b, IEnumerable items, bool indented, int depth) {
            b.Append('[');
            bool first = true;
            foreach (object item in items) {
                if (!first) b.Append(',');
                first = false;
                Break(b, indented, depth + 1);
                Write(b, item, indented, depth + 1);
            }
            if (!first) Break(b, indented, depth);
            b.Append(']');
        }

        /// <summary>
        /// Compact output gets no whitespace at all. Indented output starts each item on a new
        /// line, with two spaces per level of depth.
        /// </summary>
        private static void Break(StringBuilder b, bool indented, int depth) {
            if (!indented) return;
            b.Append('\n');
            b.Append(' ', depth * 2);
        }

        private static void Quote(StringBuilder b, string s) {
            b.Append('"');
            foreach (char c in s) {
                switch (c) {
                    case '"': b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    default:
                        if (c < 0x20 || c > 0x7E) b.Append("\\u").Append(((int)c).ToString("x4", C));
                        else b.Append(c);
                        break;
                }
            }
            b.Append('"');
        }
    }
}
