/*
 * A small JSON reader and writer. Parse walks the text with one shared index through recursive
 * descent and builds a tree of Json nodes, which only the parser can set. Lookups on the wrong
 * kind, missing keys and out-of-range indexes all return the shared Null node, so chains like
 * j["a"]["b"].Int() give defaults instead of failing. Numbers and strings keep their source text
 * in _raw and are converted only when Str, Int, Long, Dbl or Bool is called. Encode and Object
 * build request bodies directly as strings without creating nodes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TeldaLio.Net
{
    /// <summary>
    /// 轻量 JSON DOM（.NET Framework 无内置 JSON 库）。
    /// 对齐手机端使用的 Gson / org.json 行为。
    /// </summary>
    public sealed class Json
    {
        public enum Kind { Null, Bool, Number, String, Array, Object }

        /// <summary>
        /// One shared instance stands for JSON null, missing keys and failed parses alike, so
        /// callers cannot tell these apart.
        /// </summary>
        public static readonly Json Null = new Json { Type = Kind.Null };

        public Kind Type { get; private set; }
        private bool _bool;
        private string _raw;                        // 数字/字符串的原始文本
        private List<Json> _arr;
        private Dictionary<string, Json> _obj;

        private Json() { Type = Kind.Null; }

        public bool IsNull => Type == Kind.Null;

        public Json this[string key]
        {
            get
            {
                Json v;
                if (Type == Kind.Object && _obj != null && _obj.TryGetValue(key, out v)) return v;
                return Null;
            }
        }

        public int Count => Type == Kind.Array && _arr != null ? _arr.Count : 0;
        public Json At(int i) => (Type == Kind.Array && _arr != null && i >= 0 && i < _arr.Count) ? _arr[i] : Null;

        public IEnumerable<Json> Items
        {
            get
            {
                if (Type == Kind.Array && _arr != null) foreach (var x in _arr) yield return x;
            }
        }

        public bool Has(string key) => Type == Kind.Object && _obj != null && _obj.ContainsKey(key);

        public string Str(string def = "")
        {
            switch (Type)
            {
                case Kind.String:
                case Kind.Number:
                    // Numbers come back as their source text, e.g. 1.50 gives "1.50" and 1e3 gives
                    // "1e3".
                    return _raw ?? def;
                case Kind.Bool:
                    return _bool ? "true" : "false";
                default:
                    return def;
            }
        }

        public bool Bool(bool def = false)
        {
            if (Type == Kind.Bool) return _bool;
            // Any number text other than exactly "0" is true, so 0.0 or -0 gives true.
            if (Type == Kind.Number) { return _raw != "0" && !string.IsNullOrEmpty(_raw); }
            // The match is case-sensitive: "True" or "yes" gives false, not def.
            if (Type == Kind.String) { return _raw == "true" || _raw == "1"; }
            return def;
        }

        public int Int(int def = 0)
        {
            long l;
            // Goes through Str, so the string "42" and the number 42 both give 42, while a bool
            // gives def because "true" does not parse. Fractional text such as 3.7 returns def,
            // and a value beyond int range is truncated by the cast, e.g. 5000000000 becomes
            // 705032704.
            if (long.TryParse(Str(), NumberStyles.Any, CultureInfo.InvariantCulture, out l)) return (int)l;
            return def;
        }

        public long Long(long def = 0)
        {
            long l;
            if (long.TryParse(Str(), NumberStyles.Any, CultureInfo.InvariantCulture, out l)) return l;
            return def;
        }

        public double Dbl(double def = 0)
        {
            double d;
            // Invariant culture means "1.5" parses the same whatever the system locale.
            if (double.TryParse(Str(), NumberStyles.Any, CultureInfo.InvariantCulture, out d)) return d;
            return def;
        }

        // ---------------------------- 解析 ----------------------------

        public static Json Parse(string s)
        {
            if (string.IsNullOrEmpty(s)) return Null;
            int i = 0;
            try { return ParseValue(s, ref i); }
            catch { return Null; }
        }

        private static Json ParseValue(string s, ref int i)
        {
            SkipWs(s, ref i);
            // Dispatch looks only at the first non-blank character; anything that is not a listed
            // starter is read as a number.
            char c = s[i];
            switch (c)
            {
                case '{': return ParseObject(s, ref i);
                case '[': return ParseArray(s, ref i);
                case '"': return new Json { Type = Kind.String, _raw = ParseString(s, ref i) };
                // Literals are skipped by their length: 4 characters for true and null, 5 for
                // false.
                case 't': i += 4; return new Json { Type = Kind.Bool, _bool = true };
                case 'f': i += 5; return new Json { Type = Kind.Bool, _bool = false };
                case 'n': i += 4; return Null;
                default: return ParseNumber(s, ref i);
            }
        }

        private static Json ParseObject(string s, ref int i)
        {
            var o = new Json { Type = Kind.Object, _obj = new Dictionary<string, Json>() };
            i++; // {
            SkipWs(s, ref i);
            // An empty object is handled before the loop, because the loop always reads a key
            // first.
            if (s[i] == '}') { i++; return o; }
            while (true)
            {
                SkipWs(s, ref i);
                string key = ParseString(s, ref i);
                SkipWs(s, ref i);
                i++; // :
                var val = ParseValue(s, ref i);
                // A duplicate key keeps the last value seen.
                o._obj[key] = val;
                SkipWs(s, ref i);
                // Reads the separator after each member: '}' ends the object, and any other
                // character, normally a comma, continues the loop.
                char c = s[i++];
                if (c == '}') break;
            }
            return o;
        }

        private static Json ParseArray(string s, ref int i)
        {
            var o = new Json { Type = Kind.Array, _arr = new List<Json>() };
            i++; // [
            SkipWs(s, ref i);
            if (s[i] == ']') { i++; return o; }
            while (true)
            {
                var val = ParseValue(s, ref i);
                o._arr.Add(val);
                SkipWs(s, ref i);
                char c = s[i++];
                if (c == ']') break;
            }
            return o;
        }

        private static string ParseString(string s, ref int i)
        {
            var sb = new StringBuilder();
            // The caller leaves i on the opening quote, so this skips it.
            i++; // opening quote
            while (true)
            {
                char c = s[i++];
                if (c == '"') break;
                if (c == '\\')
                {
                    char e = s[i++];
                    switch (e)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            // Reads exactly four hex digits as one UTF-16 unit. A surrogate pair
                            // arrives as two escapes and is rebuilt by appending both halves in
                            // turn.
                            int cp = int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                            sb.Append((char)cp);
                            i += 4;
                            break;
                        // An unknown escape keeps just the escaped character, e.g. \q gives q.
                        default: sb.Append(e); break;
                    }
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        private static Json ParseNumber(string s, ref int i)
        {
            int start = i;
            while (i < s.Length)
            {
                char c = s[i];
                // Takes the longest run of number characters without checking its form; Int, Long
                // and Dbl decide later whether the text parses.
                if ((c >= '0' && c <= '9') || c == '-' || c == '+' || c == '.' || c == 'e' || c == 'E') { i++; continue; }
                break;
            }
            string raw = s.Substring(start, i - start);
            return new Json { Type = Kind.Number, _raw = raw };
        }

        private static void SkipWs(string s, ref int i)
        {
            while (i < s.Length)
            {
                char c = s[i];
                if (c == ' ' || c == '\t' || c == '\n' || c == '\r') i++;
                else break;
            }
        }

        // --------------------------- 编码 ---------------------------

        public static string Encode(string str)
        {
            // null becomes the bare literal null, not a quoted string.
            if (str == null) return "null";
            var sb = new StringBuilder();
            sb.Append('"');
            foreach (char c in str)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>简易对象构造：Json.Object("a",1,"b","x") → {"a":1,"b":"x"}</summary>
        public static string Object(params object[] kv)
        {
            var sb = new StringBuilder();
            sb.Append('{');
            // Pairs are read two at a time, and an odd trailing key is ignored, e.g.
            // Object("a",1,"b") gives {"a":1}. Keys must be strings or the cast throws.
            for (int i = 0; i + 1 < kv.Length; i += 2)
            {
                if (i > 0) sb.Append(',');
                sb.Append(Encode((string)kv[i])).Append(':');
                var v = kv[i + 1];
                if (v == null) sb.Append("null");
                else if (v is bool) sb.Append(((bool)v) ? "true" : "false");
                else if (v is int || v is long || v is double || v is decimal) sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture));
                else sb.Append(Encode(v.ToString()));
            }
            sb.Append('}');
            return sb.ToString();
        }
    }
}
