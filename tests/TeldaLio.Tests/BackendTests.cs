using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TeldaLio.App;
using TeldaLio.Model;
using TeldaLio.Net;
using TeldaLio.Stubs;
using Xunit;

namespace TeldaLio.Tests
{
    public class BackendTests
    {
        private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);

        [Fact]
        public void FindsTheBackendPastAnUnreachableUrl()
        {
            Stand.Use(Stand.DeadUrl() + ", " + Stand.ConfigUrl);
            Assert.True(AppCtx.Api.FetchCdnUrl());
            Assert.Equal(Stand.Backend.BaseUrl, AppCtx.Api.BaseUrl);
            Assert.True(AppCtx.Api.GetPublicLines().Ok);

            // With only the dead URL, the base URL resolved earlier must not carry over: the call
            // fails with the network message and BaseUrl is null again.
            Stand.Use(Stand.DeadUrl());
            ApiResult<LinesData> r = AppCtx.Api.GetPublicLines();
            Assert.False(r.Ok);
            Assert.Null(r.Data);
            Assert.Equal("无法获取服务器地址，请检查网络后重试", r.Message);
            Assert.Null(AppCtx.Api.BaseUrl);
        }

        [Fact]
        public void LogInKeepsTheTokenAndLoadsTheAccount()
        {
            Stand.Use();
            string name = Unique("u");
            Stand.SignUp(name);
            AppCtx.Session.Clear();

            // A wrong password gets failure code 1001 with a message, which the client turns into
            // Ok false, null Data and a non-empty Message.
            ApiResult<AuthResult> bad = AppCtx.Api.Login(name, "wrong-pass");
            Assert.False(bad.Ok);
            Assert.Null(bad.Data);
            Assert.False(string.IsNullOrEmpty(bad.Message));

            ApiResult<AuthResult> r = AppCtx.Api.Login(name, "secret1");
            Assert.True(r.Ok, r.Message);
            Assert.Equal(name, r.Data.Account.DisplayName());
            AppCtx.Session.SetToken(r.Data.Token);
            Assert.True(AppCtx.Session.IsLoggedIn());
            // SetToken is also expected to persist the token under the "user_token" preference.
            Assert.Equal(r.Data.Token, Prefs.Get("user_token"));

            ApiResult<Account> me = AppCtx.Api.GetMe();
            Assert.True(me.Ok, me.Message);
            Assert.Equal(name, me.Data.Username);
            Assert.False(me.Data.IsVip);
            Assert.Equal(1, me.Data.DeviceCount);
        }

        [Fact]
        public void SignUpWithInviteCodeCountsForTheInviter()
        {
            Stand.Use();
            string inviter = Unique("inv");
            AuthResult a = Stand.SignUp(inviter);
            string tokenA = a.Token;

            // A second registration of the same name fails with 1004, and an unknown invite code
            // fails with 1005 before any user is created.
            Assert.False(AppCtx.Api.Register(inviter, "secret1", "").Ok);
            Assert.False(AppCtx.Api.Register(Unique("x"), "secret1", "NOCODE").Ok);

            string friend = Unique("fr");
            Stand.SignUp(friend, a.Account.InviteCode);

            AppCtx.Session.SetToken(tokenA);
            // Acting as the inviter again: invite_count counts users whose inviter is this
            // account, and paid_count stays 0 because the friend has no order with status 1.
            InviteData d = AppCtx.Api.GetInvite().Data;
            Assert.Equal(a.Account.InviteCode, d.InviteCode);
            Assert.Equal(1, d.InviteCount);
            Assert.Equal(0, d.PaidCount);
            Assert.Equal(friend, d.Records.Single().Name);
        }

        [Fact]
        public void ResetPasswordWithTheMailedCode()
        {
            Stand.Use();
            string email = Unique("m") + "@mail.test";
            Stand.SignUp(email);
            AppCtx.Session.Clear();

            Assert.True(AppCtx.Api.SendEmailCode(email, "forgot").Ok);
            string code = Stand.PrintedCode(email);
            // Codes are six digits, so choosing "111111" only when the real code is "000000"
            // guarantees a mismatch.
            string wrong = code == "000000" ? "111111" : "000000";
            // A wrong code fails with 1007 and leaves the stored code in place, which is why the
            // right code still works on the next call.
            Assert.False(AppCtx.Api.ForgotReset(email, wrong, "newpass1").Ok);
            ApiResult<bool> ok = AppCtx.Api.ForgotReset(email, code, "newpass1");
            Assert.True(ok.Ok, ok.Message);

            // After the reset the old password is refused; the reset also dropped every token of
            // the account.
            Assert.False(AppCtx.Api.Login(email, "secret1").Ok);
            Assert.True(AppCtx.Api.Login(email, "newpass1").Ok);
        }

