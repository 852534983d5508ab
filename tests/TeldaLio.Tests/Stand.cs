using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using TeldaLio.App;
using TeldaLio.Model;
using TeldaLio.Net;
using TeldaLio.Stubs;
using Xunit;

namespace TeldaLio.Tests
{
    /// <summary>
    /// The backend stand-in, started once in-process on a free loopback port, and the steps that
    /// point the program's own context at it.
    /// </summary>
    internal static class Stand
    {
        private static readonly StringWriter Printed = new StringWriter();
        public static readonly Backend Backend = Start(Backend.ClientVersion, Printed);

        public static string ConfigUrl => Backend.BaseUrl + "/baseurl-vip.json";

        public static Backend Start(string latest, TextWriter output)
        {
            Backend b = new Backend(FreePort(), latest, output);
            b.Start();
            return b;
        }

        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Fresh context as AppEntry.Main makes it, logged out, finding the backend at these URLs.</summary>
        public static void Use(string configUrls)
        {
            Environment.SetEnvironmentVariable("TELDALIO_CONFIG_URL", configUrls);
            AppCtx.Init();
            AppCtx.Session.Clear();
            AppCtx.Account = null;
        }

        public static void Use() => Use(ConfigUrl);

        /// <summary>Signs up through the API and keeps the token, as MainWindow.AfterLogin does.</summary>
        public static AuthResult SignUp(string account, string inviteCode = "")
        {
            ApiResult<AuthResult> r = AppCtx.Api.Register(account, "secret1", inviteCode);
            Assert.True(r.Ok, r.Message);
            AppCtx.Session.SetToken(r.Data.Token);
            return r.Data;
        }

        /// <summary>A signed-up account with a month plan paid through the stand-in's test call.</summary>
        public static Account SignUpVip(string account)
        {
            SignUp(account);
            ApiResult<OrderResult> order = AppCtx.Api.CreateOrder("month", false, "usdt_trc20");
            Assert.True(order.Ok, order.Message);
            Backend.MarkPaid(order.Data.OrderNo);
            Account me = AppCtx.Api.GetMe().Data;
            Assert.True(me.IsVip);
            return me;
        }

        /// <summary>The code the stand-in printed as its mail for this address.</summary>
        public static string PrintedCode(string email)
        {
            Match m = Regex.Match(Printed.ToString(), "send-code " + Regex.Escape(email) + " scene=forgot code=(\\d{6})", RegexOptions.RightToLeft);
            Assert.True(m.Success);
            return m.Groups[1].Value;
        }

        public static string DeadUrl() => "http://127.0.0.1:" + FreePort() + "/baseurl-vip.json";
    }
}
