/*
 * Resolves the install folder and the per-user data folders under LocalApplicationData. Each call
 * creates the data folder it returns, so callers can write into it directly; errors while creating
 * a folder are ignored.
 */
using System;
using System.IO;

namespace TeldaLio.App
{
    public static class Paths
    {
        /// <summary>Base directory where the app files live.</summary>
        public static string InstallDir()
        {
            try
            {
                string p = AppDomain.CurrentDomain.BaseDirectory;
                // BaseDirectory normally ends with a separator; trimming it gives a plain folder
                // path.
                return p.TrimEnd(Path.DirectorySeparatorChar);
            }
            catch { return Directory.GetCurrentDirectory(); }
        }

        /// <summary>%LOCALAPPDATA%\91VPN</summary>
        public static string DataDir()
        {
            string baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string d = Path.Combine(baseDir, "91VPN");
            try { Directory.CreateDirectory(d); } catch { }
            return d;
        }

        public static string XrayDir()
        {
            string d = Path.Combine(DataDir(), "xray");
            try { Directory.CreateDirectory(d); } catch { }
            return d;
        }

        public static string CrashDir()
        {
            // CrashHandler writes here and CrashReporter scans here, so both depend on this folder
            // name.
            string d = Path.Combine(DataDir(), "crash_logs");
            try { Directory.CreateDirectory(d); } catch { }
            return d;
        }
    }
}
