/*
 * Keeps string settings in memory and in a flat JSON file in the data folder. The first access
 * loads the file into a dictionary under a lock, and each Set, or each Remove that deletes a key,
 * rewrites the whole file. ParseFlat walks a single object of key/value pairs and ReadStr decodes
 * quoted strings, while Save encodes with Json.Encode. If the file exists but cannot be read,
 * values are still served from memory, but saving is held back until a later load succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using TeldaLio.Net;

namespace TeldaLio.App
{
    /// <summary>
    /// Lightweight key-value store backed by %LOCALAPPDATA%\91VPN\prefs.json (UTF-8).
    /// </summary>
    public static class Prefs
    {
        private static readonly object _lock = new object();
        private static Dictionary<string, string> _map;
        /// <summary>
        /// Marked volatile so the unlocked check in EnsureLoaded sees a failure flag set by another
        /// thread.
        /// </summary>
        private static volatile bool _loadFailed;

        /// <summary>
        /// The path is recomputed on each access, and Paths.DataDir creates the folder each time.
        /// </summary>
        private static string File
        {
            get { return Path.Combine(Paths.DataDir(), "prefs.json"); }
        }

        /// <summary>
        /// Double-checked load: the outer check avoids locking once loaded, the inner one stops two
        /// threads loading twice. A file that could not be read is read again on the next call.
        /// </summary>
        private static void EnsureLoaded()
        {
            if (_map != null && !_loadFailed) return;
            lock (_lock)
            {
                if (_map != null && !_loadFailed) return;
                // Building into a local map means _map is replaced in one step, never left
                // half-filled.
                Dictionary<string, string> tmp = new Dictionary<string, string>();
                bool failed = false;
                try
                {
                    // A missing file is not a failure: the map starts empty and saving is allowed.
                    if (System.IO.File.Exists(File))
                    {
                        string txt = System.IO.File.ReadAllText(File, Encoding.UTF8);
                        // Very light JSON object parser for { "k": "v" } only.
                        foreach (KeyValuePair<string, string> kv in ParseFlat(txt))
                        {
                            tmp[kv.Key] = kv.Value;
                        }
                    }
                }
                catch { failed = true; }
                // Values set while the file could not be read win over the file's.
                if (_map != null) foreach (KeyValuePair<string, string> kv in _map) tmp[kv.Key] = kv.Value;
                _map = tmp;
                _loadFailed = failed;
            }
        }

        private static IEnumerable<KeyValuePair<string, string>> ParseFlat(string txt)
        {
            List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
            int i = 0;
            // Everything before the first '{' is skipped; text with no '{' gives no pairs.
            while (i < txt.Length && txt[i] != '{') { i++; }
            if (i >= txt.Length) return list;
            i++;
            while (i < txt.Length)
            {
                while (i < txt.Length && txt[i] != '"' && txt[i] != '}') i++;
                // A '}' reached before the next quote ends the object, so "{}" yields no pairs.
                if (i >= txt.Length || txt[i] == '}') break;
                string key = ReadStr(txt, ref i);
                while (i < txt.Length && txt[i] != ':') i++;
                i++;
                while (i < txt.Length && (txt[i] == ' ' || txt[i] == '\t' || txt[i] == '\n' || txt[i] == '\r')) i++;
                string val;
                if (i < txt.Length && txt[i] == '"')
                {
                    val = ReadStr(txt, ref i);
                }
                else
                {
                    // Unquoted values such as numbers, true or null are kept as their raw trimmed
                    // text, e.g. 42 becomes "42".
                    int s = i;
                    while (i < txt.Length && txt[i] != ',' && txt[i] != '}') i++;
                    val = txt.Substring(s, i - s).Trim();
                }
                list.Add(new KeyValuePair<string, string>(key, val));
                while (i < txt.Length && txt[i] != ',' && txt[i] != '}') i++;
                if (i < txt.Length && txt[i] == '}') break;
                i++;
            }
            return list;
        }

        /// <summary>
        /// Expects i on the opening quote and leaves i just past the closing quote, or at the end
        /// of an unclosed string.
        /// </summary>
        private static string ReadStr(string s, ref int i)
        {
            StringBuilder sb = new StringBuilder();
            // at opening quote
            i++;
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') break;
                if (c == '\\' && i < s.Length)
                {
                    char n = s[i++];
                    switch (n)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        // Any other escaped character is kept without its backslash, e.g. \x gives
                        // x.
                        default: sb.Append(n); break;
                    }
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        public static string Get(string key, string def = "")
        {
            EnsureLoaded();
            string v;
            lock (_lock)
            {
                // The lock guards this read because Set may be changing the dictionary on another
                // thread.
                return _map.TryGetValue(key, out v) ? v : def;
            }
        }

        public static void Set(string key, string val)
        {
            EnsureLoaded();
            lock (_lock)
            {
                // Null is stored as an empty string, so a later Get returns "" rather than the
                // caller's default.
                _map[key] = val ?? "";
                Save();
            }
        }

        public static void Remove(string key)
        {
            EnsureLoaded();
            lock (_lock)
            {
                // Save runs only when the key existed, so removing an absent key does not rewrite
                // the file.
                if (_map.Remove(key)) Save();
            }
        }

        /// <summary>
        /// Nothing is written while the file could not be read, so its other keys are not lost.
        /// </summary>
        private static void Save()
        {
            if (_loadFailed) return;
            // Serialize flat JSON manually.
            StringBuilder sb = new StringBuilder();
            sb.Append('{');
            bool first = true;
            foreach (KeyValuePair<string, string> kv in _map)
            {
                if (!first) sb.Append(',');
                first = false;
                // Pairs are written in dictionary enumeration order, on one line with no spaces.
                sb.Append(Json.Encode(kv.Key)).Append(':').Append(Json.Encode(kv.Value));
            }
            sb.Append('}');
            try
            {
                // Encoding.UTF8 writes a byte order mark; ReadAllText with Encoding.UTF8 skips it
                // on load.
                System.IO.File.WriteAllText(File, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }
    }
}
