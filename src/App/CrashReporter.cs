/*
 * Sends each saved crash log to the server and deletes it only when the upload is confirmed, so a
 * failed upload is retried on a later call. Each file is parsed back into a map, and missing or
 * empty fields fall back to defaults. The map is then turned into a JSON body for
 * AppCtx.Api.SubmitCrash, so AppCtx.Init must have run first. An error on one file is swallowed
 * and the loop moves on to the next file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using TeldaLio.Net;

namespace TeldaLio.App
{
    /// <summary>
    /// Uploads locally saved crash logs and deletes files only after the server confirms.
    /// </summary>
    public static class CrashReporter
    {
        public static void UploadPending()
        {
            try
            {
                string dir = Paths.CrashDir();
                if (!Directory.Exists(dir)) return;
                foreach (string path in Directory.GetFiles(dir, "crash_*.txt"))
                {
                    try
                    {
                        Dictionary<string, string> m = Parse(File.ReadAllText(path));
                        string body = Json.Object(
                            "platform", Get(m, "platform", "windows"),
                            "app_version", Get(m, "app_version", AppVersion.Version),
                            "os_version", Get(m, "os_version", ""),
                            "device_model", Get(m, "device_model", ""),
                            "device_arch", Get(m, "device_arch", ""),
                            "exception_type", Get(m, "exception_type", ""),
                            "message", Get(m, "message", ""),
                            "stack_trace", Get(m, "stack_trace", ""),
                            "crash_time", Get(m, "crash_time", ""));
                        // A false result leaves the file in place for the next run. A failed
                        // delete does the same, so the same report can be sent again.
                        if (AppCtx.Api.SubmitCrash(body))
                        {
                            try { File.Delete(path); } catch { }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        private static string Get(Dictionary<string, string> m, string k, string def)
        {
            string v;
            // Missing keys and empty values both yield the default, e.g. an empty "platform=" line
            // becomes "windows".
            if (!m.TryGetValue(k, out v) || string.IsNullOrEmpty(v)) return def;
            return v;
        }

        private static Dictionary<string, string> Parse(string text)
        {
            Dictionary<string, string> map = new Dictionary<string, string>();
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            bool inStack = false;
            StringBuilder trace = new StringBuilder();
            foreach (string line in lines)
            {
                // Once the stack_trace key has been seen, every remaining line is kept verbatim,
                // even lines containing '='.
                if (inStack)
                {
                    trace.AppendLine(line);
                    continue;
                }
                int i = line.IndexOf('=');
                // Lines with no '=' or starting with '=' are skipped. Splitting at the first '='
                // keeps later '=' signs in the value, e.g. "message=a=b" gives "a=b".
                if (i <= 0) continue;
                string k = line.Substring(0, i);
                string v = line.Substring(i + 1);
                // Any text after "stack_trace=" on the same line is dropped; the trace is only the
                // lines below it.
                if (k == "stack_trace")
                {
                    inStack = true;
                }
                else
                {
                    map[k] = v;
                }
            }
            // Trim removes the final newline that AppendLine adds. A file with no stack_trace line
            // stores an empty string here.
            map["stack_trace"] = trace.ToString().Trim();
            return map;
        }
    }
}
