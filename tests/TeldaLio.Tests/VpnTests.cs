using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using TeldaLio.App;
using TeldaLio.Model;
using TeldaLio.Net;
using TeldaLio.Vpn;
using Xunit;

namespace TeldaLio.Tests
{
    public class VpnTests
    {
        private static readonly string StandInLog = Path.Combine(Paths.InstallDir(), "runtime", "xray", "xray-stand-in.log");
        private static string ConfigPath => Path.Combine(Paths.XrayDir(), "config.json");

        private static string LastRun()
        {
            // Null when the core has never run, otherwise the latest recorded command line.
            return File.Exists(StandInLog) ? File.ReadAllLines(StandInLog).LastOrDefault() : null;
        }

        [Fact]
        public void XrayProcessStartsAndStopsTheCore()
        {
            XrayProcess x = new XrayProcess();
            try
            {
                x.Start("{\"log\":{}}");
                Assert.True(x.IsRunning());
                // Start writes the config text to config.json in the Xray folder and launches the
                // core with that path.
                Assert.Equal("{\"log\":{}}", File.ReadAllText(ConfigPath));
                Assert.Equal("run -c " + ConfigPath, LastRun());
            }
            finally { x.Stop(); }
            Assert.False(x.IsRunning());

            // A core that exits at once is retried, then reported.
            IOException failed = Assert.Throws<IOException>(() => x.Start(""));
            Assert.Contains("xray", failed.Message);
            Assert.False(x.IsRunning());
        }

        [Fact]
        public void XrayProcessWithoutCoreNamesItsFolder()
        {
            string core = XrayProcess.ResolveXrayBinary();
            Assert.NotNull(core);
            // Moving the binary aside, and back in finally, makes the lookup fail without losing
            // the core that other tests need.
            File.Move(core, core + ".away");
            try
            {
                Assert.Null(XrayProcess.ResolveXrayBinary());
                IOException e = Assert.Throws<IOException>(() => new XrayProcess().Start("{}"));
                Assert.Contains("runtime/xray/", e.Message);
            }
            finally { File.Move(core + ".away", core); }
        }

        [Fact]
        public void ConnectNeedsLoginAndVip()
        {
            Stand.Use();
            AppCtx.Vpn.Connect();
            Assert.Equal(VpnState.Disconnected, AppCtx.Vpn.State);
            // Gives any background work time to begin, so the null BaseUrl below shows that no
            // lookup happened, not merely that one had not finished yet.
            Thread.Sleep(300);
            // Nothing was asked, so the backend was not even looked up.
            Assert.Null(AppCtx.Api.BaseUrl);
            // Being logged out is not a VIP refusal, so no flag is raised.
            Assert.False(AppCtx.Vpn.ConsumeNeedVip());

            Stand.SignUp("novip" + Guid.NewGuid().ToString("N").Substring(0, 6));
            AppCtx.Account = AppCtx.Api.GetMe().Data;
            AppCtx.Vpn.Connect();
            Assert.Equal(VpnState.Disconnected, AppCtx.Vpn.State);
            // ConsumeNeedVip reads and clears the flag: true once after the refused connect, then
            // false.
            Assert.True(AppCtx.Vpn.ConsumeNeedVip());
            Assert.False(AppCtx.Vpn.ConsumeNeedVip());
        }

        [Fact]
        public void ConnectStartsTheCoreWithTheChosenLineAndDns()
        {
            Stand.Use();
            AppCtx.Account = Stand.SignUpVip("vip" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Line line = AppCtx.Api.GetLines(0).Data.Lines[1];
            AppCtx.Vpn.SelectLine(line);
            Assert.Equal(line.Id, AppCtx.SavedLineId());
            // Asking the API for the same line gives the server, port and uuid that the written
            // config must contain.
            ConnectInfo expected = AppCtx.Api.Connect(line.Id).Data;
            DnsManager.Set(DnsManager.FromId("quad9"));
            // Removing the old config ensures the file read below was written by this connect.
            if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
            string runsBefore = File.Exists(StandInLog) ? File.ReadAllText(StandInLog) : "";
            try
            {
                AppCtx.Vpn.Connect();
                Assert.Equal(VpnState.Connecting, AppCtx.Vpn.State);
                Stopwatch w = Stopwatch.StartNew();
                while (AppCtx.Vpn.State == VpnState.Connecting && w.Elapsed < TimeSpan.FromSeconds(20)) Thread.Sleep(50);
                // Windows goes on to set the system proxy and connects; elsewhere that step fails.
                Assert.Equal(OperatingSystem.IsWindows() ? VpnState.Connected : VpnState.Disconnected, AppCtx.Vpn.State);

                Json cfg = Json.Parse(File.ReadAllText(ConfigPath));
                Json vnext = cfg["outbounds"].At(0)["settings"]["vnext"].At(0);
                Assert.Equal(expected.Server, vnext["address"].Str());
                Assert.Equal(expected.Port, vnext["port"].Int());
                Assert.Equal(expected.Uuid, vnext["users"].At(0)["id"].Str());
                Assert.Equal("9.9.9.9", cfg["dns"]["servers"].At(0).Str());
                // The core was started from that config.
                Assert.NotEqual(runsBefore, File.ReadAllText(StandInLog));
                Assert.Equal("run -c " + ConfigPath, LastRun());
            }
            finally
            {
                // Ends the connection and returns DNS to System, so later tests do not inherit
                // quad9.
                AppCtx.Vpn.DisconnectQuietly();
                DnsManager.Set(DnsManager.System);
            }
        }

        [Fact]
        public void DisconnectWhileConnectingKeepsTheCoreStopped()
        {
            Stand.Use();
            AppCtx.Account = Stand.SignUpVip("vip" + Guid.NewGuid().ToString("N").Substring(0, 6));
            string runsBefore = File.Exists(StandInLog) ? File.ReadAllText(StandInLog) : "";
            try
            {
                AppCtx.Vpn.Connect();
                // Disconnect arrives while the connect is still in Connecting, before a core could
                // be launched.
                AppCtx.Vpn.Disconnect();
                Stopwatch w = Stopwatch.StartNew();
                while (AppCtx.Vpn.State != VpnState.Disconnected && w.Elapsed < TimeSpan.FromSeconds(20)) Thread.Sleep(50);
                // Long enough for a connect that ran on to start the core.
                Thread.Sleep(1500);
                Assert.Equal(VpnState.Disconnected, AppCtx.Vpn.State);
                // An unchanged log shows that the cancelled connect never launched the core, even
                // after the extra wait.
                Assert.Equal(runsBefore, File.Exists(StandInLog) ? File.ReadAllText(StandInLog) : "");
            }
            finally { AppCtx.Vpn.DisconnectQuietly(); }
        }
    }
}
