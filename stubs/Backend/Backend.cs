// Stand-in for the program's backend (sign-in, billing, line configuration); not the real service.
// It serves the paths, fields and replies that src/Net/ApiClient.cs and the From methods in
// src/Model use, keeps everything in memory, and prints what it records.
//
// Start:  dotnet run --project stubs/Backend -- PORT [--latest-version X.Y.Z]
// It listens on 127.0.0.1:PORT only; point the program at it with
//         TELDALIO_CONFIG_URL=http://127.0.0.1:PORT/baseurl-vip.json
//
// Billing answers unpaid: a new order stays open. Only MarkPaid, a method that a test calls on the
// in-process stand-in (there is no HTTP path for it), settles one. A mail code is printed, not sent.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;

namespace TeldaLio.Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: Backend PORT [--latest-version X.Y.Z]");
                return 2;
            }
            string latest = Backend.ClientVersion;
            for (int i = 1; i + 1 < args.Length; i++)
                if (args[i] == "--latest-version") latest = args[i + 1];
            using (Backend b = new Backend(port, latest, Console.Out))
            {
                b.Start();
                Console.WriteLine("backend stand-in on " + b.BaseUrl + " (Ctrl+C stops it)");
                Task.Delay(-1).Wait();
            }
            return 0;
        }
    }

    public sealed class Backend : IDisposable
    {
        /// <summary>The version the client reports in X-App-Version; the default latest version.</summary>
        public const string ClientVersion = "3.0.10";
        private const string Client = "/api/v1/client/";
        private const string Website = "https://teldalio.example";
        private const decimal PayRatePercent = 10m;
        private const decimal InviteeBonusPercent = 10m;
        private const decimal CnyPerUsdt = 7.2m;
        private const long NodesVersion = 3;
        private static readonly string[] Open = { "auth/login", "auth/register", "auth/send-code", "auth/forgot-reset" };
        /// <summary>
        /// Asked at every start, before anyone logs in (MainWindow.Bootstrap): served without a token,
        /// while a token that is sent must still be valid.
        /// </summary>
        private static readonly string[] Guest = { "app-config", "check-update", "crash-report" };

        private sealed class User
        {
            public string Id, Username = "", Email = "", Password, InviteCode, Uuid, PlanId = "", PlanName = "";
            public User InvitedBy;
            public decimal Balance, RebateGiven;
            public DateTime Created;
            public DateTime? VipUntil;
            public int DeviceLimit;
            public long TrafficLimit;
            public readonly HashSet<string> Devices = new HashSet<string>();
            public readonly List<object> Logs = new List<object>();
        }

        private sealed class PlanDef
        {
            public string Id, Code, Name, NameEn, Badge = "";
            public decimal Price;
            public int Hours, Devices;
            public long Traffic;
            public bool Trial;
            public string[] Features;
        }

        private sealed class Order
        {
            public string No, Channel, RenderType, PayAddress = "", PayUrl = "";
            public User Owner;
            public PlanDef Plan;
            public decimal Price, Deduct, PayAmount;
            public int Status;
            public DateTime Created;
        }

        private sealed class LineDef
        {
            public string Id, Name, Country, CountryName, CityName;
            public int Load;
            public bool Busy;
        }

        private static readonly PlanDef[] Plans =
        {
            new PlanDef { Id = "1", Code = "trial", Name = "体验卡", NameEn = "Trial", Price = 0.99m, Hours = 24, Devices = 1, Traffic = 5000000000, Trial = true, Features = new[] { "1 台设备", "5 GB 流量" } },
            new PlanDef { Id = "2", Code = "month", Name = "月度会员", NameEn = "Monthly", Price = 9.90m, Hours = 720, Devices = 3, Traffic = 200000000000, Features = new[] { "全部线路", "3 台设备同时在线" } },
            new PlanDef { Id = "3", Code = "quarter", Name = "季度会员", NameEn = "Quarterly", Price = 26.90m, Hours = 2160, Devices = 5, Traffic = 0, Features = new[] { "全部线路", "无限流量" } },
            new PlanDef { Id = "4", Code = "year", Name = "年度会员", NameEn = "Yearly", Price = 89.90m, Hours = 8640, Devices = 5, Traffic = 0, Badge = "超值", Features = new[] { "全部线路", "无限流量", "优先客服" } },
        };

        /// <summary>Pay channels as {code, name, name_en, render_type}: one by address, one by pay link.</summary>
        private static readonly string[][] Channels =
        {
            new[] { "usdt_trc20", "USDT-TRC20", "USDT-TRC20", "crypto_address" },
            new[] { "alipay", "支付宝", "Alipay", "redirect" },
        };

        private static readonly LineDef[] Lines =
        {
            new LineDef { Id = "1", Name = "HK-01", Country = "HK", CountryName = "香港", CityName = "香港", Load = 35 },
            new LineDef { Id = "2", Name = "JP-01", Country = "JP", CountryName = "日本", CityName = "东京", Load = 52 },
            new LineDef { Id = "3", Name = "SG-01", Country = "SG", CountryName = "新加坡", CityName = "新加坡", Load = 20 },
            new LineDef { Id = "4", Name = "US-01", Country = "US", CountryName = "美国", CityName = "洛杉矶", Load = 93, Busy = true },
        };

        private readonly object _lock = new object();
        private readonly HttpListener _http = new HttpListener();
        private readonly TextWriter _out;
        private readonly string _latest;
        private readonly List<User> _users = new List<User>();
        private readonly Dictionary<string, User> _tokens = new Dictionary<string, User>();
        private readonly Dictionary<string, string> _codes = new Dictionary<string, string>();
        private readonly List<Order> _orders = new List<Order>();
        private int _seq;

        /// <summary>Every report, crash log and ping, as "path body" lines, oldest first.</summary>
        public readonly List<string> Records = new List<string>();

        public string BaseUrl { get; private set; }

        public Backend(int port, string latestVersion = ClientVersion, TextWriter output = null)
        {
            BaseUrl = "http://127.0.0.1:" + port;
            _http.Prefixes.Add(BaseUrl + "/");
            _latest = latestVersion;
            _out = output ?? TextWriter.Null;
        }

        public void Start()
        {
            _http.Start();
            Task.Run(Loop);
        }

        public void Dispose()
        {
            try { _http.Close(); } catch { }
        }

        /// <summary>
        /// Settles an open order as the payment provider would: the buyer gets the plan, the inviter
        /// the rebate. For tests only.
        /// </summary>
        public void MarkPaid(string orderNo)
        {
            lock (_lock)
            {
                Order o = _orders.First(x => x.No == orderNo);
                if (o.Status == 1) return;
                o.Status = 1;
                User u = o.Owner;
                decimal used = Math.Min(o.Deduct, u.Balance);
                if (used > 0)
                {
                    u.Balance -= used;
                    u.Logs.Insert(0, new { title = "余额抵扣 · " + o.Plan.Name, date = Now(), amount = Amount(used), income = false });
                }
                DateTime from = u.VipUntil.HasValue && u.VipUntil.Value > DateTime.Now ? u.VipUntil.Value : DateTime.Now;
                u.VipUntil = from.AddHours(o.Plan.Hours);
                u.PlanId = o.Plan.Id;
                u.PlanName = o.Plan.Name;
                u.DeviceLimit = o.Plan.Devices;
                u.TrafficLimit = o.Plan.Traffic;
                User inviter = u.InvitedBy;
                if (inviter != null)
                {
                    decimal rebate = Math.Round(o.PayAmount * PayRatePercent / 100m, 2);
                    inviter.Balance += rebate;
                    u.RebateGiven += rebate;
                    inviter.Logs.Insert(0, new { title = "邀请返利 · " + Name(u), date = Now(), amount = Amount(rebate), income = true });
                }
                Print("paid " + o.No + " " + o.Plan.Code + " for " + Name(u));
            }
        }

        private async Task Loop()
        {
            while (_http.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _http.GetContextAsync(); }
                catch { return; }
                _ = Task.Run(() => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            int status = 200;
            string body;
            try
            {
                string text;
                using (StreamReader r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) text = r.ReadToEnd();
                lock (_lock) body = Route(ctx.Request, text, ref status);
            }
            catch (Exception e)
            {
                status = 500;
                body = Fail(500, e.Message);
            }
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch { }
        }

        private string Route(HttpListenerRequest req, string text, ref int status)
        {
            string verb = req.HttpMethod;
            string path = req.Url.AbsolutePath;
            JsonElement b = ParseBody(text);
            if (verb == "GET" && path == "/baseurl-vip.json") return Serialize(new { code = 200, message = "", data = BaseUrl });
            if (verb == "GET" && path == "/api/v1/health") return Ok("ok");
            if (verb == "GET" && path == "/api/v1/public/lines") return Ok(LinesData(null));
            if (verb == "GET" && path == "/api/v1/public/plans") return Ok(Plans.Select(PlanJson));
            if (!path.StartsWith(Client)) { status = 404; return Fail(404, "not found"); }

            string p = path.Substring(Client.Length);
            User me = null;
            if (!Open.Contains(p) && !(Guest.Contains(p) && Token(req) == ""))
            {
                me = Authenticate(req);
                if (me == null) { status = 401; return Fail(401, "unauthorized"); }
                string device = req.Headers["X-Device-ID"];
                if (!string.IsNullOrEmpty(device)) me.Devices.Add(device);
            }

            switch (verb + " " + p)
            {
                case "POST auth/login": return Login(Str(b, "account"), Str(b, "password"));
                case "POST auth/register": return Register(Str(b, "account"), Str(b, "password"), Str(b, "invite_code"));
                case "POST auth/send-code": return SendCode(Str(b, "email"), Str(b, "scene"));
                case "POST auth/forgot-reset": return ForgotReset(Str(b, "email"), Str(b, "code"), Str(b, "new_password"));
                case "GET me": return Ok(AccountJson(me));
                case "PUT auth/password":
                    if (Str(b, "old_password") != me.Password) return Fail(1003, "原密码错误");
                    if (Str(b, "new_password").Length < 6) return Fail(1002, "密码至少 6 位");
                    me.Password = Str(b, "new_password");
                    return Ok(null);
                case "POST auth/logout":
                    _tokens.Remove(Token(req));
                    return Ok(null);
                case "POST auth/logout-others":
                    foreach (string t in _tokens.Where(kv => kv.Value == me && kv.Key != Token(req)).Select(kv => kv.Key).ToList())
                        _tokens.Remove(t);
                    return Ok(null);
                case "GET config": return Ok(LinesData(me));
                case "GET connect": return Connect(me, req.QueryString["line_id"]);
                case "GET plans": return Ok(Plans.Select(PlanJson));
                case "GET pay-channels": return Ok(Channels.Select(c => new { code = c[0], name = c[1], name_en = c[2], icon = "", render_type = c[3] }));
                case "POST orders": return CreateOrder(me, Str(b, "plan_code"), b.TryGetProperty("use_balance", out JsonElement ub) && ub.ValueKind == JsonValueKind.True, Str(b, "channel_code"));
                case "GET orders": return Ok(_orders.Where(o => o.Owner == me).OrderByDescending(o => o.Created).Select(OrderItem));
                case "GET invite": return Ok(Invite(me));
                case "GET app-config": return Ok(AppConfig());
                case "GET check-update": return Ok(CheckUpdate(req.Headers["X-App-Version"]));
                case "POST report-device":
                case "POST crash-report":
                case "POST ping":
                    Records.Add(p + " " + text);
                    Print(p + " from " + (me != null ? Name(me) : "a guest") + " " + text);
                    return Ok(null);
            }
            if (verb == "GET" && p.StartsWith("orders/"))
            {
                Order o = _orders.FirstOrDefault(x => x.No == p.Substring("orders/".Length) && x.Owner == me);
                return o == null ? Fail(3004, "订单不存在") : Ok(OrderItem(o));
            }
            status = 404;
            return Fail(404, "not found");
        }

        // ---------------------- auth ----------------------

        private string Login(string account, string password)
        {
            User u = _users.FirstOrDefault(x => !string.IsNullOrEmpty(account) && (x.Username == account || x.Email == account));
            if (u == null || u.Password != password) return Fail(1001, "账号或密码错误");
            Print("login " + Name(u));
            return Ok(Auth(u));
        }

        /// <summary>An account holding '@' is taken as the account's email.</summary>
        private string Register(string account, string password, string inviteCode)
        {
            if (string.IsNullOrEmpty(account)) return Fail(1002, "请输入账号");
            if (password.Length < 6) return Fail(1002, "密码至少 6 位");
            if (_users.Any(x => x.Username == account || x.Email == account)) return Fail(1004, "账号已存在");
            User inviter = null;
            if (!string.IsNullOrEmpty(inviteCode))
            {
                inviter = _users.FirstOrDefault(x => x.InviteCode == inviteCode);
                if (inviter == null) return Fail(1005, "邀请码无效");
            }
            bool email = account.Contains("@");
            User u = new User
            {
                Id = (_users.Count + 1).ToString(CultureInfo.InvariantCulture),
                Username = email ? "" : account,
                Email = email ? account : "",
                Password = password,
                InviteCode = RandomText("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 6),
                Uuid = Guid.NewGuid().ToString(),
                InvitedBy = inviter,
                Created = DateTime.Now
            };
            _users.Add(u);
            Print("register " + Name(u) + (inviter != null ? " invited by " + Name(inviter) : ""));
            return Ok(Auth(u));
        }

        private string SendCode(string email, string scene)
        {
            if (!_users.Any(x => x.Email == email && email != "")) return Fail(1006, "邮箱未注册");
            string code = RandomText("0123456789", 6);
            _codes[email] = code;
            Print("send-code " + email + " scene=" + scene + " code=" + code);
            return Ok(null);
        }

        /// <summary>A reset also signs the account out everywhere.</summary>
        private string ForgotReset(string email, string code, string newPassword)
        {
            string want;
            if (string.IsNullOrEmpty(email) || !_codes.TryGetValue(email, out want) || want != code) return Fail(1007, "验证码错误");
            if (newPassword.Length < 6) return Fail(1002, "密码至少 6 位");
            User u = _users.First(x => x.Email == email);
            u.Password = newPassword;
            _codes.Remove(email);
            foreach (string t in _tokens.Where(kv => kv.Value == u).Select(kv => kv.Key).ToList()) _tokens.Remove(t);
            return Ok(null);
        }

        private object Auth(User u)
        {
            string token = RandomText("abcdefghijklmnopqrstuvwxyz0123456789", 40);
            _tokens[token] = u;
            return new { token, account = AccountJson(u) };
        }

        private static string Token(HttpListenerRequest req)
        {
            string h = req.Headers["Authorization"] ?? "";
            return h.StartsWith("Bearer ") ? h.Substring(7) : "";
        }

        private User Authenticate(HttpListenerRequest req)
        {
            User u;
            return _tokens.TryGetValue(Token(req), out u) ? u : null;
        }

        // ---------------------- 线路 ----------------------

        private object LinesData(User u)
        {
            return new
            {
                nodes_version = NodesVersion,
                lines = Lines.Select(l => new { id = l.Id, name = l.Name, country_code = l.Country, city_code = "", country_name = l.CountryName, city_name = l.CityName, load = l.Load, is_busy = l.Busy }),
                is_vip = u != null && IsVip(u),
                vip_expire_at = u != null ? Expire(u) : ""
            };
        }

        private string Connect(User u, string lineId)
        {
            LineDef l = lineId == "0" ? Lines[0] : Lines.FirstOrDefault(x => x.Id == lineId);
            if (l == null) return Fail(2001, "线路不存在");
            if (!IsVip(u)) return Fail(2002, "请先开通会员");
            return Ok(new
            {
                line_id = l.Id, line_name = l.Name, country_code = l.Country,
                server = l.Country.ToLowerInvariant() + l.Id + ".nodes.teldalio.invalid",
                port = 443, uuid = u.Uuid, path = "/ws", tls = true, insecure = false
            });
        }

        // ---------------------- 订单 ----------------------

        private string CreateOrder(User u, string planCode, bool useBalance, string channelCode)
        {
            PlanDef plan = Plans.FirstOrDefault(x => x.Code == planCode);
            if (plan == null) return Fail(3001, "套餐不存在");
            string[] ch = Channels.FirstOrDefault(c => c[0] == channelCode) ?? Channels[0];
            Order o = new Order
            {
                No = "TD" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + (++_seq).ToString("D4", CultureInfo.InvariantCulture),
                Owner = u,
                Plan = plan,
                Channel = ch[0],
                RenderType = ch[3],
                Price = plan.Price,
                Deduct = useBalance ? Math.Min(u.Balance, plan.Price) : 0m,
                Created = DateTime.Now
            };
            o.PayAmount = o.Price - o.Deduct;
            if (o.RenderType == "crypto_address") o.PayAddress = "T" + RandomText("123456789ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz", 33);
            else o.PayUrl = BaseUrl + "/pay/" + o.No;
            _orders.Add(o);
            Print("order " + o.No + " " + plan.Code + " " + Amount(o.PayAmount) + " by " + Name(u));
            bool crypto = o.RenderType == "crypto_address";
            return Ok(new
            {
                order_no = o.No, settled = false, pay_method = o.Channel, channel_code = o.Channel, render_type = o.RenderType,
                network = crypto ? "TRC20" : "", coin_type = crypto ? "USDT" : "", pay_address = o.PayAddress, pay_url = o.PayUrl,
                pay_amount = Amount(o.PayAmount), fiat_amount = crypto ? "" : Amount(o.PayAmount * CnyPerUsdt), currency = crypto ? "" : "CNY",
                wallet = "", balance_deduct = Amount(o.Deduct), price = Amount(o.Price),
                expire_at = o.Created.AddMinutes(30).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            });
        }

        private static object OrderItem(Order o)
        {
            return new
            {
                order_no = o.No, plan_code = o.Plan.Code, plan_name = o.Plan.Name, price = Amount(o.Price),
                pay_amount = Amount(o.PayAmount), pay_method = o.Channel, status = o.Status,
                created_at = o.Created.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
            };
        }

        // ---------------------- 账号 / 邀请 / 配置 ----------------------

        private object AccountJson(User u)
        {
            return new
            {
                id = u.Id, email = u.Email, username = u.Username, invite_code = u.InviteCode, balance = Amount(u.Balance),
                vip_plan_id = u.PlanId, vip_expire_at = Expire(u), is_vip = IsVip(u), plan_name = u.PlanName,
                device_count = u.Devices.Count, device_limit = u.DeviceLimit,
                traffic_used = 0L, traffic_limit = u.TrafficLimit
            };
        }

        /// <summary>A sign-up earns no hours here: membership time is only ever bought.</summary>
        private object Invite(User u)
        {
            List<User> invitees = _users.Where(x => x.InvitedBy == u).ToList();
            Func<User, bool> paid = x => _orders.Any(o => o.Owner == x && o.Status == 1);
            return new
            {
                invite_code = u.InviteCode,
                invite_count = invitees.Count,
                paid_count = invitees.Count(paid),
                total_hours = "0",
                total_rebate = Amount(invitees.Sum(x => x.RebateGiven)),
                balance = Amount(u.Balance),
                signup_hours = "0",
                pay_rate = PayRatePercent.ToString(CultureInfo.InvariantCulture),
                invitee_bonus_rate = InviteeBonusPercent.ToString(CultureInfo.InvariantCulture),
                records = invitees.Select(x => new
                {
                    name = Name(x), date = x.Created.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    paid = paid(x), reward = Amount(x.RebateGiven), sub = x.PlanName
                }),
                balance_logs = u.Logs
            };
        }

        private static object AppConfig()
        {
            return new
            {
                website_url = Website, contact_url = Website + "/contact", privacy_url = Website + "/privacy",
                invitee_bonus_rate = InviteeBonusPercent.ToString(CultureInfo.InvariantCulture),
                support_online_url = Website + "/support", support_telegram = "@teldalio_support",
                support_telegram_url = "", support_hours = "09:00-24:00"
            };
        }

        private object CheckUpdate(string clientVersion)
        {
            Version have, latest;
            bool need = Version.TryParse(clientVersion ?? "", out have) && Version.TryParse(_latest, out latest) && have < latest;
            return new
            {
                latest_version = _latest, download_url = Website + "/download", need_update = need,
                update_message = need ? "发现新版本 " + _latest : ""
            };
        }

        // ---------------------- 工具 ----------------------

        private static bool IsVip(User u)
        {
            return u.VipUntil.HasValue && u.VipUntil.Value > DateTime.Now;
        }

        private static string Expire(User u)
        {
            return u.VipUntil.HasValue ? u.VipUntil.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : "";
        }

        private static object PlanJson(PlanDef p)
        {
            return new
            {
                id = p.Id, code = p.Code, name = p.Name, name_en = p.NameEn, price = Amount(p.Price),
                duration_hours = p.Hours, device_limit = p.Devices, traffic_limit = p.Traffic, is_trial = p.Trial,
                badge = p.Badge,
                // The client keeps features as JSON array text, so the array travels as a string.
                features = Serialize(p.Features)
            };
        }

        private static string Name(User u)
        {
            return u.Username != "" ? u.Username : u.Email;
        }

        private static string Amount(decimal v)
        {
            return v.ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static string Now()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        private static string RandomText(string alphabet, int length)
        {
            char[] c = new char[length];
            for (int i = 0; i < length; i++) c[i] = alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];
            return new string(c);
        }

        private static JsonElement ParseBody(string text)
        {
            try { return JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text).RootElement; }
            catch { return JsonDocument.Parse("{}").RootElement; }
        }

        private static string Str(JsonElement b, string name)
        {
            JsonElement v;
            return b.ValueKind == JsonValueKind.Object && b.TryGetProperty(name, out v) && v.ValueKind == JsonValueKind.String ? v.GetString() : "";
        }

        private static string Ok(object data)
        {
            return Serialize(new { code = 0, message = "", data });
        }

        private static string Fail(int code, string message)
        {
            return Serialize(new { code, message, data = (object)null });
        }

        private static readonly JsonSerializerOptions Readable = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        private static string Serialize(object o)
        {
            return JsonSerializer.Serialize(o, Readable);
        }

        private void Print(string line)
        {
            lock (_out) _out.WriteLine("[backend] " + line);
        }
    }
}
