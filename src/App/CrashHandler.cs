/*
 * Builds a crash report as key=value lines describing the platform, app version, device and
 * exception. It then writes the report as a new UTF-8 file, without a byte order mark, in the
 * crash folder. The stack_trace key is left empty and the full exception text follows on the lines
 * below it, which is the layout CrashReporter.Parse reads.
 */
using System;
using System.IO;
using System.Text;

namespace TeldaLio.App
{
    /// <summary>
    /// Writes crash logs to %LOCALAPPDATA%\91VPN\crash_logs\crash_yyyyMMdd_HHmmss_fff.txt
    /// in key=value format.
    /// </summary>
    public static class CrashHandler
    {
        public static void Write(Exception ex)
        {
            // Any failure is swallowed, so a write error cannot raise a second exception inside
            // the unhandled-exception handlers that call this.
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("platform=windows");
                sb.AppendLine("app_version=" + AppVersion.Version);
                sb.AppendLine("version_code=" + AppVersion.VersionCode);
                sb.AppendLine("os_version=" + DeviceInfo.OsVersion());
                sb.AppendLine("device_model=" + DeviceInfo.DeviceModel());
                sb.AppendLine("device_arch=" + DeviceInfo.Arch());
                sb.AppendLine("crash_time=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine("exception_type=" + (ex != null ? ex.GetType().FullName : ""));
                sb.AppendLine("message=" + (ex != null ? ex.Message : ""));
                sb.AppendLine("stack_trace=");
                // Everything after the "stack_trace=" line is read back as the trace, so this must
                // stay the last entry.
                sb.AppendLine(ex != null ? ex.ToString() : "");

                string dir = Paths.CrashDir();
                // Millisecond precision in the name separates crashes written within the same
                // second.
                string name = "crash_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".txt";
                File.WriteAllText(Path.Combine(dir, name), sb.ToString(), new UTF8Encoding(false));
            }
            catch { }
        }
    }
}
