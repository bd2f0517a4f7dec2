/*
 * Parses JSON text by recursive descent into dictionaries, lists, strings, doubles, bools and
 * null, and offers lookups that read typed fields from the parsed objects. Every parsing helper
 * shares one index passed by ref: it starts at the value's first character and leaves the index
 * just past what it consumed. Parse then insists that nothing but whitespace is left. The lookup
 * helpers return defaults instead of throwing when a key is missing or has the wrong type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CalroLor
{
    /// <summary>
    /// Small JSON reader for metadata. Parses the standard subset (objects, arrays, strings with escapes,
    /// numbers, true/false/null); returns Dictionary&lt;string, object&gt; / List&lt;object&gt; / string /
    /// double / bool / null.
    /// </summary>
    internal static class MiniJson
    {
        /// <summary>
        /// Empty or all-whitespace input throws "unexpected end", and "1 2" throws trailing text at
        /// index 2.
        /// </summary>
        internal static object Parse(string s)
        {
            int i = 0;
            object v = Value(s, ref i);
            Ws(s, ref i);
            if (i < s.Length)
            {
                throw new FormatException("trailing text at " + i);
            }
            return v;
        }

        /// <summary>
        /// char.IsWhiteSpace accepts more characters than the four JSON whitespace characters.
        /// </summary>
        private static void Ws(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i]))
            {
                i++;
            }
        }

        private static object Value(string s, ref int i)
        {
            Ws(s, ref i);
            if (i >= s.Length)
            {
                throw new FormatException("unexpected end");
            }
            char c = s[i];
            if (c == '{')
            {
                return Obj(s, ref i);
            }
            if (c == '[')
            {
                return Arr(s, ref i);
            }
            if (c == '"')
            {
                return Str(s, ref i);
            }
            // The literals are matched as a prefix only. In "truex", "true" is consumed and the
            // leftover "x" fails in the caller.
            if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "true", 0, 4) == 0)
            {
                i += 4;
                return true;
            }
            if (s.Length - i >= 5 && string.CompareOrdinal(s, i, "false", 0, 5) == 0)
            {
                i += 5;
                return false;
            }
            if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "null", 0, 4) == 0)
            {
                i += 4;
                return null;
            }
            // Number characters are scanned loosely and validated by double.Parse. "-1.5e3" gives
            // -1500, while "1-2" is scanned whole and rejected with a FormatException. The
            // invariant culture keeps '.' as the decimal point under any locale.
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0)
            {
                i++;
            }
            if (i == start)
            {
                throw new FormatException("bad value at " + i);
            }
            return double.Parse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static Dictionary<string, object> Obj(string s, ref int i)
        {
            // Ordinal comparison makes keys case-sensitive, and a repeated key keeps its last
            // value through the indexer below.
            var d = new Dictionary<string, object>(StringComparer.Ordinal);
            i++;
            Ws(s, ref i);
            if (i < s.Length && s[i] == '}')
            {
                i++;
                return d;
            }
            while (true)
            {
                Ws(s, ref i);
                // A trailing comma, as in {"a":1,}, fails here with "string expected".
                string key = Str(s, ref i);
                Ws(s, ref i);
                if (i >= s.Length || s[i] != ':')
                {
                    throw new FormatException("':' expected at " + i);
                }
                i++;
                d[key] = Value(s, ref i);
                Ws(s, ref i);
                if (i < s.Length && s[i] == ',')
                {
                    i++;
                    continue;
                }
                break;
            }
            if (i < s.Length && s[i] == '}')
            {
                i++;
                return d;
            }
            throw new FormatException("',' or '}' expected at " + i);
        }

        private static List<object> Arr(string s, ref int i)
        {
            var a = new List<object>();
            i++;
            Ws(s, ref i);
            if (i < s.Length && s[i] == ']')
            {
                i++;
                return a;
            }
            while (true)
            {
                // A trailing comma in an array reaches Value at ']' and fails with "bad value".
                a.Add(Value(s, ref i));
                Ws(s, ref i);
                if (i < s.Length && s[i] == ',')
                {
                    i++;
                    continue;
                }
                break;
            }
            if (i < s.Length && s[i] == ']')
            {
                i++;
                return a;
            }
            throw new FormatException("',' or ']' expected at " + i);
        }

        /// <summary>
        /// Expects i on the opening quote and returns with i just past the closing quote.
        /// </summary>
        private static string Str(string s, ref int i)
        {
            if (s[i] != '"')
            {
                throw new FormatException("string expected at " + i);
            }
            i++;
            var sb = new StringBuilder();
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"')
                {
                    return sb.ToString();
                }
                if (c != '\\')
                {
                    sb.Append(c);
                    continue;
                }
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        i += 4;
                        break;
                    default: sb.Append(e); break;
                }
            }
            throw new FormatException("unterminated string");
        }

        /// <summary>
        /// Returns null for a missing key, a null dictionary or any non-string value, so a number 5
        /// gives null, not "5".
        /// </summary>
        internal static string S(Dictionary<string, object> d, string k)
        {
            object v;
            return d != null && d.TryGetValue(k, out v) && v is string ? (string)v : null;
        }

        /// <summary>
        /// Doubles are narrowed to float and true gives 1. Strings, arrays, objects and missing
        /// keys all give 0.
        /// </summary>
        internal static float F(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null)
            {
                return 0f;
            }
            if (v is double)
            {
                return (float)(double)v;
            }
            if (v is bool)
            {
                return (bool)v ? 1f : 0f;
            }
            return 0f;
        }

        /// <summary>
        /// Only a JSON true gives true, so the string "true" gives false.
        /// </summary>
        internal static bool B(Dictionary<string, object> d, string k)
        {
            object v;
            return d != null && d.TryGetValue(k, out v) && v is bool && (bool)v;
        }

        /// <summary>
        /// Returns null when the key is absent or not an array, which tells it apart from an empty
        /// array. Non-number elements become 0 and keep their positions, so [1,"x",3] gives
        /// [1,0,3].
        /// </summary>
        internal static float[] Floats(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v))
            {
                return null;
            }
            List<object> l = v as List<object>;
            if (l == null)
            {
                return null;
            }
            var f = new float[l.Count];
            for (int n = 0; n < l.Count; n++)
            {
                f[n] = l[n] is double ? (float)(double)l[n] : 0f;
            }
            return f;
        }

        /// <summary>The array's object-valued rows.</summary>
        internal static List<Dictionary<string, object>> Objects(Dictionary<string, object> d, string k)
        {
            // Never returns null. A missing key or a non-array gives an empty list, and non-object
            // items are skipped, so [{},1,{}] yields two rows.
            var result = new List<Dictionary<string, object>>();
            object v;
            if (d == null || !d.TryGetValue(k, out v))
            {
                return result;
            }
            List<object> l = v as List<object>;
            if (l == null)
            {
                return result;
            }
            foreach (object item in l)
            {
                Dictionary<string, object> row = item as Dictionary<string, object>;
                if (row != null)
                {
                    result.Add(row);
                }
            }
            return result;
        }
    }
}