        [Fact]
        public void ChangePasswordAndLogOutOtherDevices()
        {
            Stand.Use();
            string name = Unique("c");
            string first = Stand.SignUp(name).Token;
            // Two live tokens for one user: the first from sign-up, the second from this login,
            // which the session now uses.
            string second = AppCtx.Api.Login(name, "secret1").Data.Token;
            AppCtx.Session.SetToken(second);

            Assert.False(AppCtx.Api.ChangePassword("not-it", "changed1").Ok);
            Assert.True(AppCtx.Api.ChangePassword("secret1", "changed1").Ok);
            // LogoutOthers removes each token of the user except the one on the request, so the
            // second token keeps working for GetMe.
            Assert.True(AppCtx.Api.LogoutOthers().Ok);
            Assert.True(AppCtx.Api.GetMe().Ok);

            // The first session was logged out: its next call is refused with 401.
            AppCtx.Session.SetToken(first);
            bool unauthorized = false;
            // The hook is set before the call so the test can see that the 401 reaches it, and
            // that the client then clears the session.
            AppCtx.Api.OnUnauthorized = delegate { unauthorized = true; };
            ApiResult<Account> me = AppCtx.Api.GetMe();
            Assert.False(me.Ok);
            Assert.True(unauthorized);
            Assert.False(AppCtx.Session.IsLoggedIn());
            Assert.True(AppCtx.Api.Login(name, "changed1").Ok);
        }

        [Fact]
        public void LinesAndConnectInfo()
        {
            Stand.Use();
            LinesData pub = AppCtx.Api.GetPublicLines().Data;
            Assert.True(pub.Lines.Count > 1);
            Assert.True(pub.NodesVersion > 0);
            Assert.Contains(pub.Lines, l => l.IsBusy);

            Stand.SignUp(Unique("l"));
            Assert.False(AppCtx.Api.GetLines(0).Data.IsVip);
            // A fresh user has no membership, so is_vip is false and Connect is refused with 2002
            // even for an existing line.
            Assert.False(AppCtx.Api.Connect("1").Ok);

            Account me = Stand.SignUpVip(Unique("v"));
            LinesData mine = AppCtx.Api.GetLines(pub.NodesVersion).Data;
            Assert.True(mine.IsVip);
            // Both values come from the same expiry time formatted to the minute, so the account
            // and the line list must agree.
            Assert.Equal(me.VipExpireAt, mine.VipExpireAt);

            Line second = mine.Lines[1];
            ConnectInfo info = AppCtx.Api.Connect(second.Id).Data;
            Assert.Equal(second.Id, info.LineId);
            Assert.Equal(second.Name, info.LineName);
            Assert.False(string.IsNullOrEmpty(info.Server));
            Assert.False(string.IsNullOrEmpty(info.Uuid));
            // Line id "0" stands for the first line of the list; an id that matches no line fails
            // with 2001.
            Assert.Equal(mine.Lines[0].Id, AppCtx.Api.Connect("0").Data.LineId);
            Assert.False(AppCtx.Api.Connect("999").Ok);
        }

        [Fact]
        public void PlansOrdersAndPayment()
        {
            Stand.Use();
            List<Plan> pub = AppCtx.Api.GetPublicPlans().Data;
            Assert.Contains(pub, p => p.IsTrial);
            // Features arrive as JSON array text such as ["a","b"], so the month plan's string
            // must contain a double quote.
            Assert.Contains("\"", pub.First(p => p.Code == "month").Features);

            Stand.SignUp(Unique("p"));
            Assert.Equal(pub.Count, AppCtx.Api.GetPlans().Data.Count);
            List<PayChannel> chans = AppCtx.Api.GetPayChannels().Data;
            Assert.Equal(2, chans.Count);
            // An unknown plan code fails with 3001 before the channel is looked at.
            Assert.False(AppCtx.Api.CreateOrder("no-such-plan", false, chans[0].Code).Ok);

            // The second channel is the redirect one, so this order gets a pay URL instead of an
            // address; it stays open and is one of the two orders listed at the end.
            OrderResult link = AppCtx.Api.CreateOrder("month", false, chans[1].Code).Data;
            Assert.False(string.IsNullOrEmpty(link.PayUrl));

            OrderResult o = AppCtx.Api.CreateOrder("month", false, chans[0].Code).Data;
            Assert.False(o.Settled);
            Assert.False(string.IsNullOrEmpty(o.PayAddress));
            // Month costs 9.90 and no balance is used, so the pay amount is 9.90 - 0 = 9.90, which
            // equals 9.9m because decimal equality ignores trailing zeros.
            Assert.Equal(9.9m, Money.Parse(o.PayAmount));
            Assert.Equal(0, AppCtx.Api.GetOrder(o.OrderNo).Data.Status);
            Assert.False(AppCtx.Api.GetMe().Data.IsVip);

            // MarkPaid sets status 1, extends membership by the plan's 720 hours and stores the
            // plan name on the account.
            Stand.Backend.MarkPaid(o.OrderNo);
            Assert.Equal(1, AppCtx.Api.GetOrder(o.OrderNo).Data.Status);
            Account me = AppCtx.Api.GetMe().Data;
            Assert.True(me.IsVip);
            Assert.Equal("月度会员", me.PlanName);
            Assert.Equal(2, AppCtx.Api.ListOrders().Data.Count);
        }

