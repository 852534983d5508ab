/*
 * Runs the xray core as a hidden child process and stops it again. Start stops any earlier
 * process, writes config.json to the xray directory and launches the binary up to three times. It
 * counts a launch as good if the process is still alive 450 ms later. Stop detaches the tracked
 * process under the lock and kills it outside the lock.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using TeldaLio.App;

namespace TeldaLio.Vpn {
    /// <summary>
    /// 启动 runtime\xray\xray.exe，监听 SOCKS 10808 + HTTP 10809。
    /// 启动失败时自动重试。
    /// </summary>
    public class XrayProcess {
        /// <summary>
        /// Guards _process. Start holds it for the whole launch, and can call Stop while holding it
        /// because C# locks are reentrant.
        /// </summary>
        private readonly object _lock = new object();
        private Process _process;

        public void Start(string jsonConfig) {
            lock (_lock) {
                Stop();
                string xrayPath = ResolveXrayBinary();
                if (string.IsNullOrEmpty(xrayPath) || !File.Exists(xrayPath))
                    throw new IOException("未找到 xray 内核，请将 xray.exe 放到 runtime/xray/ 目录");

                string runDir = Paths.XrayDir();
                string configPath = Path.Combine(runDir, "config.json");
                // The config is written without a byte order mark.
                File.WriteAllText(configPath, jsonConfig, new UTF8Encoding(false));

                IOException lastErr = null;
                for (int i = 0; i < 3; i++) {
                    // Worst case before giving up is 450 ms, then 700 + 450 twice, about 2.75
                    // seconds.
                    if (i > 0) Thread.Sleep(700);
                    ProcessStartInfo psi = new ProcessStartInfo {
                        FileName = xrayPath,
                        Arguments = "run -c \"" + configPath + "\"",
                        WorkingDirectory = Path.GetDirectoryName(xrayPath),
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        StandardOutputEncoding = Encoding.UTF8,
                        StandardErrorEncoding = Encoding.UTF8
                    };
                    Process p = new Process { StartInfo = psi };
                    // These empty handlers, together with the reads begun below, keep draining the
                    // redirected pipes so the child never blocks on a full buffer.
                    p.OutputDataReceived += delegate (object s, DataReceivedEventArgs e) { };
                    p.ErrorDataReceived += delegate (object s, DataReceivedEventArgs e) { };
                    try {
                        p.Start();
                    } catch (Exception e) {
                        lastErr = new IOException("xray 启动失败: " + e.Message);
                        continue;
                    }
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    Thread.Sleep(450);
                    // A process that has already exited after the wait counts as a failed try.
                    if (!p.HasExited) {
                        _process = p;
                        return;
                    }
                    try { p.Dispose(); } catch { }
                    lastErr = new IOException("xray 启动失败，请检查配置或内核版本");
                }
                // After three failed tries, the error from the last one is thrown to the caller.
                throw lastErr ?? new IOException("xray 启动失败，请检查配置或内核版本");
            }
        }

        public void Stop() {
            Process p;
            lock (_lock) {
                // Swapping the field out under the lock means a second Stop sees null and returns,
                // and the slow kill runs outside the lock.
                p = _process;
                _process = null;
            }
            if (p == null) return;
            try {
                try {
                    if (!p.HasExited) {
                        p.Kill();
                        // Waits at most 3 seconds for exit; the process is disposed either way.
                        p.WaitForExit(3000);
                    }
                } catch { }
            } finally {
                try { p.Dispose(); } catch { }
            }
        }

        public bool IsRunning() {
            // Reads the field without the lock; if HasExited throws, the core is reported as not
            // running.
            Process p = _process;
            try {
                return p != null && !p.HasExited;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Paths under the install directory are tried first, then paths resolved against the
        /// current working directory. The first existing file wins, or null if none exists.
        /// </summary>
        public static string ResolveXrayBinary() {
            // 优先安装目录
            string install = Paths.InstallDir();
            string[] candidates = {
                Path.Combine(install, "runtime", "xray", "xray.exe"),
                Path.Combine(install, "xray", "xray.exe"),
                Path.Combine(install, "xray.exe"),
                Path.GetFullPath(Path.Combine("runtime", "xray", "xray.exe")),
                Path.GetFullPath("xray.exe"),
            };
            foreach (string c in candidates) {
                if (File.Exists(c)) return c;
            }
            return null;
        }
    }
}
