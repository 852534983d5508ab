/*
 * Gathers device details for reports and requests, and each lookup falls back to a fixed value if
 * it throws. DeviceId creates a random GUID on first use and keeps it in Prefs, so later calls and
 * later runs return the same value. Language prefers a saved choice over the system UI culture.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace TeldaLio.App
{
    /// <summary>
    /// Device details. deviceId is stored under LocalApplicationData\91VPN\prefs.json.
    /// </summary>
    public static class DeviceInfo
    {
        public static string DeviceId()
        {
            string id = Prefs.Get("device_id", "");
            // An empty stored value also triggers a new id, so clearing the key gives the device a
            // new identity.
            if (string.IsNullOrEmpty(id))
            {
                id = Guid.NewGuid().ToString();
                Prefs.Set("device_id", id);
            }
            return id;
        }

        public static string OsVersion()
        {
            try
            {
                return "Windows " + Environment.OSVersion.Version.ToString();
            }
            catch { return "Windows"; }
        }

        public static string DeviceModel()
        {
            try
            {
                string name = Environment.MachineName;
                return string.IsNullOrEmpty(name) ? "Windows PC" : ("Windows " + name);
            }
            catch { return "Windows PC"; }
        }

        public static string Arch()
        {
            try
            {
                string a = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "";
                // Any architecture string containing "ARM" maps to arm64. Otherwise only the OS
                // bitness decides between x86_64 and x86, whatever the process itself is.
                if (a.IndexOf("ARM", StringComparison.OrdinalIgnoreCase) >= 0) return "arm64";
                return Environment.Is64BitOperatingSystem ? "x86_64" : "x86";
            }
            catch { return "x86_64"; }
        }

        public static string Language()
        {
            string saved = Prefs.Get("app_language", "");
            if (!string.IsNullOrEmpty(saved)) return saved;
            try
            {
                CultureInfo ci = CultureInfo.CurrentUICulture;
                // Every Chinese culture maps to zh-Hans, e.g. zh-TW as well as zh-CN. Any other
                // language, or a culture lookup that throws, gives "en".
                if (ci.TwoLetterISOLanguageName == "zh") return "zh-Hans";
            }
            catch { }
            return "en";
        }
    }
}