        [Fact]
        public void InviteRebateAndBalanceDeduction()
        {
            Stand.Use();
            AuthResult inviter = Stand.SignUp(Unique("r"));
            Stand.SignUp(Unique("f"), inviter.Account.InviteCode);
            // The friend signed up last, so this order is the friend's; an empty channel code
            // falls back to the first channel.
            OrderResult bought = AppCtx.Api.CreateOrder("month", false, "").Data;
            Stand.Backend.MarkPaid(bought.OrderNo);

            AppCtx.Session.SetToken(inviter.Token);
            InviteData d = AppCtx.Api.GetInvite().Data;
            Assert.Equal(1, d.PaidCount);
            Assert.True(d.Records[0].Paid);
            // MarkPaid credits the inviter round(9.90 × 10 / 100, 2) = 0.99; the test's unrounded
            // product is the same 0.99.
            decimal rebate = Money.Parse(bought.PayAmount) * Money.Parse(d.PayRate) / 100m;
            Assert.Equal(rebate, Money.Parse(d.Balance));
            Assert.True(d.BalanceLogs.Single().Income);
            Assert.Equal(rebate, Money.Parse(AppCtx.Api.GetMe().Data.Balance));

            // Balance deduction is min(0.99, 9.90) = 0.99, so the pay amount is 9.90 - 0.99 =
            // 8.91; the balance itself is only taken when the order is paid.
            OrderResult o = AppCtx.Api.CreateOrder("month", true, "").Data;
            Assert.Equal(rebate, Money.Parse(o.BalanceDeduct));
            Assert.Equal(Money.Parse(o.Price) - rebate, Money.Parse(o.PayAmount));
        }

        [Fact]
        public void AppConfigAndUpdateCheck()
        {
            Stand.Use();
            // Asked at start, before a log in.
            Assert.NotNull(AppCtx.Api.GetAppConfig());
            Stand.SignUp(Unique("a"));
            AppConfigData cfg = AppCtx.Api.GetAppConfig();
            Assert.False(string.IsNullOrEmpty(cfg.WebsiteUrl));
            Assert.False(string.IsNullOrEmpty(cfg.PrivacyUrl));
            Assert.False(string.IsNullOrEmpty(cfg.SupportOnlineUrl));
            // With the default latest version of 3.0.10, need_update is false unless the reported
            // version parses to something lower.
            Assert.False(AppCtx.Api.CheckUpdate().NeedUpdate);
            AppCtx.Api.ReportDevice();
            // Each record is the path, a space and the raw body, so stripping the prefix leaves
            // the JSON the client posted.
            Json device = Json.Parse(Stand.Backend.Records.Last().Substring("report-device ".Length));
            Assert.Equal("windows", device["platform"].Str());
            Assert.Equal(310, device["version_code"].Int());

            using (Backend newer = Stand.Start("3.1.0", TextWriter.Null))
            {
                Stand.Use(newer.BaseUrl + "/baseurl-vip.json");
                Stand.SignUp(Unique("a"));
                UpdateInfo up = AppCtx.Api.CheckUpdate();
                Assert.True(up.NeedUpdate);
                Assert.Equal("3.1.0", up.LatestVersion);
                Assert.False(string.IsNullOrEmpty(up.DownloadUrl));
            }
        }

        [Fact]
        public void CrashLogIsDeletedOnlyAfterUpload()
        {
            // The crash folder is emptied first so that Assert.Single sees only the log written by
            // this test.
            foreach (string f in Directory.GetFiles(Paths.CrashDir())) File.Delete(f);
            CrashHandler.Write(new InvalidOperationException("boom"));
            string log = Assert.Single(Directory.GetFiles(Paths.CrashDir(), "crash_*.txt"));

            Stand.Use(Stand.DeadUrl());
            CrashReporter.UploadPending();
            // An upload that cannot reach the backend must keep the log for a later try.
            Assert.True(File.Exists(log));

            Stand.Use();
            Stand.SignUp(Unique("k"));
            CrashReporter.UploadPending();
            Assert.False(File.Exists(log));
            string sent = Stand.Backend.Records.Last(r => r.StartsWith("crash-report "));
            Json body = Json.Parse(sent.Substring("crash-report ".Length));
            Assert.Equal("System.InvalidOperationException", body["exception_type"].Str());
            Assert.Equal("boom", body["message"].Str());
            Assert.Contains("boom", body["stack_trace"].Str());
            Assert.Equal("3.0.10", body["app_version"].Str());
        }
    }
}
