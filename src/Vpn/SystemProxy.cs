/*
 * Points the current user's WinINet proxy at the local HTTP inbound and later puts the earlier
 * settings back. Enabling saves one snapshot of the registry values into Prefs, then writes its
 * own values. Restoring writes that snapshot back and clears its flag. Both steps finish by
 * telling WinINet to reload, so running programs see the change.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using TeldaLio.App;

namespace TeldaLio.Vpn {
    /// <summary>系统代理 HKCU\Internet Settings。</summary>
    public static class SystemProxy {
        private const string RegSub = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        /// <summary>
        /// Both options are passed with no buffer; sending settings-changed and then refresh makes
        /// WinINet users reread the registry.
        /// </summary>
        private const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
        private const int INTERNET_OPTION_REFRESH = 37;

        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        /// <summary>
        /// The bypass list covers loopback, the private IPv4 ranges 10/8, 172.16 to 172.31 and
        /// 192.168/16, and &lt;local&gt; for dotless host names, so LAN traffic skips the tunnel.
        /// </summary>
        private const string ProxyOverrideValue =
            "localhost;127.*;10.*;172.16.*;172.17.*;172.18.*;172.19.*;172.20.*;172.21.*;172.22.*;172.23.*;172.24.*;172.25.*;172.26.*;172.27.*;172.28.*;172.29.*;172.30.*;172.31.*;192.168.*;<local>";

        public static void EnableLocalHttpProxy() {
            string server = "127.0.0.1:" + AppVersion.HttpPort;
            // This has to run before the writes below, otherwise the snapshot would capture this
            // app's own proxy values.
            BackupCurrent();
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegSub, true) ?? Registry.CurrentUser.CreateSubKey(RegSub)) {
                k.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
                k.SetValue("ProxyServer", server, RegistryValueKind.String);
                k.SetValue("ProxyOverride", ProxyOverrideValue, RegistryValueKind.String);
            }
            NotifyProxyChanged();
        }

        public static void DisableAndRestore() {
            try {
                bool hasBackup = Prefs.Get("proxy_backup.has", "0") == "1";
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegSub, true) ?? Registry.CurrentUser.CreateSubKey(RegSub)) {
                    if (hasBackup) {
                        string enable = Prefs.Get("proxy_backup.ProxyEnable", "0");
                        string server = Prefs.Get("proxy_backup.ProxyServer", "");
                        string ovr = Prefs.Get("proxy_backup.ProxyOverride", "");
                        int e;
                        // A stored value that is not an integer restores as 0, so the proxy stays
                        // off.
                        if (!int.TryParse(enable, out e)) e = 0;
                        k.SetValue("ProxyEnable", e, RegistryValueKind.DWord);
                        // An empty stored string means the value was absent, so it is deleted
                        // rather than written as empty.
                        if (!string.IsNullOrEmpty(server)) k.SetValue("ProxyServer", server, RegistryValueKind.String);
                        else { try { k.DeleteValue("ProxyServer", false); } catch { } }
                        if (!string.IsNullOrEmpty(ovr)) k.SetValue("ProxyOverride", ovr, RegistryValueKind.String);
                        else { try { k.DeleteValue("ProxyOverride", false); } catch { } }
                        // Clearing the flag lets the next enable take a fresh snapshot.
                        Prefs.Set("proxy_backup.has", "0");
                    } else {
                        // With no snapshot, only ProxyEnable is turned off; ProxyServer and
                        // ProxyOverride are left as they are.
                        k.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
                    }
                }
                NotifyProxyChanged();
            } catch { }
        }

        private static void BackupCurrent() {
            // Only one snapshot is kept. Repeated enables, such as a line switch while connected,
            // keep the first one.
            if (Prefs.Get("proxy_backup.has", "0") == "1") return;
            try {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegSub, false)) {
                    string enable = "0";
                    string server = "";
                    string ovr = "";
                    if (k != null) {
                        object ev = k.GetValue("ProxyEnable");
                        object sv = k.GetValue("ProxyServer");
                        object ov = k.GetValue("ProxyOverride");
                        // If ProxyEnable cannot be converted, the exception is swallowed before
                        // any Prefs.Set. No snapshot is then saved and the flag stays unset.
                        if (ev != null) enable = Convert.ToString(Convert.ToInt32(ev));
                        if (sv != null) server = sv.ToString();
                        if (ov != null) ovr = ov.ToString();
                    }
                    Prefs.Set("proxy_backup.ProxyEnable", enable);
                    Prefs.Set("proxy_backup.ProxyServer", server);
                    Prefs.Set("proxy_backup.ProxyOverride", ovr);
                    Prefs.Set("proxy_backup.has", "1");
                }
            } catch { }
        }

        private static void NotifyProxyChanged() {
            try {
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
            } catch { }
        }
    }
}
