/*
 * Parses JSON text into node trees with a recursive-descent reader, and escapes strings for the
 * serialisers. One position index, passed by reference through every helper, is advanced as input
 * is consumed. ReadValue picks the kind of value from its first non-space character and recurses
 * for nested objects and arrays. Errors are FormatExceptions carrying the position where reading
 * stopped. Peek returns '\0' past the end, so the end of input is tested as that character.
 */
using System;
using System.Globalization;
using System.Text;

namespace AlreNor.Libs.JSON
{
    /// <summary>
    /// Parses JSON text into JSONNode trees.
    /// </summary>
    public static class JSON
    {
        #region public methods

        /// <summary>Parse a JSON text.</summary>
        /// <returns>The root node, null for a null or empty text.</returns>
        /// <exception cref="FormatException">The text is not valid JSON.</exception>
        public static JSONNode Parse(string aJSON)
        {
            // Whitespace-only text also gives null.
            if (string.IsNullOrWhiteSpace(aJSON)) return null;
            var pos = 0;
            var node = ReadValue(aJSON, ref pos);
            // Only whitespace may follow the first value: "1 2" fails at position 2.
            if (Next(aJSON, ref pos) != '\0') throw Error(pos);
            return node;
        }
        #endregion

        #region parser

        private static JSONNode ReadValue(string s, ref int pos)
        {
            var c = Next(s, ref pos);
            if (c == '{' || c == '[')
            {
                var end = c == '{' ? '}' : ']';
                JSONNode container = c == '{' ? new JSONObject() : new JSONArray();
                pos++;
                // An empty "{}" or "[]" returns here; otherwise the loop would demand a key or
                // value.
                if (Next(s, ref pos) == end)
                {
                    pos++;
                    return container;
                }
                while (true)
                {
                    if (container is JSONObject obj)
                    {
                        if (Next(s, ref pos) != '"') throw Error(pos);
                        var key = ReadString(s, ref pos);
                        Expect(s, ref pos, ':');
                        // A repeated key replaces the earlier value through Add.
                        obj.Add(key, ReadValue(s, ref pos));
                    }
                    else
                    {
                        ((JSONArray)container).Add(ReadValue(s, ref pos));
                    }
                    // A trailing comma fails: in "[1,]" the next ReadValue meets ']' and throws at
                    // its position.
                    if (Next(s, ref pos) != ',') break;
                    pos++;
                }
                Expect(s, ref pos, end);
                return container;
            }
            if (c == '"') return new JSONValue(ReadString(s, ref pos));
            if (ReadWord(s, ref pos, "true")) return new JSONValue(true);
            if (ReadWord(s, ref pos, "false")) return new JSONValue(false);
            if (ReadWord(s, ref pos, "null")) return new JSONNull();
            // Trace "-12.5e+3": the sign, "12", ".5" and "e+3" are consumed in turn, and "1."
            // fails after the dot.
            var start = pos;
            if (Peek(s, pos) == '-') pos++;
            if (!ReadDigits(s, ref pos)) throw Error(start);
            if (Peek(s, pos) == '.')
            {
                pos++;
                if (!ReadDigits(s, ref pos)) throw Error(pos);
            }
            if (Peek(s, pos) == 'e' || Peek(s, pos) == 'E')
            {
                pos++;
                if (Peek(s, pos) == '+' || Peek(s, pos) == '-') pos++;
                if (!ReadDigits(s, ref pos)) throw Error(pos);
            }
            // The number keeps its source text rather than a converted value.
            return JSONValue.Number(s.Substring(start, pos - start));
        }

        private static string ReadString(string s, ref int pos)
        {
            var sb = new StringBuilder();
            pos++;
            while (true)
            {
                // Past the end Peek gives '\0', which is below ' ', so an unterminated string
                // throws instead of looping.
                var c = Peek(s, pos++);
                if (c == '"') return sb.ToString();
                if (c < ' ') throw Error(pos - 1);
                if (c != '\\')
                {
                    sb.Append(c);
                    continue;
                }
                c = Peek(s, pos++);
                // The two tables align by position: escape letter 'n' at index 5 maps to the
                // newline at index 5.
                var i = "\"\\/bfnrt".IndexOf(c);
                if (i >= 0)
                {
                    sb.Append("\"\\/\b\f\n\r\t"[i]);
                }
                else if (c == 'u' && pos + 4 <= s.Length && int.TryParse(s.Substring(pos, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var code))
                {
                    sb.Append((char)code);
                    pos += 4;
                }
                else
                {
                    // The error points at the unknown escape letter.
                    throw Error(pos - 1);
                }
            }
        }

        private static bool ReadDigits(string s, ref int pos)
        {
            var start = pos;
            while (Peek(s, pos) >= '0' && Peek(s, pos) <= '9') pos++;
            return pos > start;
        }

        private static bool ReadWord(string s, ref int pos, string word)
        {
            // Compares only the word's length at pos, so text after the word is left for the
            // caller to reject.
            if (string.CompareOrdinal(s, pos, word, 0, word.Length) != 0) return false;
            pos += word.Length;
            return true;
        }

        private static void Expect(string s, ref int pos, char c)
        {
            if (Next(s, ref pos) != c) throw Error(pos);
            pos++;
        }

        /// <summary>Skip spaces and peek the next character ('\0' at the end).</summary>
        private static char Next(string s, ref int pos)
        {
            while (pos < s.Length && " \t\n\r".IndexOf(s[pos]) >= 0) pos++;
            return Peek(s, pos);
        }

        private static char Peek(string s, int pos)
        {
            return pos < s.Length ? s[pos] : '\0';
        }

        private static FormatException Error(int pos)
        {
            return new FormatException("Invalid JSON at position " + pos);
        }
        #endregion

        #region serialiser

        /// <summary>Append a string as a quoted, escaped JSON string.</summary>
        internal static void WriteString(StringBuilder sb, string value)
        {
            sb.Append('"');
            foreach (var c in value)
            {
                var i = "\"\\\b\f\n\r\t".IndexOf(c);
                if (i >= 0) sb.Append('\\').Append("\"\\bfnrt"[i]);
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            sb.Append('"');
        }
        #endregion
    }
}
